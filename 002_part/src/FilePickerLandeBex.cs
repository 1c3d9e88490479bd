/*
 * Opens a native file or folder picker on a background task and returns the chosen path with
 * forward slashes. On Windows it uses StandaloneFileBrowser; on macOS it runs osascript with a
 * generated AppleScript and reads the POSIX path from standard output. Any other platform returns
 * an empty string, and so does a cancelled Windows dialog. A fileExt that contains ttf switches
 * both backends to a font filter.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SFB;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class FilePickerLandeBex
{
  
    public static async Task<string> OpenFileDialogAsync(string fileExt = "kfn")
    {
       // Backslashes become forward slashes, so C:\Songs\a.kfn is returned as C:/Songs/a.kfn; an
       // empty result passes through unchanged.
       return (await OpenSystemFileDialogAsync(false, fileExt))?.Replace("\\", "/");
       
    }

    /// <summary>
    /// When choosing a folder, fileExt only decides which macOS script branch is built; neither
    /// folder panel filters by it.
    /// </summary>
    public static async Task<string> OpenFolderDialogAsync(string fileExt = "kfn")
    {
        return (await OpenSystemFileDialogAsync(true, fileExt))?.Replace("\\", "/");
    }

    private static async Task<string> OpenSystemFileDialogAsync(bool chooseFolder, string fileExt)
    {
        string selectedPath = string.Empty;
        
        // Task.Run moves the blocking dialog call off the calling thread, so the awaiting caller
        // is not held while the user picks.
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            selectedPath = await Task.Run(() => OpenWindowsFileDialog(chooseFolder, fileExt));
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            selectedPath = await Task.Run(() => OpenMacFileDialog(chooseFolder, fileExt));
        }

        return selectedPath;
    }

    private static string OpenWindowsFileDialog(bool chooseFolder, string fileExt)
    {
        string[] paths;
        if (chooseFolder)
        {
            paths = StandaloneFileBrowser.OpenFolderPanel("Choose folder", "", false);
        }
        else
        {
            // This is a substring test rather than equality, so any fileExt containing ttf gets
            // the two-filter font dialog (ttf/otf plus all files).
            if (fileExt.Contains("ttf"))
            {
                var extensions = new[]
                {
                    new ExtensionFilter("Font Files", "ttf", "otf"),
                    new ExtensionFilter("All Files", "*")
                };

                paths = StandaloneFileBrowser.OpenFilePanel(
                    "Open File",
                    "",
                    extensions,
                    false
                );
            }
            else
            {
                paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", fileExt, false);    
            }
            
        }

        // Multiselect is false, so only the first entry matters; an empty array means nothing was
        // chosen.
        if (paths.Length > 0)
            return paths[0];

        return "";
    }

    private static string OpenMacFileDialog(bool chooseFolder, string fileExt)
    {
        var outputPath = string.Empty;
        string appleScript;
        if (fileExt.Contains("ttf"))
        {
            // AppleScript для открытия диалогового окна с типами файлов или папок
            appleScript = chooseFolder
                ? "choose folder with prompt \"Выберите папку\""
                : $"choose file with prompt \"Выберите файл шрифта\" of type {{\"public.font\", \"ttf\", \"otf\"}}";
        }
        else
        {
            // Only letters and digits are kept, so .kfn becomes kfn, and quotes or apostrophes
            // that would end the AppleScript string or the single-quoted shell argument are
            // removed.
            var safeExt = new string(fileExt.Where(ch => char.IsLetterOrDigit(ch)).ToArray());
            // AppleScript для открытия диалогового окна с типами файлов или папок
            appleScript = chooseFolder
                ? "choose folder with prompt \"Выберите папку\""
                : $"choose file with prompt \"Выберите файл .{safeExt}\" of type {{\"{safeExt}\"}}";    
        }
        

        // Настройка процесса
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = $"-e 'set theItem to {appleScript}' -e 'POSIX path of theItem'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        // The first -e stores the dialog result and the second prints it as a POSIX path; a
        // failure to start the process is logged and leaves outputPath empty.
        try
        {
            // Запуск процесса и получение результата
            using (Process process = Process.Start(startInfo))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    // Trim removes the newline that follows the printed path.
                    outputPath = reader.ReadToEnd().Trim();
                }
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Ошибка при открытии диалогового окна: " + ex.Message);
        }

        return outputPath;
    }

    /// <summary>
    /// Uses the same osascript pattern as the macOS dialog, but with a script fragment from the
    /// caller that is read asynchronously; any exception returns an empty string instead of
    /// propagating.
    /// </summary>
    public static async Task<string> ExecuteAppleScriptAsync(string script)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = $"-e 'set theItem to {script}' -e 'POSIX path of theItem'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };

        try
        {
            using (Process process = Process.Start(startInfo))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    string result = await reader.ReadToEndAsync();
                    return result.Trim();
                }
            }
        }
        catch
        {
            return string.Empty;
        }
    }
}
