/*
 * Tests collections both through the SQL classes and through the running program, which is driven
 * by Host commands such as click, pick, type, drag, key and screen. Each test gets its own
 * temporary data folder: the constructor points Application at it before any step, and Dispose
 * quits any started host and then deletes the folder. Collections come from folders made by
 * Folder, from a WebCollectionServer on a free loopback port, or over SFTP from the sshd named by
 * the environment. Assertions read either the screen text or the stored tracks through
 * PlaylistStatic and PlaylistsInfo. Collections are stored before Start, since the program loads
 * them when it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQL;
using UnityEngine;
using Xunit;

// Collections: the SQL classes over Database.db, the web-collection server's replacement and the local sshd
// that .ci/run starts (SFTP_PORT, SFTP_USER, SFTP_PASSWORD; the same defaults as there).
public class CollectionTests : IDisposable
{
    // Under /tmp with the usual modes, so that the sshd user can read its folders.
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "karaoke-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Null until Start runs, so tests that never open the program skip Quit in Dispose.
    /// </summary>
    Host host;

    /// <summary>
    /// UseDataFolder also makes PlayerPrefs reload, so no values stay behind from an earlier test
    /// in the same process.
    /// </summary>
    public CollectionTests() => Application.UseDataFolder(dir);

    public void Dispose()
    {
        // The program is stopped first, so the folder is deleted only after the program using it
        // has quit.
        host?.Quit();
        Directory.Delete(dir, true);
    }

    // The program started on the data folder, its start (the collections' loading) run.
    void Start()
    {
        host = Host.Start(dir);
        host.Wait(1f);
    }

    // The + form of the tab strip, with the folder picked (when given) and the name typed (when given).
    string AddFromForm(string folder, string name = null)
    {
        host.Run("click collection-plus-btn");
        if (folder != null)
        {
            host.Run("pick " + folder);
            host.Run("click folderBtn");
            // Gives the picked folder time to be taken in before the form is sent.
            host.Wait(0.3f);
        }
        if (name != null)
            host.Run("type name " + name);
        host.Run("click send");
        host.Wait(0.5f);
        // The screen is read only after the half-second wait, so it shows the status and tabs that
        // follow the send.
        return host.Run("screen");
    }

    // A folder with the named files (plain text: listing and downloading don't open them).
    string Folder(params string[] names)
    {
        // A six-character random suffix keeps several folders of one test apart;
        // FolderAndEmptyCollectionsFromTheFormBecomeTabs uses this folder name as the collection
        // name.
        string folder = Directory.CreateDirectory(Path.Combine(dir, "songs" + Guid.NewGuid().ToString("N")[..6])).FullName;
        foreach (string name in names)
            File.WriteAllText(Path.Combine(folder, name), "vkz " + name);
        return folder;
    }

    /// <summary>
    /// Falls back to the given default when the variable is unset, so SFTP_PORT gives "2222" by
    /// default.
    /// </summary>
    static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

    [Fact]
    public async Task HttpCollectionListsAndStoresServerTracks()
    {
        // notes.txt is left out and the files come sorted, as the server lists only *.vkz files in
        // ordinal order.
        using var server = new WebCollectionServer(Folder("b.vkz", "a.vkz", "notes.txt"), "user", "secret");
        var playlist = new Playlist(server.Url, "user", "secret", "Web");
        await playlist.LoginAndLoadDataAsync();
        await playlist.InitializePlaylistAsync();

        Assert.True(playlist.complete);
        // The server always answers outdated true, so the collection is marked out of date.
        Assert.True(playlist.playlistInfo.isOutDate);
        Assert.Equal(new[] { ("a", server.Url + "a.vkz"), ("b", server.Url + "b.vkz") }, playlist.list);
        Assert.Equal(playlist.list, await PlaylistStatic.GetTracksAsync("Web"));
        var info = (await PlaylistsInfo.GetAllPlaylistsInfo()).Single(i => i.Name == "Web");
        Assert.Equal((1, server.Url, "user", "secret"), (info.Type, info.Url, info.Login, info.Password));
    }

    [Fact]
    public async Task WrongLoginOrServerDownLeavesListNullAndStoresNothing()
    {
        // Not in a using, because it is disposed partway through so that the second collection
        // meets a closed server.
        var server = new WebCollectionServer(Folder("a.vkz"), "user", "secret");
        var refused = new Playlist(server.Url, "user", "wrong", "Refused");
        await refused.LoginAndLoadDataAsync();
        server.Dispose();
        var down = new Playlist(server.Url, "user", "secret", "Down");
        await down.LoginAndLoadDataAsync();
        await down.InitializePlaylistAsync();

        // Both the refused and the unreachable collection end complete with a null list.
        Assert.All(new[] { refused, down }, p => Assert.True(p.list == null && p.complete));
        Assert.DoesNotContain(await PlaylistsInfo.GetAllPlaylistsInfo(), i => i.Name == "Down");
    }

    [Fact]
    public async Task SftpCollectionListsFolderFiles()
    {
        string folder = Folder("Song = One.vkz", "two.vkz", "cover.jpg"), port = Env("SFTP_PORT", "2222");
        var playlist = new Playlist("127.0.0.1:" + port + folder, Env("SFTP_USER", "karaoke"), Env("SFTP_PASSWORD", "karaoke"), "Sftp", true);
        await playlist.LoginAndLoadDataSFTPAsync();
        var refused = new Playlist("127.0.0.1:" + port, "karaoke", "wrong", "Refused", true);
        await refused.LoginAndLoadDataSFTPAsync();

        string url = $"sftp://127.0.0.1:{port}{folder}/";
        // cover.jpg is left out, and a name with spaces and "=" appears in the URL as it is, with
        // no escaping.
        Assert.Equal(new[] { ("Song = One", url + "Song = One.vkz"), ("two", url + "two.vkz") }, playlist.list);
        Assert.True(refused.list == null && refused.complete);
    }

    [Fact]
    public async Task DownloadAllStoresLocalPathsAndSyncKeepsThemButFollowsTheServer()
    {
        string folder = Folder("kept.vkz", "changed.vkz", "gone.vkz");
        using var server = new WebCollectionServer(folder, "user", "secret");
        async Task<List<Playlist.TrackData>> Load()
        {
            var playlist = new Playlist(server.Url, "user", "secret", "_playlist");
            await playlist.LoginAndLoadDataAsync();
            return playlist.serverTracks;
        }
        await PlaylistStatic.CreateTable("TALMERIO PRO");
        await PlaylistStatic.SyncServerTracks("TALMERIO PRO", await Load());
        // Points basePath inside the test folder before downloading.
        ApplicationData.basePath = Path.Combine(dir, "downloads");
        await PlaylistStatic.DownloadAllHttpFilesAndReplacePath("TALMERIO PRO");
        var downloaded = await PlaylistStatic.GetTracksAsync("TALMERIO PRO");
        // Every stored path now reads back a file with the server file's content.
        Assert.All(downloaded, t => Assert.Equal("vkz " + t.name + ".vkz", File.ReadAllText(t.path)));

        File.Delete(Path.Combine(folder, "gone.vkz"));
        File.WriteAllText(Path.Combine(folder, "new.vkz"), "");
        // A modified time one day ahead makes the server report changed.vkz as newer than the
        // stored copy.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "changed.vkz"), DateTime.UtcNow.AddDays(1));
        await PlaylistStatic.SyncServerTracks("TALMERIO PRO", await Load());

        // After the second sync, changed and new point at the server again, kept keeps its
        // downloaded path and gone is removed.
        Assert.Equal(new[] { ("changed", server.Url + "changed.vkz"), ("kept", downloaded.Single(t => t.name == "kept").path), ("new", server.Url + "new.vkz") },
            (await PlaylistStatic.GetTracksAsync("TALMERIO PRO")).OrderBy(t => t.name));
    }

    [Fact]
    public async Task FolderAndEmptyCollectionsFromTheFormBecomeTabs()
    {
        string folder = Folder("b.vkz", "a.vkz", "c.txt"), name = Path.GetFileName(folder);
        Start();
        AddFromForm(folder);
        // No folder is picked here, so an empty collection named Пустая is made.
        string screen = AddFromForm(null, "Пустая");
        host.Run("click " + name);

        Assert.Contains($"Вкладки: Коллекция [{name}] Избранное Пустая +", screen);
        Assert.Contains("1. a  ☆\n    2. b  ☆\n", host.Run("screen").ReplaceLineEndings("\n"));
        // c.txt in the folder is not stored; only the two .vkz files are.
        Assert.Equal(new[] { ("a", Path.Combine(folder, "a.vkz")), ("b", Path.Combine(folder, "b.vkz")) }, (await PlaylistStatic.GetTracksAsync(name)).OrderBy(t => t.name));
        Assert.Empty(await PlaylistStatic.GetTracksAsync("Пустая"));
    }

    [Fact]
    public async Task RowDraggedOntoTheQueueIsQueued()
    {
        await new Playlist("Песни", Folder("a.vkz", "b.vkz")).InitializePlaylistAsync();
        Start();
        host.Run("drag collection 2 playlist");
        // Dropping a row back on the collection queues nothing, so the queue holds only b.
        host.Run("drag collection 1 collection");

        Assert.Contains("Плейлист (1):\n    1. b  ☆\n", host.Run("screen").ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task DuplicateNameIsRefusedAndTheStoredCollectionKept()
    {
        Start();
        AddFromForm(null, "Одна");
        // The second form has a folder but the same name, and is refused.
        string screen = AddFromForm(Folder("a.vkz"), "Одна");

        Assert.Contains("Статус: База с названием Одна уже существует", screen);
        Assert.Contains("Вкладки: Коллекция [Одна] Избранное +", screen);
        // The first, empty collection stays empty, so nothing from the refused folder was added.
        Assert.Empty(await PlaylistStatic.GetTracksAsync("Одна"));
    }

    [Fact]
    public async Task LocalTracksCollectionTakesAFolderAndIsCleanedOfRepeats()
    {
        string folder = Folder("x.vkz");
        Start();
        host.Run("click collection-collection-btn");
        host.Run("click Настройки");
        host.Run("click Коллекции");
        for (int i = 0; i < 2; i++)
        {
            host.Run("pick " + folder);
            host.Run("click AddFolderKaraoke");
            // Each pass waits until the track count has grown by one and the status reads Ready,
            // so after two passes x is stored twice.
            KaraokeTests.Until(host, () => PlaylistStatic.GetTracksAsync("Tracks").Result.Count == i + 1 && host.scene.ui.statusbarBtn.text == "Ready");
        }
        Assert.Contains("Коллекция (2):\n    1. x  ☆\n    2. x  ☆", host.Run("screen").ReplaceLineEndings("\n"));
        host.Run("click CleanDuplicateKaraoke");
        KaraokeTests.Until(host, () => host.scene.ui.statusbarBtn.text == "Удаление повторов выполненно успешно!");

        Assert.Contains("Коллекция (1):\n    1. x  ☆\n[", host.Run("screen").ReplaceLineEndings("\n"));
        Assert.Equal(new[] { ("x", Path.Combine(folder, "x.vkz")) }, await PlaylistStatic.GetTracksAsync("Tracks"));
    }

    [Fact]
    public async Task FavouriteStarAndCollectionsComeBackAfterRestart()
    {
        // The name "Dr. Who" shows that only the last extension is cut from the file name.
        await new Playlist("Песни", Folder("Dr. Who.vkz")).InitializePlaylistAsync();
        await new Playlist("Пустая").InitializePlaylistAsync();
        Start();
        host.Run("click Песни");
        host.Run("rclick collection 1");
        host.Run("click menuFavourite");
        // Quitting and starting again checks that the star and the collections are stored, not
        // only shown.
        host.Quit();
        Start();
        host.Run("click collection-favoutite-btn");

        string screen = host.Run("screen");
        Assert.Contains("Вкладки: Коллекция Песни [Избранное] Пустая +", screen);
        Assert.Contains("1. Dr. Who  ★", screen);

        host.Run("click Песни");
        host.Run("click collection 1");
        // F3 on the selected row removes the star, as the Избранное tab is then empty.
        host.Run("key F3");
        host.Run("click collection-favoutite-btn");
        Assert.Contains("Коллекция (0):", host.Run("screen"));
    }

    [Fact]
    public async Task TabMenuClearsRefreshesAndDeletesCollections()
    {
        string folder = Folder("a.vkz");
        // Empty login and password, so the server expects the Basic value of ":" alone.
        using var server = new WebCollectionServer(folder, "", "");
        var web = new Playlist(server.Url, "", "", "Веб");
        await web.LoginAndLoadDataAsync();
        await web.InitializePlaylistAsync();
        await new Playlist("Песни", folder).InitializePlaylistAsync();
        await new Playlist("Пустая").InitializePlaylistAsync();
        Start();
        // b.vkz is added after start, so only the refresh can bring it into Веб.
        File.WriteAllText(Path.Combine(folder, "b.vkz"), "");
        host.Run("rclick Веб");
        host.Run("click menuRefresh");
        host.Wait(0.5f);
        host.Run("rclick Песни");
        host.Run("click menuClear");
        host.Run("rclick Пустая");
        host.Run("click menuDeleteCollection");
        host.Wait(0.3f);
        host.Run("click Веб");

        string screen = host.Run("screen");
        Assert.Contains("Вкладки: Коллекция [Веб] Избранное Песни +", screen);
        Assert.Contains("2. b  ⇓ ☆", screen);
        // After the refresh Веб holds a and b.
        Assert.Equal(2, (await PlaylistStatic.GetTracksAsync("Веб")).Count);
        Assert.Empty(await PlaylistStatic.GetTracksAsync("Песни"));
        Assert.DoesNotContain(await PlaylistsInfo.GetAllPlaylistsInfo(), i => i.Name == "Пустая");
        // The deleted collection can no longer be read at all, and reading it throws.
        await Assert.ThrowsAnyAsync<Exception>(() => PlaylistStatic.GetTracksAsync("Пустая"));
    }
}
