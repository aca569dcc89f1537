using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SymeRex;

/// <summary>The clipboard between processes (X11 CLIPBOARD): a file list another SymeRex process put there, then
/// another client's UTF-8 text after this process had owned the clipboard itself.</summary>
internal static class ClipboardProcessTests
{
    const string OwnerVariable = "SYMEREX_CLIPBOARD_OWNER", Text = "Вставка 日本語";
    [DllImport("libwin32.so")] static extern int SetClipboardTarget(string target, byte[] data, int length);

    internal static async Task Run()
    {
        if (Environment.GetEnvironmentVariable(OwnerVariable) is { } owned) { await Own(owned); return; }
        var file = Path.Combine(Path.GetTempPath(), $"symerex clipboard {Guid.NewGuid():N} файл.txt");
        File.WriteAllText(file, "содержимое");
        var own = await FileTransfer.ClipboardCall(() => { Clipboard.SetText("этот процесс"); return Clipboard.GetText(); });
        if (own != "этот процесс") throw new Exception($"This process's own text read back as '{own}'");
        var start = new ProcessStartInfo(typeof(ClipboardProcessTests).Assembly.Location, nameof(ClipboardProcessTests))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables[OwnerVariable] = file;
        using var child = Process.Start(start)!;
        try
        {
            Expect(child, "files");
            var paths = await FileTransfer.ReadClipboard();
            if (!paths.SequenceEqual([file])) throw new Exception($"Read [{string.Join(", ", paths)}], not the other process's file list [{file}]");
            child.StandardInput.WriteLine();
            Expect(child, "text");
            var (files, text) = await FileTransfer.ClipboardCall(() => (Clipboard.ContainsFileDropList(), Clipboard.ContainsText() ? Clipboard.GetText() : null));
            if (files || text != Text) throw new Exception($"Another client's UTF-8 text read as '{text}' (file list: {files})");
        }
        finally
        {
            if (!child.HasExited) child.Kill();
            File.Delete(file);
        }
    }

    static void Expect(Process child, string line)
    {
        for (var read = child.StandardOutput.ReadLineAsync(); ; read = child.StandardOutput.ReadLineAsync())
            if (!read.Wait(TimeSpan.FromSeconds(20)) || read.Result is null) throw new Exception($"The owning process did not report '{line}'");
            else if (read.Result == line) return;
    }

    // In the child: owns the clipboard with the file list through the program's own call, then with UTF-8 text
    // as an X client other than Mono (as xclip or a GTK program would), each until the test goes on.
    static async Task Own(string file)
    {
        await FileTransfer.SetClipboard([file]);
        Console.WriteLine("files");
        Console.ReadLine();
        var text = Encoding.UTF8.GetBytes(Text);
        if (SetClipboardTarget("UTF8_STRING", text, text.Length) == 0) throw new Exception("Could not own the clipboard");
        Console.WriteLine("text");
        Console.ReadLine();
    }
}
