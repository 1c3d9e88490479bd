// Stand-in for the StandaloneFileBrowser plugin (namespace SFB, native file dialogs): a panel answers with the path the
// user typed at the host's prompt (`pick <path>` sets NextAnswer, taken once); with no answer it is cancelled.
using System.Threading;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    public static class StandaloneFileBrowser
    {
        public static string NextAnswer;

        static string[] Answer() => Interlocked.Exchange(ref NextAnswer, null) is { Length: > 0 } path ? new[] { path } : new string[0];
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect) => Answer();
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect) => Answer();
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect) => Answer();
    }
}
