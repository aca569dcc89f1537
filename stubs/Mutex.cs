// Stand-in: Windows' per-session named mutex (new Mutex(true, @"Local\…", out createdNew)) for
// Program.Main's single-instance check. Mono keeps named mutexes inside one process, so a second
// start would never see the first. Here the name is an flock(2) lock on a file in the user's data
// folder (so each private profile is its own "session"); the kernel drops it when the process ends.
using System.Runtime.InteropServices;

namespace SymeRex;

internal sealed class Mutex : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)] static extern int flock(int fd, int operation);
    [DllImport("libc")] static extern int close(int fd);
    const int ReadWrite = 2, Create = 0x40, CloseOnExec = 0x80000, Exclusive = 2, NoWait = 4, Unlock = 8;
    int fd;

    /// <summary>createdNew: the lock was free and this process now holds it (only initiallyOwned: true is used).</summary>
    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        var path = Path.Combine(Storage.Root, name.Replace('\\', '-') + ".lock");
        Directory.CreateDirectory(Storage.Root);
        // Close-on-exec: a restarted instance must not inherit (and keep) the lock.
        fd = open(path, ReadWrite | Create | CloseOnExec, 0x180);
        if (fd < 0) throw new UnauthorizedAccessException($"{path}: errno {Marshal.GetLastWin32Error()}");
        createdNew = flock(fd, Exclusive | NoWait) == 0;
    }

    public void ReleaseMutex() => flock(fd, Unlock);

    public void Dispose()
    {
        if (fd >= 0) close(fd);
        fd = -1;
    }
}
