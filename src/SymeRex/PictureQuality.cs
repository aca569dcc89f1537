using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SymeRex;

internal enum PictureQuality
{
    Low,
    Medium,
    High,
    Ultra,
    Auto
}
