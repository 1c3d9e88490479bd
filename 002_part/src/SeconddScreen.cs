/*
 * Picks the monitor that shows canvasSecScreen and turns that view on and off. Start builds the
 * monitor dropdown from Display.displays, restores the choice kept in PlayerPrefs, takes the
 * active window's handle and style through user32, and hooks a double-click on the canvas to
 * ToggleSecondDisplay. For a monitor other than 0, the toggle shows or hides it through
 * DisplayInfo. For monitor 0 it retargets the canvas; when ApplicationData.STANDALONE is false it
 * also saves the window rectangle, goes fullscreen, and later restores style and rectangle in
 * per-frame coroutines. currentScreen, isSecondDisplayActive and the saved window values are
 * shared by all these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UI.Image;

public class SeconddScreen : MonoBehaviour
{
    /// <summary>
    /// Top-left of the main window, read by GetWindowRect before going fullscreen on monitor 0.
    /// RestoreWindowRect puts the window back there.
    /// </summary>
    private int savedX = 0;
    private int savedY = 0;

    private bool isSecondDisplayActive = false;

    [SerializeField] private Canvas canvasSecScreen;
    [SerializeField]
    private Image canvasSecScreenImage;
    [SerializeField]
    private TMP_Dropdown ddChooseScreen;
    /// <summary>
    /// Index into both Display.displays and displayInfos; 0 is the main display.
    /// </summary>
    private int currentScreen = 0;
    /// <summary>
    /// Set when the display count drops to 1 while the view is on, so CheckSecondDisplayStatus
    /// turns the view back on when more displays return.
    /// </summary>
    private bool wasSecondDisplayActiveBeforeDisconnect;


    /// <summary>
    /// Keeps a Display with its system size, read once at construction. The first ShowDisplay
    /// activates it and later calls only restore that size. HideDisplay shrinks it to 1 by 1 at the
    /// origin instead of deactivating it.
    /// </summary>
    private class DisplayInfo
    {
        private int height;
        private int width;
        private Display display;
        private bool isFirst = true;
        public DisplayInfo(Display _display)
        {
            display = _display;
            height = _display.systemHeight;
            width = _display.systemWidth;
        }
        public void ShowDisplay()
        {
            if (isFirst)
            {
                isFirst = false;
                display.Activate();
            }
            display.SetParams(width, height, 0, 0);
        }
        public void HideDisplay()
        {
            display.SetParams(1, 1, 0, 0);
        }

    }

    private int oldScreenWidth = 0;
    private int oldScreenHeight = 0;

    /// <summary>
    /// Width and height for RestoreWindowRect. If GetWindowRect has never succeeded, they stay 1 by
    /// 1 with position 0,0.
    /// </summary>
    private int savedWidth = 1;
    private int savedHeight = 1;
    /// <summary>
    /// Fields are in Win32 RECT order, so the marshaler can fill the struct as GetWindowRect's out
    /// parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // Импортируем функцию GetWindowRect
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);


    /// <summary>
    /// Win32 values: the style index for Get/SetWindowLong and the SetWindowPos flags. NOMOVE,
    /// NOSIZE and NOZORDER together with FRAMECHANGED only make Windows redraw the frame.
    /// </summary>
    const int GWL_STYLE = -16;
    const uint SWP_FRAMECHANGED = 0x0020;
    const uint SWP_NOMOVE = 0x0002;
    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOZORDER = 0x0004;

    /// <summary>
    /// Whatever window is active when Start runs; every user32 call here acts on it.
    /// </summary>
    private IntPtr _mainWindowHandle;
    /// <summary>
    /// Style read in Start. ToggleFullscreenWinFalse and UpdateWindowStyle write it back, dropping
    /// any style change made since.
    /// </summary>
    private int _savedWindowStyle;

    // Импортируем необходимые функции 
    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    private bool firstActivate = true;
    /// <summary>
    /// One entry per Display.displays item at the same index, rebuilt together with the dropdown.
    /// </summary>
    private List<DisplayInfo> displayInfos = new List<DisplayInfo>();

    /// <summary>
    /// Labels are 1-based, so index 0 reads as monitor 1. The saved value is set on the dropdown
    /// before the listener is added, so restoring it does not run OnScreenDropdownChanged.
    /// </summary>
    private void _initScreenDropDown()
    {
        ddChooseScreen.ClearOptions();
        displayInfos.Clear();
        List<string> optionNames = new List<string>();
        for (int i = 0; i < Display.displays.Length; i++)
        {
            optionNames.Add(string.Format("Монитор {0}", i + 1));
            displayInfos.Add(new DisplayInfo(Display.displays[i]));
        }
        ddChooseScreen.AddOptions(optionNames);
        if (PlayerPrefs.HasKey("NumSecondScreen"))
        {
            // The monitor saved last time may be unplugged now: then the last one connected is
            // taken, as the dropdown shows.
            currentScreen = Mathf.Clamp(PlayerPrefs.GetInt("NumSecondScreen"), 0, displayInfos.Count - 1);
        }
        else
        {
            currentScreen = 0;
        }
        ddChooseScreen.value = currentScreen;
        ddChooseScreen.onValueChanged.AddListener(OnScreenDropdownChanged);
    }

    /// <summary>
    /// Hides the old monitor, switches to the new one, shows it if the view is on, and saves the
    /// index. Example with the view on monitor 2 and 0 picked: display 2 shrinks to 1 by 1, the
    /// canvas targets 0, and outside standalone the window goes fullscreen at display 0's system
    /// size.
    /// </summary>
    private void OnScreenDropdownChanged(int value)
    {

        // The saved index may be outside the current display list, so it is range-checked before
        // hiding. Display 0 is the main window's and is never hidden.
        if (currentScreen > 0 && currentScreen < displayInfos.Count)
        {
            displayInfos[currentScreen].HideDisplay();
        }

        // When leaving monitor 0 outside standalone, the coroutine's first step (leaving
        // fullscreen) runs here at once. The style restore follows a frame later.
        if (!ApplicationData.STANDALONE && currentScreen == 0)
        {
            StartCoroutine(KostylDlyaWindowWithBounds());
        }

        currentScreen = value;
        if (isSecondDisplayActive)
        {
            canvasSecScreen.targetDisplay = currentScreen;
            if (currentScreen == 0)
            {
                if (!ApplicationData.STANDALONE)
                {
                    int width = Display.displays[0].systemWidth;
                    int height = Display.displays[0].systemHeight;
                    Screen.SetResolution(width, height, true);
                    Screen.fullScreen = true;
                }
            }
            else
            {
                displayInfos[currentScreen].ShowDisplay();
            }

        }


        PlayerPrefs.SetInt("NumSecondScreen", currentScreen);
        Debug.Log(string.Format("Выбран экран: {0}", currentScreen));
    }
    /// <summary>
    /// Last Screen.fullScreen seen by Update, so Update reacts to a switch rather than to a state.
    /// </summary>
    private bool lastFullScreen;
    /// <summary>
    /// Toggles the view off when only one display is left and remembers that, then toggles it back
    /// on once more than one is connected. With no earlier disconnect, a new display changes
    /// nothing.
    /// </summary>
    private void CheckSecondDisplayStatus()
    {
        // Проверяем, появился ли второй дисплей
        if (Display.displays.Length > 1 && !isSecondDisplayActive && wasSecondDisplayActiveBeforeDisconnect)
        {
            // Включаем второй дисплей, если он был отключен
            wasSecondDisplayActiveBeforeDisconnect = false;
            ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }
        else if (Display.displays.Length <= 1 && isSecondDisplayActive)
        {

            // Отключаем второй дисплей, если он не найден
            wasSecondDisplayActiveBeforeDisconnect = true;
            ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }
    }

    /// <summary>
    /// Input.GetKey is true every frame the key is held, but after the first toggle the flag is
    /// false, so holding Escape does not flip it back. Outside standalone, any move into windowed
    /// mode reapplies the saved window style once per change.
    /// </summary>
    private void Update()
    {

        if (Input.GetKey(KeyCode.Escape))
        {
            if (isSecondDisplayActive && currentScreen == 0)
                ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }

        if (!ApplicationData.STANDALONE)
        {
            if (Screen.fullScreen != lastFullScreen)
            {
                lastFullScreen = Screen.fullScreen;
                if (!Screen.fullScreen)
                {
                    ToggleFullscreenWinFalse();
                }
            }
        }
    }

    /// <summary>
    /// The state flip is chosen by currentScreen. The button, which may be null, only gets its
    /// style class updated at the end.
    /// </summary>
    public void ToggleSecondDisplay(Button _button)
    {
        if (currentScreen != 0)
        {
            if (isSecondDisplayActive)
            {
                displayInfos[currentScreen].HideDisplay();
                UnityEngine.Debug.LogError("Второй дисплей скрыт.");
                isSecondDisplayActive = false;
            }
            else
            {
                // Для второго экрана
                canvasSecScreen.targetDisplay = currentScreen;
                displayInfos[currentScreen].ShowDisplay();
                isSecondDisplayActive = true;

                UnityEngine.Debug.Log("Второй дисплей активирован в полноэкранном режиме, основной дисплей возвращён в оконный режим.");
                // Outside standalone, the main window also leaves fullscreen and gets its saved
                // style back.
                if (!ApplicationData.STANDALONE)
                {
                    StartCoroutine(KostylDlyaWindowWithBounds());
                }
            }
        }
        else
        {

            if (isSecondDisplayActive)
            {
                // An index past every connected display, so the canvas draws on none: with 2
                // displays the target is 3.
                canvasSecScreen.targetDisplay = Display.displays.Length + 1;
                isSecondDisplayActive = false;
                if (!ApplicationData.STANDALONE)
                {
                    StartCoroutine(KostylDlyaWindowRestore());
                }
            }
            else
            {
                if (ApplicationData.STANDALONE)
                {
                    canvasSecScreen.targetDisplay = currentScreen;
                    isSecondDisplayActive = true;
                }
                else
                {
                    // Outer window rectangle in screen coordinates: Left 100 and Right 1380 give a
                    // saved width of 1280. On failure, the earlier saved values stay.
                    if (GetWindowRect(_mainWindowHandle, out RECT rect))
                    {
                        // Вычисляем ширину и высоту окна
                        savedWidth = rect.Right - rect.Left;
                        savedHeight = rect.Bottom - rect.Top;
                        savedX = rect.Left;
                        savedY = rect.Top;
                    }

                    canvasSecScreen.targetDisplay = currentScreen;
                    isSecondDisplayActive = true;
                    int width = Display.displays[0].systemWidth;
                    int height = Display.displays[0].systemHeight;

                    // Fullscreen at display 0's own resolution; the window's earlier size is kept
                    // in the saved fields for RestoreWindowRect.
                    Screen.SetResolution(width, height, true);
                    Screen.fullScreen = true;
                }
            }

            UnityEngine.Debug.LogWarning("Второй дисплей не найден!");
        }
        UpdateButtonColor(_button);
    }

    /// <summary>
    /// Returns the main window to windowed mode with its saved style. Standalone waits a frame,
    /// restores the style, then leaves fullscreen. Otherwise it leaves fullscreen first and
    /// restores the style a frame later.
    /// </summary>
    IEnumerator KostylDlyaWindowWithBounds()
    {
        if (ApplicationData.STANDALONE)
        {
            yield return null;
            ToggleFullscreenWinFalse();
            Screen.fullScreen = false;
        }
        else
        {
            Screen.fullScreen = false;
            yield return null;
            ToggleFullscreenWinFalse();
        }

    }
    /// <summary>
    /// Runs outside standalone only. It leaves fullscreen, restores the style a frame later, and
    /// restores the saved position and size a frame after that, so each step is applied on its own
    /// frame.
    /// </summary>
    IEnumerator KostylDlyaWindowRestore()
    {

        if (ApplicationData.STANDALONE)
        { 
            yield break;
        }
     
        Screen.fullScreen = false;
        yield return null;
        ToggleFullscreenWinFalse();

        yield return null;
        RestoreWindowRect();
    }

    /// <summary>
    /// Clears both classes and adds "active" only while the view is on; "error" is never added
    /// here.
    /// </summary>
    private void UpdateButtonColor(Button _button)
    {
        if (_button == null)
            return;
        _button.RemoveFromClassList("active");
        _button.RemoveFromClassList("error");
        if (isSecondDisplayActive)
        {
            _button.AddToClassList("active");
        }
    }
    /// <summary>
    /// Without SWP_NOMOVE or SWP_NOSIZE, both the saved position and the saved size are applied,
    /// and FRAMECHANGED makes the frame redraw.
    /// </summary>
    public void RestoreWindowRect()
    {
        SetWindowPos(_mainWindowHandle, IntPtr.Zero, savedX, savedY, savedWidth,
                     savedHeight, SWP_FRAMECHANGED);
    }

    /// <summary>
    /// The window handle is taken here, so the game window must be the active one at this point. In
    /// standalone the app is forced fullscreen before lastFullScreen is read, so Update does not
    /// treat that as a change.
    /// </summary>
    void Start()
    {
        ApplicationData.secondScreen = this;
        isSecondDisplayActive = false;
        _initScreenDropDown();
        _mainWindowHandle = GetActiveWindow();
        _savedWindowStyle = GetWindowLong(_mainWindowHandle, GWL_STYLE);

        if (ApplicationData.STANDALONE)
        {
            Screen.fullScreen = true;
        }

        lastFullScreen = Screen.fullScreen;
        AttachDoubleClickHandler();
    }


    /// <summary>
    /// Reuses or adds an EventTrigger on the canvas object and adds a PointerClick entry; each call
    /// adds one more entry.
    /// </summary>
    void AttachDoubleClickHandler()
    {
        EventTrigger eventTrigger = canvasSecScreen.gameObject.GetComponent<EventTrigger>();
        if (eventTrigger == null)
        {
            eventTrigger = canvasSecScreen.gameObject.AddComponent<EventTrigger>();
        }

        EventTrigger.Entry entry = new EventTrigger.Entry
        {
            eventID = EventTriggerType.PointerClick,
            callback = new EventTrigger.TriggerEvent()
        };
        entry.callback.AddListener((data) => { OnPointerClickDelegate((PointerEventData)data); });

        eventTrigger.triggers.Add(entry);
    }
    private float doubleClickThreshold = 0.3f; // Время между кликами для двойного клика
    private float lastClickTime = 0f;

    /// <summary>
    /// Clicks at 10.0 s and 10.2 s are 0.2 s apart, under 0.3, so they make a double click.
    /// lastClickTime then goes to 0, so a third click at 10.35 s starts a new pair. Because
    /// lastClickTime starts at 0, a click in the first 0.3 s of Time.time counts as a double click.
    /// </summary>
    void OnPointerClickDelegate(PointerEventData eventData)
    {
        if (Time.time - lastClickTime < doubleClickThreshold)
        {
            HandleDoubleClick();
            lastClickTime = 0f; // Сброс времени
        }
        else
        {
            lastClickTime = Time.time;
        }
    }

    void HandleDoubleClick()
    {
        ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }

    /// <summary>
    /// Leaves position, size and z-order alone; only the style and the frame change.
    /// </summary>
    public void ToggleFullscreenWinFalse()
    {
        // Восстанавливаем окно
        SetWindowLong(_mainWindowHandle, GWL_STYLE, _savedWindowStyle);
        // Применяем изменения, чтобы Windows перерисовала заголовок окна
        SetWindowPos(_mainWindowHandle, IntPtr.Zero,
                     0, 0, 0, 0,
                     SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Makes the same two calls as ToggleFullscreenWinFalse.
    /// </summary>
    public void UpdateWindowStyle()
    {
        // Восстанавливаем окно
        SetWindowLong(_mainWindowHandle, GWL_STYLE, _savedWindowStyle);
        // Применяем изменения, чтобы Windows перерисовала заголовок окна
        SetWindowPos(_mainWindowHandle, IntPtr.Zero,
                     0, 0, 0, 0,
                     SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
    }
}
