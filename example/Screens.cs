// The `screen` command: the window as text — status bar, buttons (* = active), collection tabs ([selected]), search,
// both lists with their marks, karaoke controls, the sizes the resizers and the divider set, the karaoke picture, then
// whatever uGUI is open (dialogs, menus, forms with their places; password, remote, settings, colour picker).
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UButton = UnityEngine.UIElements.Button;

public static class Screens
{
    /// <summary>
    /// Only reads state. Lines always come in the same order; the karaoke-screen and overlay lines
    /// appear only for what is shown.
    /// </summary>
    public static string Show(Scene scene)
    {
        var ui = scene.ui;
        var sb = new StringBuilder();
        // A button that isn't found gives an empty string, so a Row keeps its place with doubled
        // spaces instead of throwing.
        string B(string name) => ui.root.Q<UButton>(name) is UButton b ? Mark(b) : "";
        string Row(params string[] names) => string.Join(" ", names.Select(B));

        sb.AppendLine("── Статус: " + ui.statusbarBtn.text);
        sb.AppendLine(Row("settings-btn", "remote-btn", "secscreen-btn", "karaoke-openfile-btn"));
        sb.AppendLine("Вкладки: " + string.Join(" ", ui.buttonsCollections.Children().OfType<UButton>()
            .Select(b => b.ClassListContains("selected") ? "[" + b.text + "]" : b.text)));
        sb.AppendLine("Поиск: «" + ui.searchField.value + "»" + (Focused(ui, ui.searchField) ? " (фокус)" : ""));
        List(sb, "Коллекция", ui, ui.collectionList);
        sb.AppendLine(Row("playlist-playlist-btn", "playlist-videophone-btn", "playlist-audiocoffee-btn", "playlist-videocoffee-btn"));
        List(sb, "Плейлист", ui, ui.playlistList);
        sb.AppendLine(Row("playlist-stop-btn", "playlist-start-btn", "playlist-next-btn", "playlist-clear-btn"));
        sb.AppendLine($"Караоке: {Row("karaoke-stop-btn", "karaoke-playpause-btn", "karaoke-replay-btn")}  {ui.currentTime.text} "
            + Bar(ui.progressBar) + $" {ui.totalTime.text}  {Row("tempo-minus-btn")} {ui.tempoValue.text} {Row("tempo-plus-btn")}"
            + $"  {Row("tone-minus-btn")} {ui.toneValue.text} {Row("tone-plus-btn")}");
        // The controller may be absent. Then null?.Count > 0 is false, so the sounding volumes are
        // left out.
        var sounding = ApplicationData.KARAOKECONTROLLER?._allAudioObjects;
        sb.AppendLine($"Дорожки: 1: {ui.track1VolumeSlider.value:0.00}  2: {ui.track2VolumeSlider.value:0.00}  3: {ui.track3VolumeSlider.value:0.00}"
            + (sounding?.Count > 0 ? "  (звучат: " + string.Join("  ", sounding.Select(a => $"{a.volume:0.00}")) + ")" : ""));
        // The loop mode is read from the name of the loop button's background texture.
        sb.AppendLine($"Видеофон: {Row("videophone-stop-btn", "videophone-loop-btn", "videophone-next-btn", "videophone-mute-btn")} громкость {ui.videoPhoneSliderVolume.value:0.00}"
            + $" режим {ui.root.Q<UButton>("videophone-loop-btn").style.backgroundImage.value.texture?.name}  {Background(ui)}");
        sb.AppendLine($"Аудиофон: {Row("audiophone-stop-btn", "audiophone-loop-btn", "audiophone-next-btn", "audiophone-mute-btn")} громкость {ui.audioPhoneSliderVolume.value:0.00}");

        // Percentages keep one decimal and other units are rounded to whole pixels: 33.33% gives
        // "33.3%", 250.6 gives "251px".
        string L(StyleLength l) => l.value.unit == LengthUnit.Percent ? $"{l.value.value:0.#}%" : $"{l.value.value:0}px";
        var texture = scene.toCanvas._renderTexture;
        sb.AppendLine($"Размеры: правая панель {L(ui.leftPanel.style.width)}, превью от {L(ui.preview.style.minHeight)}, "
            + $"плейлист {L(ui.collectionPanel.style.height)}, интерфейс {texture?.width}x{texture?.height}");
        sb.AppendLine("Экран караоке:");
        Line(sb, "Название", scene.title.text);
        Line(sb, "Строка 1", Sung(scene.line1.text));
        Line(sb, "Строка 2", Sung(scene.line2.text));
        Line(sb, "Отсчёт", scene.countdown.text);
        // These groups are hidden by fading, so an alpha above zero counts as shown.
        if (scene.nextTrackGroup.alpha > 0) Line(sb, "Далее", scene.nextTrack.text);
        if (scene.logo.color.a > 0) Line(sb, "Логотип", string.IsNullOrEmpty(ApplicationData.logo) ? "(картинка не выбрана)" : System.IO.Path.GetFileName(ApplicationData.logo));
        if (scene.marqueeGroup.alpha > 0) Line(sb, "Бегущая строка", scene.marqueeText.text);
        if (scene.scoreGroup.alpha > 0) Line(sb, "Баллы", scene.score.text);

        // Only direct children of the dialog canvas are listed. The first matching component names
        // the entry, and anything else is reported as a drag.
        foreach (Transform t in scene.dialogCanvas.transform)
        {
            if (!Scene.Visible(t.gameObject)) continue;
            string head = t.GetComponent<Dialog>() ? "Окно" : t.GetComponent<PrefabContextMenu>() ? "Меню"
                : t.GetComponent<AddExtCollectionFromPrefab>() ? "Новая коллекция" : "Перетаскивание";
            sb.AppendLine(head + ": " + Describe(scene, t.gameObject) + $"  (на экране в точке {t.position.x:0}, {t.position.y:0})");
        }
        if (Scene.Visible(scene.passwordCanvas.gameObject)) sb.AppendLine("Пароль настроек: " + Describe(scene, scene.passwordCanvas.gameObject));
        if (Scene.Visible(scene.remoteCanvas.gameObject)) sb.AppendLine("Пульт: " + Describe(scene, scene.remoteCanvas.gameObject));
        if (scene.settingsCanvas.activeInHierarchy)
        {
            // The selected tab is the one whose image has this grey with alpha 1; its text goes in
            // brackets.
            sb.AppendLine("Настройки: " + string.Join(" ", scene.settingsCanvas.transform.Find("TabButtons").GetComponentsInChildren<UnityEngine.UI.Button>()
                .Select(b => b.image.color == new Color(0.84f, 0.84f, 0.84f) ? "[" + TextOf(b.gameObject) + "]" : TextOf(b.gameObject))));
            foreach (Transform tab in scene.settingsCanvas.transform.Find("Tabs"))
                if (tab.gameObject.activeSelf) sb.AppendLine("  " + Describe(scene, tab.gameObject).Replace(" | ", "\n  "));
            sb.AppendLine("  [" + TextOf(scene.settingsCanvas.transform.Find("closeSettings").gameObject) + "]");
        }
        if (scene.colorPickerCanvas.activeInHierarchy) sb.AppendLine("Палитра: " + Describe(scene, scene.colorPickerCanvas));
        return sb.ToString().TrimEnd();
    }

    // What the background preview holds: the video with its time, or the picture's size.
    static string Background(InitUIToolkit ui)
    {
        var shown = ui.videoPreview.style.backgroundImage.value;
        var video = ApplicationData.videoPlayerBackground?.GetComponent<UnityEngine.Video.VideoPlayer>();
        if (shown.renderTexture != null && video != null)
            return $"видео {System.IO.Path.GetFileName(video.url)} {video.time:0.0}/{video.length:0.0} с" + (video.isPlaying ? "" : " пауза");
        return shown.texture != null ? $"картинка {shown.texture.width}x{shown.texture.height}" : "";
    }

    static string Mark(UButton b) => "[" + b.text + (b.ClassListContains("active") ? "*" : "") + (b.ClassListContains("error") ? "!" : "") + "]";

    static bool Focused(InitUIToolkit ui, VisualElement e) => ui.root.focusController.focusedElement == e;

    static string Bar(ProgressBar p)
    {
        float span = p.highValue - p.lowValue;
        // The bar has 20 cells, and the clamp makes out-of-range values fill none or all of them.
        // An empty or reversed range gives an empty bar. For example, range 0–200 with value 50
        // fills 5 cells.
        int n = span > 0 ? Mathf.Clamp((int)((p.value - p.lowValue) / span * 20), 0, 20) : 0;
        return new string('━', n) + new string('─', 20 - n);
    }

    static void List(StringBuilder sb, string title, InitUIToolkit ui, ListView list)
    {
        sb.AppendLine($"{title} ({list.childCount}){(Focused(ui, list) ? " (фокус)" : "")}:");
        int i = 0;
        foreach (var row in list.Children())
        {
            // Missing or empty mark labels are dropped. TrimEnd then removes the trailing spaces
            // of a row without marks.
            string marks = string.Join(" ", new[] { "back-label", "online-label", "favourite-label" }
                .Select(n => row.Q<UnityEngine.UIElements.Label>(n)?.text).Where(t => !string.IsNullOrEmpty(t)));
            // selectedIndex is compared before ++i, so the 0-based selection marks the row
            // numbered from 1: index 0 shows as " >  1.".
            sb.AppendLine($"{(list.selectedIndex == i ? " >" : "  ")}{++i,3}. {row.Q<UnityEngine.UIElements.Label>("name-label")?.text}  {marks}".TrimEnd());
        }
    }

    static void Line(StringBuilder sb, string caption, string text)
    {
        // An empty text gives no line at all.
        if (!string.IsNullOrEmpty(text)) sb.AppendLine($"  {caption}: {Plain(text)}");
    }

    /// <summary>
    /// &lt;br&gt; and line breaks become " / ", then every tag is removed:
    /// "a&lt;br&gt;&lt;b&gt;b&lt;/b&gt;" gives "a / b", and "\r\n" counts as one break.
    /// </summary>
    static string Plain(string text) => Regex.Replace(text, "<br>", "\n").Replace("\r", "").Replace("\n", " / ") is var t ? Regex.Replace(t, "<[^>]*>", "") : text;

    // A lyric line is "<color=past>sung</color><color=future>rest</color>": the sung part is shown in [brackets].
    static string Sung(string text)
    {
        // This matches only when a first colour span is directly followed by another colour tag,
        // and the lazy group stops at the first </color>. For example, "<color=a>La
        // </color><color=b>la</color>" gives "[La ]<color=b>la</color>", which Plain turns into
        // "[La ]la". An empty sung part gets no brackets.
        var m = Regex.Match(text, "^<color=[^>]*>(.*?)</color>(?=<color)");
        return !m.Success ? text : (m.Groups[1].Value.Length > 0 ? "[" + m.Groups[1].Value + "]" : "") + text.Substring(m.Length);
    }

    /// <summary>
    /// Falls back to the object's name when neither it nor an active child has a TMP text.
    /// </summary>
    static string TextOf(GameObject g) => g.GetComponentInChildren<TextMeshProUGUI>()?.text ?? g.name;

    // The visible controls and texts under g, in order: one entry per child (a bare container's children are entries
    // themselves, e.g. the hotkey rows), entries separated by " | ".
    static string Describe(Scene scene, GameObject g)
    {
        var entries = new List<string>();
        void Entries(Transform t)
        {
            foreach (Transform c in t)
            {
                if (!c.gameObject.activeSelf) continue;
                // An object with only its Transform and some children is a bare container, so its
                // children become entries of their own.
                if (c.gameObject.GetComponents<Component>().Length == 1 && c.childCount > 0) { Entries(c); continue; }
                var parts = new List<string>();
                Walk(scene, c, parts);
                if (parts.Count > 0) entries.Add(string.Join(" ", parts));
            }
        }
        Entries(g.transform);
        return string.Join(" | ", entries);
    }

    static void Walk(Scene scene, Transform t, List<string> parts)
    {
        if (!t.gameObject.activeSelf) return;
        var go = t.gameObject;
        // Objects without a caption are labelled by name, captioned ones as "caption (name)".
        scene.captions.TryGetValue(go, out var caption);
        string label = caption != null ? $"{caption} ({go.name})" : go.name;
        // Controls return here without walking their children, so a button's or toggle's own label
        // isn't listed again.
        if (go.GetComponent<UnityEngine.UI.Button>() is UnityEngine.UI.Button b) { parts.Add($"[{Plain(TextOf(go))}]" + (b.interactable ? "" : "(недоступна)")); return; }
        if (go.GetComponent<UnityEngine.UI.Toggle>() is UnityEngine.UI.Toggle tg) { parts.Add($"{(tg.isOn ? "[x]" : "[ ]")} {label}"); return; }
        if (go.GetComponent<TMP_InputField>() is TMP_InputField f) { parts.Add($"{label}: «{f.text}»"); return; }
        // With no options the dropdown shows nothing after the label.
        if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown d) { parts.Add($"{label}: {(d.options.Count > 0 ? d.options[d.value].text : "")}"); return; }
        if (go.GetComponent<UnityEngine.UI.Slider>() is UnityEngine.UI.Slider s) { parts.Add($"{label}: {s.value:0}"); return; }
        // An uncaptioned empty text adds nothing, and an image counts only when it has a caption,
        // shown by its colour. Children's parts follow their parent's.
        if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text && (text.text.Length > 0 || caption != null)) parts.Add(caption != null ? $"{label}: {Plain(text.text)}" : Plain(text.text));
        else if (caption != null && go.GetComponent<UnityEngine.UI.Image>() is UnityEngine.UI.Image img) parts.Add($"{label}: {img.color}");
        foreach (Transform c in t) Walk(scene, c, parts);
    }
}
