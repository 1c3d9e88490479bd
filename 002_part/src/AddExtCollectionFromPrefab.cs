/*
 * Drives a form for adding an external song collection: one of the Setup methods reshapes the form
 * for a folder, SFTP or HTTP source, the user fills the fields or picks a folder, and SendRequest
 * builds a Playlist from them and awaits its login and initialisation. A coroutine then waits for
 * the playlist's complete flag, rejects a failed load or a duplicate name, and adds the result to
 * ApplicationData.globalKaraokeLists. Only one form is kept at a time; search focus is taken in
 * Start and given back when the form closes through Destroy().
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using static ApplicationData;
using TMPro;
using SQL;
using UnityEngine.UIElements;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;
using static FilePickerLandeBex;

public class AddExtCollectionFromPrefab : MonoBehaviour
{
    [SerializeField] private TMP_InputField urlTmpro;
    [SerializeField] private TMP_InputField nameTmpro;
    [SerializeField] private TMP_InputField loginTmpro;
    [SerializeField] private TMP_InputField passwordTmpro;
    [SerializeField] private Toggle sftpToggle;
    [SerializeField] private Button folderBtn;

    /// <summary>
    /// Built by SendRequest and read by WaitForLoading; each new request replaces it.
    /// </summary>
    private Playlist karaokeList;

    [SerializeField] private TextMeshProUGUI urlTMProTextTittle;
    [SerializeField] private TextMeshProUGUI loginTMProTextTittle;
    [SerializeField] private TextMeshProUGUI passwordTMProTextTittle; 

    public async void SendRequest()
    {
        if (sftpToggle.isOn)
        {
            karaokeList = new Playlist(urlTmpro.text, loginTmpro.text, passwordTmpro.text, nameTmpro.text, true);
            await karaokeList.LoginAndLoadDataSFTPAsync();
            await karaokeList.InitializePlaylistAsync();
        }
        else if (string.IsNullOrEmpty(urlTmpro.text))
        {
            karaokeList = new Playlist(nameTmpro.text);
            await karaokeList.InitializePlaylistAsync();        
        }
        else
        {
            
            ApplicationData.StringInfo.text = "Отправляю запрос";
            // проверяем веб или локальная папка
            if(urlTmpro.text.Contains("https://") || urlTmpro.text.Contains("http://"))
            {
                karaokeList = new Playlist(urlTmpro.text, loginTmpro.text, passwordTmpro.text, nameTmpro.text);
                await karaokeList.LoginAndLoadDataAsync();
                await karaokeList.InitializePlaylistAsync();
            }
            else
            {
                karaokeList = new Playlist(nameTmpro.text, urlTmpro.text);
                await karaokeList.InitializePlaylistAsync();
            }          
        }
        // The outcome is not read here; WaitForLoading checks it once the playlist reports
        // complete.
        StartCoroutine(WaitForLoading());
    }

    /// <summary>
    /// Checks once per frame until complete is true. A null list means the load failed and the form
    /// stays open. A name equal (ordinal ==) to any existing collection is refused with a message.
    /// Otherwise the playlist is registered, the external collection view is refreshed and the form
    /// closes.
    /// </summary>
    IEnumerator WaitForLoading()
    {
        while (karaokeList.complete == false)
            yield return null;

        if (karaokeList.list == null)
        {
            ApplicationData.StringInfo.text = "Не удалось добавить коллекцию";
            Debug.Log("Не удалось добавить коллекцию");
            yield break;
        }
        Debug.Log("Подписка : " + karaokeList.playlistInfo.isOutDate);
        Debug.Log("Название коллекции: " + karaokeList.playlistInfo.Name);

        foreach (Playlist list in ApplicationData.globalKaraokeLists)
        {
            if(list.playlistInfo.Name == karaokeList.playlistInfo.Name) 
            {
                ApplicationData.StringInfo.text = "База с названием " + karaokeList.playlistInfo.Name + " уже существует";
                yield break;
            }
        }


        ApplicationData.globalKaraokeLists.Add(karaokeList);
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
        ApplicationData.StringInfo.text = "Загрузка коллекции завершена!";
        Destroy();
    }

  


    public async void OpenFolder()
    {
        // The picked path goes into the URL field, so a later SendRequest sees text without http
        // and takes the local folder branch.
        string path = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");
      
        urlTmpro.text = path;
        // Both separator kinds become the platform one and a trailing separator is trimmed, so
        // GetFileName returns the last folder instead of an empty string: "D:/Songs/Rock/" becomes
        // "Rock" on Windows.
        nameTmpro.text = Path.GetFileName(path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar));
    }

    void Start()
    {
     
        DestroyAllOtherInstances();
        ApplicationData.activeSearchfocus = false;
    }
    // Функция для уничтожения всех остальных экземпляров
    public void DestroyAllOtherInstances()
    {
        GameObject currentObject = this.gameObject;
        // Inactive copies are found too. The call inside resolves to Object.Destroy(Object), not
        // this class's parameterless Destroy(), so removed forms do not hand search focus back.
        foreach (AddExtCollectionFromPrefab obj in FindObjectsByType<AddExtCollectionFromPrefab>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (obj != null && obj.gameObject != currentObject)
            {
                Destroy(obj.gameObject);
            }
        }
    }
    /// <summary>
    /// Ends the form and returns search focus; the object itself goes at the end of the frame,
    /// after the flag is already set.
    /// </summary>
    public void Destroy()
    {
        Destroy(gameObject);
        ApplicationData.activeSearchfocus = true;
    }

    /// <summary>
    /// Folder mode hides the credential fields and the toggle but keeps the folder button;
    /// SendRequest then takes the folder branch, or the name-only branch when the path is empty.
    /// </summary>
    public void SetupForFolder()
    {
        loginTmpro.gameObject.SetActive(false);
        passwordTmpro.gameObject.SetActive(false);
        sftpToggle.gameObject.SetActive(false);
        loginTMProTextTittle.gameObject.SetActive(false);
        passwordTMProTextTittle.gameObject.SetActive(false);
        urlTMProTextTittle.text = "Путь:";
    }

    /// <summary>
    /// Forces the SFTP branch of SendRequest: the toggle is switched on and its component disabled
    /// so clicks no longer change it.
    /// </summary>
    public void SetupForFTP()
    {
        folderBtn.gameObject.SetActive(false);
        sftpToggle.isOn = true;
        sftpToggle.enabled = false;
        urlTMProTextTittle.text = "URL:port:";
    }

    /// <summary>
    /// Login and password fields are hidden, but their text is still passed to the web Playlist
    /// when the URL starts the http branch.
    /// </summary>
    public void SetupForHTTP()
    {
        folderBtn.gameObject.SetActive(false);
        sftpToggle.gameObject.SetActive(false);
        urlTMProTextTittle.text = "URL:";
        loginTmpro.gameObject.SetActive(false);
        passwordTmpro.gameObject.SetActive(false);
    }
}
