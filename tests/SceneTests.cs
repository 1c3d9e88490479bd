/*
 * Runs the karaoke host the way a person does and checks what its `screen` command prints. One
 * test starts the built program twice as a separate process on the same data folder, so the second
 * run shows what the first one saved. The other tests drive an in-process Host one command at a
 * time and also read its scene objects and ApplicationData directly. Each test gets its own
 * temporary folder through `dir`, and Dispose quits any Host a test started.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The karaoke program as a person runs it: the host's scene with typed commands, checked on what `screen` shows.
public class SceneTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh empty folder and
    /// nothing saved by one test reaches another.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Tests that only use RunProgram leave this null. Settings and the other tests set it, and
    /// RecordedCombination replaces it after quitting the first Host.
    /// </summary>
    Host host;

    /// <summary>
    /// The null check covers tests that never start an in-process Host.
    /// </summary>
    public void Dispose() => host?.Quit();

    // The README's start command: the host program reading typed commands from its input.
    string RunProgram(string input)
    {
        // Input carries the commands, output is returned for the asserts, and the error stream is
        // only drained.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        // The program keeps its data under dir/data, so two calls in one test share what was
        // saved.
        start.ArgumentList.Add(Path.Combine(dir, "data"));
        using var process = Process.Start(start);
        // Reading stderr asynchronously with an empty handler keeps the child from stalling on a
        // full error pipe while this method blocks on stdout.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.StandardInput.Write(input);
        // Closing input gives the program end of input after the last command, which is `quit` in
        // each script.
        process.StandardInput.Close();
        // Output is read to the end before waiting, because waiting first could hang on a full
        // output pipe. The 60-second limit fails the test instead of hanging if the program never
        // exits.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return output;
    }

    [Fact]
    public void StartsWithWelcomeOnceAndShowsWhatTheLastRunLeft()
    {
        string tracks = Directory.CreateDirectory(Path.Combine(dir, "tracks")).FullName;
        File.WriteAllText(Path.Combine(tracks, "Song.vkz"), "");
        File.WriteAllText(Path.Combine(tracks, "Duet·Two.vkz"), "");

        // The first run drops the two-track folder onto the collection, sets font size 64, turns
        // on the break logo and types a marquee text. The second run only opens settings and the
        // logo tab to read those values back.
        string first = RunProgram($"wait 1\nscreen\ndrop collection {tracks}\nwait 1\nclick settings-btn\ntype fontSize 64\n"
            + "click Логотип\nclick logoToggleCoffee\ntype marquee Караоке-бар\nquit\n");
        string second = RunProgram("wait 1\nscreen\nclick settings-btn\nscreen\nclick Логотип\nscreen\nquit\n");

        Assert.Contains("Окно: Добро пожаловать в Vocalise 0.114TALMERIO", first);
        // The welcome window appears on the first start only, so its absence in the second run
        // shows that the first run's state was saved.
        Assert.DoesNotContain("Добро пожаловать", second);
        Assert.Contains("── Статус: Обновление списка треков...", second);
        Assert.Contains("Вкладки: Коллекция [Избранное] +", second);
        Assert.Contains("Коллекция (2):", second);
        Assert.Contains(". Duet·Two  БЭК ★\n", second);
        Assert.Contains(". Song  ★\n", second);
        Assert.Contains("Плейлист (0):", second);
        Assert.Contains("Размер шрифта (fontSize): «64»", second);
        Assert.Contains("[x] Логотип в перерыве (logoToggleCoffee)", second);
        Assert.Contains("Бегущая строка (marquee): «Караоке-бар»", second);
    }

    string Settings(string tab)
    {
        // Opens settings at the given tab and returns that screen. Tests then keep calling
        // host.Run on the same Host.
        host = Host.Start(dir);
        host.realTime = false;
        host.Run("click settings-btn");
        host.Run("click " + tab);
        return host.Run("screen");
    }

    [Fact]
    public void FontSizeMustBeANumber()
    {
        Settings("Экран");
        host.Run("type fontSize крупно");
        string screen = host.Run("screen");
        Assert.Contains("Окно: Внимание! | Требуется ввести положительное число", screen);
        Assert.Contains("Размер шрифта (fontSize): «90»", screen);
        // The rejected text leaves both the stored value and the scene's first lyric line at 90.
        Assert.Equal(90, host.scene.line1.fontSize);
    }

    [Fact]
    public void PictureDurationMustBeANumber()
    {
        Settings("Фон");
        host.Run("type videoPhoneDurationPicture минута");
        string screen = host.Run("screen");
        Assert.Contains("Окно: Внимание! | Значение должно быть положительным числом больше нуля", screen);
        Assert.Contains("Показ картинки, сек (videoPhoneDurationPicture): «300»", screen);
    }

    [Fact]
    public void MarqueeSpeedMustBeANumber()
    {
        Settings("Логотип");
        host.Run("type marqueeSpeed быстро");
        string screen = host.Run("screen");
        Assert.Contains("Окно: Внимание! | Скорость должна быть числом", screen);
        Assert.Contains("Скорость строки (marqueeSpeed): «250»", screen);
    }

    [Fact]
    public void ScorePointsMustBeANumber()
    {
        Settings("Баллы");
        host.Run("type scorePointsTMP сто");
        string screen = host.Run("screen");
        Assert.Contains("Окно: Внимание! | Требуется ввести число 0 - 100", screen);
        Assert.Contains("Баллы (scorePointsTMP): «100»", screen);
    }

    [Fact]
    public void RecordedCombinationActsAndComesBackAfterRestart()
    {
        Settings("Клавиши");
        // The clicked entry shows the old combination, and the key press that follows replaces it.
        // After the restart below, the Избранное entry shows F + LeftControl.
        host.Run("click Alpha1 + RightControl");
        host.Run("key LeftControl+F");
        host.Run("click closeSettings");
        host.Run("click Коллекция");
        // With Коллекция active, the old combination must no longer switch tabs, while the new one
        // moves to Избранное.
        host.Run("key RightControl+Alpha1");
        Assert.Contains("Вкладки: [Коллекция] Избранное +", host.Run("screen"));
        host.Run("key LeftControl+F");
        Assert.Contains("Вкладки: Коллекция [Избранное] +", host.Run("screen"));
        // Settings then starts a new Host on the same folder, so the recorded combination has to
        // come back from what this Host saved.
        host.Quit();

        // ReplaceLineEndings turns platform line ends into "\n" so that the trailing newline in
        // the expected text matches.
        Assert.Contains("  Избранное [F + LeftControl]\n", Settings("Клавиши").ReplaceLineEndings("\n"));
        host.Run("click closeSettings");
        host.Run("click Коллекция");
        host.Run("key LeftControl+F");
        Assert.Contains("Вкладки: Коллекция [Избранное] +", host.Run("screen"));
    }

    [Fact]
    public void WrongAdminPasswordKeepsSettingsClosed()
    {
        Directory.CreateDirectory(Path.Combine(dir, "Persistent"));
        // The saved password makes the settings button open the password panel instead of the
        // settings.
        File.WriteAllText(Path.Combine(dir, "Persistent", "PlayerPrefs.json"), "{\"passwordAdminPanel\":\"1234\"}");
        host = Host.Start(dir);
        host.realTime = false;
        host.Run("click settings-btn");
        var button = host.scene.ui.buttonPasswordAdminPanel;
        // Captures the button's position and color, the two things that the shake after a wrong
        // password changes.
        var look = () => (button.GetComponent<UnityEngine.RectTransform>().anchoredPosition, button.GetComponent<UnityEngine.UI.Image>().color);
        var atRest = look();
        host.Run("type passwordAdminPanelInput 4321");
        host.Run("click Войти");
        string screen = host.Run("screen");
        Assert.Contains("── Статус: Неверный пароль!", screen);
        Assert.DoesNotContain("Настройки:", screen);
        // A second wrong try while the button still shakes: it comes back to where and how it was.
        host.Run("click Войти");
        // After one second, the look must equal the one captured before any wrong try.
        host.Wait(1);
        Assert.Equal(atRest, look());

        // The correct password opens settings at the first tab and hides the password panel.
        host.Run("type passwordAdminPanelInput 1234");
        host.Run("click Войти");
        screen = host.Run("screen");
        Assert.Contains("Настройки: [Экран]", screen);
        Assert.DoesNotContain("Пароль настроек:", screen);
    }

    [Fact]
    public void ASecondDialogOrMenuKeepsTheSearchFocusOff()
    {
        string tracks = Directory.CreateDirectory(Path.Combine(dir, "tracks")).FullName;
        File.WriteAllText(Path.Combine(tracks, "A.vkz"), "");
        File.WriteAllText(Path.Combine(tracks, "B.vkz"), "");
        host = Host.Start(dir);
        host.realTime = false;
        // "Плейлист пуст!" twice: the second dialog replaces the first.
        host.Run("click playlist-start-btn");
        host.Run("click playlist-start-btn");
        // The flag is read after two steps, with the second dialog open.
        host.Step(2);
        Assert.False(ApplicationData.activeSearchfocus);

        host.Wait(2.5f);
        host.Run("drop collection " + tracks);
        // KaraokeTests.Until steps the host until both dropped tracks are listed, so the
        // right-clicks hit existing rows.
        KaraokeTests.Until(host, () => host.scene.ui.collectionList.childCount == 2);
        // Right-clicking the first track and then the second opens a second menu over the first.
        // The focus flag must still be off afterwards.
        host.Run("rclick collection 1");
        host.Run("rclick collection 2");
        host.Step(2);
        Assert.False(ApplicationData.activeSearchfocus);
    }

    [Fact]
    public void SavedMonitorThatIsGoneGivesTheLastOne()
    {
        UnityEngine.Application.UseDataFolder(dir);
        // Saves display number 3 into the data folder's PlayerPrefs before the host starts, so the
        // host reads it on start.
        UnityEngine.PlayerPrefs.SetInt("NumSecondScreen", 3);
        UnityEngine.PlayerPrefs.Save();
        host = Host.Start(dir);
        host.realTime = false;
        host.Run("click secscreen-btn");
        // The saved 3 is not used: after the button is clicked, the second-screen canvas targets
        // display 1.
        Assert.Equal(1, host.scene.secondScreenCanvas.GetComponent<UnityEngine.Canvas>().targetDisplay);
    }
}
