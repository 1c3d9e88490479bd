// Stand-in for the B83.Win32 UnityDragAndDropHook plugin (files dropped on the player's window): the host's `drop`
// command calls Drop, which raises OnDroppedFiles while the hook is installed.
using System.Collections.Generic;

namespace B83.Win32
{
    public struct POINT
    {
        public int x, y;
        public POINT(int x, int y) { this.x = x; this.y = y; }
    }

    public delegate void DroppedFilesEvent(List<string> aPathNames, POINT aDropPoint);

    public static class UnityDragAndDropHook
    {
        static bool installed;
        public static event DroppedFilesEvent OnDroppedFiles;
        public static void InstallHook() => installed = true;
        public static void UninstallHook() => installed = false;

        // Host side: the user drops these files at window point (x, y).
        public static void Drop(List<string> files, int x, int y)
        {
            if (installed) OnDroppedFiles?.Invoke(files, new POINT(x, y));
        }
    }
}
