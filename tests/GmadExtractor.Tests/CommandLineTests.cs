/*
 * Each test runs the built extractor as a separate process in its no-GUI mode, with a fresh
 * temporary folder as working directory, so relative paths in the arguments resolve there. Run
 * checks the version banner and a zero exit code on every call, even ones that report an error,
 * then returns the captured output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GmadExtractor.Tests;

/// <summary>
/// Runs the built GmadExtractor.exe in its -nogui mode under mono, as the README starts it.
/// </summary>
public class CommandLineTests : IDisposable
{
    /// <summary>
    /// The executable's path comes from the assembly metadata entry keyed GmadExtractorExe; Single
    /// throws unless exactly one such entry exists.
    /// </summary>
    private static readonly string Exe = typeof(CommandLineTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GmadExtractorExe").Value!;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with all its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("gmad-cli-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe);
        start.ArgumentList.Add("-nogui");
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        start.Environment["MONO_IOMAP"] = "all";

        using Process process = Process.Start(start)!;
        // Output is read to the end before waiting, so the child cannot stall on a full pipe that
        // nobody drains.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        Assert.StartsWith("GmadExtractor v1.0.0" + Environment.NewLine, output);
        return output;
    }

    [Fact]
    public void WithoutAnArchiveItPrintsTheSwitches()
    {
        string output = Run();

        Assert.Contains("Supported arguments:", output);
        Assert.Contains("-archive=PATH", output);
        Assert.Contains("-nostructure", output);
    }

    [Fact]
    public void WithoutOutExtractsIntoAFolderBesideTheArchive()
    {
        TestArchive.Write(Path.Combine(folder, "addon.gma"));

        string output = Run("-archive=addon.gma");

        foreach (var file in TestArchive.Files)
        {
            Assert.Contains("Extracting " + file.Name + "... OK", output);
            // Without -out the files land in a folder named after the archive minus its extension,
            // under their stored paths.
            Assert.Equal(file.Data, File.ReadAllBytes(Path.Combine(folder, "addon", file.Name)));
        }
        Assert.EndsWith("Done!" + Environment.NewLine, output);
    }

    [Fact]
    public void FilterWithNoStructureExtractsTheMatchingFilesIntoTheFolder()
    {
        TestArchive.Write(Path.Combine(folder, "addon.gma"));

        string output = Run("-archive=addon.gma", "-out=out", "-filter=*.TXT;Init.lua", "-nostructure");

        // Init.lua matches the stored lua/autorun/init.lua and *.TXT matches readme.txt, so
        // matching ignores case and a pattern without wildcards need not include the folders.
        Assert.Contains("Extracting lua/autorun/init.lua... OK", output);
        Assert.Contains("Extracting materials/logo.png... SKIPPED", output);
        Assert.Contains("Extracting readme.txt... OK", output);
        Assert.Equal(new[] { "init.lua", "readme.txt" },
            Directory.GetFileSystemEntries(Path.Combine(folder, "out")).Select(Path.GetFileName).Order());
        Assert.Equal(TestArchive.Files[0].Data, File.ReadAllBytes(Path.Combine(folder, "out", "init.lua")));

        // Wildcards at both ends match the text anywhere in the name.
        Assert.Contains("Extracting readme.txt... OK", Run("-archive=addon.gma", "-out=contains", "-filter=*EADM*"));
    }

    [Fact]
    public void MissingAndInvalidArchivesAreReported()
    {
        // A missing archive is only reported in the output; the exit code stays zero, as Run
        // requires.
        Assert.Contains("The specified archive does not exist.", Run("-archive=missing.gma"));

        File.WriteAllText(Path.Combine(folder, "invalid.gma"), "not an archive");
        string output = Run("-archive=invalid.gma", "-out=out");
        Assert.EndsWith(" FAIL" + Environment.NewLine, output);
        Assert.DoesNotContain("Done!", output);
    }
}
