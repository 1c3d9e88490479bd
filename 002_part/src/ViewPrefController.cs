/*
 * A settings panel that keeps saved preferences in PlayerPrefs, mirrors them into the shared
 * ApplicationData statics and the panel's widgets, and applies them at once to background video
 * and audio, karaoke text, logo and ticker. Start registers the instance, loads every stored value
 * through the load helpers, then subscribes to the color picker. Each public handler, called from
 * a UI control, reads its widget, updates ApplicationData, writes PlayerPrefs and then changes the
 * live scene. Several flags come in pairs (video audio vs. audio playlist, ticker vs. break
 * ticker, logo vs. break logo); changing one sets the other to false, and SetToggleValue updates
 * partner widgets without re-entering their handlers. Choosing a color takes three steps: a choose
 * method opens the picker and records the target, OnColorChanged caches each pick, and colorSave
 * commits it.
 */
using System.Linq;
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.IO;
using UnityEngine.Video;
using UnityEngine.Events;
using Cysharp.Threading.Tasks;

public class ViewPrefController : MonoBehaviour
{
	[SerializeField] private TextMeshProUGUI videoFolderBackground;
	[SerializeField] private TextMeshProUGUI videoFolderCoffee;
	[SerializeField] private Toggle videoCoffeeToggle;
	[SerializeField] public Toggle videoCoffeeToggleAudio;
	[SerializeField] private TMP_InputField videoPhoneDurationPicture;
	[SerializeField] private TextMeshProUGUI audioPhoneFolder;
	[SerializeField] public Toggle audioPhoneToggleCoffee;
	[SerializeField] private TextMeshProUGUI font;
	[SerializeField] private TMP_InputField fontSize;
	[SerializeField] private Image colorFuture;
	[SerializeField] private Image colorPast;

	/// <summary>
	/// Tells colorSave which swatch to write: true for the future color, false for the past color.
	/// Set by colorFutureChoose and colorPastChoose.
	/// </summary>
	private bool futureColorChoose = true;

	/// <summary>
	/// The last color reported by the picker's change event. colorSave commits this value, not the
	/// swatch's current color.
	/// </summary>
	private Color selectedColor;

	/// <summary>
	/// Stores booleans as the ints 1 and 0, because PlayerPrefs has no bool type.
	/// </summary>
	public static class PlayerPrefsHelper
	{
		public static void SetBool(string key, bool value)
		{
			PlayerPrefs.SetInt(key, value ? 1 : 0);
		}

		/// <summary>
		/// Only a stored 1 reads as true; any other stored int reads as false. The default applies
		/// only when the key is absent.
		/// </summary>
		public static bool GetBool(string key, bool defaultValue = false)
		{
			return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) == 1;
		}
	}

	[SerializeField] private FlexibleColorPicker flexibleColorPicker;
	[SerializeField] private Canvas flexibleColorPickerCanvas;
	/// <summary>
	/// The selected index is turned into a delay through HideTitleDelayMap, not used directly.
	/// </summary>
	[SerializeField] private TMP_Dropdown hideTittleDelayDropDown;

	[SerializeField] private Toggle darkBackgroundKar;
	
	[SerializeField] private TextMeshProUGUI logo;
	[SerializeField] private Toggle logoToggle;
	[SerializeField] private Toggle logoToggleCoffee;
	[SerializeField] private TMP_InputField marquee;
	[SerializeField] private Toggle marqueeToggle;
	[SerializeField] private Toggle marqueeToggleCoffee;
	[SerializeField] private Slider marqueeSpeedSlider;
	[SerializeField] private TMP_InputField marqueeSpeed;
	[SerializeField] private TextMarquee marqueeObject;

	[SerializeField] private TMP_InputField playlistDelay;
	[SerializeField] private Toggle showNextTrackTittleToggle;
	[SerializeField] private Toggle doubleClickStartTracksToggle;
	[SerializeField] private TMP_InputField passwordAdminPanel;

	[SerializeField] private TextMeshProUGUI marqueeTMP;
	[SerializeField] private GameObject marqueeContainer;
	[SerializeField] private Image logoImage;

	[SerializeField] private GameObject tittleNextTrack;
	[SerializeField] private Transform dialogCanvas;
	[SerializeField] private GameObject dialogPrefab;
	[SerializeField] private TMP_InputField scorePointsTMP;
	[SerializeField] private TMP_Dropdown modeScoreTMP;

	[SerializeField] private TextMeshProUGUI basePathTMP;

	[SerializeField] private Image darkBackgroundKarContainer;

	// Start is called before the first frame update
	private void Start()
	{
		// Exposes this instance through ApplicationData before any preference is loaded.
		ApplicationData.viewPrefController = this;
		loadPreferenceFromPlayerPrefs();
		// Subscribed after loading, so picker changes only refresh selectedColor until colorSave
		// is called.
		flexibleColorPicker.onColorChange.AddListener(OnColorChanged);
	}

	public void DeleteAllPlayerPrefs()
	{
		// After wiping every key, reloading sends each setting back to its hard-coded default and
		// refreshes both the widgets and ApplicationData from those defaults.
		PlayerPrefs.DeleteAll();
		loadPreferenceFromPlayerPrefs();
	}

	public async void videoPhoneFolderChoose()
	{
		// A null or empty result counts as a cancelled dialog. The method returns with the
		// previous folder and file list untouched.
		string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

		if (string.IsNullOrEmpty(folderPath)) return;

		// The list holds every mp4 match, then the jpg, jpeg and png matches, in that grouping.
		var backgroundFiles = ApplicationData.FindAllExtFiles(folderPath, "mp4")
			.Concat(ApplicationData.FindAllExtFiles(folderPath, "jpg"))
			.Concat(ApplicationData.FindAllExtFiles(folderPath, "jpeg"))
			.Concat(ApplicationData.FindAllExtFiles(folderPath, "png"))
			.ToList();

		// A folder with no matching media is rejected. The dialog is shown and the old folder
		// stays in effect.
		if (backgroundFiles.Count == 0)
		{
			GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>().Setup("Внимание!", "В папке не найдено медиафайлов", 2);
		}
		else
		{
			videoFolderBackground.text = folderPath;
			ApplicationData.videoPhoneFolder = folderPath;
			ApplicationData.backgroundFiles = backgroundFiles;
			PlayerPrefs.SetString("videoPhoneFolder", folderPath);
			PlayerPrefs.Save();
			// Reduces to: play unless the break toggle is on while nothing is playing. For
			// example, with the toggle on and a track playing, the main folder plays. With the
			// toggle on and no track, the break folder keeps the screen and this call is skipped.
			if (!ApplicationData.videoPhoneCoffeeBreakeToggle ||
			    (ApplicationData.videoPhoneCoffeeBreakeToggle && ApplicationData.KARAOKECONTROLLER.isPlaying))
			{
				ApplicationData.videoPlayerBackground.PlayBackgroundFolder();
			}
		}
	}

	public async void videoPhoneCoffeeBreakeFolderChoose()
	{
		string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");


		if (string.IsNullOrEmpty(folderPath)) return;

		var backgroundFiles = ApplicationData.FindAllExtFiles(folderPath, "mp4")
			.Concat(ApplicationData.FindAllExtFiles(folderPath, "jpg"))
			.Concat(ApplicationData.FindAllExtFiles(folderPath, "jpeg"))
			.Concat(ApplicationData.FindAllExtFiles(folderPath, "png"))
			.ToList();

		if (backgroundFiles.Count == 0)
		{
			var dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>().Setup("Внимание!", "В папке не найдено медиафайлов", 2);
			return;
		}

		videoFolderCoffee.text = folderPath;
		ApplicationData.videoPhoneCoffeeBreakeFolder = folderPath;
		ApplicationData.backgroundCoffeeBreakeFiles = backgroundFiles;
		PlayerPrefs.SetString("videoPhoneCoffeeBreakeFolder", folderPath);
		PlayerPrefs.Save();

		// Mirror of the main-folder rule. The break folder starts only between tracks and only
		// when break mode is enabled.
		bool shouldPlay = !ApplicationData.KARAOKECONTROLLER.isPlaying &&
		                  ApplicationData.videoPhoneCoffeeBreakeToggle;
		if (shouldPlay)
		{
			ApplicationData.videoPlayerBackground.PlayCoffeeBreakeFolder();
		}
	}

	/// <summary>
	/// Int32.Parse throws on empty, non-numeric or out-of-range text. The catch then restores 300
	/// in both the field and ApplicationData.
	/// </summary>
	public void videoPhoneDurationPictureChange()
	{
		string numericalValue = videoPhoneDurationPicture.text;
		try
		{
			ApplicationData.videoPhoneDurationPicture = Int32.Parse(numericalValue);
		}
		catch
		{
			GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>()
				.Setup("Внимание!", "Значение должно быть положительным числом больше нуля", 2);
			videoPhoneDurationPicture.text = "300";
			ApplicationData.videoPhoneDurationPicture = 300;
		}

		// Runs after either branch, so the stored value is always the one now in ApplicationData.
		PlayerPrefs.SetInt("videoPhoneDurationPicture", ApplicationData.videoPhoneDurationPicture);
	}

	/// <summary>
	/// Turning the toggle off only stores the flag. Playback is started here only when it is turned
	/// on between tracks.
	/// </summary>
	public void videoPhoneCoffeeBreakeToggleChoose()
	{
		ApplicationData.videoPhoneCoffeeBreakeToggle = videoCoffeeToggle.isOn;
		PlayerPrefsHelper.SetBool("videoPhoneCoffeeBreakeToggle", ApplicationData.videoPhoneCoffeeBreakeToggle);
		PlayerPrefs.Save();
		bool shouldPlay = ApplicationData.videoPhoneCoffeeBreakeToggle &&
		                  !ApplicationData.KARAOKECONTROLLER.isPlaying;
		if (shouldPlay)
		{
			ApplicationData.videoPlayerBackground.PlayCoffeeBreakeFolder();
		}
	}

	/// <summary>
	/// Video sound and the audio playlist are exclusive. Whatever the new video-audio state, the
	/// audio playlist flag is forced to false and its widget updated silently.
	/// </summary>
	public void videoPhoneAudioToggleChoose()
	{
		ApplicationData.videoPhoneAudioToggle = videoCoffeeToggleAudio.isOn;
		PlayerPrefsHelper.SetBool("videoPhoneAudioToggle", ApplicationData.videoPhoneAudioToggle);
		PlayerPrefs.Save();
		ApplicationData.audioPhoneCoffeeBreakeToggle = false;
		PlayerPrefsHelper.SetBool("audioPhoneCoffeeBreakeToggle", ApplicationData.audioPhoneCoffeeBreakeToggle);
		PlayerPrefs.Save();
		SetToggleValue(audioPhoneToggleCoffee, ApplicationData.audioPhoneCoffeeBreakeToggle);
		// When video sound is on between tracks, the video is unmuted and faded in over 0.3 while
		// the audio source is muted and faded out. In every other case the video is muted and
		// faded.
		bool shouldPlay = ApplicationData.videoPhoneAudioToggle &&
		                  !ApplicationData.KARAOKECONTROLLER.isPlaying;
		if (shouldPlay)
		{
			ApplicationData.videoPlayerBackground.ForceUnmute();
			ApplicationData.videoPlayerBackground.FadeIn(0.3f);
			ApplicationData.audioSourceBackground.ForceMute();
			ApplicationData.audioSourceBackground.FadeOut(0.3f);
		}
		else
		{
			ApplicationData.videoPlayerBackground.ForceMute();
			ApplicationData.videoPlayerBackground.FadeOut(0.3f, true);
		}
	}

	/// <summary>
	/// Cancelling keeps the current base path. Any exception from the dialog is reported in the
	/// shared status text and the log.
	/// </summary>
	public async void basePathChoose()
	{
		try
		{
			var folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");
			if (string.IsNullOrEmpty(folderPath)) return;
			ApplicationData.basePath = folderPath;
			basePathTMP.text = folderPath;
			PlayerPrefs.SetString("basePath", folderPath);
			PlayerPrefs.Save();
		}
		catch (Exception e)
		{
			ApplicationData.StringInfo.text = "Не удалось выбрать папку";
			Debug.LogError(e.Message);
		}
	}

	/// <summary>
	/// Only mp3 files are accepted for the background playlist. An empty folder is rejected with a
	/// dialog and nothing is stored.
	/// </summary>
	public async void audioPhoneFolderChoose()
	{
		string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

		if (string.IsNullOrEmpty(folderPath)) return;

		var backgroundFiles = ApplicationData.FindAllExtFiles(folderPath, "mp3");

		if (backgroundFiles.Count == 0)
		{
			var dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>().Setup("Внимание!", "В папке не найдено аудиофайлов", 2);
			return;
		}

		audioPhoneFolder.text = folderPath;
		Debug.Log(string.Join("\n\r", backgroundFiles));
		ApplicationData.audioPhoneFolder = folderPath;
		PlayerPrefs.SetString("audioPhoneFolder", folderPath);
		PlayerPrefs.Save();
		// The new list replaces ApplicationData.audioBackgroundFiles but does not restart the
		// playlist here.
		ApplicationData.audioBackgroundFiles = backgroundFiles;
	}

	/// <summary>
	/// Counterpart of videoPhoneAudioToggleChoose. It always clears the video-audio flag, then
	/// starts the playlist, fading it in to 0.8 and muting the video, only when the playlist flag
	/// is on and no track is playing.
	/// </summary>
	public void audioPhoneCoffeeBreakeToggleChoose()
	{
		ApplicationData.audioPhoneCoffeeBreakeToggle = audioPhoneToggleCoffee.isOn;
		PlayerPrefsHelper.SetBool("audioPhoneCoffeeBreakeToggle", ApplicationData.audioPhoneCoffeeBreakeToggle);
		PlayerPrefs.Save();
		ApplicationData.videoPhoneAudioToggle = false;
		PlayerPrefsHelper.SetBool("videoPhoneAudioToggle", ApplicationData.videoPhoneAudioToggle);
		PlayerPrefs.Save();
		SetToggleValue(videoCoffeeToggleAudio, ApplicationData.videoPhoneAudioToggle);
		bool shouldPlay = ApplicationData.audioPhoneCoffeeBreakeToggle &&
		                  !ApplicationData.KARAOKECONTROLLER.isPlaying;
		if (shouldPlay)
		{
			ApplicationData.audioSourceBackground.StartPlaylist();
			ApplicationData.audioSourceBackground.ForceUnmute();
			ApplicationData.audioSourceBackground.FadeIn(0.3f, 0.8f);
			ApplicationData.videoPlayerBackground.ForceMute();
			ApplicationData.videoPlayerBackground.FadeOut(0.3f, true);
		}
		else
		{
			ApplicationData.audioSourceBackground.ForceMute();
			ApplicationData.audioSourceBackground.FadeOut(0.3f);
		}
	}

	/// <summary>
	/// The path is saved only after FontLoader.LoadTTF returns a font. A null result leaves every
	/// stored value and text unchanged.
	/// </summary>
	public async void fontChoose()
	{
		string filePath = await FilePickerLandeBex.OpenFileDialogAsync("ttf");

		if (string.IsNullOrEmpty(filePath)) return;

		TMP_FontAsset newFont = FontLoader.LoadTTF(filePath);
		if (newFont == null) return;

		font.text = filePath;
		ApplicationData.font = filePath;
		PlayerPrefs.SetString("font", filePath);
		PlayerPrefs.Save();

		// The new font goes to both karaoke lines, the karaoke title and the countdown text. Only
		// the two karaoke lines get the outline afterwards.
		ApplicationData.tmp1KaraokeLine.font = newFont;
		ApplicationData.tmp2KaraokeLine.font = newFont;
		ApplicationData.tittleKaraoke.font = newFont;
		ApplicationData.textCountdown.font = newFont;

		outlineFontApply();
	}

	/// <summary>
	/// Called after any font or size change, because the outline width is derived from the current
	/// font size.
	/// </summary>
	public void outlineFontApply()
	{
		if (ApplicationData.tmp1KaraokeLine.font == null ||
		    ApplicationData.tmp2KaraokeLine.font == null)
		{
			Debug.LogError("Font is not assigned!");
			return;
		}

		// Outline width is 0.001 of the font size, clamped to 0.05–0.3. Size 90 gives 0.09, size
		// 40 gives 0.04 and is raised to 0.05, and size 400 gives 0.4 and is cut to 0.3.
		var outlineWidthToFontSizeRatio = 0.001f;

		ApplyOutline(ApplicationData.tmp1KaraokeLine, outlineWidthToFontSizeRatio);
		ApplyOutline(ApplicationData.tmp2KaraokeLine, outlineWidthToFontSizeRatio);
	}
	private void ApplyOutline(TextMeshProUGUI tmpText, float ratio)
	{
		// Black at 70% opacity.
		tmpText.outlineColor = new Color(0f, 0f, 0f, 0.7f);
		tmpText.fontMaterial.DisableKeyword("OUTLINE_ON");
		tmpText.fontMaterial.EnableKeyword("OUTLINE_ON");
		tmpText.outlineWidth = Math.Clamp(tmpText.fontSize * ratio, 0.05f, 0.3f);
		// Rebuilds the text mesh now so the new outline shows without waiting for the next text
		// change.
		tmpText.ForceMeshUpdate();
	}

	/// <summary>
	/// Zero is accepted, and a negative number is turned into an exception. Any failure resets the
	/// size to 90 and shows a warning.
	/// </summary>
	public void fontSizeChoose()
	{
		try
		{
			ApplicationData.fontSize = Int32.Parse(fontSize.text);
			// Stored before the sign check, but the catch then overwrites it with 90, so a
			// negative size never stays saved.
			PlayerPrefs.SetInt("fontSize", Int32.Parse(fontSize.text));
			if (ApplicationData.fontSize < 0)
				throw new Exception();
		}
		catch
		{
			PlayerPrefs.SetInt("fontSize", 90);
			fontSize.text = "90";
			ApplicationData.fontSize = 90;
			GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>().Setup("Внимание!", "Требуется ввести положительное число", 2);
		}

		// Rewrites the field from the parsed int, which normalises input such as "+07" to "7".
		fontSize.text = ApplicationData.fontSize.ToString();
		PlayerPrefs.Save();

		ApplicationData.tmp1KaraokeLine.fontSize = ApplicationData.fontSize;
		ApplicationData.tmp2KaraokeLine.fontSize = ApplicationData.fontSize;

		outlineFontApply();
		
		AdjustDarkBackgroundContainerHeight();
	}
	
	/// <summary>
	/// Sizes the dark panel behind the karaoke lines to two lines at 1.2 times the font size plus
	/// 24 of padding. Size 90 gives 90 × 1.2 × 2 + 24 = 240.
	/// </summary>
	public void AdjustDarkBackgroundContainerHeight()
	{
	    RectTransform darkBackgroundRect = darkBackgroundKarContainer.GetComponent<RectTransform>();
	    
	    float topBottomPadding = 24f;
	    
	    float newHeight = (ApplicationData.fontSize * 1.2f) * 2 + topBottomPadding;
	    
	    darkBackgroundRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newHeight);
	}

	/// <summary>
	/// Dropdown index to delay. Index 0 gives -1, meaning keep the title shown, and index 6 gives
	/// 15, the load default. The order must match the dropdown's options.
	/// </summary>
	private static readonly int[] HideTitleDelayMap = { -1, 0, 1, 3, 5, 10, 15, 30, 45 };

	public void HideTittleDelayChoose()
	{
		int selectedIndex = hideTittleDelayDropDown.value;

		// Ignores an index outside the map, for example one left over after the dropdown's options
		// change.
		if (selectedIndex < 0 || selectedIndex >= HideTitleDelayMap.Length)
			return;

		int selectedDelay = HideTitleDelayMap[selectedIndex];

		ApplicationData.hideTittleDelay = selectedDelay;
		PlayerPrefs.SetInt("hideTittleDelay", selectedDelay);
		PlayerPrefs.Save();

		// The choice is applied live only while a track plays. Otherwise it is only stored.
		if (ApplicationData.KARAOKECONTROLLER.isPlaying)
		{
			// A negative delay fades the title panel to fully visible. Zero fades it out at once,
			// and a positive delay fades it out after that delay. All three use a 0.2 fade.
			if (selectedDelay < 0)
				ApplicationData.KARAOKECONTROLLER.FadePanelTitle(1f, 0.2f);
			else if (selectedDelay == 0)
				ApplicationData.KARAOKECONTROLLER.FadeOutPanelTitleDelayed(0f, 0.2f);
			else
				ApplicationData.KARAOKECONTROLLER.FadeOutPanelTitleDelayed(selectedDelay, 0.2f);
		}
	}

	/// <summary>
	/// Opens the picker preloaded with the current future swatch. Nothing is stored until
	/// colorSave.
	/// </summary>
	public void colorFutureChoose()
	{
		flexibleColorPickerCanvas.gameObject.SetActive(true);
		futureColorChoose = true;

		flexibleColorPicker.SetColor(colorFuture.color);
	}

	public void colorPastChoose()
	{
		flexibleColorPickerCanvas.gameObject.SetActive(true);
		futureColorChoose = false;

		flexibleColorPicker.SetColor(colorPast.color);
	}

	/// <summary>
	/// Writes only to PlayerPrefs, not ApplicationData, and does not check the 0–100 range. On a
	/// parse failure the field shows 100 but the stored value is left unchanged.
	/// </summary>
	public void scorePointsTMPChoose(TMP_InputField inputField)
	{
		try
		{
			PlayerPrefs.SetInt("scorePointsTMP", Int32.Parse(inputField.text));
		}
		catch
		{
			GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>().Setup("Внимание!", "Требуется ввести число 0 - 100", 2);
			inputField.text = "100";
		}
	}

	/// <summary>
	/// Stores the raw dropdown index, which the loader later writes back into the same dropdown.
	/// </summary>
	public void modeScoreTMPChoose(TMP_Dropdown dropdown)
	{
		PlayerPrefs.SetInt("modeScoreTMP", dropdown.value);
	}

	/// <summary>
	/// The path is stored before the image is read. A file that fails to decode is still saved as
	/// the logo path.
	/// </summary>
	public async void logoChoose()
	{
		string filePath = await FilePickerLandeBex.OpenFileDialogAsync("png");

		if (string.IsNullOrEmpty(filePath)) return;

		logo.text = filePath;
		ApplicationData.logo = filePath;
		PlayerPrefs.SetString("logo", filePath);
		PlayerPrefs.Save();

		LoadImageFromPath(logoImage, ApplicationData.logo);
	}

	/// <summary>
	/// White shows the logo sprite as it is, and clear hides it. The break-logo flag is then
	/// cleared in ApplicationData and PlayerPrefs.
	/// </summary>
	public void logoToggleChoose()
	{
		ApplicationData.logoToggle = logoToggle.isOn;
		PlayerPrefsHelper.SetBool("logoToggle", ApplicationData.logoToggle);
		PlayerPrefs.Save();
		logoImage.color =
			ApplicationData.logoToggle ? Color.white : Color.clear;
		ApplicationData.logoCoffeeBreakeToggle = false;
		PlayerPrefsHelper.SetBool("logoCoffeeBreakeToggle", ApplicationData.logoCoffeeBreakeToggle);
		PlayerPrefs.Save();
	}
	
	/// <summary>
	/// On, the panel is black at 0.86 alpha. Off, it is fully transparent.
	/// </summary>
	public void darkBackgroundKarToggleChoose()
	{
		ApplicationData.darkBackgroundKar = darkBackgroundKar.isOn;
		PlayerPrefsHelper.SetBool("darkBackgroundKar", ApplicationData.darkBackgroundKar);
		PlayerPrefs.Save();
		darkBackgroundKarContainer.color =
			ApplicationData.darkBackgroundKar ? new Color(0, 0, 0, 0.86f) : new Color(0, 0, 0, 0);
	}

	/// <summary>
	/// The text is stored as typed, including an empty string.
	/// </summary>
	public void marqueeChoose()
	{
		ApplicationData.marquee = marquee.text;
		PlayerPrefs.SetString("marquee", marquee.text);
		PlayerPrefs.Save();
		marqueeTMP.text = ApplicationData.marquee;
	}

	/// <summary>
	/// The text field shows the speed rounded to a whole number, so 187.6 appears as "188" while
	/// the full value is stored.
	/// </summary>
	public void marqueeSpeedSliderChoose()
	{
		ApplicationData.marqueeSpeed = marqueeSpeedSlider.value;
		PlayerPrefs.SetFloat("marqueeSpeed", marqueeSpeedSlider.value);
		PlayerPrefs.Save();
		marqueeSpeed.text = ApplicationData.marqueeSpeed.ToString("0");
		marqueeObject.scrollSpeed = ApplicationData.marqueeSpeed;
	}

	/// <summary>
	/// On a parse failure the speed falls back to 250 and the method returns before the slider and
	/// scrolling object are touched.
	/// </summary>
	public void marqueeSpeedChoose()
	{
		float numericalValue;
		try
		{
			numericalValue = float.Parse(marqueeSpeed.text);
		}
		catch
		{
			GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
			dialog.GetComponent<Dialog>().Setup("Внимание!", "Скорость должна быть числом", 2);
			marqueeSpeed.text = "250";
			ApplicationData.marqueeSpeed = 250f;
			PlayerPrefs.SetFloat("marqueeSpeed", 250f);
			PlayerPrefs.Save();
			return;
		}

		ApplicationData.marqueeSpeed = numericalValue;
		PlayerPrefs.SetFloat("marqueeSpeed", numericalValue);
		PlayerPrefs.Save();
		// Keeps the slider in step with a typed value.
		marqueeSpeedSlider.value = ApplicationData.marqueeSpeed;
		marqueeObject.scrollSpeed = ApplicationData.marqueeSpeed;
	}

	/// <summary>
	/// The ticker is shown through its CanvasGroup alpha. Whatever the new state, the break-ticker
	/// flag is cleared and its widget updated silently.
	/// </summary>
	public void marqueeToggleChoose()
	{
		ApplicationData.marqueeToggle = marqueeToggle.isOn;
		PlayerPrefsHelper.SetBool("marqueeToggle", ApplicationData.marqueeToggle);
		PlayerPrefs.Save();
		marqueeContainer.GetComponent<CanvasGroup>().alpha = ApplicationData.marqueeToggle ? 1 : 0;
		ApplicationData.marqueeCoffeeBreakeToggle = false;
		PlayerPrefsHelper.SetBool("marqueeCoffeeBreakeToggle", ApplicationData.marqueeCoffeeBreakeToggle);
		PlayerPrefs.Save();
		SetToggleValue(marqueeToggleCoffee, ApplicationData.marqueeCoffeeBreakeToggle);
	}

	/// <summary>
	/// While a track plays, the ticker stays hidden even with break mode on. Between tracks it
	/// follows the flag. The plain ticker flag is then cleared.
	/// </summary>
	public void marqueeToggleCoffeeChoose()
	{
		ApplicationData.marqueeCoffeeBreakeToggle = marqueeToggleCoffee.isOn;
		PlayerPrefsHelper.SetBool("marqueeCoffeeBreakeToggle", ApplicationData.marqueeCoffeeBreakeToggle);
		PlayerPrefs.Save();
		if (ApplicationData.KARAOKECONTROLLER.isPlaying)
		{
			marqueeContainer.GetComponent<CanvasGroup>().alpha = 0;
		}
		else
		{
			marqueeContainer.GetComponent<CanvasGroup>().alpha = ApplicationData.marqueeCoffeeBreakeToggle ? 1 : 0;
		}

		ApplicationData.marqueeToggle = false;
		PlayerPrefsHelper.SetBool("marqueeToggle", ApplicationData.marqueeToggle);
		PlayerPrefs.Save();
		SetToggleValue(marqueeToggle, ApplicationData.marqueeToggle);
	}

	/// <summary>
	/// Counterpart of logoToggleChoose for break mode. It always clears the plain logo flag and
	/// updates that widget silently.
	/// </summary>
	public void logoToggleCoffeeChoose()
	{
		ApplicationData.logoCoffeeBreakeToggle = logoToggleCoffee.isOn;
		PlayerPrefsHelper.SetBool("logoCoffeeBreakeToggle", ApplicationData.logoCoffeeBreakeToggle);
		PlayerPrefs.Save();
		// Like the break ticker: hidden during a track, shown between tracks.
		logoImage.color = ApplicationData.logoCoffeeBreakeToggle && !ApplicationData.KARAOKECONTROLLER.isPlaying
			? Color.white
			: Color.clear;

		ApplicationData.logoToggle = false;
		PlayerPrefsHelper.SetBool("logoToggle", ApplicationData.logoToggle);
		PlayerPrefs.Save();
		SetToggleValue(logoToggle, ApplicationData.logoToggle);
	}

	public void doubleClickStartTracksToggleChoose()
	{
		ApplicationData.doubleClickStartTracks = doubleClickStartTracksToggle.isOn;
		PlayerPrefsHelper.SetBool("doubleClickStartTracksToggle", ApplicationData.doubleClickStartTracks);
		PlayerPrefs.Save();
	}

	/// <summary>
	/// The password is stored in PlayerPrefs exactly as typed.
	/// </summary>
	public void passwordAdminPanelChoose()
	{
		ApplicationData.passwordAdminPanel = passwordAdminPanel.text;
		PlayerPrefs.SetString("passwordAdminPanel", passwordAdminPanel.text);
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Int32.Parse throws here on non-numeric text. There is no fallback value.
	/// </summary>
	public void playlistDelayChoose()
	{
		ApplicationData.playlistDelay = Int32.Parse(playlistDelay.text);
		PlayerPrefs.SetInt("playlistDelay", Int32.Parse(playlistDelay.text));
		PlayerPrefs.Save();
	}

	/// <summary>
	/// The next-track title is shown or hidden through its CanvasGroup alpha.
	/// </summary>
	public void ShowNextTrackTittleToggle()
	{
		ApplicationData.showNextTrackTittle = showNextTrackTittleToggle.isOn;
		PlayerPrefsHelper.SetBool("showNextTrackTittle", ApplicationData.showNextTrackTittle);
		PlayerPrefs.Save();
		tittleNextTrack.GetComponent<CanvasGroup>().alpha = ApplicationData.showNextTrackTittle ? 1 : 0;
	}


	/// <summary>
	/// Restores the audio folder, rescans it for mp3 files and reapplies the playlist-or-mute
	/// choice with the same rule as audioPhoneCoffeeBreakeToggleChoose.
	/// </summary>
	private void loadAudioPreferenceFromPlayerPrefs()
	{
		audioPhoneFolder.text = PlayerPrefs.HasKey("audioPhoneFolder") ? PlayerPrefs.GetString("audioPhoneFolder") : "";
		ApplicationData.audioPhoneFolder = audioPhoneFolder.text;
		ApplicationData.audioBackgroundFiles = ApplicationData.FindAllExtFiles(ApplicationData.audioPhoneFolder, "mp3");
		ApplicationData.audioPhoneCoffeeBreakeToggle = PlayerPrefs.HasKey("audioPhoneCoffeeBreakeToggle")
			? PlayerPrefsHelper.GetBool("audioPhoneCoffeeBreakeToggle", false)
			: false;
		SetToggleValue(audioPhoneToggleCoffee, ApplicationData.audioPhoneCoffeeBreakeToggle);
		if (ApplicationData.audioPhoneCoffeeBreakeToggle &&
		    !ApplicationData.KARAOKECONTROLLER.isPlaying)
		{
			ApplicationData.audioSourceBackground.StartPlaylist();
			ApplicationData.audioSourceBackground.ForceUnmute();
			ApplicationData.audioSourceBackground.FadeIn(0.3f, 0.8f);
			ApplicationData.videoPlayerBackground.ForceMute();
			ApplicationData.videoPlayerBackground.FadeOut(0.3f, true);
		}
		else
		{
			ApplicationData.audioSourceBackground.ForceMute();
			ApplicationData.audioSourceBackground.FadeOut(0.3f);
		}
	}

	/// <summary>
	/// Restores both video folders and rescans them with the same mp4, jpg, jpeg, png order used by
	/// the folder pickers. A missing key leaves an empty folder string.
	/// </summary>
	private void loadVideoPreferenceFromPlayerPrefs()
	{
		videoFolderBackground.text = PlayerPrefs.HasKey("videoPhoneFolder")
			? PlayerPrefs.GetString("videoPhoneFolder")
			: "";
		ApplicationData.videoPhoneFolder = videoFolderBackground.text;
		ApplicationData.backgroundFiles = ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneFolder, "mp4")
			.Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneFolder, "jpg"))
			.Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneFolder, "jpeg"))
			.Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneFolder, "png")).ToList();

		videoFolderCoffee.text = PlayerPrefs.HasKey("videoPhoneCoffeeBreakeFolder")
			? PlayerPrefs.GetString("videoPhoneCoffeeBreakeFolder")
			: "";
		ApplicationData.videoPhoneCoffeeBreakeFolder = videoFolderCoffee.text;
		ApplicationData.backgroundCoffeeBreakeFiles = ApplicationData
			.FindAllExtFiles(ApplicationData.videoPhoneCoffeeBreakeFolder, "mp4")
			.Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneCoffeeBreakeFolder, "jpg"))
			.Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneCoffeeBreakeFolder, "jpeg"))
			.Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneCoffeeBreakeFolder, "png")).ToList();

		// The default picture duration here is 10, while a bad entry in the field falls back to
		// 300.
		videoPhoneDurationPicture.text = PlayerPrefs.HasKey("videoPhoneDurationPicture")
			? PlayerPrefs.GetInt("videoPhoneDurationPicture").ToString()
			: "10";
		ApplicationData.videoPhoneDurationPicture = Int32.Parse(videoPhoneDurationPicture.text);

		ApplicationData.videoPhoneCoffeeBreakeToggle = PlayerPrefs.HasKey("videoPhoneCoffeeBreakeToggle")
			? PlayerPrefsHelper.GetBool("videoPhoneCoffeeBreakeToggle", false)
			: false;
		SetToggleValue(videoCoffeeToggle, ApplicationData.videoPhoneCoffeeBreakeToggle);
		ApplicationData.videoPhoneAudioToggle = PlayerPrefs.HasKey("videoPhoneAudioToggle")
			? PlayerPrefsHelper.GetBool("videoPhoneAudioToggle", false)
			: false;
		SetToggleValue(videoCoffeeToggleAudio, ApplicationData.videoPhoneAudioToggle);
		// The break folder is started at load whenever its flag is on, without checking isPlaying.
		if (ApplicationData.videoPhoneCoffeeBreakeToggle)
		{
			ApplicationData.videoPlayerBackground.PlayCoffeeBreakeFolder();
		}

		if (ApplicationData.videoPhoneAudioToggle)
		{
			ApplicationData.videoPlayerBackground.ForceUnmute();
			ApplicationData.videoPlayerBackground.FadeIn(0.3f);
			ApplicationData.audioSourceBackground.ForceMute();
			ApplicationData.audioSourceBackground.FadeOut(0.3f);
		}
	}

	/// <summary>
	/// Restores font, size, colors, title delay and the dark panel. A stored empty font path skips
	/// font loading entirely.
	/// </summary>
	private void loadFontPreferenceFromPlayerPrefs()
	{
		font.text = PlayerPrefs.HasKey("font") ? PlayerPrefs.GetString("font") : "";
		if (!string.IsNullOrEmpty(font.text))
		{
			ApplicationData.font = font.text;
			TMP_FontAsset newFont = FontLoader.LoadTTF(ApplicationData.font);
			// A font file that is gone or fails to load leaves the texts their own font.
			if (newFont != null)
			{
				ApplicationData.tmp1KaraokeLine.font = newFont;
				ApplicationData.tmp2KaraokeLine.font = newFont;
				ApplicationData.tittleKaraoke.font = newFont;
				ApplicationData.textCountdown.font = newFont;
			}
		}

		// Size defaults to 90, and outlineFontApply must follow because the outline width depends
		// on it.
		fontSize.text = PlayerPrefs.HasKey("fontSize") ? PlayerPrefs.GetInt("fontSize").ToString() : "90";
		ApplicationData.fontSize = Int32.Parse(fontSize.text);

		ApplicationData.tmp1KaraokeLine.fontSize = ApplicationData.fontSize;
		ApplicationData.tmp2KaraokeLine.fontSize = ApplicationData.fontSize;

		outlineFontApply();

		// Colors are stored as Color.ToString text and parsed back. They default to yellow for
		// future and red for past.
		colorFuture.color = PlayerPrefs.HasKey("colorFuture")
			? ParseColorString(PlayerPrefs.GetString("colorFuture"))
			: Color.yellow;
		ApplicationData.colorFuture = colorFuture.color;
		colorPast.color = PlayerPrefs.HasKey("colorPast")
			? ParseColorString(PlayerPrefs.GetString("colorPast"))
			: Color.red;
		ApplicationData.colorPast = colorPast.color;

		// Default delay 15. The stored delay is mapped back to a dropdown index by linear search.
		// A value not in the map leaves the dropdown at index 0, while ApplicationData keeps the
		// stored value.
		int storedDelay = PlayerPrefs.HasKey("hideTittleDelay") ? PlayerPrefs.GetInt("hideTittleDelay") : 15;
		ApplicationData.hideTittleDelay = storedDelay;
		int dropdownIndex = 0;
		for (int i = 0; i < HideTitleDelayMap.Length; i++)
		{
			if (HideTitleDelayMap[i] == storedDelay)
			{
				dropdownIndex = i;
				break;
			}
		}
		// Sets the dropdown without firing its change event.
		hideTittleDelayDropDown.SetValueWithoutNotify(dropdownIndex);

		// Unlike most flags, the dark panel defaults to on when the key is absent.
		ApplicationData.darkBackgroundKar = PlayerPrefs.HasKey("darkBackgroundKar")
			? PlayerPrefsHelper.GetBool("darkBackgroundKar", false)
			: true;
		SetToggleValue(darkBackgroundKar, ApplicationData.darkBackgroundKar);
		darkBackgroundKarContainer.color =
			ApplicationData.darkBackgroundKar ? new Color(0, 0, 0, 0.86f) : new Color(0, 0, 0, 0);

		AdjustDarkBackgroundContainerHeight();
	}

	/// <summary>
	/// Restores logo and ticker settings. Here the logo shows when either logo flag is set, with no
	/// isPlaying check.
	/// </summary>
	private void loadLogoMarqueePreferenceFromPlayerPrefs()
	{
		logo.text = PlayerPrefs.HasKey("logo") ? PlayerPrefs.GetString("logo") : "";
		if (!string.IsNullOrEmpty(logo.text))
		{
			ApplicationData.logo = logo.text;
			LoadImageFromPath(logoImage, ApplicationData.logo);
		}

		ApplicationData.logoToggle = PlayerPrefs.HasKey("logoToggle")
			? PlayerPrefsHelper.GetBool("logoToggle", false)
			: true;
		SetToggleValue(logoToggle, ApplicationData.logoToggle);
		ApplicationData.logoCoffeeBreakeToggle = PlayerPrefs.HasKey("logoCoffeeBreakeToggle")
			? PlayerPrefsHelper.GetBool("logoCoffeeBreakeToggle", false)
			: false;
		SetToggleValue(logoToggleCoffee, ApplicationData.logoCoffeeBreakeToggle);
		logoImage.color = ApplicationData.logoCoffeeBreakeToggle || ApplicationData.logoToggle
			? Color.white
			: Color.clear;

		// A missing key falls back to a built-in ticker text, which goes into both the display and
		// the input field.
		ApplicationData.marquee =
			PlayerPrefs.HasKey("marquee") ? PlayerPrefs.GetString("marquee") : "КАРАОКЕ TALMERIO.RU";
		marqueeTMP.text = ApplicationData.marquee;
		marquee.text = ApplicationData.marquee;
		ApplicationData.marqueeToggle = PlayerPrefs.HasKey("marqueeToggle")
			? PlayerPrefsHelper.GetBool("marqueeToggle", false)
			: true;
		SetToggleValue(marqueeToggle, ApplicationData.marqueeToggle);
		ApplicationData.marqueeCoffeeBreakeToggle = PlayerPrefs.HasKey("marqueeCoffeeBreakeToggle")
			? PlayerPrefsHelper.GetBool("marqueeCoffeeBreakeToggle", false)
			: false;
		SetToggleValue(marqueeToggleCoffee, ApplicationData.marqueeCoffeeBreakeToggle);
		ApplicationData.marqueeSpeed = PlayerPrefs.HasKey("marqueeSpeed") ? PlayerPrefs.GetFloat("marqueeSpeed") : 250f;
		marqueeSpeedSlider.value = ApplicationData.marqueeSpeed;
		marqueeSpeed.text = ApplicationData.marqueeSpeed.ToString();
		marqueeObject.scrollSpeed = ApplicationData.marqueeSpeed;
		// The ticker is visible when either ticker flag is on. Example: ticker off and break
		// ticker on gives alpha 1.
		marqueeContainer.GetComponent<CanvasGroup>().alpha =
			!ApplicationData.marqueeToggle && !ApplicationData.marqueeCoffeeBreakeToggle ? 0 : 1;
	}

	/// <summary>
	/// Stored modes map 0 to Stop, 1 to Repeat and any other int to Playlist. With no key, the
	/// player's current mode is left alone.
	/// </summary>
	private void loadPreferenceFromPlayerPrefs()
	{
		if (PlayerPrefs.HasKey("AudioPhoneMode"))
		{
			int savedValue = PlayerPrefs.GetInt("AudioPhoneMode");
			switch (savedValue)
			{
				case 0:
					ApplicationData.audioSourceBackground.SetMode(AudioPhoneMode.Stop);
					break;
				case 1:
					ApplicationData.audioSourceBackground.SetMode(AudioPhoneMode.Repeat);
					break;
				default:
					ApplicationData.audioSourceBackground.SetMode(AudioPhoneMode.Playlist);
					break;
			}
		}

		if (PlayerPrefs.HasKey("VideoPhoneMode"))
		{
			int savedValue = PlayerPrefs.GetInt("VideoPhoneMode");
			switch (savedValue)
			{
				case 0:
					ApplicationData.videoPlayerBackground.SetMode(VideoPhoneMode.Stop);
					break;
				case 1:
					ApplicationData.videoPlayerBackground.SetMode(VideoPhoneMode.Repeat);
					break;
				default:
					ApplicationData.videoPlayerBackground.SetMode(VideoPhoneMode.Playlist);
					break;
			}
		}

		// The video load runs before the audio load, so the audio source's final mute state comes
		// from loadAudioPreferenceFromPlayerPrefs.
		loadVideoPreferenceFromPlayerPrefs();
		loadAudioPreferenceFromPlayerPrefs();
		loadFontPreferenceFromPlayerPrefs();
		loadLogoMarqueePreferenceFromPlayerPrefs();

		playlistDelay.text =
			PlayerPrefs.HasKey("playlistDelay") ? PlayerPrefs.GetInt("playlistDelay").ToString() : "1";
		if (!string.IsNullOrEmpty(playlistDelay.text))
		{
			ApplicationData.playlistDelay = Int32.Parse(playlistDelay.text);
		}

		ApplicationData.passwordAdminPanel = PlayerPrefs.HasKey("passwordAdminPanel")
			? PlayerPrefs.GetString("passwordAdminPanel")
			: "";
		passwordAdminPanel.text = ApplicationData.passwordAdminPanel;
		// Read as a raw int and compared to 1, which matches the encoding written by
		// PlayerPrefsHelper.SetBool.
		if (PlayerPrefs.HasKey("showNextTrackTittle"))
		{
			int storedValue = PlayerPrefs.GetInt("showNextTrackTittle");
			SetToggleValue(showNextTrackTittleToggle, storedValue == 1);
		}
		else
		{
			SetToggleValue(showNextTrackTittleToggle, true);
		}

		ApplicationData.showNextTrackTittle = showNextTrackTittleToggle.isOn;

		tittleNextTrack.GetComponent<CanvasGroup>().alpha = ApplicationData.showNextTrackTittle ? 1 : 0;
		if (PlayerPrefs.HasKey("doubleClickStartTracksToggle"))
		{
			ApplicationData.doubleClickStartTracks =
				PlayerPrefsHelper.GetBool("doubleClickStartTracksToggle", false);
		}
		else
		{
			ApplicationData.doubleClickStartTracks = true;
		}

		SetToggleValue(doubleClickStartTracksToggle, ApplicationData.doubleClickStartTracks);
		// Score settings are restored only when stored. Otherwise the widgets keep their scene
		// values.
		if (PlayerPrefs.HasKey("scorePointsTMP"))
		{
			scorePointsTMP.text = PlayerPrefs.GetInt("scorePointsTMP").ToString();
		}

		if (PlayerPrefs.HasKey("modeScoreTMP"))
		{
			modeScoreTMP.value = PlayerPrefs.GetInt("modeScoreTMP");
		}

		// Without a stored base path, a fixed default folder on drive C is used.
		if (PlayerPrefs.HasKey("basePath"))
		{
			ApplicationData.basePath = PlayerPrefs.GetString("basePath");
			basePathTMP.text = PlayerPrefs.GetString("basePath");
		}
		else
		{
			ApplicationData.basePath = "C:\\TALMERIO PRO";
			basePathTMP.text = "C:\\TALMERIO PRO";
		}
	}


	/// <summary>
	/// Parses the "RGBA(r, g, b, a)" text that colorSave writes. It strips the wrapper, splits on
	/// commas and parses four invariant-culture floats. "RGBA(1.2, 0.5, 0, 1)" logs a warning and
	/// becomes (1, 0.5, 0, 1). Empty input, a wrong component count or bad numbers give white.
	/// </summary>
	private Color ParseColorString(string colorString)
	{
		if (string.IsNullOrEmpty(colorString))
		{
			return Color.white;
		}

		try
		{
			string cleanString = colorString.Replace("RGBA(", "").Replace(")", "").Trim();
			string[] components = cleanString.Split(',');

			if (components.Length == 4)
			{
				float r = float.Parse(components[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
				float g = float.Parse(components[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
				float b = float.Parse(components[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
				float a = float.Parse(components[3].Trim(), System.Globalization.CultureInfo.InvariantCulture);

				if (r < 0f || r > 1f || g < 0f || g > 1f || b < 0f || b > 1f || a < 0f || a > 1f)
				{
					Debug.LogWarning(
						$"Color values out of range (0-1): R={r}, G={g}, B={b}, A={a}. Clamping to valid range.");
					r = Mathf.Clamp01(r);
					g = Mathf.Clamp01(g);
					b = Mathf.Clamp01(b);
					a = Mathf.Clamp01(a);
				}

				return new Color(r, g, b, a);
			}
			else
			{
				throw new System.FormatException($"Expected 4 color components but got {components.Length}");
			}
		}
		catch (System.Exception e)
		{
			Debug.LogError($"Failed to parse color string '{colorString}': {e.Message}");
			return Color.white;
		}
	}

	/// <summary>
	/// A missing file is logged and leaves the current sprite. The 2×2 texture is only a
	/// placeholder that LoadImage resizes to the decoded image. The sprite covers the whole texture
	/// with a centered pivot.
	/// </summary>
	public void LoadImageFromPath(Image targetImage, string filePath)
	{
		if (!File.Exists(filePath))
		{
			Debug.LogError($"File not found: {filePath}");
			return;
		}

		byte[] imageData = File.ReadAllBytes(filePath);
		Texture2D tex = new Texture2D(2, 2);
		if (tex.LoadImage(imageData))
		{
			Sprite newSprite =
				Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
			targetImage.sprite = newSprite;
		}
		else
		{
			Debug.LogError($"Failed to load image: {filePath}");
		}
	}

	/// <summary>
	/// Commits the cached picker color to the swatch chosen by the last colorFutureChoose or
	/// colorPastChoose call, storing it through Color.ToString.
	/// </summary>
	public void colorSave()
	{
		if (futureColorChoose)
		{
			ApplicationData.colorFuture = selectedColor;
			colorFuture.color = selectedColor;
			PlayerPrefs.SetString("colorFuture", selectedColor.ToString());
			PlayerPrefs.Save();
		}
		else
		{
			ApplicationData.colorPast = selectedColor;
			colorPast.color = selectedColor;
			PlayerPrefs.SetString("colorPast", selectedColor.ToString());
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Picker callback. It only caches the color, so closing the picker without colorSave changes
	/// nothing.
	/// </summary>
	void OnColorChanged(Color color)
	{
		selectedColor = color;
	}

	/// <summary>
	/// Lets code set a toggle's state without running its handlers, which would otherwise save the
	/// value again and clear partner flags.
	/// </summary>
	private void SetToggleValue(Toggle toggle, bool val)
	{
		var previous = toggle.onValueChanged;
		toggle.onValueChanged = new Toggle.ToggleEvent(); // временно отключаем
		toggle.isOn = val;
		toggle.onValueChanged = previous; // возвращаем обратно
	}
}
