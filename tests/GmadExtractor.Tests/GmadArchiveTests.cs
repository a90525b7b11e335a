/*
 * Tests the archive reader against fixtures that TestArchive writes into a per-test temporary
 * folder. They cover the header and file list for both header layouts, extraction with and without
 * folders, events, progress, cancellation, single-file extraction and broken input. Extraction
 * goes into an out subfolder, which Extract creates itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Morten.Gmod.Gmad;
using Xunit;

namespace GmadExtractor.Tests;

public class GmadArchiveTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gmad-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Versions above 1 add the required-content list, so version 1 checks that the reader skips
    /// that list only when it is present.
    /// </summary>
    private GmadArchive Open(byte version = 3) =>
        new GmadArchive(TestArchive.Write(Path.Combine(folder, "addon.gma"), version));

    private string Output => Path.Combine(folder, "out");

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public void ReadsHeaderAndFileList(byte version)
    {
        GmadArchive archive = Open(version);

        Assert.Equal(Path.Combine(folder, "addon.gma"), archive.FileName);
        Assert.Equal(TestArchive.Name, archive.Name);
        Assert.Equal(TestArchive.Description, archive.Description);
        Assert.Equal(TestArchive.Author, archive.Author);
        Assert.Equal(TestArchive.Files.Select(f => f.Name), archive.Files.Select(f => f.Name));
        Assert.Equal(TestArchive.Files.Select(f => (long)f.Data.Length), archive.Files.Select(f => f.Size));
        Assert.Equal("lua/autorun/init.lua", archive.Files[0].ToString());
    }

    [Fact]
    public void ExtractKeepsTheFoldersByDefault()
    {
        Open().Extract(Output);

        foreach (var file in TestArchive.Files)
        {
            Assert.Equal(file.Data, File.ReadAllBytes(Path.Combine(Output, file.Name)));
        }
    }

    [Fact]
    public void ExtractWithoutStructureWritesBareNames()
    {
        Directory.CreateDirectory(Output);
        Open().Extract(Output, false);

        Assert.Empty(Directory.GetDirectories(Output));
        foreach (var file in TestArchive.Files)
        {
            Assert.Equal(file.Data, File.ReadAllBytes(Path.Combine(Output, Path.GetFileName(file.Name))));
        }
    }

    [Fact]
    public void CancelledEntryIsSkipped()
    {
        GmadArchive archive = Open();
        var extracted = new List<string>();
        // Cancelling here makes Extract skip the rest of that iteration, so no file is written and
        // FileExtracted never fires for logo.png.
        archive.FileExtracting += (sender, e) => e.Cancel = e.File.Name == "materials/logo.png";
        archive.FileExtracted += (sender, e) => extracted.Add(e.File.Name);

        archive.Extract(Output);

        Assert.Equal(new[] { "lua/autorun/init.lua", "readme.txt" }, extracted);
        Assert.False(File.Exists(Path.Combine(Output, "materials/logo.png")));
        Assert.True(File.Exists(Path.Combine(Output, "readme.txt")));
    }

    [Fact]
    public void ProgressIsReportedForFilesOfTheMinimumSize()
    {
        GmadArchive archive = Open();
        var progress = new List<(string, int)>();
        archive.ExtractionProgress += (sender, e) => progress.Add((e.File.Name, e.Progress));
        // Only logo.png, at 200,000 bytes, reaches this 102,400-byte minimum. Reads are capped at
        // 81,920 bytes, so it reports 40, then 81 (16,384,000 / 200,000 = 81.92, truncated), then
        // 100.
        archive.ExtractionProgressMinimumFileSize = 1024 * 100;

        archive.Extract(Output);

        Assert.True(progress.Count > 1);
        Assert.All(progress, p => Assert.Equal("materials/logo.png", p.Item1));
        Assert.Equal(progress.Select(p => p.Item2).Order(), progress.Select(p => p.Item2));
        Assert.InRange(progress[0].Item2, 0, 99);
        Assert.Equal(100, progress[^1].Item2);
    }

    [Fact]
    public void CancelExtractionStopsBeforeTheNextFileAndALaterExtractRunsInFull()
    {
        GmadArchive archive = Open();
        var extracted = new List<string>();
        EventHandler<FileEventArgs> cancel = (sender, e) => archive.CancelExtraction();
        // The recording handler still runs for the same event after cancel, so init.lua is
        // recorded before the loop sees the flag and breaks.
        archive.FileExtracted += cancel;
        archive.FileExtracted += (sender, e) => extracted.Add(e.File.Name);

        archive.Extract(Output);
        Assert.Equal(new[] { "lua/autorun/init.lua" }, extracted);

        archive.FileExtracted -= cancel;
        // Setting the flag just before the next call shows that Extract clears it on entry rather
        // than stopping at once.
        archive.CancelExtraction();
        extracted.Clear();
        archive.Extract(Output);
        Assert.Equal(TestArchive.Files.Select(f => f.Name), extracted);
    }

    [Fact]
    public void FileEntryExtractWritesThatFileAlone()
    {
        string target = Path.Combine(folder, "logo.tmp");
        File.WriteAllText(target, "old content, longer than nothing");

        // Files[1] is logo.png, so this copy spans three buffer reads through a stream this
        // overload opens itself.
        Open().Files[1].Extract(target);

        Assert.Equal(TestArchive.Files[1].Data, File.ReadAllBytes(target));
    }

    [Fact]
    public void MissingTruncatedAndForeignFilesAreRejected()
    {
        string path = Path.Combine(folder, "addon.gma");
        Assert.Throws<FileNotFoundException>(() => new GmadArchive(path));

        File.WriteAllText(path, "PK not an archive");
        Assert.Throws<InvalidDataException>(() => new GmadArchive(path));

        byte[] whole = File.ReadAllBytes(TestArchive.Write(path));
        // The header, required-content list and name take 41 bytes, so cutting at 60 ends inside
        // the description, and the search for its zero terminator runs off the end.
        File.WriteAllBytes(path, whole[..60]);
        Assert.Throws<EndOfStreamException>(() => new GmadArchive(path));

        // The list is whole but the data stops inside the second file.
        File.WriteAllBytes(path, whole[..(whole.Length - 100_000)]);
        // After logo.png come 8 bytes of readme.txt and a 4-byte CRC, so removing 100,000 bytes
        // cuts 99,988 from logo.png. init.lua still extracts, then a read inside logo.png returns
        // 0.
        GmadArchive archive = new GmadArchive(path);
        Assert.Throws<EndOfStreamException>(() => archive.Extract(Output));
    }
}
