// The host's part: plays the engine and the desktop for the scripts. Start builds the scene (Scene.Build), the loop
// runs frames of 0.05 s, and Run takes one typed command (see Help) and answers with what it printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using TMPro;
using USlider = UnityEngine.UI.Slider;

public sealed class Host
{
    public const float Frame = 0.05f;
    static Host current;

    public Scene scene { get; private set; }
    public bool quit { get; private set; }
    /// <summary>Frames follow the clock (true) or run at once (false); background work (files, network) needs the clock.</summary>
    public bool realTime = true;

    /// <summary>Starts the program with its data (Database.db, PlayerPrefs) in dataFolder; the log goes to output.</summary>
    public static Host Start(string dataFolder, TextWriter output = null)
    {
        current?.Quit();
        ResetStatics();
        Debug.output = output ?? TextWriter.Null;
        Application.UseDataFolder(dataFolder);
        // As installed: downloads go to a folder beside the data (the scripts' default is a Windows path).
        if (!PlayerPrefs.HasKey("basePath")) PlayerPrefs.SetString("basePath", Path.Combine(Path.GetFullPath(dataFolder), "Downloads"));
        Engine.Init();
        current = new Host();
        current.scene = Scene.Build();
        current.Step();
        current.scene.CloseSettings();
        current.Step(2);
        return current;
    }

    // The scripts' static state (singletons, ApplicationData) back to its values before the first run in this process,
    // as in a new process (collections as new copies of their first content).
    static List<(FieldInfo field, object value)> initial;
    static void ResetStatics()
    {
        initial ??= typeof(ApplicationData).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(f => !f.IsLiteral && !f.IsInitOnly).Select(f => (f, f.GetValue(null))).ToList();
        foreach (var (field, value) in initial)
        {
            object fresh = value;
            if (value is System.Collections.IList list && value is not Array)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(item);
                fresh = copy;
            }
            field.SetValue(null, fresh);
        }
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = null;
        MouseCaptureController.ReleaseMouse(MouseCaptureController.capturedElement);
        SFB.StandaloneFileBrowser.NextAnswer = null;
    }

    /// <summary>Ends the run: OnApplicationQuit, every object destroyed, PlayerPrefs saved.</summary>
    public void Quit()
    {
        if (quit) return;
        quit = true;
        Engine.Quit();
        if (current == this) current = null;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = null;
    }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames && !quit; i++)
        {
            long start = Environment.TickCount64;
            Engine.Step(Frame);
            if (Application.quitRequested) { Quit(); return; }
            int rest = (int)(Frame * 1000) - (int)(Environment.TickCount64 - start);
            if (realTime && rest > 0) Thread.Sleep(rest);
        }
    }

    public void Wait(float seconds) => Step(Math.Max(1, (int)Math.Round(seconds / Frame)));

    /// <summary>Runs one typed command and answers with its text (empty when it has nothing to say).</summary>
    public string Run(string line)
    {
        var parts = (line ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        if (quit) return "Программа завершена";
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            return Do(parts[0].ToLowerInvariant(), arg);
        }
        catch (HostError e) { return e.Message; }
    }

    sealed class HostError : Exception { public HostError(string m) : base(m) { } }

    string Do(string verb, string arg)
    {
        switch (verb)
        {
            case "help": return Help();
            case "screen": return Screens.Show(scene);
            case "quit": Quit(); return "";
            case "wait": Wait(ParseFloat(arg)); return "";
            case "pick": SFB.StandaloneFileBrowser.NextAnswer = arg; return "";
            case "key": Key(arg); return "";
            case "click": Click(arg, 1, 0); break;
            case "dblclick": Click(arg, 2, 0); break;
            case "drag": Drag(arg); break;
            case "rclick": Click(arg, 1, 1); break;
            case "type": Type(arg); break;
            case "drop": Drop(arg); break;
            case "color": Color(arg); break;
            default: throw new HostError("Нет такой команды: " + verb + " (help — список команд)");
        }
        Step();
        return "";
    }

    static float ParseFloat(string s) => TryParseFloat(s, out var f) ? f : throw new HostError("Нужно число: " + s);
    static bool TryParseFloat(string s, out float f) =>
        float.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);

    // "collection" / "playlist": that list of the window.
    ListView List(string name) => name switch { "collection" => scene.ui.collectionList, "playlist" => scene.ui.playlistList, _ => null };

    void Key(string arg)
    {
        var keys = arg.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => Enum.TryParse<KeyCode>(k, true, out var code) ? code : throw new HostError("Нет такой клавиши: " + k)).ToArray();
        if (keys.Length == 0) throw new HostError("key <KeyCode>[+<KeyCode>]");
        Input.Press(keys);
        Step(keys.Length + 1);
    }

    // "collection 3" / "playlist 1": a row (counted from 1) of the list; otherwise a UI Toolkit element or a uGUI object
    // (by its name or the text it shows).
    void Click(string arg, int clicks, int button)
    {
        if (Row(arg) is VisualElement row) { Press(row, clicks, button); return; }
        if (scene.Element(arg) is VisualElement ve) { Press(ve, clicks, button); return; }
        var go = scene.Object(arg) ?? throw new HostError("Не найдено: " + arg);
        for (int i = 0; i < clicks; i++)
            foreach (var h in go.GetComponents<IPointerClickHandler>()) Guard(() => h.OnPointerClick(new PointerEventData(EventSystem.current) { position = Center(go) }));
    }

    // A handler that throws is logged and the program goes on, as Unity's event system does.
    static void Guard(Action handler)
    {
        try { handler(); }
        catch (Exception e) { Debug.LogException(e); }
    }

    VisualElement Row(string arg)
    {
        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 2 || !int.TryParse(p[1], out int n)) return null;
        var list = List(p[0]);
        if (list == null) return null;
        return n >= 1 && n <= list.childCount ? list.ElementAt(n - 1) : throw new HostError("Нет строки " + n + " (строк: " + list.childCount + ")");
    }

    // A press as the panel sends it: pointer and mouse down, up, then the click (clickCount 2 for the second of a double).
    static void Press(VisualElement ve, int clicks, int button)
    {
        var at = ve.worldBound.center;
        for (int c = 1; c <= clicks; c++)
        {
            ve.SendEvent(new PointerDownEvent { position = at, button = button, clickCount = c });
            ve.SendEvent(new MouseDownEvent { mousePosition = at, button = button, clickCount = c });
            ve.SendEvent(new PointerUpEvent { position = at, button = button, clickCount = c });
            ve.SendEvent(new MouseUpEvent { mousePosition = at, button = button, clickCount = c });
            ve.SendEvent(new ClickEvent { position = at, button = button, clickCount = c });
        }
    }

    static Vector2 Center(GameObject go)
    {
        var c = new Vector3[4];
        if (go.transform is RectTransform r) { r.GetWorldCorners(c); return new Vector2((c[0].x + c[2].x) / 2, (c[0].y + c[2].y) / 2); }
        return Vector2.zero;
    }

    // type <field> <text>: a UI Toolkit text field or slider, a TMP input field (then its edit ends), a dropdown
    // (an option's text or number) or a uGUI slider.
    void Type(string arg)
    {
        var p = arg.Split(' ', 2);
        string name = p[0], text = p.Length > 1 ? p[1] : "";
        switch (scene.Element(name))
        {
            case TextField tf: tf.value = text; return;
            case UnityEngine.UIElements.Slider s: s.value = ParseFloat(text); return;
        }
        var go = scene.Object(name) ?? throw new HostError("Не найдено поле: " + name);
        if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
        {
            input.Select();
            input.text = text;
            Guard(() => input.onEndEdit.Invoke(text));
        }
        else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dd)
        {
            int i = dd.options.FindIndex(o => o.text == text);
            int value = i >= 0 ? i : int.TryParse(text, out var n) ? n : throw new HostError("Нет такого пункта: " + text);
            Guard(() => dd.value = value);
        }
        else if (go.GetComponent<USlider>() is USlider sl) { float value = ParseFloat(text); Guard(() => sl.value = value); }
        else throw new HostError("Не поле ввода: " + name);
    }

    // drop <collection|playlist> <path>: the file (or folder) is dropped on the middle of that list.
    void Drop(string arg)
    {
        var p = arg.Split(' ', 2);
        var list = List(p[0]);
        if (list == null || p.Length < 2) throw new HostError("drop <collection|playlist> <путь>");
        var at = list.worldBound.center;
        Guard(() => B83.Win32.UnityDragAndDropHook.Drop(new List<string> { p[1] }, (int)at.x, (int)at.y));
    }

    void Color(string arg)
    {
        var v = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParseFloat).ToArray();
        if (v.Length != 3) throw new HostError("color <r> <g> <b> (0..255 или 0..1)");
        if (v.Any(x => x > 1)) v = v.Select(x => x / 255f).ToArray();
        var picker = UnityEngine.Object.FindObjectsByType<FlexibleColorPicker>(FindObjectsSortMode.None).FirstOrDefault()
            ?? throw new HostError("Палитра не открыта");
        Guard(() => picker.color = new Color(v[0], v[1], v[2], 1f));
    }

    const int DragMoves = 5;

    // drag <from> <to> | drag <from> <dx> <dy> (pixels, dy down): the left button goes down on the source, the mouse
    // moves there in several frames and the button is let go over the target. A row ("collection 2") or UI Toolkit
    // element gets pointer and mouse events (to the element under the mouse, or to the one holding the capture);
    // a uGUI object's nearest drag handlers get begin, drag and end.
    void Drag(string arg)
    {
        var w = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int n = w.Length > 1 && w[0] is "collection" or "playlist" && int.TryParse(w[1], out _) ? 2 : 1;
        if (w.Length <= n) throw new HostError("drag <откуда> <куда> | drag <откуда> <dx> <dy>");
        string from = string.Join(" ", w.Take(n)), to = string.Join(" ", w.Skip(n));
        Vector2? offset = w.Length == n + 2 && TryParseFloat(w[n], out var dx) && TryParseFloat(w[n + 1], out var dy)
            ? new Vector2(dx, dy) : null;
        Input.SetMouseButton(0, true);
        try
        {
            if ((Row(from) ?? scene.Element(from)) is VisualElement ve) DragElement(ve, offset, to);
            else DragObject(scene.Object(from) ?? throw new HostError("Не найдено: " + from), offset, to);
        }
        finally { Input.SetMouseButton(0, false); }
    }

    VisualElement Target(string to) => Row(to) ?? List(to) ?? scene.Element(to) ?? throw new HostError("Не найдено: " + to);

    void DragElement(VisualElement source, Vector2? offset, string to)
    {
        var start = source.worldBound.center;
        var target = offset == null ? Target(to) : null;
        var end = target?.worldBound.center ?? start + offset.Value;
        source.SendEvent(new PointerDownEvent { position = start });
        source.SendEvent(new MouseDownEvent { mousePosition = start });
        Step();
        for (int i = 1; i <= DragMoves; i++)
        {
            var at = start + (end - start) * ((float)i / DragMoves);
            var under = Pick(scene.ui.root, at) ?? scene.ui.root;
            under.SendEvent(new PointerMoveEvent { position = at });
            under.SendEvent(new MouseMoveEvent { mousePosition = at });
            Step();
        }
        var over = target ?? Pick(scene.ui.root, end) ?? scene.ui.root;
        over.SendEvent(new PointerUpEvent { position = end });
        over.SendEvent(new MouseUpEvent { mousePosition = end });
    }

    // The element a press at the point reaches: the last drawn (deepest, last child) shown one whose rectangle holds it.
    static VisualElement Pick(VisualElement e, Vector2 at)
    {
        if (e.style.display.value == DisplayStyle.None || !e.worldBound.Contains(at)) return null;
        foreach (var c in e.Children().Reverse()) if (Pick(c, at) is VisualElement hit) return hit;
        return e.pickingMode == PickingMode.Ignore ? null : e;
    }

    void DragObject(GameObject source, Vector2? offset, string to)
    {
        var start = Center(source);
        var end = offset is Vector2 d ? start + new Vector2(d.x, -d.y) : Center(scene.Object(to) ?? throw new HostError("Не найдено: " + to));
        T[] On<T>() => (source.transform.GetComponentInParent<T>() as Component)?.gameObject.GetComponents<T>() ?? Array.Empty<T>();
        var data = new PointerEventData(EventSystem.current) { position = start };
        Step();
        foreach (var h in On<IBeginDragHandler>()) Guard(() => h.OnBeginDrag(data));
        for (int i = 1; i <= DragMoves; i++)
        {
            data.position = start + (end - start) * ((float)i / DragMoves);
            foreach (var h in On<IDragHandler>()) Guard(() => h.OnDrag(data));
            Step();
        }
        foreach (var h in On<IEndDragHandler>()) Guard(() => h.OnEndDrag(data));
    }

    string Help() => string.Join("\n",
        "Команды:",
        "  key <KeyCode>[+<KeyCode>]       нажать клавиши (например key F5, key RightControl+Alpha1: первую держать, затем нажать вторую)",
        "  click <имя|текст>               нажать кнопку окна (UI Toolkit) или настроек (uGUI); click collection <n> / playlist <n> — строка списка",
        "  dblclick <имя> | <список> <n>    двойной щелчок",
        "  rclick <collection|playlist> <n> правый щелчок по строке (контекстное меню); rclick <вкладка> — меню вкладки",
        "  type <поле> <текст>             ввести текст в поле (ввод завершается), выбрать пункт списка, задать ползунок",
        "  pick <путь>                     ответ следующего окна выбора файла или папки",
        "  drop <collection|playlist> <путь> перетащить файл или папку на список",
        "  drag <откуда> <куда>            перетащить мышью: строку (collection 2) в список или строку (playlist),",
        "  drag <откуда> <dx> <dy>         элемент окна или настроек на dx, dy пикселей (dy вниз): ResizerBtwPanels,",
        "                                  ResizerBtwPreview, ResizerBtwLists, Divider, MovingPanel (окно сообщения)",
        "  color <r> <g> <b>               выбрать цвет в открытой палитре",
        "  wait <секунды>                  подождать",
        "  screen                          показать экран",
        "  quit                            выйти",
        "Кнопки окна: " + string.Join(", ", scene.ButtonNames()),
        "Кнопки и поля настроек (когда настройки открыты: click settings-btn): " + string.Join(", ", scene.SettingsNames()),
        "Горячие клавиши: " + scene.Hotkeys());
}
