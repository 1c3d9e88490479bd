/*
 * Runs the built Updater executable as a separate process and checks its exit code, its printed
 * output and the files it leaves behind. With one argument it prints usage and exits with 0. With
 * a zip and a target folder it writes the zip's files over the target, keeps files the zip does
 * not hold, and deletes the zip.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

public class UpdaterTests
{
    static (int code, string output) RunUpdater(params string[] args)
    {
        // The Updater binary sits next to the test assembly, so it is found through
        // AppContext.BaseDirectory.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Updater")) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start);
        // Output is read to the end before WaitForExit, so a full output pipe cannot hold the
        // process. The tuple returns both the exit code and the text.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void WithoutArgumentsPrintsUsage()
    {
        var (code, output) = RunUpdater("only-one.zip");
        Assert.Equal(0, code);
        Assert.Equal("Usage: Updater <update.zip> <targetDir>", output.Trim());
    }

    [Fact]
    public void UnpacksZipOverTargetAndDeletesIt()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        // CreateDirectory returns source/data/nested, so Parent.Parent is the source root that the
        // zip is made from.
        string source = Directory.CreateDirectory(Path.Combine(root, "source", "data", "nested")).Parent.Parent.FullName;
        File.WriteAllText(Path.Combine(source, "readme.txt"), "new");
        File.WriteAllText(Path.Combine(source, "data", "nested", "track.txt"), "nested");
        // the package holds this very Updater, as it does when the self-updated one is started again on it
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Updater"), Path.Combine(source, "Updater"));
        string zip = Path.Combine(root, "update.zip");
        ZipFile.CreateFromDirectory(source, zip);
        string target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
        File.WriteAllText(Path.Combine(target, "readme.txt"), "old");
        // kept.txt exists only in the target, to show that files absent from the zip are left
        // alone.
        File.WriteAllText(Path.Combine(target, "kept.txt"), "kept");

        var (_, output) = RunUpdater(zip, target);

        Assert.Contains("Update completed successfully!", output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "readme.txt")));
        Assert.Equal("nested", File.ReadAllText(Path.Combine(target, "data", "nested", "track.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "kept.txt")));
        Assert.False(File.Exists(zip));
    }
}
