/*
 * Manages a karaoke track collection view and an in-memory playlist view, both built with UI
 * Toolkit ListViews. At Start it reads the Favourites and Tracks tables and every other recorded
 * collection from SQLite through the SQL helpers, then brings HTTP and SFTP collections in line
 * with their servers. The collection view shows either the current Playlist or a search-filtered
 * copy of it, and the playlist view shows _allTracksPlaylist. Both views use the same row layout
 * but bind it differently. Pointer callbacks on collection rows handle selection, double-click
 * start, right-click menus and dragging a track onto the playlist with a uGUI ghost object,
 * converting between panel and screen coordinates through uiScale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using SQL;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Longest gap in seconds between two left presses on the same row index that
    /// OnPointerDownEvent still treats as a double-click.
    /// </summary>
    private const float DoubleClickTime = 0.3f;
    /// <summary>
    /// Set in Start from Application.dataPath. CreateDatabase and RemoveDuplicatePathsAsync open
    /// their own connections with it, so they must not run before Start has set it.
    /// </summary>
    private string connectionString;
    public ListView _listViewCollection;
    public ListView _listViewPlaylist;
    private TextField _searchField;
    private VisualElement _root;
    /// <summary>
    /// The collection the view is bound to. AddFolderKaraoke, ClearCurrentCollection, the delete
    /// menu action and drops onto the collection all write to it. ShowContextMenu compares it by
    /// reference with _allTracksFavourite.
    /// </summary>
    public Playlist _currentCollection;
    public GameObject gameObjectUIDOC;
    /// <summary>
    /// Backed by the "Tracks" table. Start builds it, and CleanDuplicateKaraoke reloads it after
    /// duplicates are removed.
    /// </summary>
    public Playlist _allTracksCollection;

    /// <summary>
    /// The playlist queue lives only in memory; nothing here writes it to the database. The same
    /// track may appear more than once, and RemoveTrackFromPlaylist removes entries by position.
    /// </summary>
    public List<(string name, string path)> _allTracksPlaylist = new List<(string name, string path)>();
    
    /// <summary>
    /// Backed by the "Favourites" table. Row binding tests membership with Contains on the (name,
    /// path) pair, so a star shows only when both name and path match exactly.
    /// </summary>
    public Playlist _allTracksFavourite;
    
    /// <summary>
    /// Set after the first InitializeListViewCollection has wired the ListView callbacks; later
    /// calls only rebind data.
    /// </summary>
    private bool _isListViewCollectionInitialized = false;
    /// <summary>
    /// Same role as the flag above, for the playlist view.
    /// </summary>
    private bool _isListViewPlaylistInitialized = false;
    /// <summary>
    /// Path and row index of the last left press. It is cleared after a double-click fires, so a
    /// third quick press begins a new pair instead of starting the track again.
    /// </summary>
    private (string path, int index)? _lastClickedData;
    
    [SerializeField] private GameObject _dragGhostPrefab;
    /// <summary>
    /// A single ghost instance is created in InitializeDragGhost and reused for every drag; it is
    /// only shown and hidden, never recreated.
    /// </summary>
    private GameObject _currentDragGhost;
    /// <summary>
    /// StartDrag writes the track name into element 0 and the path into element 1, when the ghost
    /// prefab has that many text components.
    /// </summary>
    private TextMeshProUGUI[] _dragGhostTexts;
    /// <summary>
    /// The row that captured the mouse on a left press. It stays null while no press is in
    /// progress, and ResetDrag sets it back to null.
    /// </summary>
    private VisualElement _draggedItem;
    /// <summary>
    /// Becomes true only after the pointer has moved more than 10 panel units from _dragStartPos
    /// while the button is held.
    /// </summary>
    private bool _isDragging;
    private Vector2 _dragStartPos;
    
    public GameObject contextMenuPrefab;
    public Transform dialogTransform;
    [SerializeField] private GameObject playlistItemContextMenuPrefab;
    
    /// <summary>
    /// Time.realtimeSinceStartup of the last left press, compared with DoubleClickTime.
    /// </summary>
    private float _lastClickTime;
    
    /// <summary>
    /// Panel-to-screen factor, set in Start to Screen.dpi / 96. At 144 dpi it is 1.5, so panel x
    /// 100 becomes screen x 150.
    /// </summary>
    private float uiScale = 1.0f;

    /// <summary>
    /// The search result currently bound to the collection view, or null when the full collection
    /// is shown. The Load and Update methods reset it to null when they switch collections, so
    /// RemoveTrack does not edit a filter from an earlier collection.
    /// </summary>
    private List<(string name, string path)> filteredTracks;
    
    [SerializeField]
    private GameObject dialogPrefab;

    [SerializeField] private GameObject prefabFormAddExt;
    
    
    /// <summary>
    /// Toggles favourite state. It decides from the row's "fav" class, not from
    /// _allTracksFavourite, then updates the Favourites table, the in-memory list and the label, in
    /// that order. Each database call is awaited before memory or label change, so if it throws,
    /// the row keeps its old state. Because the method is async void, that exception does not reach
    /// the caller.
    /// </summary>
    public async void AddTrackToFavourite(string name, string path, VisualElement item)
    {
        Label label = item.Q<Label>("favourite-label");
        if (label.ClassListContains("fav")) //is favourite
        {
            await SQL.PlaylistStatic.DeleteTrack("Favourites", path);
            // List.Remove drops only the first tuple equal to (name, path).
            _allTracksFavourite.list.Remove((name, path));
            label.text = "☆";
            label.RemoveFromClassList("fav");
        }
        else
        {
            await SQL.PlaylistStatic.AddTracks("Favourites",name, path);
            _allTracksFavourite.list.Add((name, path));
            label.text = "★";
            label.AddToClassList("fav");
        }
    }
    
    /// <summary>
    /// Switches the view to the whole Tracks collection. Setting filteredTracks to null drops any
    /// search result; this method does not touch the search field.
    /// </summary>
    public void LoadLocalCollection()
    {
        _listViewCollection.itemsSource = _allTracksCollection.list;
        _currentCollection = _allTracksCollection;
        filteredTracks = null;
        _listViewCollection.Rebuild();
    }
    
    /// <summary>
    /// Searches the external collections by name and switches to the first match. When no name
    /// matches, the view and _currentCollection stay as they were.
    /// </summary>
    public void UpdateViewFromExternalCollections(string nameCollection)
    {
        foreach (Playlist kl in ApplicationData.globalKaraokeLists)
        {
            if (kl.playlistInfo.Name == nameCollection)
            {
                Debug.Log("Переключаюсь на коллекцию: " + nameCollection);
                _listViewCollection.itemsSource = kl.list;
                _currentCollection = kl;
                filteredTracks = null;
                _listViewCollection.Rebuild();
                return;
            }
        }
    }
    
    /// <summary>
    /// Same switch as LoadLocalCollection, aimed at the Favourites playlist.
    /// </summary>
    public void LoadFavouriteCollection()
    {
        _listViewCollection.itemsSource = _allTracksFavourite.list;
        _currentCollection = _allTracksFavourite;
        filteredTracks = null;
        _listViewCollection.Rebuild();
    }
    
    
    /// <summary>
    /// Asks for a folder, collects every .vkz file beneath it and inserts those files into the
    /// current collection's table. It then reloads the in-memory list from that table, so the list
    /// matches the database rather than the file scan. On any exception the status line shows a
    /// failure text and the list is not reloaded. The view is refreshed in both cases.
    /// </summary>
    public async void AddFolderKaraoke() //добавить папку с данными в текущую коллекцию.
    {
        if (ApplicationData.StringInfo != null)
        {
            ApplicationData.StringInfo.text = "Добавление коллекции";
        }
        try
        {
            string path = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");
            // FindAllVkzFiles reports a search failure with its own dialog and returns an empty
            // list, so the steps below still run with no files.
            List<string> listVkzFiles = FindAllVkzFiles(path);
            var progress = new Progress<(int current, int total)>(report =>
            {
                // Integer percentage: 3 of 8 gives 300 / 8 = 37.
                ApplicationData.StringInfo.text = $"Добавление базы {(report.current * 100 / report.total)}%";
            });
            await SQL.PlaylistStatic.AddTracks(_currentCollection.playlistInfo.Name, listVkzFiles);
            
            // Clear plus AddRange keeps the same List object, which the ListView may hold as its
            // itemsSource.
            _currentCollection.list.Clear();
            _currentCollection.list.AddRange(await SQL.PlaylistStatic.GetTracksAsync(_currentCollection.playlistInfo.Name));
            ApplicationData.StringInfo.text = "Ready";
            
        }
        catch (Exception e)
        {
            ApplicationData.StringInfo.text = "Не удалось добавить папку";
            Debug.LogError($"{e.Message}");
        }
        
        InitializeListViewCollection();
    }
    
    /// <summary>
    /// Deletes rows in the Tracks table that repeat a path, keeping the lowest id for each path,
    /// then reloads _allTracksCollection from the table. It always works on "Tracks", whatever
    /// collection is current. On failure the in-memory list is left as it was.
    /// </summary>
    public async void CleanDuplicateKaraoke()
    {
        if (ApplicationData.StringInfo != null)
        {
            ApplicationData.StringInfo.text = "Очистка базы от повторов. Ожидайте...";
        }
        
        try
        {
            await RemoveDuplicatePathsAsync("Tracks");
            _allTracksCollection.list.Clear();
            _allTracksCollection.list.AddRange(await SQL.PlaylistStatic.GetTracksAsync("Tracks"));
            ApplicationData.StringInfo.text = "Удаление повторов выполненно успешно!";
        }
        catch
        {
            ApplicationData.StringInfo.text = "Ошибка при очистке от повторов";
        }
        
        InitializeListViewCollection();
    }

    /// <summary>
    /// Order matters here. The connection string must be set before any direct SQLite use, the
    /// ghost must exist before a drag, and both tables and info rows must be created before they
    /// are read. External collections must load before the current collection is chosen, and the
    /// view is initialised only after that, because RefreshListViewCollectionContent reads
    /// _currentCollection.
    /// </summary>
    private async void Start()
    {
        // uiScale assumes 96 dpi as the 1:1 panel scale. Screen.dpi can be 0 on some platforms,
        // which would make ScreenToPanel divide by zero, so the scale is 1 there.
        uiScale = Screen.dpi > 0 ? Screen.dpi / 96f : 1f;
        
        // Publishes this instance globally so other components can reach it through
        // ApplicationData.
        ApplicationData.collectionController = this;
        
        _root = InitUIToolkit.Instance.root;
        _searchField = InitUIToolkit.Instance.searchField;
        _listViewCollection = InitUIToolkit.Instance.collectionList;
        _listViewPlaylist = InitUIToolkit.Instance.playlistList;

        // "URI=file:" is the connection string form Mono.Data.Sqlite accepts. The database file
        // lives under the application's data path.
        connectionString = "URI=file:" + Application.dataPath + "/Database.db";

        InitializeDragGhost();

        // These calls run on every launch, so they run against a database that may already contain
        // these tables and info rows.
        await SQL.PlaylistStatic.CreateTable("Favourites");
        await SQL.PlaylistsInfo.AddPlaylistInfo("Favourites", 0);
        // The favourites info object is built here with type 0 rather than read back from the
        // playlists info table.
        PlaylistInfo favouritesInfo = new PlaylistInfo("Favourites", 0);
        List<(string name, string path)> favouriteTracks = await SQL.PlaylistStatic.GetTracksAsync("Favourites");
        _allTracksFavourite = new Playlist( favouritesInfo, favouriteTracks);
        await SQL.PlaylistStatic.CreateTable("Tracks");
        await SQL.PlaylistsInfo.AddPlaylistInfo("Tracks", 0);
        _allTracksCollection = new Playlist(new PlaylistInfo("Tracks", 0), await SQL.PlaylistStatic.GetTracksAsync("Tracks"));

        Debug.Log("1--- InitializeExtCollections");
        await InitializeExtCollections();
        // The first external collection becomes the default view. When there are none, Favourites
        // is shown instead.
        if (ApplicationData.globalKaraokeLists.Count > 0)
        {
            _currentCollection = ApplicationData.globalKaraokeLists[0];
            Debug.Log("2--- CurrentCollection = DEMO");
        }
        else
        {
            _currentCollection = _allTracksFavourite;
            Debug.Log("2--- CurrentCollection = FAV");
        }
        

        Debug.Log("3--- UpdateViewFromExternalCollections");
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
        Debug.Log("4--- UpdateViewFromExternalCollections");
        // The first call wires the ListView; each later call in this method only rebinds it to
        // _currentCollection.list.
        InitializeListViewCollection();
        
        
        Debug.Log("5--- UpdateWebKaraokeLists");
        ApplicationData.StringInfo.text = "Обновление списка треков...";
        // Server sync starts after the view already shows local data. Each remote collection is
        // replaced in place as its sync completes.
        await UpdateWebKaraokeLists();
        
        Debug.Log("6--- DownloadAllHttpFilesAndReplacePath");
        
        // Standalone builds download the HTTP tracks of the named collection and rewrite their
        // stored paths. Other builds hand over to the updater instead.
        if (ApplicationData.STANDALONE)
        {
            ApplicationData.StringInfo.text = "Загрузка новых треков...";
            await PlaylistStatic.DownloadAllHttpFilesAndReplacePath("TALMERIO PRO");
        }
        else
        {
            ApplicationData.gameUpdater.CheckAndAutoUpdateIfNeeded();
        }
        
        
        // A final rebind so the view shows any paths the download step changed in memory.
        InitializeListViewCollection();
        
    }
    
    /// <summary>
    /// Loads every collection in the playlists info table except Tracks and Favourites, with its
    /// tracks, into ApplicationData.globalKaraokeLists, in the order GetAllPlaylistsInfo returns
    /// them. It appends to the global list and does not clear it first.
    /// </summary>
    private async Task InitializeExtCollections() // Вызывается 1 раз в самом начале загрузки приложения
    {
        List<PlaylistInfo> allCollectionsInfo = await PlaylistsInfo.GetAllPlaylistsInfo();
        foreach (var collectionInfo in allCollectionsInfo)
        {
            if (collectionInfo.Name != "Tracks" && collectionInfo.Name != "Favourites")
            {
                Debug.Log("Найдена таблица " + gameObject.name);
                Debug.Log("Инициализцаия");
                List<(string name, string path)> tracks = await SQL.PlaylistStatic.GetTracksAsync(collectionInfo.Name);
                var playlist = new Playlist(collectionInfo,tracks);
                ApplicationData.globalKaraokeLists.Add(playlist);
            }
        }
    }
    
    /// <summary>
    /// Goes through the external collections one at a time. For each one that is not local, it
    /// fetches the remote listing, passes it to SyncServerTracks for that collection's table, and
    /// reloads the in-memory list from the table. A failed fetch or null data skips that collection
    /// and leaves its table and list unchanged. A sync exception is logged and the loop moves on to
    /// the next collection.
    /// </summary>
    private async Task UpdateWebKaraokeLists()// Вызывается 1 раз в самом начале загрузки приложения и каждое обновление
    {

            // Для внешних коллекций
            
            foreach (var karaokeList in ApplicationData.globalKaraokeLists)
            {
                // Type 0 is local, Type 1 is loaded over HTTP and Type 2 over SFTP. Any other
                // non-zero type leaves loadedPlaylist null, and that list is skipped.
                if (karaokeList.playlistInfo.Type != 0)
                {
                    Playlist loadedPlaylist = null;

                    if (karaokeList.playlistInfo.Type == 1)
                    {

                        // HTTP collections connect with the stored URL, login and password, then
                        // load their listing.
                        loadedPlaylist = new Playlist(karaokeList.playlistInfo.Url,
                            karaokeList.playlistInfo.Login, karaokeList.playlistInfo.Password, "_playlist");
                        await loadedPlaylist.LoginAndLoadDataAsync();

                    }
                    else if (karaokeList.playlistInfo.Type == 2)
                    {


                        // The extra true argument selects the SFTP form of the Playlist
                        // constructor, which LoginAndLoadDataSFTPAsync then uses.
                        loadedPlaylist = new Playlist(
                            karaokeList.playlistInfo.Url,
                            karaokeList.playlistInfo.Login,
                            karaokeList.playlistInfo.Password,
                            "_playlist",
                            true
                        );

                        await loadedPlaylist.LoginAndLoadDataSFTPAsync();

                    }
                    
                    if (loadedPlaylist == null || loadedPlaylist.list == null)
                    {
                        Debug.LogWarning("Не удалось получить список " + karaokeList.playlistInfo.Name + "; локальная БД не изменена");
                        continue;
                    }
                    
                    List<Playlist.TrackData> serverData;
                    // HTTP listings provide serverTracks, which carry modified_at. SFTP listings
                    // only give (name, path) pairs, so they are converted with modified_at set to
                    // null.
                    if (karaokeList.playlistInfo.Type == 1)
                    {
                        serverData = loadedPlaylist.serverTracks;
                    }
                    else
                    {
                        serverData = loadedPlaylist.list.Select(t => new Playlist.TrackData { name = t.name, path = t.path, modified_at = null}).ToList();
                    }

                    if (serverData == null)
                    {
                        Debug.LogWarning("Пустой/некорректный ответ " + karaokeList.playlistInfo.Name + "; синхронизация пропущена");
                        continue;
                    }
                    
                    try
                    {
                        await SQL.PlaylistStatic.SyncServerTracks(
                            karaokeList.playlistInfo.Name,
                            serverData
                        );
                        
                        List<(string name, string path)> tracks = await SQL.PlaylistStatic.GetTracksAsync(karaokeList.playlistInfo.Name);
                        // The list is replaced only when the read returns data. Clear plus
                        // AddRange keeps the List object that the ListView may have bound.
                        if (tracks != null)
                        {
                            karaokeList.list.Clear();
                            karaokeList.list.AddRange(tracks);
                            // The view is refreshed inside the loop, so each collection updates as
                            // soon as its own sync finishes.
                            InitializeListViewCollection();
                        }
                        
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"Ошибка синхронизации {karaokeList.playlistInfo.Name}: {e}");
                    }
                    
                    loadedPlaylist = null;
                    
                }
            }
    }

    /// <summary>
    /// The first call sets single selection, the row factory and binder, and dynamic row height,
    /// then hooks the search field. Later calls only rebind items to _currentCollection.list.
    /// </summary>
    public void InitializeListViewCollection(){
        if (_isListViewCollectionInitialized)
        {
            RefreshListViewCollectionContent();
            return;
        }
        
        _listViewCollection.selectionType = SelectionType.Single;
        _listViewCollection.makeItem = CreateTrackCollectionItem;
        _listViewCollection.bindItem = BindTrackCollectionItem;
        _listViewCollection.virtualizationMethod = CollectionVirtualizationMethod.DynamicHeight;

        // Unregistering first means a repeated call cannot attach a second search handler.
        _searchField.UnregisterCallback<ChangeEvent<string>>(OnSearchFieldChanged);
        _searchField.RegisterCallback<ChangeEvent<string>>(OnSearchFieldChanged);

        RefreshListViewCollectionContent();
        _isListViewCollectionInitialized = true;
    }

    /// <summary>
    /// Follows the same one-time wiring pattern for the playlist view. Rows come from the same
    /// factory as the collection, but BindTrackPlaylistItem fills only the name and star, so the
    /// back and online labels keep their empty defaults.
    /// </summary>
    public void InitializeListViewPlaylist(bool scrollToLast = false)
    {
        if (_isListViewPlaylistInitialized)
        {
            RefreshListViewPlaylistContent(scrollToLast);
            return;
        }
        
        _listViewPlaylist.selectionType = SelectionType.Single;
        _listViewPlaylist.makeItem = CreateTrackCollectionItem;
        _listViewPlaylist.bindItem = BindTrackPlaylistItem;
        _listViewPlaylist.virtualizationMethod = CollectionVirtualizationMethod.DynamicHeight;
        
        RefreshListViewPlaylistContent(scrollToLast);
        _isListViewPlaylistInitialized = true;
    }

    private void RefreshListViewPlaylistContent(bool scrollToLast)
    {

            // Rebind and Rebuild recreate the visible rows from the current contents of
            // _allTracksPlaylist.
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            _listViewPlaylist.Rebuild();
            
            
            if (scrollToLast)
            {
                _listViewPlaylist.ScrollToItem(_allTracksPlaylist.Count);
            }
            else
            {
                _listViewPlaylist.ScrollToItem(_allTracksPlaylist.Count);
            }
    }

    /// <summary>
    /// Rebinds the view to the full current collection. filteredTracks is not reset here, so it
    /// keeps whatever the last search produced.
    /// </summary>
    private void RefreshListViewCollectionContent() //METHOD TO UPDATE COLLECTION
    {
        Debug.Log(_currentCollection.playlistInfo.Name);
        _listViewCollection.itemsSource = _currentCollection.list;
        _listViewCollection.Rebuild();
    }

    /// <summary>
    /// Clears only the in-memory queue; no table is touched.
    /// </summary>
    public void ClearPlaylist()
    {
        _allTracksPlaylist.Clear();
        InitializeListViewPlaylist(true);
    }
    /// <summary>
    /// Empties the in-memory list first, then the table. The view refresh waits until the table
    /// clear completes.
    /// </summary>
    public async void ClearCurrentCollection()
    {
        _currentCollection.list.Clear();
        await SQL.PlaylistStatic.ClearTable(_currentCollection.playlistInfo.Name);
        InitializeListViewCollection();
    }

    /// <summary>
    /// Handles files and folders dropped onto the window from outside. The drop point is converted
    /// to panel coordinates and tested against the bounds of both lists. A folder is searched for
    /// .vkz files, and a plain file is accepted when its path contains ".vkz" or ".VKZ". Files over
    /// the playlist are appended to the queue; files over the collection go into its table and its
    /// in-memory Playlist. Drops outside both lists are ignored.
    /// </summary>
    public void OnDragDrop(List<string> listPath, Vector3 point)
    {
        // ScreenToPanel divides by uiScale: at 1.5, a root-local point (300, 150) becomes (200,
        // 100) before the bounds test.
        Vector2 panelPos = ScreenToPanel(_root.WorldToLocal(point));

        bool isOverPlaylist = _listViewPlaylist.worldBound.Contains(panelPos);
        bool isOverViewList = _listViewCollection.worldBound.Contains(panelPos);
        
        foreach (string path in listPath)
        {
            if (Directory.Exists(path))
            {
                if (isOverPlaylist)
                {
                    // Each file found is queued under its file name without the extension, e.g.
                    // "C:/k/Song.vkz" is queued as "Song".
                    List<string> vkzFiles = ApplicationData.FindAllExtFiles(path, "vkz");
                    foreach (string vkzPath in vkzFiles)
                    {
                        AddToPlaylist(Path.GetFileNameWithoutExtension(vkzPath),vkzPath);
                    }
                }
                else if(isOverViewList)
                {
                    List<string> vkzFiles = ApplicationData.FindAllExtFiles(path, "vkz");
                    SQL.PlaylistStatic.AddTracks(_currentCollection.playlistInfo.Name, vkzFiles);
                    _currentCollection.AddTracks(path);
                    InitializeListViewCollection();
                }
            }
            else if (File.Exists(path))
            {
                if (isOverPlaylist)
                {
                    // The test matches only all-lowercase or all-uppercase forms, so a path with
                    // ".Vkz" is not accepted.
                    if (path.Contains(".vkz") || path.Contains(".VKZ"))
                    {
                        AddToPlaylist(Path.GetFileNameWithoutExtension(path),path);
                    }
                }
                else if(isOverViewList)
                {
                    if (path.Contains(".vkz") || path.Contains(".VKZ"))
                    {
                        // A single file is wrapped in a one-item list so the same list-based
                        // AddTracks calls can be used.
                        List<string> vkzFiles = new List<string>{path};
                        SQL.PlaylistStatic.AddTracks(_currentCollection.playlistInfo.Name, vkzFiles);
                        _currentCollection.AddTracks(vkzFiles);
                        InitializeListViewCollection();
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Runs a new search each time the search text changes.
    /// </summary>
    private async void OnSearchFieldChanged(ChangeEvent<string> evt)
    { 
        await SearchTracksAsync(evt.newValue);
    } 
    /// <summary>
    /// Builds one row: a name label that shrinks and shows an ellipsis when too long, and a fixed
    /// 80-unit box with three labels that binding finds by name (back 40, online 20, favourite 20).
    /// It is used by both list views.
    /// </summary>
    private VisualElement CreateTrackCollectionItem()
    {
        var item = new VisualElement { style = 
        {
            flexDirection = FlexDirection.Row,
            alignItems = Align.Center, 
            justifyContent = Justify.SpaceBetween
        }};

        // A newly made row keeps this text if binding returns early for a bad index or a null name
        // or path, because nothing else overwrites it.
        var label = new Label { name = "name-label", text = "Ошибка в скачивании трека" };
        label.AddToClassList("name-label");
        label.style.overflow = Overflow.Hidden;
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.textOverflow = TextOverflow.Ellipsis;
        label.style.flexShrink = 1;
        
        VisualElement labelIconFlex = new VisualElement();
        labelIconFlex.style.flexDirection = FlexDirection.Row;

        labelIconFlex.style.width = 80;
        labelIconFlex.style.minWidth = 80;
        // Moves the icon box 10 units in from the row's right side.
        labelIconFlex.style.right = 10;
        
        var backLabel = new Label
        {
            name = "back-label", 
            text = "",
            style = 
            {
                width = 40 ,
                unityTextAlign = TextAnchor.MiddleLeft,
            }
        };
        labelIconFlex.Add(backLabel);
        
        var onlineLabel = new Label
        {
            name = "online-label",
            text = "",
            style = 
            {
                width = 20,
                unityTextAlign = TextAnchor.MiddleCenter,
            }
        };
        labelIconFlex.Add(onlineLabel);
        
        var favouriteLabel = new Label
        {
            name = "favourite-label",
            text = "☆",
            style = 
            {
                width = 20,
                unityTextAlign = TextAnchor.MiddleLeft,
            }
        };
        labelIconFlex.Add(favouriteLabel);
        
        item.Add(label);
        item.Add(labelIconFlex);
        item.AddToClassList("playlist-item");
        
        return item;
    }

    /// <summary>
    /// Creates the ghost once under dialogTransform and hides it. If no prefab is assigned, it logs
    /// an error and leaves _currentDragGhost null.
    /// </summary>
    private void InitializeDragGhost() { 
        if (_dragGhostPrefab == null)
        {
            Debug.LogError("Drag Ghost Prefab is not assigned!");
            return;
        }
        _currentDragGhost = Instantiate(_dragGhostPrefab, dialogTransform);
        _currentDragGhost.SetActive(false);
        // Tints the first Image found in the ghost light grey at 0.8 alpha, so the row beneath
        // stays partly visible.
        _currentDragGhost.GetComponentInChildren<Image>().color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
        _dragGhostTexts = _currentDragGhost.GetComponentsInChildren<TextMeshProUGUI>();
    }
    
    /// <summary>
    /// ListView reuses rows, so all four pointer handlers are removed first and added back only at
    /// the end. A reused row therefore holds one set of handlers. When binding returns early, the
    /// row is left with no handlers and ignores pointer input. The index is the position in
    /// whatever list is bound, which may be a search result.
    /// </summary>
    private void BindTrackCollectionItem(VisualElement item, int index)
    {
        item.UnregisterCallback<PointerDownEvent>(OnPointerDownEvent);
        item.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
        item.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        item.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
        
        // Reading itemsSource rather than _currentCollection makes filtered results bind their own
        // entries.
        if (_listViewCollection.itemsSource is not List<(string name, string path)> list || index < 0 || index >= list.Count)
        {
            return;
        }
        
        var tuple = list[index];
        if (tuple.name == null || tuple.path == null)
        {
            return;
        }

        // Only ".vkz" and ".VKZ" are stripped, e.g. "Song.vkz" is shown as "Song".
        item.Q<Label>("name-label").text = tuple.name.Replace(".vkz","").Replace(".VKZ","");
        
        // A middle dot anywhere in the stored name sets the back label.
        if(tuple.name.Contains("·"))
        {
            item.Q<Label>("back-label").text = "БЭК";
        }
        else
        {
            item.Q<Label>("back-label").text = "";
        }
        
        // Only http and https paths get the online arrow here; sftp paths leave it empty.
        if(tuple.path.Contains("http://") || tuple.path.Contains("https://"))
        {
            item.Q<Label>("online-label").text = "⇓";
        }
        else
        {
            item.Q<Label>("online-label").text = "";
        }
        
        // Each bind scans the whole favourites list to find the (name, path) pair.
        if (_allTracksFavourite.list.Contains((tuple.name, tuple.path))) //is favourite
        {
            item.Q<Label>("favourite-label").text = "★";
            item.Q<Label>("favourite-label").AddToClassList("fav");
        }
        else
        {
            item.Q<Label>("favourite-label").text = "☆";
            item.Q<Label>("favourite-label").RemoveFromClassList("fav");
        }
        
        // The tuple order is (path, name, index), while the lists store (name, path). The pointer
        // handlers, StartDrag, CompleteDrag and UpdateItemPath all unpack it in this order.
        item.userData = (tuple.path, tuple.name, index);
        
        item.RegisterCallback<PointerDownEvent>(OnPointerDownEvent);
        item.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        item.RegisterCallback<PointerUpEvent>(OnPointerUp);
        item.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
    }

    /// <summary>
    /// Writes the new path into whatever list is bound right now, which may be the filtered list,
    /// and into the collection as well. It then binds the row again so the icons follow the new path.
    /// </summary>
    public void UpdateItemPath(VisualElement item, string newPath)
    {
        // A blank path is rejected before any list or row changes.
        if (string.IsNullOrWhiteSpace(newPath))
        {
            Debug.LogError("UpdateItemPath - erro newPath empty");
            return;
        }

        // An unboxing cast; it throws if the row's userData is not this exact tuple.
        var (oldPath, name, index) = ((string path, string name, int index))item.userData;

        if (_listViewCollection.itemsSource is not List<(string name, string path)> list || index < 0 || index >= list.Count)
            return;

        // Finds the first collection entry matching the old pair. When a search is active, the
        // bound index and the collection index differ (e.g. row 0 of the filter may be entry 5 of
        // the collection), so both are written. Without a filter, both writes go to the same slot.
        int collectionIndex = _currentCollection.list.IndexOf((name, oldPath));
        if (collectionIndex >= 0) _currentCollection.list[collectionIndex] = (name, newPath);
        list[index] = (name, newPath);
        item.userData = (newPath, name, index);
        BindTrackCollectionItem(item, index);
    }

    /// <summary>
    /// Rebinds one row from its stored index, so its labels and star reflect the current lists.
    /// </summary>
    public void UpdateItem(VisualElement item)
    {
        var (_, _, index) = ((string path, string name, int index))item.userData;
        BindTrackCollectionItem(item, index);
    }
    
    
    
    
    
    
    
    
    /// <summary>
    /// Playlist rows get only a right-click handler; they have no drag or double-click. The name is
    /// shown as stored, extension included. The index stored in userData is the queue position that
    /// RemoveTrackFromPlaylist later removes.
    /// </summary>
    private void BindTrackPlaylistItem(VisualElement item, int index)
    {
        item.UnregisterCallback<PointerDownEvent>(PlaylistItemOnPointerDownEvent);
        // The handler is removed before the checks, so a row bound to an invalid index ends up
        // with no handler.
        if (_listViewPlaylist.itemsSource is not List<(string name, string path)> list || index < 0 || index >= list.Count)
        {
            return;
        }
        
        var tuple = list[index];

        item.Q<Label>("name-label").text = tuple.name;
        var favouriteLabel = item.Q<Label>("favourite-label");
        if (_allTracksFavourite.list.Contains((tuple.name, tuple.path))) //is favourite
        {
            favouriteLabel.text = "★";
            favouriteLabel.AddToClassList("fav");
        }
        else
        {
            favouriteLabel.text = "☆";
            favouriteLabel.RemoveFromClassList("fav");
        }

        item.userData = (tuple.path, tuple.name, index);
        
        item.RegisterCallback<PointerDownEvent>(PlaylistItemOnPointerDownEvent);
    }
    
    /// <summary>
    /// Only the right button (1) reacts, and only for events whose target lies inside this row.
    /// </summary>
    private void PlaylistItemOnPointerDownEvent(PointerDownEvent evt)
    {
        if (evt.button == 1)
        {
            VisualElement item = evt.currentTarget as VisualElement;

            if (evt.target != item && !item.Contains(evt.target as VisualElement))
            {
                return;
            }

            if (item.userData is not ValueTuple<string, string, int> itemData)
            {
                return;
            }
            
            var (clickedPath, clickedName, clickedIndex) = itemData;
            // Closes any dialog currently open before showing the new menu.
            Destroy(ApplicationData.currentDialog);
            // evt.position is in panel units with a top-left origin. It is scaled to pixels here,
            // and the menu code flips the y axis.
            ShowContextMenuPlaylistItem(PanelToScreenWithoutInverse(evt.position), clickedName, clickedPath, clickedIndex);
            evt.StopPropagation();
        }
    }
    
    /// <summary>
    /// Selects the pressed row first, then acts on the button. Right (1) opens the context menu.
    /// Left (0) arms a possible drag and checks for a double-click. Other buttons only change the
    /// selection.
    /// </summary>
    private void OnPointerDownEvent(PointerDownEvent evt)
    {
        
        VisualElement item = evt.currentTarget as VisualElement;
        if (item == null) return;

        if (evt.target != item && !item.Contains(evt.target as VisualElement))
        {
            return;
        }
        
        if (item.userData is not ValueTuple<string, string, int> itemData)
        {
            return;
        }
        
        var (clickedPath, clickedName, clickedIndex) = itemData;
        Destroy(ApplicationData.currentDialog);

        if (_listViewCollection.selectedIndex != clickedIndex)
        {
            _listViewCollection.selectedIndex = clickedIndex;
        }
        
        if (evt.button == 1)
        {
            ShowContextMenu(PanelToScreenWithoutInverse(evt.position), clickedName, clickedPath, item);
            evt.StopPropagation();
            return;
        }
        
        if (evt.button == 0)
        {
            _dragStartPos = evt.position;
            _isDragging = false;
            _draggedItem = evt.currentTarget as VisualElement;
            // Capturing the mouse keeps move and up events coming to this row after the pointer
            // leaves it, until ResetDrag releases it.
            _draggedItem.CaptureMouse();
            
            float now = Time.realtimeSinceStartup;
            // A double-click needs the setting switched on, the same row index and under 0.3 s
            // between presses. Presses on row 4 at 10.00 and 10.25 start the track (0.25 < 0.3); a
            // second press at 10.35 is treated as a new first press instead.
            if (ApplicationData.doubleClickStartTracks && _lastClickedData.HasValue && 
                _lastClickedData.Value.index == clickedIndex && 
                (now - _lastClickTime) < DoubleClickTime)
            {
                ApplicationData.KARAOKECONTROLLER.StartVKZ(clickedPath);
                // Clearing the last press means a third quick press starts a new pair instead of
                // starting the track again.
                _lastClickedData = null;
                evt.StopPropagation();
                return;
            }
            
            _lastClickedData = (clickedPath, clickedIndex);
            _lastClickTime = now;
            evt.StopPropagation();
        }
    }

    /// <summary>
    /// A drag starts only once the pointer is more than 10 units from the press point. From
    /// (100,100), a move to (106,108) is exactly 10 and does not start it; (107,108) is about 10.63
    /// and does.
    /// </summary>
    private void OnPointerMove(PointerMoveEvent evt)
    {
        if (_draggedItem == null)
        {
            ResetDrag();
            return;
        }

        if (!_isDragging && Vector2.Distance(_dragStartPos, evt.position) > 10f)
        {
            StartDrag(_draggedItem);
        }

        if (_isDragging)
        {
            UpdateDragGhostPosition(evt.position);
        }
    }
    
    
    /// <summary>
    /// Raycasts the uGUI EventSystem, not the UI Toolkit panel, at a screen position.
    /// </summary>
    public static List<GameObject> GetUIElementsUnderPosition(Vector2 position)
    {
        return GetUIElementsUnderPointer(new PointerEventData(EventSystem.current) { position = position });
    }

    /// <summary>
    /// Returns the GameObject of every raycast hit, in the order RaycastAll gives, with an empty
    /// list when nothing is hit.
    /// </summary>
    public static List<GameObject> GetUIElementsUnderPointer(PointerEventData pointerEventData)
    {
        List<RaycastResult> raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerEventData, raycastResults);
        
        List<GameObject> uiElements = new List<GameObject>();
        foreach (RaycastResult result in raycastResults)
        {
            uiElements.Add(result.gameObject);
        }
        
        return uiElements;
    }

    /// <summary>
    /// Only a press that became a drag can drop onto the playlist. A press without enough movement
    /// just releases the capture.
    /// </summary>
    private void OnPointerUp(PointerUpEvent evt)
    {

        if (_draggedItem == null)
        {
            ResetDrag();
            return;
        }

        if (_isDragging)
        {
            CompleteDrag(evt);
        }
        evt.StopPropagation();
        ResetDrag();
    }

    /// <summary>
    /// Hides the ghost, then adds the track to the queue when the release point lies inside the
    /// playlist bounds. Item2 is the name and Item1 the path. OnPointerUp calls ResetDrag again
    /// afterwards; by then _draggedItem is null, so that call only clears the flags.
    /// </summary>
    private void CompleteDrag(PointerUpEvent evt)
    {
        _currentDragGhost.SetActive(false);

        if (_listViewPlaylist.worldBound.Contains(evt.position))
        {
            if (_draggedItem.userData is ValueTuple<string, string, int> data)
            {
                AddToPlaylist(data.Item2, data.Item1);
            }
        }

        ResetDrag();
    }

    /// <summary>
    /// While the mouse is captured, leaving the row still moves the ghost, so it keeps following
    /// the pointer outside the row.
    /// </summary>
    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        if (_draggedItem == null)
        {
            ResetDrag();
            return;
        }

        if (_isDragging)
        {
            UpdateDragGhostPosition(evt.position);
        }
    }

    /// <summary>
    /// Marks the drag as active, shows the ghost with the name and path, places it at the press
    /// point and adds the "dragging" class to the row for styling.
    /// </summary>
    private void StartDrag(VisualElement item)
    {
        if (item.userData is not ValueTuple<string, string, int> itemData)
        {
            return;
        }

        _isDragging = true;
        _currentDragGhost.SetActive(true);
        
        if (_dragGhostTexts.Length > 1)
        {
            _dragGhostTexts[1].text = itemData.Item1;
        }
        if (_dragGhostTexts.Length != 0)
        {
            _dragGhostTexts[0].text = itemData.Item2;
        }
        
        
        UpdateDragGhostPosition(_dragStartPos);
        
        item.AddToClassList("dragging");
    }

    /// <summary>
    /// The ghost is a uGUI transform, so the panel position (top-left origin) is converted to
    /// screen pixels (bottom-left origin).
    /// </summary>
    private void UpdateDragGhostPosition(Vector2 panelPosition)
    {
        if (_currentDragGhost == null) return;
        
        _currentDragGhost.transform.position = PanelToScreen(panelPosition);
    }

    /// <summary>
    /// Can be called more than once; once _draggedItem is null it only clears the flags.
    /// </summary>
    private void ResetDrag()
    {
        if (_draggedItem != null)
        {
            _draggedItem.RemoveFromClassList("dragging");
            
            _draggedItem.ReleaseMouse();
        }
        
        _draggedItem = null;
        _isDragging = false;
    }

    // Уничтожаем фантом при уничтожении контроллера
    private void OnDestroy()
    {
        if (_currentDragGhost != null)
        {
            Destroy(_currentDragGhost);
        }
    }
    
    /// <summary>
    /// Scales and flips y. With uiScale 1.5 and Screen.height 1080, panel (100, 200) becomes (150,
    /// 1080 - 300) = (150, 780).
    /// </summary>
    public Vector2 PanelToScreen(Vector2 panelPosition)
    {
        return new Vector2(panelPosition.x * uiScale,
            Screen.height - panelPosition.y * uiScale);
    }
    
    /// <summary>
    /// Scales without flipping: (100, 200) becomes (150, 300). The context menu methods flip y
    /// themselves afterwards.
    /// </summary>
    public Vector2 PanelToScreenWithoutInverse(Vector2 panelPosition)
    {
        return new Vector2(panelPosition.x * uiScale,
            panelPosition.y * uiScale);
    }
    
    /// <summary>
    /// Reverses the scaling only, with no flip. uiScale is never 0, because Start falls back to 1.
    /// </summary>
    public Vector2 ScreenToPanel(Vector2 screenPosition)
    {
        return new Vector2(screenPosition.x / uiScale,
            screenPosition.y / uiScale);
    }
    
    /// <summary>
    /// Expects at least five Buttons in hierarchy order: close, play and remove, move up, move
    /// down, remove. The menu is placed at the flipped point plus a sixth of its own size. A
    /// 300x180 menu at (400, 200) on a 1080-pixel screen lands at (450, 910). The index is the one
    /// captured when the menu opened.
    /// </summary>
    private void ShowContextMenuPlaylistItem(Vector2 screenPosition, string name, string path, int index)
    {
        // Создаем контекстное меню
        GameObject menu = Instantiate(playlistItemContextMenuPrefab, dialogTransform);
        
        // Позиционируем меню
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        float invertedY = Screen.height - screenPosition.y;
        Vector2 menuAdjustment = new Vector2(menuRect.rect.width / 6, menuRect.rect.height / 6); // Смещение 
        Vector2 positionMenu = new Vector2(screenPosition.x, invertedY) + menuAdjustment;
        menuRect.position = positionMenu;
        
        Button[] buttons = menu.GetComponentsInChildren<Button>();
        buttons[0].onClick.AddListener(() => { Destroy(menu); });
        
        // Starts the track, then removes that queue entry by its captured index.
        buttons[1].onClick.AddListener(() =>
        {
            StartTrack(path);
            RemoveTrackFromPlaylist(name, path, index);
            Destroy(menu);
        });
        
        buttons[2].onClick.AddListener(() =>
        {
            MoveTrackUp(name, path);
            Destroy(menu);
        });
        
        buttons[3].onClick.AddListener(async () =>
        {
            MoveTrackDown(name, path);
            Destroy(menu);
        });
        
        buttons[4].onClick.AddListener(() => { RemoveTrackFromPlaylist(name, path, index); Destroy(menu); });
    }
    
    
    /// <summary>
    /// Moves the first entry matching both name and path one place up; later duplicates are not
    /// touched. [A, B, C] with C becomes [A, C, B] and selects index 1. The first item, or a
    /// missing one (index -1), is left unchanged.
    /// </summary>
    private void MoveTrackUp(string name, string path)
    {
        // Находим индекс трека (учитывая возможные дубликаты)
        int index = _allTracksPlaylist.FindIndex(track => 
            track.name == name && track.path == path);
    
        if (index > 0)
        {
            // Меняем местами с предыдущим элементом
            var temp = _allTracksPlaylist[index - 1];
            _allTracksPlaylist[index - 1] = _allTracksPlaylist[index];
            _allTracksPlaylist[index] = temp;
        
            // Принудительное обновление через сброс/привязку данных
            _listViewPlaylist.itemsSource = null;
            // Setting itemsSource to null and back forces the ListView to rebind the changed
            // order.
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            _listViewPlaylist.selectedIndex = index - 1;
        }
    }
    
    /// <summary>
    /// Mirrors MoveTrackUp. The last item, or a missing one (index -1), is left unchanged.
    /// </summary>
    private void MoveTrackDown(string name, string path)
    {
        // Находим индекс трека (учитывая возможные дубликаты)
        int index = _allTracksPlaylist.FindIndex(track => 
            track.name == name && track.path == path);
    
        if (index >= 0 && index < _allTracksPlaylist.Count - 1)
        {
            // Меняем местами со следующим элементом
            var temp = _allTracksPlaylist[index + 1];
            _allTracksPlaylist[index + 1] = _allTracksPlaylist[index];
            _allTracksPlaylist[index] = temp;
        
            // Принудительное обновление через сброс/привязку данных
            _listViewPlaylist.itemsSource = null;
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            _listViewPlaylist.selectedIndex = index + 1;
        }
    }
    
    /// <summary>
    /// Expects at least seven Buttons in hierarchy order: close, play, add to queue, delete, open
    /// folder, favourite, download. Open folder is hidden for remote paths, download is hidden for
    /// local paths, and favourite is hidden while the favourites collection is shown. The menu uses
    /// the same offset placement as the playlist menu.
    /// </summary>
    private void ShowContextMenu(Vector2 screenPosition, string name, string path, VisualElement item)
    {
        // Создаем контекстное меню
        GameObject menu = Instantiate(contextMenuPrefab,dialogTransform);
        
        // Позиционируем меню
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        float invertedY = Screen.height - screenPosition.y;
        Vector2 menuAdjustment = new Vector2(menuRect.rect.width / 6, menuRect.rect.height / 6); // Смещение 
        Vector2 positionMenu = new Vector2(screenPosition.x, invertedY) + menuAdjustment;
        menuRect.position = positionMenu;
        
        Button[] buttons = menu.GetComponentsInChildren<Button>();
        buttons[0].onClick.AddListener(() => { Destroy(menu); });
        
        buttons[1].onClick.AddListener(() =>
        {
            StartTrack(path);
            Destroy(menu);
        });
        
        buttons[2].onClick.AddListener(() =>
        {
            AddToPlaylist(name, path);
            Destroy(menu);
        });
        
        // Removes the track from the in-memory list and the view first, then deletes it from the
        // current collection's table by path. The status text is set only after the delete
        // completes.
        buttons[3].onClick.AddListener(async () =>
        {
            RemoveTrack(name, path);
            await SQL.PlaylistStatic.DeleteTrack(_currentCollection.playlistInfo.Name, path);
            ApplicationData.StringInfo.text = "Трек успешно удалён из базы";
            Destroy(menu);
        });
        
        // Кнопка открыть папку с файлом
        buttons[4].onClick.AddListener(() =>
        {
            // A missing file shows its path in the status line instead of opening a file manager.
            try { OpenFolderAndSelectFile(path); }
            catch (System.IO.FileNotFoundException) { ApplicationData.StringInfo.text = "Файл не найден: " + path; }
            Destroy(menu);
        });
        // Remote tracks have no local file to reveal, so this button is hidden for them.
        if (path.Contains("http://") || path.Contains("https://") || path.Contains("sftp://"))
        {
            buttons[4].gameObject.SetActive(false);
        }

        
        // Кнопка добавить/убрать из избранных
        buttons[5].onClick.AddListener(() =>
        {
            if (item.Q<Label>("favourite-label").ClassListContains("fav")) //is favourite
            {
                var textComponent = buttons[5].GetComponentInChildren<TextMeshProUGUI>();
                textComponent.text = "Убрать из избранного";
            }
            else
            {
                var textComponent = buttons[5].GetComponentInChildren<TextMeshProUGUI>();
                textComponent.text = "Добавить в избранное";
            }
            
            // The toggle reads the row's star class, so it adds or removes depending on what the
            // row shows.
            AddTrackToFavourite(name, path, item);
            Destroy(menu);
        });
        // The caption shown follows the track's state when the menu opens.
        buttons[5].GetComponentInChildren<TextMeshProUGUI>().text = item.Q<Label>("favourite-label").ClassListContains("fav")
            ? "Убрать из избранного" : "Добавить в избранное";
        // This is a reference comparison, so the button is hidden only while the favourites
        // Playlist object itself is current.
        if (_currentCollection == _allTracksFavourite)
        {
            buttons[5].gameObject.SetActive(false);
        }
        
        // The download button is wired only for remote paths.
        if (path.Contains("http://") || path.Contains("https://") || path.Contains("sftp://"))
        {
            // Скачать файл на устрйоство
            buttons[6].onClick.AddListener(async () =>
            {
                Label onlineLabel = item.Q<Label>("online-label");
                onlineLabel.text = "↻";
                // The online label spins until the download call returns.
                // KARAOKECONTROLLER.errorMessage then decides the final icon: empty on success,
                // the arrow again on error.
                Coroutine rotationCoroutine = StartCoroutine(SmoothRotate(item.Q<Label>("online-label"))); // Запускаем плавную ротацию
                Destroy(menu);
                if (path.Contains("sftp://"))
                {
                    await ApplicationData.KARAOKECONTROLLER.DownloadFileSFTP(path, item);
                    StopCoroutine(rotationCoroutine);
                    if (ApplicationData.KARAOKECONTROLLER.errorMessage == null)
                    {
                        onlineLabel.text = "";
                    }
                    else
                    {
                        onlineLabel.text = "⇓";
                    }
                    rotationCoroutine = null;
                }
                else
                {
                    await ApplicationData.KARAOKECONTROLLER.DownloadFile(path, item);
                    StopCoroutine(rotationCoroutine);
                    if (ApplicationData.KARAOKECONTROLLER.errorMessage == null)
                    {
                        onlineLabel.text = "";
                    }
                    else
                    {
                        onlineLabel.text = "⇓";
                    }
                    rotationCoroutine = null;
                }
            });
        }
        else
        {
            buttons[6].gameObject.SetActive(false);
        }
    }
    
    
    /// <summary>
    /// Never ends on its own; it stops only through StopCoroutine or when this component's
    /// coroutines stop. At 180 degrees per second and a 0.02 s frame it turns 3.6 degrees per
    /// frame, and the modulo keeps the angle below 360.
    /// </summary>
    private IEnumerator SmoothRotate(Label label, float speed = 180f) // 180 градусов в секунду
    {
        float angle = 0f;

        while (true)
        {
            angle = (angle + speed * Time.deltaTime) % 360f;
            label.transform.rotation = Quaternion.Euler(0, 0, angle);
            yield return null; // Ждем следующий кадр
        }
    }
    
    
    /// <summary>
    /// Normalises both slash kinds to the platform separator and resolves the path against the
    /// current directory. It throws ArgumentException for a null or empty path and
    /// FileNotFoundException when the file is absent. On Windows it opens Explorer with the file
    /// selected, on macOS Finder with "open -R", and elsewhere it shell-opens the containing
    /// directory.
    /// </summary>
    public static void OpenFolderAndSelectFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentException("File path cannot be empty or null.", nameof(filePath));
        }
        
        string normalizedPath = filePath.Replace('/', System.IO.Path.DirectorySeparatorChar)
            .Replace('\\', System.IO.Path.DirectorySeparatorChar);
    
        // Получаем полный путь
        string fullPath = System.IO.Path.GetFullPath(normalizedPath);
    
        // Проверяем существование файла
        if (!System.IO.File.Exists(fullPath))
        {
            throw new System.IO.FileNotFoundException("File not found.", fullPath);
        }
        
        string directoryPath = Path.GetDirectoryName(fullPath);
        
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Для Windows используем проводник
            string args = $"/select,\"{fullPath}\"";
            System.Diagnostics.Process.Start("explorer.exe", args);
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // Для macOS используем Finder
            string args = $"-R \"{fullPath}\"";
            System.Diagnostics.Process.Start("open", args);
        }
        else
        {
            // Для Linux (может работать не всегда)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = directoryPath,
                UseShellExecute = true
            });
        }
    }
    
    
    
    
    /// <summary>
    /// Removes every entry equal to both name and path from the current collection, and also from
    /// filteredTracks while a non-empty search result is shown. It then rebinds and restores the
    /// selection. With 5 rows and row 4 selected, removing one leaves 4 rows; index 4 is out of
    /// range, so row 3 is selected.
    /// </summary>
    private void RemoveTrack(string name, string path)
    { 
        int currentIndex = _listViewCollection.selectedIndex;
        
        _currentCollection.list.RemoveAll(track => track.name == name && track.path == path);
    
        _listViewCollection.itemsSource = null;
    
        // An empty search result falls back to the full collection list.
        if (filteredTracks != null && filteredTracks.Count > 0)
        {
            filteredTracks.RemoveAll(track => track.name == name && track.path == path);
            _listViewCollection.itemsSource = filteredTracks;
        }
        else
        {
            _listViewCollection.itemsSource = _currentCollection.list;
        }
        
        _listViewCollection.Rebuild();
        
        // The selection bounds are checked against the list the view shows (filteredTracks or the
        // full collection).
        int shownCount = _listViewCollection.itemsSource.Count;
        if (currentIndex >= 0 && currentIndex < shownCount)
        {
            _listViewCollection.selectedIndex = currentIndex;
        }
        else if (shownCount > 0)
        {
            _listViewCollection.selectedIndex = shownCount - 1;
        }
    }
    
    
    /// <summary>
    /// Removes the queue entry at the given position, then restores the selection or clamps it to
    /// the new last row. With 3 entries and row 2 selected, removing any entry selects row 1. An
    /// index outside the list makes RemoveAt throw.
    /// </summary>
    public void RemoveTrackFromPlaylist(string name, string path, int index)
    {
        int currentIndex = _listViewPlaylist.selectedIndex;
        _allTracksPlaylist.RemoveAt(index);
        _listViewPlaylist.itemsSource = null;
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        if (currentIndex >= 0 && currentIndex < _allTracksPlaylist.Count)
        {
            _listViewPlaylist.selectedIndex = currentIndex;
        }
        else if (_allTracksPlaylist.Count > 0)
        {
            _listViewPlaylist.selectedIndex = _allTracksPlaylist.Count - 1;
        }
    }
    
    private void StartTrack(string path)
    {
        ApplicationData.KARAOKECONTROLLER.StartVKZ(path);
    }
    
    /// <summary>
    /// Appends to the queue, with duplicates allowed, then refreshes and scrolls the playlist view.
    /// </summary>
    public void AddToPlaylist(string name, string path)
    {
        _allTracksPlaylist.Add((name, path));
        Debug.Log(name);Debug.Log(path);
        InitializeListViewPlaylist(true);
    }

    /// <summary>
    /// Quotes a SQLite identifier by doubling inner double quotes and wrapping the result: My"List
    /// becomes "My""List".
    /// </summary>
    private string EscapeTableName(string tableName) {
        var escaped = tableName.Replace("\"", "\"\"");
        return $"\"{escaped}\"";
    }
    
    /// <summary>
    /// The filtering runs on the thread pool over a copy of _currentCollection.list taken here on
    /// the main thread, so the list may change while a search is running. A blank query returns
    /// that copy of the whole collection, not the list itself.
    /// </summary>
    private async UniTask SearchTracksAsync(string searchText)
    {
       List<(string name, string path)> tracks = new List<(string name, string path)>(_currentCollection.list);
       List<(string name, string path)> result = await UniTask.RunOnThreadPool(() => 
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return tracks;
            }

            // The query is split on spaces with empty parts dropped, and each word loses
            // diacritics and is lowercased. A name matches when it contains every word somewhere.
            // "été la" becomes ["ete", "la"], which matches "Ete Lamour".
            string[] searchWords = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                           .Select(w => RemoveDiacritics(w.Trim()).ToLowerInvariant())
                                           .ToArray();

            return tracks.Where(track => 
            {
                string normalizedName = RemoveDiacritics(track.name).ToLowerInvariant();
                return searchWords.All(word => normalizedName.Contains(word));
            }).ToList();
        }, cancellationToken: CancellationToken.None);
        filteredTracks = result;
        await UniTask.SwitchToMainThread();
        
        _listViewCollection.itemsSource = filteredTracks;
        _listViewCollection.Rebuild();
    }
    
    /// <summary>
    /// Decomposes to FormD, drops non-spacing marks and recomposes: "é" becomes "e". Cyrillic
    /// letters are affected too, so "й" becomes "и" and "ё" becomes "е". Null or empty input is
    /// returned unchanged.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        string normalized = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();

        foreach (var c in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
    
    
    /// <summary>
    /// Creates the table with id, name, path and a videopath column defaulting to an empty string,
    /// if it does not exist yet. Because the method is async void, callers cannot await it or
    /// observe its errors.
    /// </summary>
    public async void CreateDatabase(string tableName = "Tracks")
    {
        using (SqliteConnection connection = new SqliteConnection(connectionString))
        {
            await connection.OpenAsync();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = $@"
                        CREATE TABLE IF NOT EXISTS {EscapeTableName(tableName)} (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT NOT NULL,
                            path TEXT NOT NULL,
                            videopath TEXT DEFAULT ''
                        );";
                await command.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Searches the folder and all its subfolders. A folder without matches returns an empty list
    /// with no dialog. Any exception, such as a null or missing path or denied access, shows the
    /// warning dialog and also returns an empty list.
    /// </summary>
    public List<string> FindAllVkzFiles(string path)
    {
        try
        {
            return Directory.GetFiles(path, "*.vkz", SearchOption.AllDirectories
                ).Select(f => Path.GetFullPath(f)).ToList();
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
            Instantiate(this.dialogPrefab, this.dialogTransform).GetComponent<Dialog>().Setup("Внимание!", 
                "VKZ-файлы не найдены!", 2);
            return new List<string>();
        }
    }
    
    /// <summary>
    /// Shows a fixed-text notice through the shared dialog prefab.
    /// </summary>
    public void ShowSubscriptionDialog()
    {
        Instantiate(this.dialogPrefab, this.dialogTransform).GetComponent<Dialog>().Setup("ВНИМАНИЕ!", 
            "ПОДПИСКА НА ОБНОВЛЕНИЯ ЗАКОНЧИЛАСЬ\nОБРАТИТЕСЬ В ТЕХПОДДЕРЖКУ\n+70000000000", 
            1);
    }
    public void ShowDeviceDialog()
    {
        Instantiate(this.dialogPrefab, this.dialogTransform).GetComponent<Dialog>().Setup("ВНИМАНИЕ!", 
            "ВАШЕ УСТРЙОСТВО НЕ НАЙДЕНО В БАЗЕ\nОБРАТИТЕСЬ В ТЕХПОДДЕРЖКУ\n+70000000000", 
            1);
    }

    /// <summary>
    /// Shows a notice with a caller-supplied title and message, both defaulting to a general
    /// warning.
    /// </summary>
    public void ShowCustomDialog(string title="ВНИМАНИЕ!", string message="ПРОИЗОШЛА ОШИБКА")
    {
        Instantiate(this.dialogPrefab, this.dialogTransform).GetComponent<Dialog>().Setup(title, 
            message, 
            1);
    }

    /// <summary>
    /// Runs on the thread pool with its own connection and a 300-second timeout added to the
    /// connection string. A temporary table records the lowest id for each path, and every other
    /// row is deleted inside a transaction. With ids 3, 7 and 9 sharing a path, only 3 is kept.
    /// Rows with distinct paths but the same name are not touched.
    /// </summary>
    public async Task RemoveDuplicatePathsAsync(string tableName = "Tracks")
    {
        await Task.Run(() =>
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString + ";Timeout=300"))
            {
                connection.Open();
                
                // 1. Создаем временную таблицу с уникальными записями
                Debug.Log("Создаем временную таблицу...");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = $@"
                        CREATE TEMPORARY TABLE UniqueTracks AS
                        SELECT MIN(id) as min_id, path
                        FROM {EscapeTableName(tableName)}
                        GROUP BY path";
                    command.ExecuteNonQuery();
                }
                
                // 2. Проверяем есть ли что удалять
                int duplicateCount;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = $@"
                        SELECT COUNT(*) FROM {EscapeTableName(tableName)} 
                        WHERE id NOT IN (SELECT min_id FROM UniqueTracks)";
                    duplicateCount = Convert.ToInt32(command.ExecuteScalar());
                }
                
                if (duplicateCount == 0)
                {
                    // Returning here skips the DROP. The temporary table belongs to this
                    // connection and goes away when the connection is disposed.
                    return;
                }
                
                // 3. Удаляем дубликаты
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = $@"
                                DELETE FROM {EscapeTableName(tableName)}
                                WHERE id NOT IN (SELECT min_id FROM UniqueTracks)";
                            command.ExecuteNonQuery();
                        }
                        
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        Debug.LogError("Ошибка: " + e.Message);
                        // Rethrowing after the rollback lets CleanDuplicateKaraoke's catch show
                        // its failure text.
                        throw;
                    }
                }
                
                // 4. Удаляем временную таблицу
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DROP TABLE UniqueTracks";
                    command.ExecuteNonQuery();
                }
            }
        });
    }

    /// <summary>
    /// Hides the ghost on any left-button release read through the legacy Input system, wherever on
    /// screen the release happens.
    /// </summary>
    void Update()
    {
        if (Input.GetMouseButtonUp(0))
        {
            _currentDragGhost.SetActive(false);
        }
    }

    /// <summary>
    /// Only sets the global settings flag; code elsewhere reads it.
    /// </summary>
    public void FlagOpenSettings()
    {
        ApplicationData.nowInSettings = true;
    }
    
    public void FlagCloseSettings()
    {
        ApplicationData.nowInSettings = false;
    }
    
    /// <summary>
    /// Opens the add-collection form set up for FTP under dialogTransform. AddExtHttp opens the
    /// same prefab set up for HTTP.
    /// </summary>
    public void AddExtFtp()
    {
        
        Instantiate(prefabFormAddExt,dialogTransform).GetComponent<AddExtCollectionFromPrefab>().SetupForFTP();
    }
    
    public void AddExtHttp()
    {
        Instantiate(prefabFormAddExt,dialogTransform).GetComponent<AddExtCollectionFromPrefab>().SetupForHTTP();
    }
}
