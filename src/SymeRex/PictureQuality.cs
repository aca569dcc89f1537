/*
 * Names five picture quality levels as a plain int-backed enum.
 */
namespace SymeRex;

internal enum PictureQuality
{
    Low,
    Medium,
    High,
    Ultra,
    /// <summary>
    /// Auto is 4, so numeric comparisons rank it above Ultra.
    /// </summary>
    Auto
}
