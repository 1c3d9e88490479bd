/*
 * Checks for and installs application updates. Start picks the version-file and archive addresses
 * according to ApplicationData.STANDALONE and locates the application root folder. A check
 * requests a remote text file named after the current version; a successful 200 reply is taken to
 * mean an update exists, and its body becomes the changelog. Installing downloads the archive to
 * persistentDataPath, launches an updater executable from StreamingAssets with the archive and
 * root paths, and quits. Progress and errors are written to ApplicationData.StringInfo and the
 * changelog text.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class GameUpdater : MonoBehaviour
{
    string VersionCheckUrl;

    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;


    private string UpdateUrlDir;
    private string newVersionName = "";
    private bool update = true;

    /// <summary>
    /// Path relative to StreamingAssets; the build must place the updater there or installation
    /// stops with an error.
    /// </summary>
    private const string UpdaterExe = "win/Updater.exe";

    /// <summary>
    /// Parent of Application.dataPath, which on Windows is the folder holding the executable; it is
    /// passed to the updater as its second argument.
    /// </summary>
    private string _appRootPath;


    [SerializeField] private Button buttonForseUpdate;
    [SerializeField] private TextMeshProUGUI currentVersionTMP;
    [SerializeField] private TextMeshProUGUI changelogTMP;

    /// <summary>
    /// Registers this instance and fixes both addresses from STANDALONE at this moment, so changing
    /// that flag later does not change them.
    /// </summary>
    private void Start()
    {
        ApplicationData.gameUpdater = this;
        if (ApplicationData.STANDALONE)
        {
            VersionCheckUrl = "https://updates.example/versions/venue/STANDALONE/" + ApplicationData.CurrrentVersion + ".txt";
            UpdateUrlDir = "https://updates.example/versions/venue/STANDALONE/updates/updateWin.zip";
        }
        else
        {
            VersionCheckUrl = "https://updates.example/versions/venue/WIN/" + ApplicationData.CurrrentVersion + ".txt";
            UpdateUrlDir = "https://updates.example/versions/venue/WIN/updates/updateWin.zip";
        }
        
        InitializePaths();
        currentVersionTMP.text = ApplicationData.CurrrentVersion;
    }

    public void CheckUpdate()
    {
        StartCoroutine(CheckAndUpdateIfNeeded());
    }

    public void ForceUpdate()
    {
        StartCoroutine(DownloadAndLaunchUpdater());
    }

    public void CheckAndAutoUpdateIfNeeded()
    {
        StartCoroutine(CheckAndAutoUpdateCoroutine());
    }

    /// <summary>
    /// Unlike CheckUpdate, standalone builds install straight away, while other builds only get a
    /// status line. A failed or non-200 reply does nothing at all here.
    /// </summary>
    private IEnumerator CheckAndAutoUpdateCoroutine()
    {
        using (UnityWebRequest versionRequest = UnityWebRequest.Get(VersionCheckUrl))
        {
            yield return versionRequest.SendWebRequest();

            if (versionRequest.result == UnityWebRequest.Result.Success && versionRequest.responseCode == 200)
            {
                changelogTMP.text = versionRequest.downloadHandler.text;
                ApplicationData.StringInfo.text = $"Доступна новая версия приложения";
                if (ApplicationData.STANDALONE){
                    yield return StartCoroutine(DownloadAndLaunchUpdater());
                }
                else
                {
                    ShowUpdateDialog(true);
                }
                
            }
        }
    }

    private void InitializePaths()
    {
        // The null-conditional operator covers a data path with no parent; the empty result is
        // checked again before the updater is launched.
        _appRootPath = Directory.GetParent(Application.dataPath)?.FullName;

        if (string.IsNullOrEmpty(_appRootPath))
        {
            UnityEngine.Debug.LogError("Не удалось определить корневую папку приложения");
            UnityEngine.Debug.Log($"Application.dataPath: {Application.dataPath}");
            return;
        }
        UnityEngine.Debug.Log($"Корневая папка приложения: {_appRootPath}");
    }

    private IEnumerator CheckAndUpdateIfNeeded()
    {
        using (UnityWebRequest versionRequest = UnityWebRequest.Get(VersionCheckUrl))
        {
            yield return versionRequest.SendWebRequest();

            // Any other outcome, including no network, is reported as up to date.
            if (versionRequest.result == UnityWebRequest.Result.Success && versionRequest.responseCode == 200)
            {
                changelogTMP.text = versionRequest.downloadHandler.text;
                ShowUpdateDialog(true);
                // The manual install button is enabled only after a reply has signalled that an
                // update exists.
                buttonForseUpdate.interactable = true;

            }
            else
            {
                ShowUpdateDialog(false);
                changelogTMP.text = $"Версия акутальна. Обновление не требуется";
            }
        }


    }

    private IEnumerator DownloadAndLaunchUpdater()
    {
        ApplicationData.StringInfo.text = "Загрузка обновления: 0%";
        changelogTMP.text = "Загрузка обновления: 0%";

        // Uses a fixed file name, so each download overwrites the previous archive.
        string webDownloadPath = Path.Combine(Application.persistentDataPath, "update.zip");

        using (UnityWebRequest downloadRequest = UnityWebRequest.Get(UpdateUrlDir + newVersionName))
        {
            var operation = downloadRequest.SendWebRequest();

            // Polls once per frame to show progress as a whole percentage; for example, a
            // downloadProgress of 0.456 displays as 46%.
            while (!operation.isDone)
            {
                float progress = downloadRequest.downloadProgress * 100f;
                ApplicationData.StringInfo.text = $"Загрузка обновления: {progress:0}%";
                changelogTMP.text = $"Загрузка обновления: {progress:0}%";
                yield return null;
            }

            if (downloadRequest.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.LogError($"Ошибка загрузки обновления: {downloadRequest.error}");
                ApplicationData.StringInfo.text = "Ошибка загрузки обновления";
                yield break;
            }

            try
            {
                // The whole archive is held in memory and then written in one call; a write
                // failure ends the coroutine with a message.
                File.WriteAllBytes(webDownloadPath, downloadRequest.downloadHandler.data);
                ApplicationData.StringInfo.text = "Обновление загружено. Подготовка...";
                changelogTMP.text = "Обновление загружено. Подготовка...";
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"Ошибка сохранения обновления: {ex.Message}");
                ApplicationData.StringInfo.text = "Ошибка сохранения обновления";
                changelogTMP.text = "Ошибка сохранения обновления";
                yield break;
            }

            ApplicationData.StringInfo.text = "Запуск процесса обновления";
            changelogTMP.text = "Запуск процесса обновления";

            string updaterFullPath = Path.Combine(Application.streamingAssetsPath, UpdaterExe);

            if (!File.Exists(updaterFullPath))
            {
                UnityEngine.Debug.LogError($"Updater не найден по пути: {updaterFullPath}");
                ApplicationData.StringInfo.text = "Updater не найден";
                yield break;
            }

            if (string.IsNullOrEmpty(_appRootPath))
            {
                UnityEngine.Debug.LogError("Application root path is not set");
                ApplicationData.StringInfo.text = "Ошибка пути приложения";
                yield break;
            }

            try
            {
                // Both paths are quoted so that spaces stay inside single arguments, with the
                // archive first and the root folder second.
                Process.Start(
                    updaterFullPath,
                    $"\"{webDownloadPath}\" \"{_appRootPath}\""
                );
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"Windows updater error: {ex.Message}");
                ApplicationData.StringInfo.text = "Ошибка запуска обновления";
                yield break;
            }

            // The application exits only after Process.Start has returned without an exception.
            Application.Quit();
        }
    }

    /// <summary>
    /// Writes either the update-available or the up-to-date status to StringInfo. If either dialog
    /// reference is unset, it logs a warning and leaves the status line unchanged.
    /// </summary>
    private void ShowUpdateDialog(bool isUpdate)
    {
        if (dialogCanvas == null || dialogPrefab == null)
        {
            UnityEngine.Debug.LogWarning("Dialog references are not set");
            return;
        }

        if (isUpdate)
        {
            ApplicationData.StringInfo.text = "Есть доступное обновление!";
            return;
        }

        ApplicationData.StringInfo.text = "Версия акутальна. Обновление не требуется";
    }
}
