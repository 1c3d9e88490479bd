/*
 * Waits for every process named "Areonix" to exit, extracts the update archive into a fresh
 * temporary folder and then takes one of two paths. If the archive holds an updater that differs
 * byte for byte from the running one, a batch script replaces this executable and reruns it with
 * the same arguments. Otherwise the extracted tree is copied over the target directory, the temp
 * folder and archive are deleted, and the game is started. Any exception prints its message and
 * waits for a key, and the archive is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        // Both the archive path and the target directory are required, and any further arguments
        // are ignored.
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: Updater <update.zip> <targetDir>");
            return;
        }

        string updateZip = args[0];
        string targetDir = args[1];

        Console.WriteLine($"Target directory: {targetDir}");
        Console.WriteLine("Waiting for the game to close...");

        string processName = "Areonix";

        // Wait for the main process to finish
        while (Process.GetProcessesByName(processName).Any())
        {
            // Polls once a second with no timeout, so the updater waits for as long as a matching
            // process exists.
            Thread.Sleep(1000);
        }

        Console.WriteLine("Extracting files...");

        try
        {
            // Extract the zip
            string tempExtractPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A GUID-named folder keeps each run's extraction separate, so the rerun updater
            // extracts into a different folder than the first run.
            Directory.CreateDirectory(tempExtractPath);
            ZipFile.ExtractToDirectory(updateZip, tempExtractPath, true);

            // Check if a different Updater.exe is in the update (the relaunched new one finds itself and goes on)
            string currentExePath = Process.GetCurrentProcess().MainModule.FileName;
            string newExePath = Path.Combine(tempExtractPath, Path.GetFileName(currentExePath));

            // When the rerun copy reaches this check, the extracted updater has the same bytes as
            // itself, so it skips the self-update and goes on to copy files.
            if (File.Exists(newExePath) && !File.ReadAllBytes(newExePath).SequenceEqual(File.ReadAllBytes(currentExePath)))
            {
                Console.WriteLine("Found new Updater version, performing self-update...");
                
                // Create the update script
                string updateScript = CreateUpdateScript(currentExePath, newExePath, targetDir, updateZip, tempExtractPath);
                
                // Execute the script and exit this instance
                Process.Start(new ProcessStartInfo
                {
                    FileName = updateScript,
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
                
                // The game is not launched here, because the rerun updater launches it after
                // copying.
                return;
            }

            // Copy files recursively if no self-update is needed
            if (!CopyFilesRecursively(tempExtractPath, targetDir))
                throw new IOException("Some files could not be copied, the update package is kept");

            // Cleanup
            Directory.Delete(tempExtractPath, true);
            File.Delete(updateZip);

            Console.WriteLine("Update completed successfully!");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
            Console.ReadKey();
            return;
        }

        // Launch the game after successful update
        LaunchGame(targetDir);
    }

    /// <summary>
    /// The script pauses one second so this process can exit and release its file, then swaps the
    /// executable. Because the swap uses `call`, the script waits for the rerun to finish before it
    /// removes the first temp folder and deletes itself.
    /// </summary>
    static string CreateUpdateScript(string currentExePath, string newExePath, string targetDir, string updateZip, string tempPath)
    {
        string scriptPath = Path.Combine(Path.GetTempPath(), "update_script.bat");
        string script = $@"
@echo off
timeout /t 1 /nobreak > nul
del ""{EscapeForBatch(currentExePath)}""
copy ""{EscapeForBatch(newExePath)}"" ""{EscapeForBatch(currentExePath)}""
call ""{EscapeForBatch(currentExePath)}"" ""{EscapeForBatch(updateZip)}"" ""{EscapeForBatch(targetDir)}""
rmdir /s /q ""{EscapeForBatch(tempPath)}""
del ""{EscapeForBatch(scriptPath)}""
";
        File.WriteAllText(scriptPath, script);
        return scriptPath;
    }

    static string EscapeForBatch(string value)
    {
        // Doubling `%` stops cmd from treating parts of a path as variable references, and a null
        // value passes through unchanged.
        return value == null ? value : value.Replace("%", "%%");
    }

    static void LaunchGame(string targetDir)
    {
        string gameExePath = Path.Combine(targetDir, "Areonix.exe");
        Process.Start(new ProcessStartInfo
        {
            FileName = gameExePath,
            UseShellExecute = true
        });
    }

    static bool CopyFilesRecursively(string sourcePath, string targetPath)
    {
        // Directories are created first so that every File.Copy below has its parent folder.
        bool copiedAll = true;
        // Create all directories
        foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
        }

        // Copy all files
        foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
        {
            // For example, temp\abc\data\x.pak becomes target\data\x.pak when the source prefix is
            // swapped for the target.
            string targetFilePath = filePath.Replace(sourcePath, targetPath);
            try
            {
                File.Copy(filePath, targetFilePath, true);
            }
            catch (IOException ex)
            {
                // Log the error but continue with other files
                Console.WriteLine($"Warning: Could not copy {filePath} - {ex.Message}");
                // Only IOException is caught here, and other exceptions reach Main's catch.
                copiedAll = false;
            }
        }
        // A false result makes Main throw, which keeps the archive and the extracted folder.
        return copiedAll;
    }
}
