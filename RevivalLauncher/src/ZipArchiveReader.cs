// A thin reader over System.IO.Compression's zip archive: the entry list and extraction that
// the update and install code use. Compiled into the launcher and the updater.
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

internal sealed class ZipArchiveReader : IDisposable
{
    private readonly ZipArchive archive;
    public IReadOnlyList<ZipEntryInfo> Entries { get; }

    private ZipArchiveReader(ZipArchive archive)
    {
        this.archive = archive;
        Entries = archive.Entries.Select(e => new ZipEntryInfo(e)).ToList();
    }

    public static ZipArchiveReader OpenRead(string path) => new ZipArchiveReader(ZipFile.OpenRead(path));

    public void Dispose() => archive.Dispose();
}

internal sealed class ZipEntryInfo
{
    private readonly ZipArchiveEntry entry;
    internal ZipEntryInfo(ZipArchiveEntry entry) { this.entry = entry; }
    public string FullName => entry.FullName;
    public long Length => entry.Length;
    public void ExtractToFile(string path, bool overwrite) => entry.ExtractToFile(path, overwrite);
}
