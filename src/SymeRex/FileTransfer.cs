/*
 * Moves files and folders copied in Explorer between two machines over a stream, and ends by
 * placing what was received on the clipboard. Build walks the chosen paths into a manifest of
 * slash-separated relative entries, plus a map from each entry back to its local path. Validate
 * checks that manifest on both ends. Send writes the manifest, waits for a Reply, then streams
 * file bytes in manifest order, and Receive mirrors that into a fresh folder. Transfer drives the
 * client with "push" or "pull", Serve answers it, and both sides finish on a final Reply.
 */
using System.IO;
using System.Collections.Specialized;
using System.Threading;
using System.Runtime.InteropServices;

namespace SymeRex;

internal static class FileTransfer
{
    /// <summary>
    /// Limit on the summed length of all entries: 2^31 bytes, checked in both Collect and Validate.
    /// </summary>
    internal const long MaxBytes = 2_147_483_648;
    private const int MaxEntries = 10_000, ChunkSize = 256 * 1024;

    /// <summary>
    /// Runs the action on a new background STA thread and returns its result as a task.
    /// RunContinuationsAsynchronously keeps awaiting code from resuming on that thread.
    /// </summary>
    internal static Task<T> ClipboardCall<T>(Func<T> action)
    {
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try
            {
                // The filter lets attempts 0 through 8 retry an ExternalException after a 50 ms
                // pause, so the action runs at most ten times. The tenth failure, or any other
                // exception, faults the task through the outer catch.
                for (int attempt = 0; ; attempt++)
                    try
                    {
                        completion.SetResult(action());
                        break;
                    }
                    catch (ExternalException) when (attempt < 9) { Thread.Sleep(50); }
            }
            catch (Exception exception) { completion.SetException(exception); }
        }) { IsBackground = true, Name = "CyreRex clipboard" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
    /// <summary>
    /// Returns an empty array when the clipboard holds no file-drop list.
    /// </summary>
    public static Task<string[]> ReadClipboard() => ClipboardCall(() => System.Windows.Forms.Clipboard.ContainsFileDropList() ? System.Windows.Forms.Clipboard.GetFileDropList().Cast<string>().ToArray() : []);
    public static Task<bool> SetClipboard(string[] paths) => ClipboardCall(() => { StringCollection drops = new(); drops.AddRange(paths); System.Windows.Forms.Clipboard.SetFileDropList(drops); return true; });

    /// <summary>
    /// Each root is named by its last path segment once trailing separators are trimmed, so
    /// "C:\docs\" becomes "docs". Running Validate here makes the sender reject anything the
    /// receiver would reject.
    /// </summary>
    internal static (FileManifest Manifest, Dictionary<string, string> Sources) Build(string[] paths)
    {
        if (paths.Length == 0) throw new IOException("В буфере нет файлов. Сначала скопируйте файлы или папки в Проводнике (Ctrl+C).");
        List<FileEntry> entries = new(); Dictionary<string, string> sources = new(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (string root in paths) Collect(root, Path.GetFileName(Path.TrimEndingDirectorySeparator(root)), ref total, entries, sources);
        FileManifest manifest = new(entries.ToArray()); Validate(manifest); return (manifest, sources);
    }

    internal static void Validate(FileManifest manifest)
    {
        // A manifest must hold between 1 and 10 000 entries.
        if (manifest.Entries == null || manifest.Entries.Length is > MaxEntries or 0) throw new InvalidDataException("Некорректный список файлов.");
        Dictionary<string, bool> paths = new(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (FileEntry entry in manifest.Entries)
        {
            // Only '/' separates segments, and a directory must report length zero.
            if (entry == null || string.IsNullOrEmpty(entry.Path) || entry.Path.Length > 2000 || entry.Path.Contains('\\') || entry.Length < 0 || (entry.Directory && entry.Length != 0)) throw new InvalidDataException("Некорректный путь или размер.");
            foreach (string part in entry.Path.Split('/'))
            {
                // The stem is the text before the first dot, uppercased, so "com1.log" gives
                // "COM1". That is four characters ending in a digit, so the segment is rejected.
                string stem = part.Split('.')[0].ToUpperInvariant();
                bool invalid = part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.StartsWith("COM")&&stem.Length==4&&char.IsDigit(stem[3]))||(stem.StartsWith("LPT")&&stem.Length==4&&char.IsDigit(stem[3]));
                if (invalid) throw new InvalidDataException("Недопустимое имя файла.");
            }
            // The duplicate check ignores case, and the stored flag records whether each path is a
            // directory for the parent check below.
            if (!paths.TryAdd(entry.Path, entry.Directory)) throw new InvalidDataException("Повторяющийся путь.");
            // checked makes an overflowing sum throw rather than wrap around.
            total = checked(total + entry.Length);
            if (total > MaxBytes) throw new InvalidDataException("Превышен лимит 2 ГБ.");
        }
        // Every prefix before each '/' must be a listed directory. For "a/b/c.txt", slash=3
        // requires "a/b", then slash=1 requires "a", then the search returns -1 and the loop ends.
        foreach (string path in paths.Keys) for (int slash=path.LastIndexOf('/'); slash>=0; slash=slash==0?-1:path.LastIndexOf('/',slash-1)) if (!paths.TryGetValue(path[..slash],out bool dir) || !dir) throw new InvalidDataException("Нет родительского каталога.");
    }

    /// <summary>
    /// Build runs on the thread pool. Nothing is streamed until the peer's Reply to the manifest
    /// carries no error.
    /// </summary>
    internal static async Task Send(Stream stream, string[] paths, CancellationToken ct, IProgress<string>? progress = null)
    {
        var bundle = await Task.Run(() => Build(paths), ct);
        await Wire.Send(stream, bundle.Manifest, ct);
        Reply first = await Wire.Receive<Reply>(stream, 4096, ct);
        if (first.Error != null) throw new IOException(first.Error);
        long sent = 0, total = bundle.Manifest.Entries!.Sum(e => e.Length);
        // Files go in manifest order, and Receive reads them in that same order, so chunks carry
        // no file identifier.
        foreach (FileEntry entry in bundle.Manifest.Entries!.Where(e => !e.Directory))
        {
            using FileStream file = new(bundle.Sources[entry.Path], FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, true);
            // Build measured each length earlier, so a file that has changed since then is
            // refused.
            if (file.Length != entry.Length) throw new IOException("Файл изменился во время подготовки: " + entry.Path);
            byte[] buffer = new byte[ChunkSize]; long remaining = entry.Length;
            while (remaining > 0)
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
                int size = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), timeout.Token);
                // Each Wire message carries one chunk of at most ChunkSize bytes, which is the cap
                // Receive reads with.
                if (size == 0) throw new EndOfStreamException(); await Wire.Write(stream, buffer.AsSpan(0,size).ToArray(), timeout.Token); remaining -= size; sent += size;
                progress?.Report($"Передано {sent/1_048_576.0:F1} / {total/1_048_576.0:F1} МБ");
            }
        }
    }

    internal static async Task<string[]> Receive(Stream stream, string baseDirectory, CancellationToken ct, IProgress<string>? progress = null)
    {
        // The manifest message is capped at 4 MiB and validated before anything is written. Files
        // land in a new 32-hex-digit folder so separate transfers cannot collide.
        FileManifest manifest=await Wire.Receive<FileManifest>(stream,4*1024*1024,ct); Validate(manifest); string root=Path.Combine(baseDirectory,Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); bool complete=false;
        // Any exception or cancellation before complete is set deletes the whole new folder. An
        // IOException raised while deleting it is ignored.
        try
        {
            await Wire.Send(stream,new Reply(null),ct); long received=0,total=manifest.Entries!.Sum(e=>e.Length);
            // Directories are created shallowest first, so parents exist before their children.
            foreach(FileEntry e in manifest.Entries!.OrderBy(e=>e.Path.Count(c=>c=='/'))) if(e.Directory) Directory.CreateDirectory(Path.Combine(root,e.Path.Replace('/',Path.DirectorySeparatorChar)));
            // CreateNew fails if the target already exists. A chunk must be non-empty and no
            // longer than the current file's remaining bytes; with 100 bytes left, a 256 KiB chunk
            // throws, which keeps file boundaries aligned.
            foreach(FileEntry entry in manifest.Entries!.Where(e=>!e.Directory)){string target=Path.Combine(root,entry.Path.Replace('/',Path.DirectorySeparatorChar));using FileStream file=new(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,ChunkSize,true);long remaining=entry.Length;while(remaining>0){using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));byte[] chunk=await Wire.Read(stream,ChunkSize,timeout.Token);if(chunk.Length==0||chunk.Length>remaining)throw new InvalidDataException("Некорректный блок файла.");await file.WriteAsync(chunk,timeout.Token);remaining-=chunk.Length;received+=chunk.Length;progress?.Report($"Получено {received/1_048_576.0:F1} / {total/1_048_576.0:F1} МБ");}}
            // Only entries without '/' are returned, which are the items the sender originally
            // copied.
            complete=true;return manifest.Entries!.Where(e=>!e.Path.Contains('/')).Select(e=>Path.Combine(root,e.Path)).ToArray();
        }
        finally { if(!complete)try{Directory.Delete(root,true);}catch(IOException){} }
    }

    /// <summary>
    /// Serves one request under a 30-minute deadline. A push is received into Storage.Root/Received
    /// and put on the clipboard. A pull checks the clipboard and builds the manifest first, so an
    /// error can still be reported before streaming begins.
    /// </summary>
    public static async Task Serve(Stream stream, CancellationToken ct)
    {
        // Stays false while Send streams file bytes, because an error Reply sent then would mix
        // into the data.
        bool canSendError = true;
        try
        {
            using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromMinutes(30));
            string operation=await Wire.Receive<string>(stream,64,deadline.Token);
            if(operation=="push"){string[] received=await Receive(stream,Path.Combine(Storage.Root,"Received"),deadline.Token,null);deadline.Token.ThrowIfCancellationRequested();await SetClipboard(received);}
            else if(operation=="pull"){string[] paths=await ReadClipboard(); if(paths.Length==0){await Wire.Send(stream,new Reply("На удалённом ПК в буфере нет файлов. Скопируйте их в Проводнике."),deadline.Token); return;} Build(paths);await Wire.Send(stream,new Reply(null),deadline.Token);canSendError=false; await Send(stream,paths,deadline.Token,null);canSendError=true;}
            else throw new InvalidDataException("Неизвестная операция.");
            await Wire.Send(stream,new Reply(null),deadline.Token);
        }
        catch(Exception ex) when(!ct.IsCancellationRequested)
        {
            // The error Reply gets its own 3-second deadline, and a failure to send it is ignored.
            if(!canSendError)return;using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(3));try{await Wire.Send(stream,new Reply(ex.Message),deadline.Token);}catch{}
        }
    }

    /// <summary>
    /// The link is disposed when the limit token fires, so blocked reads end. A download waits for
    /// the server's offer, receives the files, and only touches the clipboard after the final Reply
    /// reports success.
    /// </summary>
    public static async Task Transfer(Invite peer, string session, bool upload, string[] localPaths, CancellationToken ct, IProgress<string> progress)
    {
        using CancellationTokenSource limit=CancellationTokenSource.CreateLinkedTokenSource(ct);limit.CancelAfter(TimeSpan.FromMinutes(30));
        using Connection link=await Connection.Open(peer,"files",session,limit.Token);using CancellationTokenRegistration stop=limit.Token.Register(link.Dispose);
        await Wire.Send(link.Stream,upload?"push":"pull",limit.Token);string[] received=[];
        if(upload)await Send(link.Stream,localPaths,limit.Token,progress);
        else{Reply offer=await Wire.Receive<Reply>(link.Stream,4096,limit.Token);if(offer.Error!=null)throw new IOException(offer.Error);received=await Receive(link.Stream,Path.Combine(Storage.Root,"Received"),limit.Token,progress);}
        Reply result=await Wire.Receive<Reply>(link.Stream,4096,limit.Token);if(result.Error!=null)throw new IOException(result.Error);
        // Checked here so that a cancellation arriving after the final Reply does not replace the
        // local clipboard.
        if(!upload){limit.Token.ThrowIfCancellationRequested();await SetClipboard(received);}
        progress.Report(upload?"Файлы в удалённом буфере — вставьте Ctrl+V.":"Файлы в местном буфере — вставьте Ctrl+V в Проводнике.");
    }

    /// <summary>
    /// Walks the tree depth-first, adding each parent before its children. Reparse points are
    /// refused, so links are never followed. Limits are checked before each add, so at most 10 000
    /// entries are kept, and a repeated relative name throws.
    /// </summary>
    private static void Collect(string path,string relative,ref long total,List<FileEntry> entries,Dictionary<string,string> sources)
    {
        FileAttributes attributes=File.GetAttributes(path);if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылки и облачные файлы-заполнители не поддерживаются: "+path);bool directory=(attributes&FileAttributes.Directory)!=0;long length=directory?0:new FileInfo(path).Length;total=checked(total+length);if(total>MaxBytes||entries.Count>=MaxEntries)throw new IOException("Лимит одной передачи: 2 ГБ и 10 000 файлов/папок.");if(!sources.TryAdd(relative,path))throw new IOException("В выборе есть одинаковые имена: "+relative);entries.Add(new FileEntry(relative,length,directory));if(directory)foreach(string child in Directory.EnumerateFileSystemEntries(path))Collect(child,relative+"/"+Path.GetFileName(child),ref total,entries,sources);
    }
}
