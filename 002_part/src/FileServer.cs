/*
 * Runs an embedded HTTP server inside a Unity scene, so a browser on the local network can browse
 * karaoke collections, search tracks, manage the playlist and control playback and background
 * media. StartServer binds an HttpListener on the first free port from port to port+9 and shows
 * that address as text and as a QR code. A background thread accepts connections and hands each
 * one to the thread pool, where ProcessRequest routes it by HTTP method and path. Most read-only
 * handlers answer directly, while every change to Unity state is wrapped in a closure and queued
 * in mainThreadActions, which Update drains each frame under actionQueueLock. StopServer runs on
 * destroy and on quit: it clears isRunning, aborts in-flight requests tracked in activeContexts,
 * closes the listener and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using UnityEngine;
using System.Threading;
using System.Linq;
using UnityEngine.UIElements;
using System.Collections.Concurrent;
using static ApplicationData;
using TMPro;

public class FileServer : MonoBehaviour
{
    /// <summary>
    /// Base port only; StartServer may bind up to nine ports above it, and the address it actually
    /// used is the one shown in textUtl.
    /// </summary>
    public int port = 8080;
    /// <summary>
    /// Replaced on each bind attempt and set to null by StopServer; Listen reads it from the
    /// listener thread.
    /// </summary>
    private HttpListener listener;
    /// <summary>
    /// Requests currently inside ProcessRequest, kept so StopServer can abort them; every access
    /// goes through activeContextsLock.
    /// </summary>
    private readonly List<HttpListenerContext> activeContexts = new List<HttpListenerContext>();
    private readonly object activeContextsLock = new object();
    private Thread serverThread;
    /// <summary>
    /// Whole page text, loaded once from Resources at startup and resent unchanged for every GET of
    /// the root path.
    /// </summary>
    private string htmlContent;
    /// <summary>
    /// Cleared first by StopServer; the listener loop and ProcessRequest read it from other threads
    /// to stop accepting and to drop new requests.
    /// </summary>
    private bool isRunning = false;

    /// <summary>
    /// Work that must touch Unity objects, queued by pool threads and run by Update on the main
    /// thread in arrival order.
    /// </summary>
    private Queue<System.Action> mainThreadActions = new Queue<System.Action>();
    private object actionQueueLock = new object();

    [SerializeField]
    private CollectionController collectionController;

    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private UnityEngine.UI.RawImage rawImageQR;

    [SerializeField]
    private TextMeshProUGUI textUtl;

    [SerializeField]
    private Canvas canvasQR;

    /// <summary>
    /// Filled in Start before the server starts and returned by /getHostInfo.
    /// </summary>
    private string _deviceId;
    private string _machineName;

    private void Start()
    {
        // Инициализируем идентификаторы ПК
        _deviceId = SystemInfo.deviceUniqueIdentifier;
        _machineName = System.Environment.MachineName;

        // The identifiers are read first, so they are already set when the first host-info request
        // can arrive.
        InitializeServer();
    }

    private void InitializeServer()
    {
        try
        {
            // Resources.Load finds the asset by name without extension, so it must be a text asset
            // named index under a Resources folder.
            TextAsset htmlFile = Resources.Load<TextAsset>("index");

            if (htmlFile == null)
            {
                Debug.LogError("Failed to load HTML: index file not found in Resources");
                // Without the page the server is never started: isRunning stays false and no port
                // is opened.
                return;
            }

            htmlContent = htmlFile.text;
            // Set before StartServer because the listener thread's loop exits at once while this
            // is false.
            isRunning = true;
            StartServer();

            // Logs the base port even when a higher one was bound.
            Debug.Log($"Server initialized on port {port}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Initialization failed: {e}");
        }
    }

    private void StartServer()
    {
        bool isServerStarted = false;
        int currentPortOffset = 0;
        const int maxAttempts = 10;

        // Tries ports port to port+9 in turn, stopping at the first that starts; with the default
        // 8080 that is 8080 through 8089.
        while (!isServerStarted && currentPortOffset < maxAttempts)
        {
            // A fresh listener on each attempt, because a failed one is closed in the catch below.
            listener = new HttpListener();
            int currentPort = port + currentPortOffset;

            // Three prefixes, so the page answers on loopback and on the machine's LAN IPv4
            // address; a phone uses the last one.
            listener.Prefixes.Add($"http://localhost:{currentPort}/");
            listener.Prefixes.Add($"http://127.0.0.1:{currentPort}/");
            listener.Prefixes.Add($"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{currentPort}/");


            // Генерация QR-кода для текущего порта
            Texture2D texture = QRTextureGenerator.GenerateQRCodeTexture(
                $"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{currentPort}/",
                10
            );
            // The QR code and address text are set before Start, so a failed port is overwritten
            // on the next try and a success leaves the bound port shown. This runs from Start on
            // the main thread, where UI objects may be changed.
            rawImageQR.texture = texture;
            textUtl.text = $"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{currentPort}/";

            try
            {
                // Start throws when the port is taken or a prefix cannot be registered; the catch
                // then moves on to the next port.
                listener.Start();
                // Listen blocks in GetContext, so it gets its own background thread, which does
                // not keep the process alive on exit.
                serverThread = new Thread(Listen);
                serverThread.IsBackground = true;
                serverThread.Start();
                isServerStarted = true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to start server: {e}");
                listener.Close();

                // Обработка ошибок конкретно для порта
                if (currentPortOffset == maxAttempts - 1)
                {
                    // Only on the final failed attempt is the remote-control button given the
                    // error class and disabled; the loop then ends with no server running.
                    InitUIToolkit.Instance.remoteBtn.AddToClassList("error");
                    InitUIToolkit.Instance.remoteBtn.SetEnabled(false);
                }

                currentPortOffset++;
            }
        }
    }

    private void Listen()
    {
        try
        {
            // GetContext blocks until a request arrives; the loop ends once StopServer clears
            // isRunning or closes the listener.
            while (isRunning && listener != null && listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    // Each request runs on a pool thread, so a slow client does not hold up
                    // accepting the next one; the lambda captures this iteration's context.
                    ThreadPool.QueueUserWorkItem(o => ProcessRequest(context));
                }
                catch (HttpListenerException)
                {
                    // Ожидаемое поведение при закрытии слушателя
                }
                catch (ObjectDisposedException)
                {
                    // Обработка уже освобожденного ресурса
                }
                catch (Exception e)
                {
                    if (isRunning) // Логируем только если ожидалась работа
                    {
                        Debug.LogError($"Listener error: {e}");
                    }
                }
            }
        }
        finally
        {
            Debug.Log("Listener thread exiting");
        }
    }

    /// <summary>
    /// Handles one request on a pool thread. The method picks the outer branch and the exact path
    /// the inner one; unmatched paths get 404. The finally always untracks the context and closes
    /// the response, which sends whatever the handler wrote.
    /// </summary>
    private void ProcessRequest(HttpListenerContext context)
    {
        // Any incoming request hides canvas on the next frame; this is queued rather than set here
        // because Unity objects may only be changed on the main thread.
        lock (actionQueueLock)
        {
            // Execute the action on the main thread
            mainThreadActions.Enqueue(() =>
            {
                canvas.enabled = false;
            });
        }

        // Once StopServer has cleared the flag, the request is neither tracked nor routed.
        if (!isRunning)
        {
            return;
        }

        // Tracked so that StopServer can abort it if the app closes mid-request.
        lock (activeContextsLock)
        {
            activeContexts.Add(context);
        }

        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;

        // Установка кодировки для входящих запросов
        response.ContentEncoding = Encoding.UTF8;

        // Добавление CORS заголовков для разрешения запросов с других источников
        response.AddHeader("Access-Control-Allow-Origin", "*");
        response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
        response.AddHeader("Access-Control-Allow-Headers", "Content-Type");

        try
        {
            Debug.Log($"{request.HttpMethod} {request.Url}");

            if (request.HttpMethod == "GET")
            {
                // Paths compare exactly and case-sensitively, so "/search/" or "/Search" falls
                // through to 404.
                if (request.Url.AbsolutePath == "/")
                {
                    // Every GET of the root also queues hiding the QR canvas, as a client has
                    // reached the address; the empty catch keeps an error there out of Update's
                    // log.
                    SendHtmlPage(response);

                    lock (actionQueueLock)
                    {
                        // Execute the action on the main thread, where the canvas may be read
                            mainThreadActions.Enqueue(() =>
                            {
                                try
                                {
                                    if (canvasQR.enabled) canvasQR.enabled = false;
                                }
                                catch { }
                            });
                    }
                }
                else if (request.Url.AbsolutePath == "/search")
                {
                    ProcessSearchRequest(request, response);
                }
                else if (request.Url.AbsolutePath == "/getPlaylist")
                {
                    ProcessGetPlaylistRequest(response);
                }
                else if (request.Url.AbsolutePath == "/getSettings")
                {
                }
                else if (request.Url.AbsolutePath == "/getCurrentTrack")
                {
                    ProcessGetCurrentTrack(response);
                }
                else if (request.Url.AbsolutePath == "/getCollections")
                {
                    ProcessGetCollections(response);
                }
                else if (request.Url.AbsolutePath == "/getMediaStatus")
                {
                    ProcessGetMediaStatus(response);
                }
                else if (request.Url.AbsolutePath == "/getHostInfo")
                {
                    ProcessGetHostInfo(response);
                }

                else
                {
                    SendNotFound(response);
                }
            }
            else if (request.HttpMethod == "POST")
            {
                if (request.Url.AbsolutePath == "/addToPlaylist")
                {
                    ProcessAddToPlaylist(request, response);
                }
                else if (request.Url.AbsolutePath == "/playNow")
                {
                    ProcessPlayNow(request, response);
                }
                else if (request.Url.AbsolutePath == "/updateSettings")
                {
                }
                else if (request.Url.AbsolutePath == "/controlPlayer")
                {
                    ProcessControlPlayer(request, response);
                }
                else if (request.Url.AbsolutePath == "/removeFromPlaylist")
                {
                    ProcessRemoveFromPlaylist(request, response);
                }
                else if (request.Url.AbsolutePath == "/setCollection")
                {
                    ProcessSetCollection(request, response);
                }
                else if (request.Url.AbsolutePath == "/audioBgControl")
                {
                    ProcessAudioBgControl(request, response);
                }
                else if (request.Url.AbsolutePath == "/videoBgControl")
                {
                    ProcessVideoBgControl(request, response);
                }
                else if (request.Url.AbsolutePath == "/channelVolume")
                {
                    ProcessChannelVolume(request, response);
                }
                else if (request.Url.AbsolutePath == "/fullscreen")
                {
                    ProcessFullscreen(request, response);
                }
                else
                {
                    SendNotFound(response);
                }
            }
            else
            {
                // Only GET and POST are routed; any other method, OPTIONS included, gets 405.
                SendMethodNotAllowed(response);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Request processing error: {e}");

            // Any exception that escapes a handler is logged and answered with status 500 and its
            // message as plain text.
            SendInternalServerError(response, e.Message);
        }
        finally
        {
            // Удаляем из списка активных
            lock (activeContextsLock)
            {
                activeContexts.Remove(context);
            }
            // Closing sends the response and frees the connection; it runs after error replies
            // too.
            response.Close();
        }
    }

    /// <summary>
    /// Sends the preloaded page; a null or empty htmlContent gives a 500 instead.
    /// </summary>
    private void SendHtmlPage(HttpListenerResponse response)
    {
        if (string.IsNullOrEmpty(htmlContent))
        {
            SendInternalServerError(response, "HTML content not loaded");
            return;
        }

        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(htmlContent);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            // The length is the UTF-8 byte count, not the string length, so non-ASCII text is
            // counted correctly.
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;

            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log("Sent HTML page");
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to send HTML: {e}");
            SendInternalServerError(response, "Failed to send HTML");
        }
    }

    /// <summary>
    /// Reads JSON such as {"action":"next"}, checks the action, queues the matching controller call
    /// and replies success at once. Success therefore means the command was accepted, not that it
    /// ran.
    /// </summary>
    private void ProcessControlPlayer(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            string json;
            // The body is decoded with the encoding the client declared, unlike ReadPostData,
            // which always uses UTF-8.
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                json = reader.ReadToEnd();
            }
            PlayerControlCommand command = JsonUtility.FromJson<PlayerControlCommand>(json);
            // An unknown or missing action is answered as an error before anything is queued.
            if (command.action?.ToLower() is not ("play" or "pause" or "stop" or "next" or "restart"))
            {
                SendErrorResponse(response, "Unknown command: " + command.action);
                return;
            }

            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    // The action is compared lower-cased, so "Play" and "PLAY" are accepted.
                    // Errors inside the queued command are swallowed by the empty catch and never
                    // reach Update's log.
                    try
                    {
                        switch (command.action.ToLower())
                        {
                            case "play":
                                ApplicationData.playlistController.StartPlaylist();
                                break;
                            case "pause":
                                ApplicationData.KARAOKECONTROLLER.PlayPause(false);
                                break;
                            case "stop":
                                ApplicationData.playlistController.StopPlaylist(true);
                                break;
                            case "next":
                                ApplicationData.playlistController.NextTrack(true);
                                break;
                            case "restart":
                                ApplicationData.KARAOKECONTROLLER.RestartKFN();
                                break;
                            default:
                                SendErrorResponse(response, "Unknown command: " + command.action);
                                break;
                        }
                    }
                    catch { }
                });
            }

            SendJsonResponse(response, new SimpleResponse { success = true });
        }
        catch (Exception e)
        {
            Debug.LogError($"Error processing player control: {e}");
            SendErrorResponse(response, "Failed to execute command: " + e.Message);
        }
    }

    /// <summary>
    /// Reads the karaoke controller directly on the pool thread; while nothing plays, a fixed title
    /// is sent in place of the karaoke title text.
    /// </summary>
    private void ProcessGetCurrentTrack(HttpListenerResponse response)
    {
        try
        {
            var currentTrack = new CurrentTrackResponse
            {
                trackName = ApplicationData.KARAOKECONTROLLER.isPlaying ? ApplicationData.KARAOKECONTROLLER.titleKaraoke.text : "Vocalize Karaoke",
                isPlaying = ApplicationData.KARAOKECONTROLLER.isPlaying
            };
            SendJsonResponse(response, currentTrack);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error getting current track: {e}");
            SendErrorResponse(response, "Failed to get current track info");
        }
    }

    /// <summary>
    /// q is the search text, and offset and limit page through the matches. A missing or
    /// non-numeric offset becomes 0 and limit becomes 100, so ?q=love&amp;offset=20 returns matches
    /// 21 to 120.
    /// </summary>
    private void ProcessSearchRequest(HttpListenerRequest request, HttpListenerResponse response)
    {
        string query = request.QueryString["q"] ?? "";
        int offset = int.TryParse(request.QueryString["offset"], out var o) ? o : 0;
        int limit = int.TryParse(request.QueryString["limit"], out var l) ? l : 100;

        var results = SearchFiles(query, offset, limit);
        SendSearchResults(response, results);
    }

    /// <summary>
    /// Each playlist entry is a (name, path) tuple; the reply lists them in playlist order.
    /// </summary>
    private void ProcessGetPlaylistRequest(HttpListenerResponse response)
    {
        try
        {
            var tracks = new List<TrackData>();

            // A copy: the main thread may change the queue meanwhile.
            foreach (var item in collectionController._allTracksPlaylist.ToArray())
            {
                tracks.Add(new TrackData { name = item.Item1, path = item.Item2 });
            }

            var playlist = new PlaylistResponse
            {
                success = true,
                playlist = tracks
            };
            SendJsonResponse(response, playlist);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error processing playlist request: {e}");
            SendErrorResponse(response, "Failed to get playlist");
        }
    }

    /// <summary>
    /// The body names a track by both name and path. The lookup here only decides the reply; the
    /// removal itself is queued for the main thread, so success means the request was accepted.
    /// </summary>
    private void ProcessRemoveFromPlaylist(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            string json;
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                json = reader.ReadToEnd();
            }

            TrackData data = JsonUtility.FromJson<TrackData>(json);

            // Both fields must match. With duplicate entries FindIndex picks the first, so one
            // request removes one copy.
            Predicate<(string, string)> sameTrack = x => x.Item1 == data.name && x.Item2 == data.path;
            int index = collectionController._allTracksPlaylist.FindIndex(sameTrack);

            if (index >= 0)
            {
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        // If the entry is gone by the time this runs, FindIndex returns -1,
                        // RemoveAt throws and the empty catch drops it.
                        try
                        {
                            // Found again here: an earlier removal may have moved it.
                            collectionController._allTracksPlaylist.RemoveAt(collectionController._allTracksPlaylist.FindIndex(sameTrack));
                            // Rebuild refreshes the list view so it shows the shortened playlist.
                            collectionController._listViewPlaylist.Rebuild();
                        }
                        catch { }
                    });
                }
                SendJsonResponse(response, new SimpleResponse { success = true });
            }
            else
            {
                SendErrorResponse(response, "Item not found in playlist");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error removing from playlist: {e}");
            SendErrorResponse(response, "Failed to remove from playlist");
        }
    }

    /// <summary>
    /// Serializes with JsonUtility, which writes only the public fields of [Serializable] types. No
    /// status code is set, so the reply keeps the default 200, even for error payloads.
    /// </summary>
    private void SendJsonResponse(HttpListenerResponse response, object data)
    {
        string json = JsonUtility.ToJson(data);
        byte[] buffer = Encoding.UTF8.GetBytes(json);

        response.ContentType = "application/json";
        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Errors here are JSON {success:false, error:...} sent with status 200, unlike the plain-text
    /// status replies of SendTextResponse; clients must check success.
    /// </summary>
    private void SendErrorResponse(HttpListenerResponse response, string message)
    {
        var errorResp = new SimpleResponse
        {
            success = false,
            error = message
        };
        SendJsonResponse(response, errorResp);
    }

    /// <summary>
    /// Runs once per frame on the main thread and drains every queued action. The lock is held
    /// while actions run, so pool threads that enqueue wait for the drain to finish. Each action's
    /// exception is logged, and the remaining actions still run.
    /// </summary>
    private void Update()
    {
        lock (actionQueueLock)
        {
            while (mainThreadActions.Count > 0)
            {
                Action action = mainThreadActions.Dequeue();
                try
                {
                    action?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError($"Error executing main thread action: {e}");
                }
            }
        }
    }

    /// <summary>
    /// Replies OK before anything is checked. On the main thread the track is then added only if
    /// its path is already in the current collection or the playlist; an unknown path is only
    /// logged.
    /// </summary>
    private void ProcessAddToPlaylist(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<FileData>(request);
        Debug.Log($"Adding to playlist: {data.name}");
        SendOk(response);

        lock (actionQueueLock)
        {
            // Execute the action on the main thread
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    // Limits the client to paths the app already lists, so an arbitrary file path
                    // sent by a browser is not added.
                    if (!IsKnownTrackPath(data.path))
                    {
                        Debug.LogWarning($"Track is not in a collection or the playlist: {data.name}");
                        return;
                    }
                    collectionController.AddToPlaylist(data.name, data.path);
                    Debug.Log($"Successfully added to playlist: {data.name}");
                }
                catch (Exception e)
                {
                    Debug.LogError($"Error adding to playlist: {e}");
                }
            });
        }
    }

    /// <summary>
    /// Same flow as adding to the playlist: OK first, then on the main thread the track starts at
    /// once if its path is known.
    /// </summary>
    private void ProcessPlayNow(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<FileData>(request);
        Debug.Log($"Playing now: {data.name}");
        SendOk(response);

        lock (actionQueueLock)
        {
            // Execute the action on the main thread
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    if (!IsKnownTrackPath(data.path))
                    {
                        Debug.LogWarning($"Track is not in a collection or the playlist: {data.name}");
                        return;
                    }
                    ApplicationData.KARAOKECONTROLLER.StartVKZ(data.path);
                    Debug.Log($"Successfully started playing: {data.name}");
                }
                catch (Exception e)
                {
                    Debug.LogError($"Error starting playback: {e}");
                }
            });
        }
    }

    /// <summary>
    /// Matches on path alone, the tuple's second item; the name sent by the client plays no part. A
    /// null or empty path, such as a body without a path field, returns false.
    /// </summary>
    private bool IsKnownTrackPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        if (collectionController._currentCollection != null &&
            collectionController._currentCollection.list != null &&
            collectionController._currentCollection.list.Any(x => x.Item2 == path))
            return true;

        return collectionController._allTracksPlaylist != null &&
               collectionController._allTracksPlaylist.Any(x => x.Item2 == path);
    }

    /// <summary>
    /// Parses the body as UTF-8 JSON whatever encoding the client declared; fields absent from the
    /// JSON keep their defaults, such as null strings.
    /// </summary>
    private T ReadPostData<T>(HttpListenerRequest request) where T : new()
    {
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            return JsonUtility.FromJson<T>(reader.ReadToEnd());
        }
    }

    /// <summary>
    /// Wraps each (name, path) tuple as FileData, because JsonUtility cannot serialize tuples or a
    /// bare list, and sends {"results":[...]} with status 200.
    /// </summary>
    private void SendSearchResults(HttpListenerResponse response, List<(string, string)> results)
    {
        var searchResponse = new SearchResponse
        {
            results = new List<FileData>()
        };

        foreach (var item in results)
        {
            searchResponse.results.Add(new FileData
            {
                name = item.Item1,
                path = item.Item2
            });
        }

        // Сериализация и установка кодировки
        try
        {
            string json = JsonUtility.ToJson(searchResponse);
            byte[] buffer = Encoding.UTF8.GetBytes(json);

            // Установка заголовков с указанием кодировки
            response.ContentType = "application/json; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;

            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log($"Sent {results.Count} search results");
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to send search results: {e}");
            SendInternalServerError(response, "Failed to send search results");
        }
    }

    /// <summary>
    /// Returns up to maxResults items of the current collection whose names contain every
    /// space-separated word, ignoring case and accents. An empty or blank query returns a copy of
    /// the whole collection, with no maxResults cap.
    /// </summary>
    private List<(string, string)> SearchFiles(string query, int maxResults = 100)
    {
        if (string.IsNullOrWhiteSpace(query))
            return new List<(string, string)>(collectionController._currentCollection.list);

        // For example, "  Cafe  lo " becomes ["cafe","lo"]; RemoveEmptyEntries drops the extra
        // spaces.
        string[] queryWords = query.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(w => w.Trim().ToLower())
                                  .ToArray();

        var results = new List<(string, string)>();

        foreach (var item in collectionController._currentCollection.list)
        {
            bool allWordsFound = true;
            string itemName = item.Item1.ToLower();

            foreach (string word in queryWords)
            {
                // Both sides lose their diacritics before comparing, so "cafe" matches "Café
                // Lounge". Words may match in any order and inside other words, so "lo" also
                // matches "Hello".
                if (!RemoveDiacritics(itemName).ToLowerInvariant().Contains(RemoveDiacritics(word).ToLowerInvariant()))
                {
                    allWordsFound = false;
                    break;
                }
            }

            if (allWordsFound)
            {
                results.Add(item);
                // Scanning stops as soon as the cap is reached, so later items are never checked.
                if (results.Count >= maxResults) break;
            }
        }

        return results;
    }

    /// <summary>
    /// Paging wrapper that collects only offset+limit matches and then drops the first offset. For
    /// example, offset 20 and limit 10 search for 30 matches and return the 21st to 30th.
    /// </summary>
    private List<(string, string)> SearchFiles(string query, int offset, int limit)
    {
        return SearchFiles(query, offset + limit).Skip(offset).Take(limit).ToList();
    }

    /// <summary>
    /// Strips accents by decomposing to Unicode form D, where "é" becomes "e" plus a combining
    /// mark. It then drops every non-spacing mark and recomposes to form C. Null or empty input is
    /// returned unchanged.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        string normalizedString = text.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder();

        foreach (char c in normalizedString)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    private void SendOk(HttpListenerResponse response)
    {
        SendTextResponse(response, 200, "OK");
    }

    private void SendNotFound(HttpListenerResponse response)
    {
        SendTextResponse(response, 404, "Not Found");
    }

    private void SendMethodNotAllowed(HttpListenerResponse response)
    {
        SendTextResponse(response, 405, "Method Not Allowed");
    }

    private void SendInternalServerError(HttpListenerResponse response, string message)
    {
        SendTextResponse(response, 500, "Internal Server Error: " + message);
    }

    /// <summary>
    /// Shared by the OK, 404, 405, 500 and 503 replies; a failure to write, such as on an aborted
    /// connection, is only logged.
    /// </summary>
    private void SendTextResponse(HttpListenerResponse response, int statusCode, string text)
    {
        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = statusCode;
            response.OutputStream.Write(buffer, 0, buffer.Length);
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to send error response: {e}");
        }
    }

    /// <summary>
    /// Stops the server when the application quits. OnDestroy calls StopServer as well, and a
    /// second call finds the listener and the active list already cleared.
    /// </summary>
    private void OnApplicationQuit()
    {
        StopServer();

        if (listener != null)
        {
            try { listener.Close(); }
            catch { }
            listener = null;
        }

        if (serverThread != null && serverThread.IsAlive)
        {
            try { serverThread.Abort(); }
            catch { }
            serverThread = null;
        }
    }

    /// <summary>
    /// Request and reply item for a track: a display name plus the path that identifies it.
    /// </summary>
    [System.Serializable]
    private class FileData
    {
        public string name;
        public string path;
    }

    [System.Serializable]
    private class SearchResponse
    {
        public List<FileData> results;
    }

    [System.Serializable]
    public class PlayerControlCommand
    {
        public string action; // "play", "pause", "stop", "next", "restart"
    }

    [System.Serializable]
    public class CurrentTrackResponse
    {
        public string trackName;
        public bool isPlaying;
    }

    /// <summary>
    /// Same shape as FileData but public; used by the playlist endpoints.
    /// </summary>
    [System.Serializable]
    public class TrackData
    {
        public string name;
        public string path;
    }

    [System.Serializable]
    public class PlaylistResponse
    {
        public bool success;
        public List<TrackData> playlist;
    }

    /// <summary>
    /// Shared reply for commands: a success flag, plus an error message set only on failure.
    /// </summary>
    [System.Serializable]
    public class SimpleResponse
    {
        public bool success;
        public string error;
    }

    private void OnDestroy()
    {
        // Обязательно вызываем при уничтожении объекта
        StopServer();
    }

    /// <summary>
    /// The body is {"name":...}. "Favourites" loads the favourites list, and any other name goes to
    /// the external-collection loader on the main thread; success is replied before that runs.
    /// </summary>
    private void ProcessSetCollection(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            var data = ReadPostData<SetCollectionRequest>(request);
            string collectionName = data.name;

            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    if (collectionName == "Favourites")
                    {
                        ApplicationData.collectionController.LoadFavouriteCollection();
                    }
                    else
                    {
                        ApplicationData.collectionController.UpdateViewFromExternalCollections(collectionName);
                    }
                });
            }

            SendJsonResponse(response, new SimpleResponse { success = true });
        }
        catch (Exception e)
        {
            Debug.LogError($"Error setting collection: {e}");
            SendErrorResponse(response, "Failed to switch collection");
        }
    }

    /// <summary>
    /// Lists collection names from globalKaraokeLists with "Favourites" filtered out and then
    /// appended once at the end; for example Rock, Favourites, Pop gives Rock, Pop, Favourites.
    /// </summary>
    private void ProcessGetCollections(HttpListenerResponse response)
    {
        try
        {
            var collections = ApplicationData.globalKaraokeLists
                .Select(c => c.playlistInfo.Name)
                .Where(name => name != "Favourites")
                .ToList();
            collections.Add("Favourites");

            var responseObj = new CollectionListResponse
            {
                success = true,
                collections = collections
            };
            SendJsonResponse(response, responseObj);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error getting collections: {e}");
            SendErrorResponse(response, "Failed to get collections");
        }
    }

    [System.Serializable]
    public class SetCollectionRequest
    {
        public string name;
    }

    [System.Serializable]
    public class CollectionListResponse
    {
        public bool success;
        public List<string> collections;
    }

    /// <summary>
    /// Action names match exactly and case-sensitively; an unknown action queues nothing yet still
    /// gets OK.
    /// </summary>
    private void ProcessAudioBgControl(HttpListenerRequest request, HttpListenerResponse response)
    {
        var command = ReadPostData<ControlCommand>(request);

        switch (command.action)
        {
            case "stop":
                lock (actionQueueLock) { mainThreadActions.Enqueue(() =>
                {
                    audioSourceBackground.StopPlay();
                });
                }
                break;
            case "next":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        audioSourceBackground.NextTrack();
                    });
                }
                break;
            case "mute":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        // The toggle is set from the mute button's current "active" class, true
                        // when active, and then the handler is called to apply it.
                        if (InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"))
                        {
                            viewPrefController.audioPhoneToggleCoffee.isOn = true;
                            viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
                        }
                        else
                        {
                            viewPrefController.audioPhoneToggleCoffee.isOn = false;
                            viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
                        }

                    });
                }
                break;
            case "mode":
                // The mode value must parse as an integer; otherwise nothing is queued.
                if (int.TryParse(command.value, out int mode))
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            audioSourceBackground.SetMode(mode);
                        });
                    }
                }
                break;
            case "volume":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        // The value is a percent string, so "75" becomes 0.75 for both the slider
                        // and the source. Parsing happens inside the queued action, so a bad value
                        // throws there and Update logs it.
                        InitUIToolkit.Instance.audioPhoneSliderVolume.value = Convert.ToInt32(command.value) / 100f;
                        audioSourceBackground.SetVolume(Convert.ToInt32(command.value) / 100f);
                    });
                }
                break;
        }

        SendOk(response);
    }

    /// <summary>
    /// Same command shape as audio control, but only stop, next, mute and mode are handled. Mute
    /// sets the toggle without calling a handler, and volume is not handled here.
    /// </summary>
    private void ProcessVideoBgControl(HttpListenerRequest request, HttpListenerResponse response)
    {
        var command = ReadPostData<ControlCommand>(request);

        switch (command.action)
        {
            case "stop":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        videoPlayerBackground.StopPlaylist();
                    });
                }
                break;
            case "next":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        videoPlayerBackground.PlayNext();
                    });
                }
                break;
            case "mute":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        if (InitUIToolkit.Instance.videophoneMuteBtn.ClassListContains("active"))
                            viewPrefController.videoCoffeeToggleAudio.isOn = true;
                        else
                            viewPrefController.videoCoffeeToggleAudio.isOn = false;
                    });
                }
                break;
            case "mode":
                if (int.TryParse(command.value, out int mode))
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            videoPlayerBackground.SetMode(mode);
                        });
                    }
                }
                break;
        }

        SendOk(response);
    }

    [System.Serializable]
    public class ControlCommand
    {
        public string action; // stop, next, mute, mode, volume
        public string value;  // для режима и громкости
    }

    /// <summary>
    /// The body is {"channel":n,"value":v}, with v a percent; OK is replied before the change is
    /// applied on the main thread.
    /// </summary>
    private void ProcessChannelVolume(HttpListenerRequest request, HttpListenerResponse response)
    {
        var command = ReadPostData<ChannelVolumeCommand>(request);
        SetChannelVolume(command.channel, command.value);
        SendOk(response);
    }

    [System.Serializable]
    public class ChannelVolumeCommand
    {
        public int channel;
        public int value;
    }

    private void SetChannelVolume(int channel, int value)
    {
        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                // Channels count from 1: channel 2 with value 80 sets the second audio object to
                // 0.8, and a channel past the end of the list is ignored.
                if (KARAOKECONTROLLER._allAudioObjects.Count > channel - 1)
                {
                    KARAOKECONTROLLER._allAudioObjects[channel - 1].volume = value / 100f;
                }
            });
        }
    }

    /// <summary>
    /// Queues the second-display switch for the main thread and replies OK without waiting for it.
    /// </summary>
    private void ProcessFullscreen(HttpListenerRequest request, HttpListenerResponse response)
    {
        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                SetAppFullscreen();
            });

        }

        SendOk(response);
    }

    private void SetAppFullscreen()
    {
        ApplicationData.secondScreen.ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }

    /// <summary>
    /// Reads controller state directly on the pool thread. Volumes from 0 to 1 become whole
    /// percents by truncation, so 0.755 gives 75, and a karaoke channel that does not exist reports
    /// 100.
    /// </summary>
    private void ProcessGetMediaStatus(HttpListenerResponse response)
    {
        var status = new MediaStatusResponse
        {
            // Получаем данные из контроллеров
            audioBgMode = audioSourceBackground.GetAudioPhoneModePlaying(),
            audioBgVolume = (int)(audioSourceBackground.GetVolume() * 100),
            audioBgMute = InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"),
            videoBgMode = videoPlayerBackground.GetVideoPhoneModePlaying(),
            videoBgMute = InitUIToolkit.Instance.videophoneMuteBtn.ClassListContains("active"),
            ch1Volume = (int)(KARAOKECONTROLLER._allAudioObjects.Count > 0 ? KARAOKECONTROLLER._allAudioObjects[0].volume * 100 : 100),
            ch2Volume = (int)(KARAOKECONTROLLER._allAudioObjects.Count > 1 ? KARAOKECONTROLLER._allAudioObjects[1].volume * 100 : 100),
            ch3Volume = (int)(KARAOKECONTROLLER._allAudioObjects.Count > 2 ? KARAOKECONTROLLER._allAudioObjects[2].volume * 100 : 100)
        };

        SendJsonResponse(response, status);
    }

    [System.Serializable]
    public class MediaStatusResponse
    {
        public int audioBgMode;
        public int audioBgVolume;
        public bool audioBgMute;
        public int videoBgMode;
        public bool videoBgMute;
        public int ch1Volume;
        public int ch2Volume;
        public int ch3Volume;
    }

    /// <summary>
    /// Answers 503 "Initializing" while the device id is empty; otherwise it sends the id and
    /// machine name as JSON.
    /// </summary>
    private void ProcessGetHostInfo(HttpListenerResponse response)
    {
        if (string.IsNullOrEmpty(_deviceId))
        {
            SendTextResponse(response, 503, "Initializing");
            return;
        }

        var info = new HostInfoResponse
        {
            deviceId = _deviceId,
            machineName = _machineName,
        };

        SendJsonResponse(response, info);
    }

    [System.Serializable]
    public class HostInfoResponse
    {
        public string deviceId;
        public string machineName;
    }

    /// <summary>
    /// Корректно останавливает сервер и освобождает ресурсы
    /// </summary>
    private void StopServer()
    {
        // Cleared first, so the listener loop and any new requests see the stop before the
        // listener goes away.
        isRunning = false;

        // Отменяем все активные запросы
        lock (activeContextsLock)
        {
            // Aborting drops each in-flight connection without a reply. The list is then emptied,
            // and the later Remove in ProcessRequest simply finds nothing.
            foreach (var context in activeContexts)
            {
                try { context.Response.Abort(); }
                catch { }
            }
            activeContexts.Clear();
        }

        // Закрываем слушатель
        if (listener != null)
        {
            try
            {
                // Closing makes the blocked GetContext throw; Listen catches that, and its loop
                // then ends.
                if (listener.IsListening)
                    listener.Close();
            }
            catch (Exception e)
            {
                Debug.LogError($"Error stopping listener: {e}");
            }
            finally
            {
                listener = null;
            }
        }

        // Останавливаем поток
        if (serverThread != null && serverThread.IsAlive)
        {
            try
            {
                // Waits up to 500 ms for the thread to leave Listen before forcing it to stop.
                if (!serverThread.Join(500))
                    serverThread.Abort();
            }
            catch (Exception e)
            {
                Debug.LogError($"Error stopping server thread: {e}");
            }
            finally
            {
                serverThread = null;
            }
        }

        Debug.Log("Server stopped");
    }
}
