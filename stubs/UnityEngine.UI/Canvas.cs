// Stand-in for Unity's Canvas and CanvasGroup (namespace UnityEngine, shipped with uGUI here): values are kept, nothing is drawn.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public int targetDisplay { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; }
}
