/*
 * Binds a UI Toolkit screen to the karaoke, playlist, background video, background audio and
 * collection controllers, which it reaches through the static ApplicationData. Awake keeps one
 * instance and looks up every element by name. Start then attaches the click and value handlers,
 * so it relies on those lookups having run first. The settings canvas can sit behind a password
 * typed into a uGUI input field, and a wrong entry shakes and reddens the submit button. The
 * collection tab strip is rebuilt from ApplicationData.globalKaraokeLists, with a right-click menu
 * to clear, delete or reload a tab. Three drag handles resize the panels as percentages of their
 * parents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SQL;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UI;
using TMPro;
using Button = UnityEngine.UIElements.Button;
using Slider = UnityEngine.UIElements.Slider;
using Image = UnityEngine.UI.Image;

/// <summary>
/// A scene-level MonoBehaviour exposed through the static Instance, so other code can reach these
/// elements without a scene search. The Button, Slider and Image aliases above make the unqualified
/// names mean UI Toolkit buttons and sliders but uGUI images.
/// </summary>
public class InitUIToolkit : MonoBehaviour
{
    // Variables from UI
    public VisualElement root;

    //public
    public TextField searchField;
    /// <summary>
    /// Filled by Awake from the UIDocument. They are public so other components can read them
    /// through Instance.
    /// </summary>
    public ListView collectionList;
    public VisualElement buttonsCollections;
    public Button collectionCollectionBtn;
    public Button collectionPlusBtn;
    public Button collectionFavoutiteBtn;

    public ListView playlistList;
    public Button playlistPlaylistBtn;
    public Button playlistVideophoneBtn;
    public Button playlistAudiocoffeeBtn;
    public Button playlistVideocoffeeBtn;

    public VisualElement videoPreview;

    public ProgressBar progressBar;
    public Label currentTime;
    public Label totalTime;
    
    public Button karaokeStopBtn;
    public Button karaokePlaypauseBtn;
    public Button karaokeReplayBtn;

    public Button settingsBtn;
    public Button karaokeOpenfileBtn;
    
    public Button emptybtn;
    public Button remoteBtn;
    public Button secscreenBtn;

    public Button playlistStopBtn;
    public Button playlistStartBtn;
    public Button playlistNextBtn;
    public Button playlistClearBtn;

    public Button videophoneStopBtn;
    public Button videophoneLoopBtn;
    public Button videophoneNextBtn;
    public Button videophoneMuteBtn;
    public Slider videoPhoneSliderVolume;
    
    public Button audiophoneStopBtn;
    public Button audiophoneLoopBtn;
    public Button audiophoneNextBtn;
    public Button audiophoneMuteBtn;
    public Slider audioPhoneSliderVolume;
    
    public Button tempoMinusBtn;
    public Label tempoValue;
    public Button tempoPlusBtn;
    public VisualElement tempoShow;
    
    public Button toneMinusBtn;
    public Label toneValue;
    public Button tonePlusBtn;
    public VisualElement toneShow;
    
    public Slider track1VolumeSlider;
    public Slider track2VolumeSlider;
    public Slider track3VolumeSlider;
    
    public Button track1VolumePic;
    public Button track2VolumePic;
    public Button track3VolumePic;
    
    public Label statusbarBtn;
    
    public VisualElement resizerBtwPanels;
    public VisualElement resizerBtwPreview;
    public VisualElement resizerBtwLists;
    
    public VisualElement leftPanel;
    public VisualElement preview;
    public VisualElement collectionPanel;
    
    /// <summary>
    /// These uGUI objects belong to the separate password canvas, not to the UI Toolkit document,
    /// so they are assigned in the inspector rather than queried.
    /// </summary>
    public UnityEngine.UI.Button buttonPasswordAdminPanel;
    public TMP_InputField passwordAdminPanelInput;
    
    public Canvas passwordAdminPanelCanvas;

    /// <summary>
    /// The handles let a repeated wrong password stop a running animation or selection before
    /// starting a new one. Position and colour hold the button's rest pose, which is restored when
    /// the shake ends.
    /// </summary>
    private Coroutine _wrongPasswordButtonAnimationCoroutine;
    private Vector2 _wrongPasswordButtonPosition;
    private Color _wrongPasswordButtonColor;
    private Coroutine _selectPasswordTextCoroutine;

    /// <summary>
    /// Swapped onto the background-video stop button: the play icon is shown while the video is
    /// paused, the pause icon while it runs.
    /// </summary>
    [SerializeField] private Texture2D playImg;
    [SerializeField] private Texture2D pauseImg;

    [SerializeField] private GameObject prefabForm;
    [SerializeField] private Transform dialogContainer;
    [SerializeField] private GameObject _settingsCanvas;
    [SerializeField] private Canvas _webServerCanvas;
    [SerializeField] private SeconddScreen _seconddScreen;

    /// <summary>
    /// The press position is shared by all three drag handles, which is enough because only one
    /// drag is active at a time.
    /// </summary>
    private Vector2 startMousePosition;
    private float startLeftPanelWidth;

    /// <summary>
    /// Set in Awake to the first instance that wakes up. Any later copy destroys its own GameObject
    /// before it assigns anything.
    /// </summary>
    public static InitUIToolkit Instance { get; private set; }

    private void Awake()
    {
        // Check if an instance already exists
        if (Instance != null && Instance != this)
        {
            // The early return matters: a duplicate must not overwrite Instance or query elements
            // from its own document.
            Destroy(gameObject);  // No need for DontDestroyOnLoad
            return;
        }
        
        Instance = this;

        // UI Toolkit's Q returns null when no element has the given name, so each string here must
        // match a name in the UXML. Start dereferences these fields without checks.
        root = gameObject.GetComponent<UIDocument>().rootVisualElement;
        searchField = root.Q<TextField>("searchField");
        collectionList = root.Q<ListView>("collection-list");
        buttonsCollections = root.Q<VisualElement>("ButtonsCollections");
        collectionCollectionBtn = root.Q<Button>("collection-collection-btn");
        collectionPlusBtn = root.Q<Button>("collection-plus-btn");
        collectionFavoutiteBtn = root.Q<Button>("collection-favoutite-btn");

        playlistList = root.Q<ListView>("playlist-list");
        playlistPlaylistBtn = root.Q<Button>("playlist-playlist-btn");
        playlistVideophoneBtn = root.Q<Button>("playlist-videophone-btn");
        playlistAudiocoffeeBtn = root.Q<Button>("playlist-audiocoffee-btn");
        playlistVideocoffeeBtn = root.Q<Button>("playlist-videocoffee-btn");

        videoPreview = root.Q<VisualElement>("Preview");

        progressBar = root.Q<ProgressBar>("ProgressBar");
        currentTime = root.Q<Label>("currentTime");
        totalTime = root.Q<Label>("totalTime");
        
        karaokeStopBtn = root.Q<Button>("karaoke-stop-btn");
        karaokePlaypauseBtn = root.Q<Button>("karaoke-playpause-btn");
        karaokeReplayBtn = root.Q<Button>("karaoke-replay-btn");
        karaokeOpenfileBtn = root.Q<Button>("karaoke-openfile-btn");

        emptybtn = root.Q<Button>("empty");
        settingsBtn = root.Q<Button>("settings-btn");
        remoteBtn = root.Q<Button>("remote-btn");
        secscreenBtn = root.Q<Button>("secscreen-btn");

        playlistStopBtn= root.Q<Button>("playlist-stop-btn");
        playlistStartBtn= root.Q<Button>("playlist-start-btn");
        playlistNextBtn= root.Q<Button>("playlist-next-btn");
        playlistClearBtn= root.Q<Button>("playlist-clear-btn");

        videophoneStopBtn= root.Q<Button>("videophone-stop-btn");
        videophoneLoopBtn = root.Q<Button>("videophone-loop-btn");
        videophoneNextBtn = root.Q<Button>("videophone-next-btn");
        videophoneMuteBtn = root.Q<Button>("videophone-mute-btn");
        videoPhoneSliderVolume = root.Q<Slider>("SliderVideoVolume");
        
        audiophoneStopBtn= root.Q<Button>("audiophone-stop-btn");
        audiophoneLoopBtn = root.Q<Button>("audiophone-loop-btn");
        audiophoneNextBtn = root.Q<Button>("audiophone-next-btn");
        audiophoneMuteBtn = root.Q<Button>("audiophone-mute-btn");
        audioPhoneSliderVolume = root.Q<Slider>("SliderVolume");
        
        tempoMinusBtn = root.Q<Button>("tempo-minus-btn");
        tempoValue = root.Q<Label>("tempo-value");
        tempoPlusBtn = root.Q<Button>("tempo-plus-btn");
        tempoShow = root.Q<VisualElement>("TempoShow");
        
        toneMinusBtn = root.Q<Button>("tone-minus-btn");
        toneValue = root.Q<Label>("tone-value");
        tonePlusBtn = root.Q<Button>("tone-plus-btn");
        toneShow= root.Q<VisualElement>("ToneShow");
        
        track1VolumeSlider = root.Q<Slider>("track1-volume-slider");
        track2VolumeSlider = root.Q<Slider>("track2-volume-slider");
        track3VolumeSlider = root.Q<Slider>("track3-volume-slider");
        
        track1VolumePic = root.Q<Button>("track1-volume-pic");
        track2VolumePic = root.Q<Button>("track2-volume-pic");
        track3VolumePic = root.Q<Button>("track3-volume-pic");
        
        statusbarBtn = root.Q<Label>("statusbar-btn");
        // The status label is published globally, so other code (and the wrong-password branch
        // below) writes messages to it.
        ApplicationData.StringInfo = statusbarBtn;
        
        // The resize handlers work on this element and the two below. The panel-width handler
        // assumes this panel sits to the right of its drag handle.
        leftPanel = root.Q<VisualElement>("RightPanel");
        preview = root.Q<VisualElement>("Preview");
        collectionPanel = root.Q<VisualElement>("PlaylistPanel");
        
        resizerBtwPanels = root.Q<VisualElement>("ResizerBtwPanels");
        resizerBtwPreview = root.Q<VisualElement>("ResizerBtwPreview");
        resizerBtwLists = root.Q<VisualElement>("ResizerBtwLists");
    }
    
    /// <summary>
    /// Called from the password canvas. A match shows the settings canvas, flags the collection
    /// controller and hides the password canvas. A miss writes a message to the status label,
    /// selects the typed text so it can be overwritten, and starts the button shake.
    /// </summary>
    public void passwordAdminPanelCanvasCheckPassword()
    {
        if (passwordAdminPanelInput.text == ApplicationData.passwordAdminPanel)
        {
            _settingsCanvas.SetActive(true);
            ApplicationData.collectionController.FlagOpenSettings();
            passwordAdminPanelCanvas.enabled = false;
        }
        else
        {
            Debug.Log("Incorrect password for admin panel.");
            ApplicationData.StringInfo.text = "Неверный пароль!";
            SelectAllPasswordAdminPanelText();
            AnimateWrongPasswordAdminButton();
        }
    }

    /// <summary>
    /// Stops any pending selection coroutine first, so several quick failures leave only one
    /// waiting to run.
    /// </summary>
    private void SelectAllPasswordAdminPanelText()
    {
        if (_selectPasswordTextCoroutine != null)
        {
            StopCoroutine(_selectPasswordTextCoroutine);
        }

        _selectPasswordTextCoroutine = StartCoroutine(SelectAllPasswordAdminPanelTextCoroutine());
    }
    
    /// <summary>
    /// Waits one frame, then focuses the input and selects from 0 to the text length with the caret
    /// at the end. The null check covers an input field destroyed or unassigned during that frame.
    /// </summary>
    private IEnumerator SelectAllPasswordAdminPanelTextCoroutine()
    {
        yield return null;

        if (passwordAdminPanelInput == null)
        {
            yield break;
        }

        passwordAdminPanelInput.ActivateInputField();
        passwordAdminPanelInput.Select();

        string currentText = passwordAdminPanelInput.text ?? "";
        passwordAdminPanelInput.selectionAnchorPosition = 0;
        passwordAdminPanelInput.selectionFocusPosition = currentText.Length;
        passwordAdminPanelInput.caretPosition = currentText.Length;
    }

    /// <summary>
    /// If a shake is already running it is stopped and the saved rest pose is kept. Otherwise the
    /// rest pose is captured first, with white as the fallback colour when the button has no Image.
    /// </summary>
    private void AnimateWrongPasswordAdminButton()
    {
        if (buttonPasswordAdminPanel == null)
        {
            return;
        }

        if (_wrongPasswordButtonAnimationCoroutine != null)
        {
            StopCoroutine(_wrongPasswordButtonAnimationCoroutine);
        }
        else
        {
            // Taken only while the button is at rest: a shake stopped midway left it moved and red.
            RectTransform restRect = buttonPasswordAdminPanel.GetComponent<RectTransform>();
            Image restImage = buttonPasswordAdminPanel.GetComponent<Image>();
            if (restRect != null) _wrongPasswordButtonPosition = restRect.anchoredPosition;
            _wrongPasswordButtonColor = restImage != null ? restImage.color : Color.white;
        }

        _wrongPasswordButtonAnimationCoroutine = StartCoroutine(WrongPasswordAdminButtonAnimationCoroutine());
    }

    /// <summary>
    /// Turns the button red, then shakes it sideways through nine offsets at 0.035 s each, about
    /// 0.315 s in total. It snaps back to the saved position and fades from red back to the saved
    /// colour over 0.18 s. Realtime waits and unscaled delta time keep the animation running even
    /// when Time.timeScale is 0.
    /// </summary>
    private IEnumerator WrongPasswordAdminButtonAnimationCoroutine()
    {
        RectTransform rect = buttonPasswordAdminPanel.GetComponent<RectTransform>();
        Image image = buttonPasswordAdminPanel.GetComponent<Image>();

        if (rect == null)
        {
            yield break;
        }

        Vector2 originalPosition = _wrongPasswordButtonPosition;
        Color originalColor = _wrongPasswordButtonColor;
        Color errorColor = new Color(0.75f, 0.12f, 0.12f, 1f);

        if (image != null)
        {
            image.color = errorColor;
        }

        // The offsets are in anchored-position units and shrink toward 0, so the last step already
        // lands on the rest position.
        float[] shakeOffsets = { -8f, 8f, -6f, 6f, -4f, 4f, -2f, 2f, 0f };
        foreach (float offset in shakeOffsets)
        {
            rect.anchoredPosition = originalPosition + new Vector2(offset, 0f);
            yield return new WaitForSecondsRealtime(0.035f);
        }

        rect.anchoredPosition = originalPosition;

        if (image != null)
        {
            float duration = 0.18f;
            float time = 0f;
            while (time < duration)
            {
                time += Time.unscaledDeltaTime;
                // Example: after 0.09 s unscaled, t = 0.09 / 0.18 = 0.5, halfway between red and
                // the rest colour. The clamp keeps t at 1 when the last frame overshoots.
                float t = Mathf.Clamp01(time / duration);
                image.color = Color.Lerp(errorColor, originalColor, t);
                yield return null;
            }

            image.color = originalColor;
        }

        // Clearing the handle is how AnimateWrongPasswordAdminButton knows the button is back at
        // rest and may capture its pose again.
        _wrongPasswordButtonAnimationCoroutine = null;
    }
    
    /// <summary>
    /// Runs after Awake, so every queried field is available here. Each handler forwards to a
    /// controller that is read from ApplicationData when the click happens, except the open-file
    /// button at 339, whose target method is bound now.
    /// </summary>
    private void Start()
    {
        ApplicationData.activeSearchfocus = true;
        
        // Karaoke control buttons
        karaokeStopBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.FadeOutAndStop(ApplicationData.globalFadeout);
        };
        karaokePlaypauseBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.PlayPause(false);
        };
        karaokeReplayBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.RestartKFN();
        };
        // Unlike the lambdas around it, this reads KARAOKECONTROLLER once, during Start, and binds
        // its method directly.
        karaokeOpenfileBtn.clicked += ApplicationData.KARAOKECONTROLLER.pushbtnopenFIle;
        
        emptybtn.clicked += () =>
        { 
            return;
        };
        
        // A null, empty or whitespace-only password opens settings at once. Otherwise the password
        // canvas appears with its input cleared, and passwordAdminPanelCanvasCheckPassword decides
        // from there.
        settingsBtn.clicked += () =>
        {
            if (string.IsNullOrWhiteSpace(ApplicationData.passwordAdminPanel))
            {
                _settingsCanvas.SetActive(true);
                ApplicationData.collectionController.FlagOpenSettings();
            }
            else
            {
                //check password for admin panel
                passwordAdminPanelCanvas.enabled = true;
                passwordAdminPanelInput.text = "";
            }
            
        };
        
        remoteBtn.clicked += () =>
        {
            _webServerCanvas.enabled = true;
        };
        
        secscreenBtn.clicked += () =>
        {
            _seconddScreen.ToggleSecondDisplay(secscreenBtn);
        };

        playlistStopBtn.clicked += () =>
        {
          ApplicationData.playlistController.StopPlaylist(true);
        };
        playlistStartBtn.clicked += () =>
        {
            ApplicationData.playlistController.StartPlaylist();
        };
        playlistNextBtn.clicked += () =>
        {
            ApplicationData.playlistController.NextTrack(true);
        };
        playlistClearBtn.clicked += () =>
        {
            ApplicationData.collectionController.ClearPlaylist();
            
        };
        
        // Toggles on the player's own isPlaying state rather than on a local flag, then swaps the
        // icon to match the new state.
        videophoneStopBtn.clicked += () =>
        {
            if (ApplicationData.videoPlayerBackground.isPlaying())
            {
                ApplicationData.videoPlayerBackground.PausePlaylist();
                videophoneStopBtn.style.backgroundImage = new StyleBackground(playImg);
            }
            else
            {
                ApplicationData.videoPlayerBackground.ResumePlaylist();
                videophoneStopBtn.style.backgroundImage = new StyleBackground(pauseImg);
            }
            
        };
        videophoneLoopBtn.clicked += () =>
        {
            ApplicationData.videoPlayerBackground.SetVideoPhoneModePlaying(videophoneLoopBtn);
        };
        videophoneNextBtn.clicked += () =>
        {
            ApplicationData.videoPlayerBackground.PlayNext();
        };
        // The button's "active" class decides which value the preference toggle gets before the
        // shared handler runs. The audio mute button below follows the same pattern with the
        // coffee-break toggle.
        videophoneMuteBtn.clicked += () =>
        {
            if (videophoneMuteBtn.ClassListContains("active"))
            {
                ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = true;
                ApplicationData.viewPrefController.videoPhoneAudioToggleChoose();
            }
            else
            {
                ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = false;
                ApplicationData.viewPrefController.videoPhoneAudioToggleChoose();
            }
        };
        audiophoneStopBtn.clicked += () =>
        {
            ApplicationData.audioSourceBackground.StopPlay();
        };
        audiophoneLoopBtn.clicked += () =>
        {
            ApplicationData.audioSourceBackground.SetAudioPhoneModePlaying(audiophoneLoopBtn);
        };
        audiophoneNextBtn.clicked += () =>
        {
            ApplicationData.audioSourceBackground.NextTrack();
        };
        audiophoneMuteBtn.clicked += () =>
        {
            if (audiophoneMuteBtn.ClassListContains("active"))
            {
                ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = true;
                ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
            }
            else
            {
                ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = false;
                ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
            }
        };
        audioPhoneSliderVolume.RegisterValueChangedCallback(evt =>
        {
            ApplicationData.audioSourceBackground.SetVolume(evt.newValue);
        });  
        videoPhoneSliderVolume.RegisterValueChangedCallback(evt =>
        {
            ApplicationData.videoPlayerBackground.SetVolume(evt.newValue);
        });
        
        // Solos one karaoke track. Assigning a new slider value raises its value-changed callback,
        // so the callbacks registered below apply the volumes.
        track1VolumePic.clicked += () =>
        {
            track1VolumeSlider.value = 1;
            track2VolumeSlider.value = 0;
            track3VolumeSlider.value = 0;
        };
        track2VolumePic.clicked += () =>
        {
            track1VolumeSlider.value = 0;
            track2VolumeSlider.value = 1;
            track3VolumeSlider.value = 0;
        };
        track3VolumePic.clicked += () =>
        {
            track1VolumeSlider.value = 0;
            track2VolumeSlider.value = 0;
            track3VolumeSlider.value = 1;
        };
        
        // Slider n drives element n-1 of the karaoke controller's audio list. The Count checks
        // skip tracks the current song does not have, for example a song with two tracks ignores
        // the third slider.
        track1VolumeSlider.RegisterValueChangedCallback(evt =>
        {
            if(ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0)
                ApplicationData.KARAOKECONTROLLER._allAudioObjects[0].volume = evt.newValue;
        });  
        track2VolumeSlider.RegisterValueChangedCallback(evt =>
        {
            if(ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 1)
                ApplicationData.KARAOKECONTROLLER._allAudioObjects[1].volume = evt.newValue;
        });
        track3VolumeSlider.RegisterValueChangedCallback(evt =>
        {
            if(ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 2)
                ApplicationData.KARAOKECONTROLLER._allAudioObjects[2].volume = evt.newValue;
        });

        tonePlusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.IncreasePitch();
        };
        toneMinusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.DecreasePitch();
        };
        // A double click on either readout resets pitch or speed, using the timing check in
        // OnToneShowClicked and OnTempoShowClicked.
        toneShow.RegisterCallback<ClickEvent>(OnToneShowClicked);

        tempoPlusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.IncreaseSpeed();
        };
        tempoMinusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.DecreaseSpeed();
        };
        tempoShow.RegisterCallback<ClickEvent>(OnTempoShowClicked);
        // Mouse presses on the progress bar go straight to the karaoke controller.
        progressBar.RegisterCallback<MouseDownEvent>(ApplicationData.KARAOKECONTROLLER.OnProgressBarClick);
        
        RegisterResizers();
        
        // Loads the local collection and clears the search. It then removes "selected" from every
        // Button under root and marks this one. The query is copied with ToList before the classes
        // are changed.
        collectionCollectionBtn.clicked += () =>
        {
            ApplicationData.collectionController.LoadLocalCollection();
            searchField.value = "";
            var candidates = root.Query<Button>(null, "selected");
            foreach (var element in candidates.ToList())
            {
                element.RemoveFromClassList("selected");
            }

            collectionCollectionBtn.AddToClassList("selected");
        };
        collectionFavoutiteBtn.clicked += () =>
        {
            ApplicationData.collectionController.LoadFavouriteCollection();
            searchField.value = "";
            var candidates = root.Query<Button>(null, "selected");
            foreach (var element in candidates.ToList())
            {
                element.RemoveFromClassList("selected");
            }

            collectionFavoutiteBtn.AddToClassList("selected");
        };

        // Each press creates a new form from the prefab inside dialogContainer and sets it up for
        // choosing a folder.
        collectionPlusBtn.clicked += () =>
        {
            GameObject addExtCollection = Instantiate(prefabForm, dialogContainer);
            AddExtCollectionFromPrefab newFormController = addExtCollection.GetComponent<AddExtCollectionFromPrefab>();
            newFormController.SetupForFolder();
        };
        preview.RegisterCallback<ClickEvent>(OnDoubleClick);
        // PickingMode.Position lets the preview receive pointer events, so the double-click
        // handler above can fire.
        preview.pickingMode = PickingMode.Position;
    }

    /// <summary>
    /// Reacts only to a left-button click whose clickCount is 2. It toggles the second display and
    /// stops the event, so parents do not also handle it.
    /// </summary>
    void OnDoubleClick(ClickEvent evt)
    {
        if (evt.button == 0 && evt.clickCount == 2)
        {
            Debug.Log("Double click on preview!");
            ApplicationData.secondScreen.ToggleSecondDisplay(Instance.secscreenBtn);
            evt.StopPropagation();
        }
    }
    
    /// <summary>
    /// Rebuilds the collection tab strip. The local and favourite buttons come first, then one tab
    /// per external collection, then the plus button last. Each external tab gets a hover label
    /// and, except the one named "TALMERIO PRO", a right-click context menu.
    /// </summary>
    public void UpdateViewFromExternalCollections()
    {
        // Clear removes every child, so the three fixed buttons (local, favourite, plus) are added
        // back from their fields.
        buttonsCollections.Clear();
        // The hover labels of the tabs built last time are on the root, so they go too.
        root.Query<Label>(null, "collection-tab-tooltip").ToList().ForEach(label => label.RemoveFromHierarchy());
        // The order of these calls sets the tab order: local, favourite, then one tab per external
        // list, then plus.
        buttonsCollections.Add(collectionCollectionBtn);
        buttonsCollections.Add(collectionFavoutiteBtn);

        foreach (Playlist extKaraokeList in ApplicationData.globalKaraokeLists)
        {
            Button newButton = new Button();
            newButton.text = extKaraokeList.playlistInfo.Name;
            newButton.tooltip = extKaraokeList.playlistInfo.Name;
            
            // The hover label is added to root, not to the tab, so its absolute position is taken
            // from the mouse position in root space. It stays hidden until the pointer enters the
            // tab.
            Label tooltip = new Label(extKaraokeList.playlistInfo.Name);
            tooltip.AddToClassList("collection-tab-tooltip");
            
            tooltip.style.display = DisplayStyle.None; 
            tooltip.style.position = Position.Absolute;
            tooltip.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            tooltip.style.color = Color.white;
            tooltip.style.paddingBottom = 10;
            tooltip.style.paddingLeft = 10;
            tooltip.style.paddingRight = 10;
            tooltip.style.paddingTop = 10;
            
            newButton.RegisterCallback<MouseEnterEvent>(evt =>
            {
                tooltip.style.display = DisplayStyle.Flex; 
                tooltip.style.left = evt.mousePosition.x;
                tooltip.style.top = evt.mousePosition.y;
            });
        
            newButton.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                tooltip.style.display = DisplayStyle.None;
            });

            // Selecting an external tab clears the search, asks the collection controller to show
            // the list with that name, and makes this tab the only selected child of the strip.
            newButton.clicked += () =>
            {
                searchField.value = "";
                ApplicationData.collectionController.UpdateViewFromExternalCollections(extKaraokeList.playlistInfo.Name);

                foreach (var button in buttonsCollections.Children())
                {
                    button.RemoveFromClassList("selected");
                }
                newButton.AddToClassList("selected");
                collectionCollectionBtn.RemoveFromClassList("selected");
            };
            
            // The tab whose name equals this literal gets no right-click menu, so it cannot be
            // cleared, deleted or reloaded from the strip.
            if (extKaraokeList.playlistInfo.Name != "TALMERIO PRO")
            {
                newButton.RegisterCallback<MouseDownEvent>(async evt =>
                {
                    if (evt.button == 1) // Check if the right mouse button was clicked
                    {
                        // Only the right button (1) opens the menu. The panel position is
                        // converted by the collection controller before ShowContextMenuButtonTab
                        // turns it into screen space.
                        ShowContextMenuButtonTab(ApplicationData.collectionController.PanelToScreenWithoutInverse(evt.mousePosition),
                            newButton, tooltip, extKaraokeList.playlistInfo.Name);
                        evt.StopPropagation();
                    }
                });
            }
            
            buttonsCollections.Add(newButton);
            root.Add(tooltip);
            
        }
        
        buttonsCollections.Add(collectionPlusBtn);
        
        VisualElement containerVE = root.Q<VisualElement>("ButtonsCollections");
        Button targetbtn = containerVE.Q<Button>("collection-favoutite-btn");
        
        // Moves the favourite button to index 2 once there is an external tab (more than three
        // children), so it ends up after the first external tab and the plus button stays last.
        if (targetbtn != null && containerVE.childCount > 3)
        {
            containerVE.Remove(targetbtn);
            containerVE.Insert(2, targetbtn);
        }
        
        foreach (var button in containerVE.Children().OfType<Button>())
        {
            button.RemoveFromClassList("selected");
        }
        // After the move above, the second Button is the first external tab when one exists; with
        // no external tabs it is the favourite button. Example: [local, fav, A, B, plus] becomes
        // [local, A, fav, B, plus], and A is selected.
        containerVE.Children().OfType<Button>().Skip(1).FirstOrDefault()?.AddToClassList("selected");
    }
    
    [SerializeField] private GameObject contextMenuButtonTabPrefab;

    /// <summary>
    /// Creates the menu inside dialogContainer and wires its buttons by index: 0 closes, 1 clears
    /// the list, 2 deletes it, 3 reloads it from the remote source. Every action rebuilds the
    /// collection ListView and destroys the menu, so each menu handles one action. The indexes
    /// follow the order GetComponentsInChildren returns from the prefab.
    /// </summary>
    public GameObject ShowContextMenuButtonTab(Vector2 position, Button button, Label label, string tableName)
    {
        GameObject menu = Instantiate(contextMenuButtonTabPrefab, dialogContainer);
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        
        // Flips y so the origin is at the bottom of the screen, as uGUI screen positions expect,
        // and shifts the menu by a sixth of its size. Example: with a 1080-pixel-high screen, y =
        // 100 becomes 980.
        float invPosY = Screen.height - position.y;
        Vector2 pos = new Vector2(position.x + menuRect.rect.width/6, invPosY + menuRect.rect.height/6);
        menuRect.position = pos;
        
        UnityEngine.UI.Button[] menuButtons = menu.GetComponentsInChildren<UnityEngine.UI.Button>();
        
        // If several lists share the name, the last match is kept. Button 3's visibility and
        // reload source depend on this list's Type.
        Playlist clickedKarList = null;
        foreach (var karaokeList in ApplicationData.globalKaraokeLists)
        {
            if (karaokeList.playlistInfo.Name == tableName)
            {
                clickedKarList = karaokeList;
            }
        }
        
        // Clearing empties both the stored table and the in-memory list, but keeps the tab and its
        // stored info.
        menuButtons[1].onClick.AddListener(async () =>
        {
            await PlaylistStatic.ClearTable(tableName);
            
            clickedKarList.list.Clear();
            
            ApplicationData.collectionController.InitializeListViewCollection();
            Destroy(menu);
        });
        // Deleting removes the tab and its hover label first, then the stored info and table, and
        // finally every in-memory list with that name.
        menuButtons[2].onClick.AddListener(async () =>
        {
            //delete from VisualElement
            button.RemoveFromHierarchy();
            label.RemoveFromHierarchy();
            //delete from base
            await PlaylistsInfo.DeletePlaylistInfo(tableName);
            await PlaylistStatic.DeleteTable(tableName);
            //delete from collection
            ApplicationData.globalKaraokeLists.RemoveAll(x => x.playlistInfo.Name == tableName);
            
            ApplicationData.collectionController.InitializeListViewCollection();
            Destroy(menu);
        });
        menuButtons[0].onClick.AddListener(() =>
        {
            Destroy(menu);
        });
        
        // Type 0 lists have no reload action, so button 3 is hidden. Type 1 reloads through
        // LoginAndLoadDataAsync. Type 2 builds the playlist with the extra true flag and loads
        // through LoginAndLoadDataSFTPAsync.
        if (clickedKarList.playlistInfo.Type != 0)
        {
            menuButtons[3].onClick.AddListener(async () =>
            {
                Playlist _playlist = null;
                if (clickedKarList.playlistInfo.Type == 1)
                {
                    _playlist = new Playlist(clickedKarList.playlistInfo.Url, clickedKarList.playlistInfo.Login, clickedKarList.playlistInfo.Password, "_playlist");
                    
                    await _playlist.LoginAndLoadDataAsync();
                }
                else if (clickedKarList.playlistInfo.Type == 2)
                {
                    _playlist = new Playlist(clickedKarList.playlistInfo.Url, clickedKarList.playlistInfo.Login, clickedKarList.playlistInfo.Password, "_playlist", true);
                    
                    await _playlist.LoginAndLoadDataSFTPAsync();
                }
                
                // The downloaded tracks are written to the table first, and then the in-memory
                // list is refilled from the table, so both hold what was stored.
                await PlaylistStatic.UpdateTable(tableName, _playlist.list, false);
            
                clickedKarList.list.Clear();
                Debug.Log(tableName);
                clickedKarList.list.AddRange(await PlaylistStatic.GetTracksAsync(tableName));
            
                ApplicationData.collectionController.InitializeListViewCollection();
                Destroy(menu);
            });
        }
        else
        {
            menuButtons[3].gameObject.SetActive(false);
        }
        
        return menu;
    }

    /// <summary>
    /// Holds the time of the last single click on the tempo or tone readout. It is shared by both
    /// handlers, and a delay of 0.3 s or less counts as a double click.
    /// </summary>
    private float lastClickTime = 0f;
    private const float doubleClickDelay = 0.3f; 

    /// <summary>
    /// Uses unscaled time so timeScale does not affect the check. After a double click the
    /// timestamp returns to 0, so a third click starts a new pair. Example: clicks at 5.0 and 5.2 s
    /// reset the speed; a click at 5.4 s is then compared with 0 and only recorded.
    /// </summary>
    void OnTempoShowClicked(ClickEvent evt)
    {
        float now = Time.unscaledTime; 

        if (now - lastClickTime <= doubleClickDelay)
        {
            OnTempoShowDoubleClick(evt);
            lastClickTime = 0; 
        }
        else
        {
            lastClickTime = now;
        }
    }
    void OnToneShowClicked(ClickEvent evt)
    {
        float now = Time.unscaledTime; 

        if (now - lastClickTime <= doubleClickDelay)
        {
            OnToneShowDoubleClick(evt);
            lastClickTime = 0; 
        }
        else
        {
            lastClickTime = now;
        }
    }
    
    void OnToneShowDoubleClick(ClickEvent evt)
    {
        ApplicationData.KARAOKECONTROLLER.ResetPitch();
    }
    
    void OnTempoShowDoubleClick(ClickEvent evt)
    {
        ApplicationData.KARAOKECONTROLLER.ResetSpeed();
    }
    
    /// <summary>
    /// Each handle follows the same cycle: press starts a drag and captures the mouse, move resizes
    /// while its flag is set, release ends every drag. Capturing keeps move and up events going to
    /// the handle even when the pointer leaves it.
    /// </summary>
    private void RegisterResizers()
    {
        resizerBtwPanels.RegisterCallback<MouseDownEvent>(OnResizePanelsStart);
        resizerBtwPanels.RegisterCallback<MouseMoveEvent>(OnResizePanels);
        resizerBtwPanels.RegisterCallback<MouseUpEvent>(OnResizeEnd);
        
        resizerBtwPreview.RegisterCallback<MouseDownEvent>(OnResizePreviewStart);
        resizerBtwPreview.RegisterCallback<MouseMoveEvent>(OnResizePreview);
        resizerBtwPreview.RegisterCallback<MouseUpEvent>(OnResizeEnd);
        
        resizerBtwLists.RegisterCallback<MouseDownEvent>(OnResizeListsStart);
        resizerBtwLists.RegisterCallback<MouseMoveEvent>(OnResizeLists);
        resizerBtwLists.RegisterCallback<MouseUpEvent>(OnResizeEnd);
    }

    /// <summary>
    /// Only the left button starts a drag. The press position and the panel's current resolved
    /// width are recorded, and the move handler measures from them.
    /// </summary>
    void OnResizePanelsStart(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        isResizingPanels = true;
        startMousePosition = evt.mousePosition;
        startLeftPanelWidth = leftPanel.resolvedStyle.width;
        
        MouseCaptureController.CaptureMouse(resizerBtwPanels);
        evt.StopPropagation();
    }

    private bool isResizingPanels = false;
    
    /// <summary>
    /// Width shrinks as the pointer moves right, so the panel grows when the handle is dragged
    /// left. Example: start width 300 in a 1000-wide parent, pointer moved +50 gives 250, which is
    /// 25%. Results below 10% are raised to 10%, and no upper limit is applied.
    /// </summary>
    void OnResizePanels(MouseMoveEvent evt)
    {
        if (!isResizingPanels) return;

        float deltaX = evt.mousePosition.x - startMousePosition.x;

        float newWidth = startLeftPanelWidth - deltaX;

        float parentWidth = leftPanel.parent.resolvedStyle.width;
        float newWidthPercent = (newWidth / parentWidth) * 100f;

        newWidthPercent = Mathf.Max(newWidthPercent, 10f); // Минимум 10%

        leftPanel.style.width = Length.Percent(newWidthPercent);
        
        evt.StopPropagation();
    }

    
    private bool isResizingPreview = false;
    private float startPreviewHeight;
    
    void OnResizePreviewStart(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        isResizingPreview = true;
        startMousePosition = evt.mousePosition;
        startPreviewHeight = preview.resolvedStyle.height;
        
        MouseCaptureController.CaptureMouse(resizerBtwPreview);
        evt.StopPropagation();
    }
    
    /// <summary>
    /// Height grows as the pointer moves down, and the result is written to minHeight, not height.
    /// Example: start 200 in an 800-high parent, pointer moved +40 gives 240, which is 30%. The 10%
    /// floor applies here too.
    /// </summary>
    void OnResizePreview(MouseMoveEvent evt)
    {
        if (!isResizingPreview) return;

        float deltaY = evt.mousePosition.y - startMousePosition.y;

        float newHeight = startPreviewHeight + deltaY;

        float parentHeight = preview.parent.resolvedStyle.height;
        float newHeightPercent = (newHeight / parentHeight) * 100f;

        newHeightPercent = Mathf.Max(newHeightPercent, 10f); // Минимум 10%

        preview.style.minHeight = Length.Percent(newHeightPercent);
        
        evt.StopPropagation();
    }
    
    
    private bool isResizingLists = false;
    private float startCollectionHeight;
    
    void OnResizeListsStart(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        isResizingLists = true;
        startMousePosition = evt.mousePosition;
        startCollectionHeight = collectionPanel.resolvedStyle.height;
        
        MouseCaptureController.CaptureMouse(resizerBtwLists);
        evt.StopPropagation();
    }
    
    /// <summary>
    /// Height shrinks as the pointer moves down, so dragging up enlarges the collection panel.
    /// Example: start 400 in a 1000-high parent, pointer moved +100 gives 300, which is 30%, with a
    /// 10% floor.
    /// </summary>
    void OnResizeLists(MouseMoveEvent evt)
    {
        if (!isResizingLists) return;

        float deltaY = evt.mousePosition.y - startMousePosition.y;

        float newHeight = startCollectionHeight - deltaY;

        float parentHeight = collectionPanel.parent.resolvedStyle.height;
        float newHeightPercent = (newHeight / parentHeight) * 100f;

        newHeightPercent = Mathf.Max(newHeightPercent, 10f); // Минимум 10%

        collectionPanel.style.height = Length.Percent(newHeightPercent);
        
        evt.StopPropagation();
    }
    
    /// <summary>
    /// Registered on all three handles. Which handle started the drag isn't tracked, so every flag
    /// is cleared and each handle's capture is released.
    /// </summary>
    void OnResizeEnd(MouseUpEvent evt)
    {
        isResizingPanels = false;
        isResizingPreview = false;
        isResizingLists = false;
        MouseCaptureController.ReleaseMouse(resizerBtwPanels);
        MouseCaptureController.ReleaseMouse(resizerBtwPreview);
        MouseCaptureController.ReleaseMouse(resizerBtwLists);
        evt.StopPropagation();
    }
    
}
