/*
 * Runs the play queue in ApplicationData.collectionController._allTracksPlaylist, whose first
 * entry is the next track. NextTrack starts it at once or, when not forced, after the
 * ExecuteAfterDelay countdown; each start removes it from the queue and rebuilds the list view.
 * StartPlaylist and StopPlaylist set ApplicationData.playPlaylist and the start button's "active"
 * class. Update reads remainsDelay, written by the countdown, to show how long until the next
 * track, and keeps ApplicationData.multiSelect in step with Left Shift.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.SocialPlatforms.Impl;
using UnityEngine.UI;
using UnityEngine.UIElements;
using static ApplicationData;
using Button = UnityEngine.UIElements.Button;

public class PlaylistController :  MonoBehaviour
{
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;
      [SerializeField] private TextMeshProUGUI nextTrackNameTXT;
    /// <summary>
    /// Seconds left in the pause before the next track; it counts down and is clamped at 0. Update
    /// shows the countdown text while it is above 0 and nothing plays.
    /// </summary>
    private float remainsDelay;
    string nextTrackTittle = "";

    public void NextTrack(bool forced = true)
    {
        
        // Cancels a pending countdown so one call can't lead to two track starts.
        StopAllCoroutines();
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            // A track that is still playing keeps running; with nothing playing the playlist is
            // stopped.
            if (!ApplicationData.KARAOKECONTROLLER.isPlaying) StopPlaylist(true);
            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Плейлист пуст!", 2);
            return;
        }
        string url = ApplicationData.collectionController._allTracksPlaylist[0].path;

        // Title from the first queued file name, with '=' as '-' and '·' as " (БЭК)":
        // "Artist=Song·.kfn" shows as "Artist-Song (БЭК)".
        ApplicationData.tittleKaraoke.text = Path.GetFileNameWithoutExtension(url).Replace("=","-").Replace("·", " (БЭК)");

        if(ApplicationData.collectionController._allTracksPlaylist.Count > 1)
        {
            string urlNext = ApplicationData.collectionController._allTracksPlaylist[1].path;
            nextTrackTittle = "Следующй трек: " + Path.GetFileNameWithoutExtension(urlNext).Replace("=", "-") + "; через ";
        }
        else
        {
            // With one track left the next-track line is cleared here; Update rewrites it every
            // frame anyway.
            nextTrackNameTXT.text = "";
        }
        
        Canvas.ForceUpdateCanvases();

        if (!forced)
        {

            // Not forced: the track starts after the configured pause, not now.
            StartCoroutine(ExecuteAfterDelay());
        }
        else
        {
            // Forced: background music fades out and the head of the queue is played and removed
            // at once.
            ApplicationData.audioSourceBackground.FadeOut();
            if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
            {
                GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
                dialog.GetComponent<Dialog>().Setup("Внимание!", "Плейлист закончился!", 2);
                StopPlaylist(false);
                return;
            }
            ApplicationData.KARAOKECONTROLLER.StartVKZ(ApplicationData.collectionController._allTracksPlaylist[0].path);
            ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
            ApplicationData.collectionController.InitializeListViewPlaylist(false);
        }

    }
    /// <summary>
    /// An empty queue is refused with a dialog; otherwise the playlist is marked as playing and the
    /// first track starts at once, since NextTrack is forced by default.
    /// </summary>
    public void StartPlaylist()
    {
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Плейлист пуст!", 2);
            return;
        }
        Button startButton = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = true;
        
        startButton.AddToClassList("active");
        NextTrack();
    }
    /// <summary>
    /// Also cancels a pending countdown; the argument goes to StopBtn unchanged.
    /// </summary>
    public void StopPlaylist(bool button)
    {
        StopAllCoroutines();
        Button startButton = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = false;

        startButton.RemoveFromClassList("active");
        ApplicationData.KARAOKECONTROLLER.StopBtn(button);
    }

    IEnumerator ExecuteAfterDelay()
    {
        ApplicationData.KARAOKECONTROLLER.panelTitle.GetComponent<CanvasGroup>().alpha = 1.0f;
        ApplicationData.KARAOKECONTROLLER.AnimationTitleIfNeed();
        // Background music fades in only for pauses longer than 5 s, and fades out again when the
        // wait ends.
        if (ApplicationData.playlistDelay > 5) ApplicationData.audioSourceBackground.FadeIn();
        Debug.Log("Ждём");
        // Pause length is playlistDelay when the mode dropdown is 0 or the delay is at least 1 s,
        // else 1.5 s: mode 1 with 0.4 s waits 1.5 s, while mode 0 with 0 skips the loop.
        remainsDelay =  ApplicationData.scoreKarManager.modeDropdown.value == 0 || ApplicationData.playlistDelay >= 1  ? ApplicationData.playlistDelay : 1.5f;
        while (remainsDelay > 0)
        {
            remainsDelay -= Time.deltaTime;
            if (remainsDelay < 0) remainsDelay = 0;
            yield return null;
        }
        ApplicationData.audioSourceBackground.FadeOut();
        Debug.Log("Дождались");
        // Checked again because the queue can change during the wait.
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Плейлист закончился!", 2);
            StopPlaylist(false);
            yield break;
        }
        // Same start-and-remove step as the forced branch of NextTrack.
        ApplicationData.KARAOKECONTROLLER.StartVKZ(ApplicationData.collectionController._allTracksPlaylist[0].path);
        ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
        ApplicationData.collectionController.InitializeListViewPlaylist(false);
    }

    private void Start()
    {
        // Registers itself so other code reaches it through ApplicationData.playlistController.
        ApplicationData.playlistController = this;        
    }

    void Update()
    {
        // Проверяем, нажата ли клавиша Shift (Left Shift)
        if (Input.GetKey(KeyCode.LeftShift))
        {
            ApplicationData.multiSelect = true;
        }
       else
        {
            ApplicationData.multiSelect = false;
        }

        // The next-track line shows only while the playlist plays, the queue is not empty and the
        // option is on; otherwise the line is cleared and the karaoke title reset every frame.
        if (ApplicationData.collectionController._allTracksPlaylist.Count > 0 && ApplicationData.showNextTrackTittle
            && ApplicationData.playPlaylist)
        {
            string url = ApplicationData.collectionController._allTracksPlaylist[0].path;

            // During a pause the big title counts down, as m:ss above 60 s, otherwise as whole
            // seconds rounded up: 12.3 s shows 13 сек.
            if (!ApplicationData.KARAOKECONTROLLER.isPlaying && remainsDelay > 0f)
            {
                ApplicationData.KARAOKECONTROLLER.panelTitle.GetComponent<CanvasGroup>().alpha = 1.0f;
                ApplicationData.KARAOKECONTROLLER.FadePanelTitle(1);

                string fileName = Path.GetFileNameWithoutExtension(url).Replace("=", "-");
                if (remainsDelay > 60)
                {
                    KARAOKECONTROLLER.titleKaraoke.text = fileName + "\n\rначнется через: " + FormatTime(remainsDelay);
                }
                else
                {
                    KARAOKECONTROLLER.titleKaraoke.text = fileName + "\n\rначнется через: " + Mathf.CeilToInt(remainsDelay) + " сек";

                }
                nextTrackNameTXT.text = "Следующий трек: " + fileName + "; через " + FormatTime(remainsDelay);
            }
            else
            {
               
                string fileName = Path.GetFileNameWithoutExtension(url).Replace("=", "-");
                float delay = ApplicationData.playlistDelay; 
                if (ApplicationData.scoreKarManager.modeDropdown.value != 0 && delay < 1) delay = 1.5f;
                // While a track plays, the wait is the same pause rule as ExecuteAfterDelay plus
                // the track's remaining seconds: a 10 s delay with 95 s left shows 1:45.
                nextTrackNameTXT.text = "Следующий трек: " + fileName + "; через " + FormatTime( delay + KARAOKECONTROLLER.timeRemaningSec);
            }

        }
        else
        {
            nextTrackNameTXT.text = "";
            ApplicationData.KARAOKECONTROLLER.titleKaraoke.text = ApplicationData.KARAOKECONTROLLER.currentTitle;

        }
    }
    /// <summary>
    /// Truncates to whole seconds, then splits into minutes and zero-padded seconds: 125.7 gives
    /// 2:05.
    /// </summary>
    string FormatTime(float time)
    {
        int minutes = (int)time / 60;
        int seconds = (int)time % 60;
        return string.Format("{0}:{1:00}", minutes, seconds);
    }
}
