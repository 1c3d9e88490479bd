using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

/// <summary>
/// Менеджер горячих клавиш. Управляет хоткеями
/// </summary>
public class HotkeyManager : MonoBehaviour
{
    /// <summary>
    /// The action callback is rebuilt in Start on every run. Only primaryKey and alternateKey are
    /// persisted, through SaveHotkeys and LoadHotkeys.
    /// </summary>
    [Serializable] public class Hotkey
    {
        public string actionName; // Название действия
        public KeyCode primaryKey; // Основная клавиша
        public KeyCode alternateKey; // Альтернативная клавиша
        public Action action; // Действие

        public Hotkey(string name, KeyCode primary, Action callback, KeyCode alternate = KeyCode.None)
        {
            actionName = name;
            primaryKey = primary;
            alternateKey = alternate;
            action = callback;
        }
    }

    ///--------------------Элементы отображения клавиши-----------------
    [SerializeField] private GameObject mainCanvas; // Родительская панель
    [SerializeField] private GameObject hotkeyElementPrefab; // Префаб элемента

    /// ------------------------- Для назначения хоткеев -------------
    private KeyCode? firstKey;
    private KeyCode? secondKey;
    private bool isRecording;
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;
    private GameObject dialogInstance;
    private Hotkey currentHotkey;
    private TextMeshProUGUI currentTmPRO;

    void Update()
    {
        // Recording mode and normal dispatch never run in the same frame. While a key is being
        // recorded, no hotkey action fires.
        if (isRecording && currentHotkey != null && currentTmPRO != null)
        {
            // Проверяем на отмену (ESC)
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // ResetRecording closes the dialog and clears the keys, so nothing is assigned and
                // the old binding stays.
                ResetRecording();
                return;
            }

            //Исключение левой и правой кнопок мыши, запись не производится
            if (Input.GetKeyDown(KeyCode.Mouse0) || Input.GetKeyDown(KeyCode.Mouse1))
            {
                // Mouse clicks return early so they are never recorded as a key. Without this, the
                // click on the record button could become the binding itself.
                return;
            }

            //Определяем первую основную клавишу, если она пуста
            if (!firstKey.HasValue)
            {
                // This scans every KeyCode value once per frame and takes the first one pressed
                // this frame. When two keys go down in the same frame, enum order decides which
                // one becomes firstKey.
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    if (Input.GetKeyDown(key))
                    {
                        firstKey = key;
                        break;
                    }
                }
            }
            else if (!secondKey.HasValue) //Определяем вторую нажатую клавишу, если она пуста
            {
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    // The key already held as firstKey is skipped, so a combination can never be
                    // the same key twice.
                    if (Input.GetKeyDown(key) && key != firstKey)
                    {
                        secondKey = key;
                        break;
                    }
                }
            }

            //Отображем основную клавишу
            if (firstKey.HasValue)
            {
                currentTmPRO.text = firstKey.ToString();
                if (secondKey.HasValue) //Отображаем вторую клавишу
                {
                    currentTmPRO.text += " + " + secondKey.ToString();
                }
            }

            // The binding is committed only after every recorded key is released. That lets the
            // user hold the first key and add a second one before anything is applied.
            if (AllKeysUp())
            {
                // AllKeysUp is also true before any key has been pressed. This check keeps an
                // empty recording from overwriting the binding with KeyCode.None.
                if (firstKey.HasValue || secondKey.HasValue)
                {
                    // With two keys, the key pressed second becomes primaryKey and the first one,
                    // held as the modifier, becomes alternateKey. With a single key, it becomes
                    // primaryKey and alternateKey becomes KeyCode.None, the default of KeyCode.
                    currentHotkey.primaryKey = secondKey ?? firstKey.GetValueOrDefault(); //Присваиваем найденные клавиши
                    currentHotkey.alternateKey = secondKey.HasValue ? firstKey.GetValueOrDefault() : KeyCode.None;
                    ApplicationData.StringInfo.text = "Успешно";
                    // The values are copied into currentHotkey before ResetRecording nulls that
                    // reference, so the save below still writes the new keys.
                    ResetRecording(); //Сбрасывем установку
                    SaveHotkeys(); //Сохраняем найденные хоткеи
                }
            }
        }
        else //При любом другом режиме проверяем, реагируем на хоткеи
        {
            // Every matching entry fires, so two hotkeys bound to the same keys both run in the
            // same frame.
            foreach (var hotkey in hotkeys)
            {
                // alternateKey acts as a held modifier, and KeyCode.None means no modifier is
                // needed. An entry with no modifier also fires while other keys are held, so
                // Alpha1 alone does not collide with RightControl+Alpha1 only because Alpha1 has
                // no plain binding.
                bool altPressed = hotkey.alternateKey == KeyCode.None ||
                                  Input.GetKey(hotkey.alternateKey);
                // primaryKey fires on the press frame only, so holding it does not repeat the
                // action.
                bool primaryPressed = Input.GetKeyDown(hotkey.primaryKey);

                if (altPressed && primaryPressed)
                {
                    hotkey.action?.Invoke();
                }
            }

            FocusSearchOnSpace();
        }
    }

    private void FocusSearchOnSpace()
    {
        // On a Tab frame this returns early and leaves focus to the Tab hotkey's coroutine.
        // Otherwise Space handling could claim the search field in the same frame.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            return;
        }

        // Space focuses the search field only outside settings and when activeSearchfocus is set.
        // If the search field already has focus, nothing is done.
        if (InitUIToolkit.Instance.root.focusController.focusedElement != InitUIToolkit.Instance.searchField &&
            !ApplicationData.nowInSettings && ApplicationData.activeSearchfocus)
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (Input
                    .GetKeyDown(
                        KeyCode
                            .Space)
                    && InitUIToolkit.Instance.root.focusController.focusedElement !=
                    InitUIToolkit.Instance.searchField
                   ) //Если нажали пробел
                {
                    InitUIToolkit.Instance.searchField.Focus();
                    // The "focus" class is kept on exactly one of the search field, collection
                    // list and playlist list, so the highlight follows the element that has focus.
                    InitUIToolkit.Instance.searchField.AddToClassList("focus");
                    InitUIToolkit.Instance.collectionList.RemoveFromClassList("focus");
                    InitUIToolkit.Instance.playlistList.RemoveFromClassList("focus");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Функция выбора вкладки "Избранное"
    /// </summary>
    private void ChooseFavTab()
    {
        // Favourites are loaded into the collection view first, and then the search text is
        // cleared.
        ApplicationData.collectionController.LoadFavouriteCollection(); // Загружаем его в коллекцию
        InitUIToolkit.Instance.searchField.value = ""; //Обнуляем поиск

        //Убираем класс "selected" выделенный у всех элементов
        foreach (var b in InitUIToolkit.Instance.root.Query<UnityEngine.UIElements.Button>(null, "selected").ToList())
        {
            b.RemoveFromClassList("selected");
        }

        InitUIToolkit
            .Instance
            .collectionFavoutiteBtn
            .AddToClassList("selected"); //Добавляем класс, что он выбран
    }

    /// <summary>
    /// Выбрать таб из создынных коллекций пользователем
    /// </summary>
    /// <param name="index"></param>
    private void ChooseSomeTab(int index)
    {
        // The index is 0 based. The "Вкладка 2".."Вкладка 5" hotkeys pass 0..3, and an index past
        // the number of user playlists does nothing.
        if (index >= ApplicationData.globalKaraokeLists.Count) //Если коллекции не существует
        {
            return;
        }

        SQL.Playlist chosenPlaylist =
            ApplicationData.globalKaraokeLists[index]; //Получаем коллекцию под указанной кнопкой.
        InitUIToolkit.Instance.searchField.value = ""; //Обнуляем поиск

        //Отображаем выбранную коллекцию
        ApplicationData.collectionController.UpdateViewFromExternalCollections(chosenPlaylist.playlistInfo.Name);

        //Убираем класс "selected" выделенный у всех элементов
        foreach (var c in InitUIToolkit.Instance.buttonsCollections.Children())
        {
            c.RemoveFromClassList("selected");
        }

        //Добавляем класс, что он выбран
        foreach (var c in InitUIToolkit.Instance.buttonsCollections.Children())
        {
            // Buttons are matched by their text against the playlist name, so every button with
            // the same name gets marked.
            if ((c as UnityEngine.UIElements.Button).text == chosenPlaylist.playlistInfo.Name)
            {
                c.AddToClassList("selected");
            }
        }
    }

    /// <summary>
    /// Функция перевода кода клавиши в стринг
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    private string KeyCodeToString(KeyCode key)
    {
        // Letters map by offset from KeyCode.A. For example, KeyCode.C gives 'a' + 2 = 'c'.
        if (key >= KeyCode.A &&
            key <= KeyCode.Z) //Если буква. то a+ (Код буквы в таблице KeyCode - Значение кода А(97) в таблице KeyCode
        {
            return
                ((char)
                ('a' +
                 (key - KeyCode.A)))
                .ToString(); //Превращаем число в код буквы
        }

        if (key == KeyCode.Space) //Если пробел, посылаем сам пробел
        {
            return " ";
        }

        // Digits and every other key give an empty string.
        return string.Empty; //Если ничего не нашли, вернем пустое значение
    }

    /// <summary>
    /// Функция проверки на буквы и цифры
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    private bool IsLetterOrDigit(KeyCode key)
    {
        if ((key >= KeyCode.A && key <= KeyCode.Z))
        {
            return true;
        }

        return false;
    }


    private bool
        AllKeysUp() // Функция проверки, что все клавиши, которые мы начали отпускать, отпущены (оба или оба или один из них)
    {
        // A key is "up" once it is no longer held. A slot with no key counts as released.
        if (firstKey.HasValue && Input.GetKey(firstKey.Value))
        {
            return false;
        }

        if (secondKey.HasValue && Input.GetKey(secondKey.Value))
        {
            return false;
        }

        return true;
    }


    //Функция начала записи хоткея
    public void StartRecording(Hotkey hotkey, TextMeshProUGUI tmpro)
    {
        // The dialog instance is kept so ResetRecording can close it. ResetRecording depends on
        // StartRecording having run first.
        dialogInstance = Instantiate(dialogPrefab, dialogCanvas);

        dialogInstance
            .GetComponent<Dialog>()
            .Setup(
                hotkey.actionName,
                "Ожидается нажатие клавиши...<br>" + "Для отмены - ESC", 3);

        currentHotkey = hotkey; //Сохраняем текущий хоткей
        currentTmPRO = tmpro; //Сохраняем текст
        // Both keys are cleared so the new recording does not start from the previous combination.
        firstKey = null; //Сбрасываем первую клавишу
        secondKey = null;

        isRecording = true; //Начинаем запись

        ApplicationData.StringInfo.text =
            "Нажмите клавишу или комбинацию...";
    }


    //Сброс записи
    private void ResetRecording()
    {
        isRecording = false; //Завершаем запись
        currentHotkey = null; //Обнуляем хоткей
        currentTmPRO = null; //Обнуляем текст
        firstKey = null; //Обнуляем клавиши
        secondKey = null;
        dialogInstance.GetComponent<Dialog>().Close(); //Закрываем диалоговое окно
    }

    /// <summary>
    /// Стандартные клавиши и их функции
    /// </summary>
    private void Start()
    {
        // The order of Add calls is the index i in the PlayerPrefs keys Hotkey_{i}_Primary and
        // Hotkey_{i}_Alt. Inserting, removing or reordering entries moves saved bindings onto
        // other actions.
        hotkeys.Add(new Hotkey("Во весь экран", KeyCode.F1, () =>
        {
            ApplicationData.secondScreen.ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }));
        hotkeys.Add(new Hotkey("След. видео", KeyCode.F2, () =>
        {
            ApplicationData.videoPlayerBackground.PlayNext();
        }));
        hotkeys.Add(new Hotkey("Добавить в избранное", KeyCode.F3, AddTrackToFavourites));
        hotkeys.Add(new Hotkey("Добавить в плейлист", KeyCode.F4, AddToPlaylist));
        // This toggles the playlist: a running playlist is stopped, otherwise it is started.
        hotkeys.Add(new Hotkey("Запуск плейлиста", KeyCode.F5, () =>
        {
            if (ApplicationData.playPlaylist)
            {
                ApplicationData.playlistController.StopPlaylist(true);
            }
            else
            {
                ApplicationData.playlistController.StartPlaylist();
            }
        }));
        hotkeys.Add(new Hotkey("Очистить плейлист", KeyCode.F6, () =>
        {
            ApplicationData.collectionController.ClearPlaylist();
        }));
        hotkeys.Add(new Hotkey("След. аудио фон", KeyCode.F7, () =>
        {
            ApplicationData.audioSourceBackground.NextTrack();
        }));
        hotkeys.Add(new Hotkey("Старт аудио фон", KeyCode.F8, () =>
        {
            var muter = InitUIToolkit.Instance.audiophoneMuteBtn;
            var _pref = ApplicationData.viewPrefController;
            // The coffee toggle is set from the current state of the mute button's "active" class
            // before the handler is called, so the handler reads the new toggle value.
            if (muter.ClassListContains("active"))
            {
                _pref.audioPhoneToggleCoffee.isOn = true;
                _pref.audioPhoneCoffeeBreakeToggleChoose();
            }
            else
            {
                _pref.audioPhoneToggleCoffee.isOn = false;
                _pref.audioPhoneCoffeeBreakeToggleChoose();
            }
        }));
        hotkeys.Add(new Hotkey("Пауза караоке", KeyCode.F9, () =>
        {
            ApplicationData.KARAOKECONTROLLER.PlayPause(false);
        }));
        hotkeys.Add(new Hotkey("Останов. караоке", KeyCode.F10, () =>
        {
            ApplicationData.KARAOKECONTROLLER.StopBtn(false, false, false);
        }));
        hotkeys.Add(new Hotkey("След. трек в плейлисте", KeyCode.F11, () =>
        {
            ApplicationData.playlistController.NextTrack(true);
        }));
        hotkeys.Add(new Hotkey("Запустить трек караоке", KeyCode.Return, () =>
        {
            StartTrack();
        }));

        hotkeys.Add(new Hotkey("Скорость +", KeyCode.RightArrow, () =>
        {
            ApplicationData.KARAOKECONTROLLER.IncreaseSpeed();
        }));
        hotkeys.Add(new Hotkey("Скорость -", KeyCode.LeftArrow, () =>
        {
            ApplicationData.KARAOKECONTROLLER.DecreaseSpeed();
        }));

        hotkeys.Add(new Hotkey("Тональность +", KeyCode.PageUp, () =>
        {
            ApplicationData.KARAOKECONTROLLER.IncreasePitch();
        }));
        hotkeys.Add(new Hotkey("Тональность -", KeyCode.PageDown, () =>
        {
            ApplicationData.KARAOKECONTROLLER.DecreasePitch();
        }));

        hotkeys.Add(new Hotkey("Фокус коллекция/плейлист", KeyCode.Tab, () =>
        {
            StartCoroutine(TabCollectionPlaylist());
        }));
        hotkeys.Add(new Hotkey("Удалить трек из плейлиста", KeyCode.Delete,
            DeleteTrackFromPlaylist));
        // Tab switching uses RightControl as a held modifier. Alpha1..Alpha5 alone do nothing
        // here.
        hotkeys.Add(new Hotkey("Избранное", KeyCode.Alpha1, () =>
        {
            ChooseFavTab(); //Функция выбора вкладки "Избранное"
        }, KeyCode.RightControl));
        hotkeys.Add(new Hotkey("Вкладка 2", KeyCode.Alpha2, () =>
        {
            ChooseSomeTab(0); //Выбрать таб из создынных плейлистов
        }, KeyCode.RightControl));
        hotkeys.Add(new Hotkey("Вкладка 3", KeyCode.Alpha3, () =>
        {
            ChooseSomeTab(1); //Выбрать таб из созданных плейлистов
        }, KeyCode.RightControl));
        hotkeys.Add(new Hotkey("Вкладка 4", KeyCode.Alpha4, () =>
        {
            ChooseSomeTab(2); //Выбрать таб из созданных плейлистов
        }, KeyCode.RightControl));
        hotkeys.Add(new Hotkey("Вкладка 5", KeyCode.Alpha5, () =>
        {
            ChooseSomeTab(3); //Выбрать таб из созданных плейлистов
        }, KeyCode.RightControl));
        hotkeys.Add(new Hotkey("Дорожка 2 громк. +", KeyCode.UpArrow, () =>
        {
            Track2UpVolume();
        }, KeyCode.RightControl));
        hotkeys.Add(new Hotkey("Дорожка 2 громк. -", KeyCode.DownArrow, () =>
        {
            Track2DownVolume();
        }, KeyCode.RightControl));

        hotkeys.Add(new Hotkey("Закрыть Areonix", KeyCode.F12, () =>
        {
            Application.Quit();
        }));

        // Saved bindings must be loaded before initHotkeys so the settings list shows the loaded
        // keys rather than the defaults.
        LoadHotkeys(); //Загрузить хоткеи из памяти
        initHotkeys();
    }

    /// <summary>
    /// Увеличить громкость для дорожек 2
    /// </summary>
    private void Track2UpVolume()
    {
        // Each press changes the slider by 0.05, so 20 presses move it by 1.0.
        InitUIToolkit.Instance.track2VolumeSlider.value += 0.05f;
    }
    
    /// <summary>
    /// Уменьшить громкость для дорожек 2
    /// </summary>
    private void Track2DownVolume()
    {
        InitUIToolkit.Instance.track2VolumeSlider.value -= 0.05f;
    }

    /// <summary>
    /// Добавить в избранное
    /// </summary>
    private void AddTrackToFavourites()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement ==
            InitUIToolkit.Instance.collectionList
           ) //1. Если мы находимся в коллекции треков
        {
            // Only the collection list counts as the source. With the playlist or search field
            // focused, F3 does nothing.
            if (InitUIToolkit.Instance.collectionList.selectedIndex >= 0)
            {
                var selectedIndex = InitUIToolkit.Instance.collectionList.selectedIndex;

                if (selectedIndex < 0 ||
                    selectedIndex >= InitUIToolkit.Instance.collectionList.itemsSource.Count)
                {
                    Debug.Log("selectedIndex < 0");
                    return;
                }

                var element = InitUIToolkit.Instance.collectionList.GetRootElementForIndex(selectedIndex);

                // Collection rows hold userData as (title, path, localId). Any other shape is only
                // logged.
                if (element.userData is (string title, string path, int localId))
                {
                    ApplicationData.collectionController.AddTrackToFavourite(path, title, element);
                }
                else
                {
                    Debug.Log("item is bad");
                }
            }
        }
    }

    /// <summary>
    /// Перенести фокус с коллекции на плейлист и наоборот
    /// </summary>
    private IEnumerator TabCollectionPlaylist()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement !=
            InitUIToolkit.Instance.collectionList) //Если фокуса нет на списке треков
        {
            // Focus is changed one frame later. The existing note states that focus does not move
            // without this wait.
            yield return null; //О.о. Блин, без этого не переносится всё!

            InitUIToolkit.Instance.collectionList.Focus();
            // Selection resets to the first row on every switch, not to the previous position.
            InitUIToolkit.Instance.collectionList.selectedIndex = 0;
            InitUIToolkit.Instance.collectionList.AddToClassList("focus");
            InitUIToolkit.Instance.playlistList.RemoveFromClassList("focus");
            InitUIToolkit.Instance.searchField.RemoveFromClassList("focus");
        }
        else //Если сейчас фокус на списке треков
        {
            yield return null; //О.о. Блин, без этого не переносится всё!

            InitUIToolkit.Instance.playlistList.Focus();
            InitUIToolkit.Instance.playlistList.selectedIndex = 0;
            InitUIToolkit.Instance.playlistList.AddToClassList("focus");
            InitUIToolkit.Instance.collectionList.RemoveFromClassList("focus");
            InitUIToolkit.Instance.searchField.RemoveFromClassList("focus");
        }
    }

    /// <summary>
    /// Добавить в плейлист
    /// </summary>
    private void AddToPlaylist()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement ==
            InitUIToolkit.Instance.collectionList
           ) //1. Если мы находимся в коллекции треков
        {
            if (InitUIToolkit.Instance.collectionList.selectedIndex >= 0)
            {
                var selectedIndex = InitUIToolkit.Instance.collectionList.selectedIndex;

                if (selectedIndex < 0 ||
                    selectedIndex >= InitUIToolkit.Instance.collectionList.itemsSource.Count)
                {
                    Debug.Log("selectedIndex < 0");
                    return;
                }

                var element = InitUIToolkit.Instance.collectionList.GetRootElementForIndex(selectedIndex);

                // The track goes to the playlist by path and title. localId is not used here.
                if (element.userData is (string title, string path, int localId))
                {
                    ApplicationData.collectionController.AddToPlaylist(path, title);
                }
                else
                {
                    Debug.Log("item is bad");
                }
            }
        }
    }

    private void StartTrack()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement ==
            InitUIToolkit.Instance.collectionList) //Если в коллекции треков
        {
            if (InitUIToolkit.Instance.collectionList.selectedIndex >= 0)
            {
                var selectedIndex = InitUIToolkit.Instance.collectionList.selectedIndex;

                if (selectedIndex < 0 ||
                    selectedIndex >= InitUIToolkit.Instance.collectionList.itemsSource.Count)
                {
                    Debug.Log("selectedIndex < 0");
                    return;
                }

                var element = InitUIToolkit.Instance.collectionList.GetRootElementForIndex(selectedIndex);

                if (element.userData is (string title, string path, int localId))
                {
                    // From the collection, the title is passed to StartVKZ.
                    ApplicationData.KARAOKECONTROLLER.StartVKZ(title);
                }
                else
                {
                    Debug.Log("item is bad");
                }
            }
        }
        else if (InitUIToolkit.Instance.root.focusController.focusedElement == InitUIToolkit.Instance.playlistList)
        {
            if (InitUIToolkit.Instance.playlistList.selectedIndex >= 0)
            {
                var selectedIndex = InitUIToolkit.Instance.playlistList.selectedIndex;

                if (selectedIndex < 0 ||
                    selectedIndex >= InitUIToolkit.Instance.playlistList.itemsSource.Count)
                {
                    Debug.Log("selectedIndex < 0");
                    return;
                }

                var element = InitUIToolkit.Instance.playlistList.GetRootElementForIndex(selectedIndex);

                // Playlist rows hold userData as (path, playlistName, localId), an order different
                // from collection rows.
                if (element.userData is (string path, string playlistName, int localId))
                {
                    //Запускаем музыку
                    ApplicationData.KARAOKECONTROLLER.StartVKZ(path);

                    //Удаляем из плейлиста
                    ApplicationData
                        .collectionController
                        .RemoveTrackFromPlaylist(playlistName, path,
                            localId);
                }
                else
                {
                    Debug.Log("item is bad");
                }
            }
        }
    }

    /// <summary>
    /// Удаление трека из плейлиста по Del
    /// </summary>
    private void DeleteTrackFromPlaylist()
    {
        // Delete acts only when the playlist list has focus and a row is selected.
        if (InitUIToolkit.Instance.root.focusController.focusedElement ==
            InitUIToolkit.Instance.playlistList
            && InitUIToolkit.Instance.playlistList.selectedIndex >= 0) //1. Если мы находимся в плейлисте
        {
            var selectedIndex = InitUIToolkit.Instance.playlistList.selectedIndex;

            if (selectedIndex < 0 ||
                selectedIndex >= InitUIToolkit.Instance.playlistList.itemsSource.Count)
            {
                Debug.Log("selectedIndex < 0");
                return;
            }

            var element = InitUIToolkit.Instance.playlistList.GetRootElementForIndex(selectedIndex);

            if (element.userData is (string path, string playlistName, int localId))
            {
                ApplicationData.collectionController.RemoveTrackFromPlaylist(
                    playlistName,
                    path, localId);
            }
            else
            {
                Debug.Log("item is bad");
            }
        }
    }

    //Стартовые хоткеи
    private void initHotkeys()
    {
        // Each hotkey gets its own row. The lambda captures this iteration's hotkey, so each
        // button records into its own entry.
        foreach (var hotkey in hotkeys) //Итерируемся по всем хоткеям
        {
            GameObject hotkeyInstance = Instantiate(hotkeyElementPrefab, mainCanvas.transform); //Создаем префаб

            var recordButton = hotkeyInstance.GetComponentInChildren<UnityEngine.UI.Button>();
            // The prefab is expected to hold at least two TextMeshProUGUI. Index 0 shows the
            // action name and index 1 shows the binding, which recording overwrites.
            var texts = hotkeyInstance.GetComponentsInChildren<TextMeshProUGUI>();

            recordButton.onClick.AddListener(() =>
            {
                StartRecording(hotkey, texts[1]);
            }); //Кнопка начала записи с хоткеем и текстом
            texts[0].text = hotkey.actionName; //Название хоткея

            if (hotkey.alternateKey == KeyCode.None) //Отображать последнюю введенную пользователем клавишу
            {
                texts[1].text = hotkey.primaryKey.ToString();
            }
            else
            {
                // Shown as primary + alternate: the key pressed, then the one the recorder took as
                // the modifier held first.
                texts[1].text = hotkey.primaryKey.ToString() + " + " + hotkey.alternateKey.ToString();
            }
        }
    }

    //Сохранение хоткеев
    public void SaveHotkeys()
    {
        for (int i = 0; i < hotkeys.Count; i++)
        {
            // Keys are written as int KeyCode values per index for every entry, including
            // unchanged ones.
            PlayerPrefs.SetInt($"Hotkey_{i}_Primary", (int)hotkeys[i].primaryKey);
            PlayerPrefs.SetInt($"Hotkey_{i}_Alt", (int)hotkeys[i].alternateKey);
        }

        // Save writes the values to storage at once instead of waiting for application exit.
        PlayerPrefs.Save();
    }

    //Загрузка хоткеев
    public void LoadHotkeys()
    {
        for (int i = 0; i < hotkeys.Count; i++)
        {
            // An entry is overridden only when its Primary key exists. If Alt is missing, GetInt
            // returns 0, which casts to KeyCode.None.
            if (PlayerPrefs.HasKey($"Hotkey_{i}_Primary"))
            {
                hotkeys[i].primaryKey = (KeyCode)PlayerPrefs.GetInt($"Hotkey_{i}_Primary");
                hotkeys[i].alternateKey = (KeyCode)PlayerPrefs.GetInt($"Hotkey_{i}_Alt");
            }
        }
    }
    

    /// <summary>
    /// The list is filled in Start, so it is empty before Start runs and Update dispatches nothing
    /// until then.
    /// </summary>
    public List<Hotkey> hotkeys = new List<Hotkey>();
}
