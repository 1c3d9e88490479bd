/*
 * Gives other code one static entry point for hiding the second display or showing all displays.
 * Both public methods forward to private ones that only log that this is not supported in the
 * Editor, so calling them changes no window.
 */
using SQL;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using static ApplicationData;
using UnityEngine.EventSystems;
using QRCoder;
using Cursor = UnityEngine.Cursor;
using Color = UnityEngine.Color;
using UnityEngine.UIElements;
using Toggle = UnityEngine.UIElements.Toggle;
using Button = UnityEngine.UIElements.Button;
using PlayerPrefs = UnityEngine.PlayerPrefs;
using Scrollbar = UnityEngine.UI.Scrollbar;
using Text = UnityEngine.UI.Text;


public static class NativeDisplayController
{
    private static void HideSecondDisplayWindow()
    {
        Debug.Log("Not supported in Editor");
    }

    private static void ShowAllDisplays()
    {
        Debug.Log("Not supported in Editor");
    }

    public static void HideSecondDisplayUnity()
    {
        HideSecondDisplayWindow();
    }

    public static void ShowAllDisplaysUnity()
    {
        ShowAllDisplays();
    }
}
