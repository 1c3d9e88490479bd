/*
 * Holds process-wide state in static members. This includes references to controllers and UI
 * elements that register themselves at startup, lists of background media files, and user
 * preferences for background video and audio, logo, marquee, fonts and karaoke display. Components
 * assign themselves here: AudioPlayerBackground sets audioSourceBackground in Awake, and
 * GameUpdater sets gameUpdater in Start. Code that reads these references must run after that
 * registration or handle null. FindAllExtFiles is the one helper, and it builds sorted file lists
 * from a folder.
 */
using SQL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

public static class ApplicationData
{
    public static string passwordAdminPanel { get; set; }
    public static KARAOKECONTROLLER KARAOKECONTROLLER {  get; set; }
    public static ScoreKarManager scoreKarManager { get; set; }
    public static GameUpdater gameUpdater { get; set; }
    public static CollectionController collectionController { get; set; }
    public static PlaylistController playlistController { get; set; }
    public static ViewPrefController viewPrefController { get; set; }
    public static SeconddScreen secondScreen { get; set; }

    public static bool multiSelect { get; set; } = false;
    public static GameObject currentDialog { get; set; }
    public static bool activeSearchfocus { get; set; }
    public static AudioPlayerBackground audioSourceBackground { get; set; }
    public static VideoPlayerController videoPlayerBackground { get; set; }

    public static List<string> backgroundFiles {  get; set; }
    public static List<string> backgroundCoffeeBreakeFiles {  get; set; }
    public static List<string> audioBackgroundFiles { get; set; }

    /// <summary>
    /// GameUpdater.Start reads this to choose its update addresses and whether an available update
    /// installs without asking, so it must be set before that Start runs.
    /// </summary>
    public static bool STANDALONE = false;
    public static int minTrackStart = 500;
    public static int karaokeDelay = 0;
    public static float globalFadeout = 2f;
    
    /// <summary>
    /// Forms the name of the remote version file GameUpdater requests and is shown as the current
    /// version, so changing it changes which remote file decides whether an update exists.
    /// </summary>
    public static readonly string CurrrentVersion = "0.114TALMERIO";

    public static bool playPlaylist { get; set; }
    /// <summary>
    /// Status line written by GameUpdater at every update step; those writes do no null check, so
    /// it must be assigned before any update check runs.
    /// </summary>
    public static Label StringInfo { get; set; }
    public static bool nowInSettings = false;
    public static bool upperCase = false;
    public static string basePath = "";

    public static GameObject lastTrackClick { get; set; }
    public static RectTransform contentPlaylist { get; set; }
    public static RectTransform contentCollection { get; set; }
    public static List<UnityEngine.UI.Toggle> togglesTrackMute { get; set; }

    public static TextMeshProUGUI tmp1KaraokeLine { get; set; }
    public static TextMeshProUGUI tmp2KaraokeLine { get; set; }
    public static TextMeshProUGUI tittleKaraoke { get; set; }
    public static TextMeshProUGUI textCountdown { get; set; }
    /// <summary>
    /// Unlike most lists here, this starts as an empty list rather than null.
    /// </summary>
    public static List<Playlist> globalKaraokeLists = new();
    public static int playlistDelay { get; set; } = 0;
    public static bool doubleClickStartTracks { get; set; }

    public static string videoPhoneFolder { get; set; }
    public static string videoPhoneCoffeeBreakeFolder { get; set; }
    public static bool videoPhoneCoffeeBreakeToggle { get; set; }
    public static bool videoPhoneAudioToggle { get; set; }
    public static int videoPhoneDurationPicture { get; set; }
    public static bool videoPhoneRandom { get; set; }

    public static string audioPhoneFolder { get; set; }
    public static bool audioPhoneCoffeeBreakeToggle { get; set; }
    public static bool audioPhonePauseToggle { get; set; }
    public static bool audioPhoneStopNextTrackToggle { get; set; }
    /// <summary>
    /// Set together with audioPhoneLoop by the background audio mode button; in
    /// AudioPlayerBackground.NextTrack random takes precedence over loop, and Awake starts with
    /// random on.
    /// </summary>
    public static bool audioPhoneRandom { get; set; }
    public static bool audioPhoneLoop { get; set; }
    public static bool videoPhoneLoop { get; set; }

    public static string font { get; set; }
    public static Font fontFont { get; set; }
    public static int fontSize { get; set; }

    public static string logo { get; set; }
    public static bool logoToggle { get; set; }
    public static bool logoCoffeeBreakeToggle { get; set; }

    public static string marquee { get; set; }
    public static float marqueeSpeed { get; set; }
    public static bool marqueeToggle { get; set; }
    public static bool marqueeCoffeeBreakeToggle { get; set; }


    public static int hideTittleDelay { get; set; } = 5;
    public static bool darkBackgroundKar { get; set; }
    public static Color colorPast { get; set; }
    public static Color colorFuture { get; set; }
    public static bool showNextTrackTittle { get; set; } = false;



    /// <summary>
    /// Returns the files directly inside path whose extension equals ext ignoring case, with ext
    /// given without the dot, sorted by full path ignoring case. The Where filter rechecks the
    /// exact extension, because a three-letter search pattern on Windows can also match longer
    /// extensions such as song.mp3x.
    /// </summary>
    public static List<string> FindAllExtFiles(string path, string ext)
    {
        try
        {
            return Directory.GetFiles(path, $"*.{ext}", SearchOption.TopDirectoryOnly)
                .Where(file => string.Equals(Path.GetExtension(file), $".{ext}", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            // Any failure, such as a missing folder, a null or invalid path or denied access,
            // yields an empty list instead of an exception, so callers see an unreadable folder as
            // an empty one.
            return new List<string>();
        }
    }

}
