/*
 * Records describing a list of file-system entries, each with path, length and a directory flag.
 */
namespace SymeRex;

internal record FileEntry(string Path, long Length, bool Directory);

internal record FileManifest(FileEntry[] Entries);
