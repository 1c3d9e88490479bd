/*
 * Shows a score on a fading panel with an optional sound, then hides both after a delay. ShowScore
 * takes the score and mode from its arguments or from the input field and dropdown, and modes 1 to
 * 4 replace the score with a random value. SetScore writes the text, stops every running
 * coroutine, fades the audio in and starts FadeInAndAutoHide. That coroutine waits autoHideDelay
 * and then runs FadeOutUIAndAudio. HideScore stops the sequence held in fadeCoroutine and runs the
 * same fade-out at once.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class ScoreKarManager : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private TextMeshProUGUI scoreContainer;
    [SerializeField] private CanvasGroup scoreCanvasGroup;
    [SerializeField] public TMP_Dropdown modeDropdown;
    [SerializeField] private TMP_InputField scoreInputdield;

    [Header("Score FX")]
    [SerializeField] private float autoHideDelay = 2f;
    [SerializeField] private float audioFadeDuration = 0.3f;
    [SerializeField] private float maxAudioVolume = 1f;
    [SerializeField] private AudioClip showScoreClip;
    private AudioSource audioSource;

    private Coroutine fadeCoroutine;

    /// <summary>
    /// Reuses an AudioSource on the object or adds one that does not play on awake. Volume starts
    /// at 0, so the first Play is silent until FadeAudio raises it.
    /// </summary>
    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
        }
        audioSource.volume = 0;
    }

    /// <summary>
    /// A value of -1 in either argument means the value is read from the UI. Text that int.Parse
    /// rejects (empty, non-numeric or out of int range) gives a score of 100. Dropdown index 0
    /// returns before anything is shown; any other index gives mode = index - 1, so index 3 gives
    /// mode 2.
    /// </summary>
    public void ShowScore(int _mode = -1, int _score = -1)
    {
        int score;
        if (_score == -1)
        {
            try
            {
                score = int.Parse(scoreInputdield.text);
            } catch
            {
                score = 100;
            }
        } else
        {
            score = _score;
        }


        int mode;
        if (_mode == -1)
        {
            if (modeDropdown.value == 0)
            {
                return;
            }
            mode = modeDropdown.value - 1;
        }
        else 
        {
            mode = _mode;
        }

        // Random.Range with ints excludes the upper bound, so the bands are 50 to 75, 76 to 85, 86
        // to 95 and 96 to 100. Mode 0, or any other mode, keeps the score that was read or passed
        // in.
        switch (mode)
        {
            case 1:
                score = Random.Range(50, 76);
                break;
            case 2:
                score = Random.Range(76, 86);
                break;
            case 3:
                score = Random.Range(86, 96);
                break;
            case 4:
                score = Random.Range(96, 101);
                break;

            default:
                break;
        }
 

        SetScore(score);
        
    }

    /// <summary>
    /// Stops the tracked sequence, whether show or hide, and fades out from the current alpha and
    /// volume. A hide during a fade-in therefore goes down from where the fade-in stopped.
    /// </summary>
    public void HideScore()
    {

        if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
        fadeCoroutine = StartCoroutine(FadeOutUIAndAudio());
    }

    private void SetScore(int score)
    {
        scoreContainer.text = score + " баллов";

        // Every running fade is stopped so two fades never fight over the volume or the panel:
        // stopping only the auto-hide would leave the fade-out it started running. A pending
        // auto-hide is dropped too, so each new score gets the full delay.
        StopAllCoroutines();
        if (showScoreClip != null)
        {
            audioSource.clip = showScoreClip;
            audioSource.volume = 0;
            audioSource.Play();
            StartCoroutine(FadeAudio(audioSource, 0, maxAudioVolume, audioFadeDuration));
        }

        fadeCoroutine = StartCoroutine(FadeInAndAutoHide());
    }

    private void Start()
    {
        ApplicationData.scoreKarManager = this;
    }

    /// <summary>
    /// Moves alpha linearly each frame. Elapsed may pass duration, and Mathf.Lerp clamps t to 1, so
    /// the last line only fixes the exact end value. With duration 0.3 and 0.1 s frames, a fade
    /// from 0 to 1 runs about 0.33, 0.67, 1. A duration of 0 or less skips the loop.
    /// </summary>
    private IEnumerator FadeCanvasGroup(CanvasGroup cg, float from, float to, float duration)
    {
        float elapsed = 0;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            cg.alpha = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }
        cg.alpha = to;
    }

    private IEnumerator FadeInAndAutoHide()
    {
        // Starting from the current alpha keeps a re-show of a half-visible panel from jumping
        // back to 0.
        yield return StartCoroutine(FadeCanvasGroup(scoreCanvasGroup, scoreCanvasGroup.alpha, 1f, 0.3f));
        yield return new WaitForSeconds(autoHideDelay);
        yield return StartCoroutine(FadeOutUIAndAudio());
    }

    /// <summary>
    /// The panel and audio fades run side by side, and this coroutine waits for both. The source is
    /// then stopped, so the next SetScore plays the clip from its start. Audio is faded only while
    /// it is playing.
    /// </summary>
    private IEnumerator FadeOutUIAndAudio()
    {
        Coroutine panelFade = StartCoroutine(FadeCanvasGroup(scoreCanvasGroup, scoreCanvasGroup.alpha, 0f, 0.3f));

        Coroutine audioFade = null;
        if (audioSource.isPlaying)
        {
            audioFade = StartCoroutine(FadeAudio(audioSource, audioSource.volume, 0f, audioFadeDuration));
        }

        if (panelFade != null) yield return panelFade;
        if (audioFade != null) yield return audioFade;

        if (audioSource.isPlaying) audioSource.Stop();
    }

    private IEnumerator FadeAudio(AudioSource source, float from, float to, float duration)
    {
        float elapsed = 0f;
        source.volume = from;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            source.volume = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }
        source.volume = to;
    }

}
