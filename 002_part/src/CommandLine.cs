/*
 * At startup, sets Russian as the default thread culture, reads the value after -mode from the
 * command line and logs it, shows a welcome dialog on the first run of each version, then asks
 * PlayLogManager to send its log to the server. The first-run check keys PlayerPrefs by the
 * version string itself, so each new version value shows the dialog exactly once.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

public class CommandLine : MonoBehaviour
{
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;

    [SerializeField] private GameObject _logoChooseBtn;
    [SerializeField] private GameObject _logoTooggle;
    [SerializeField] private GameObject _marqueeTooggle;
    [SerializeField] private GameObject _marqueeText;
    
    

    private System.Collections.Generic.List<GameObject> gameObjects;
    
    void Start()
    {
        // Sets the default for both formatting and resource lookup on threads that have no culture
        // of their own.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ru-RU");

        // 1. Получение аргументов командной строки
        string[] args = Environment.GetCommandLineArgs();

        // 2. Разбор аргументов (пример: поиск параметра "-mode")
        string mode = GetArgumentValue(args, "-mode");

        Debug.Log("Selected mode: " + mode);

        // The version string is the PlayerPrefs key; once it is set to 1 below, later launches of
        // the same version skip the dialog.
        if (!PlayerPrefs.HasKey(ApplicationData.CurrrentVersion))
        {
            var instDialog = Instantiate(dialogPrefab, dialogCanvas);
            instDialog.GetComponent<Dialog>().Setup("Добро пожаловать в Vocalise " + ApplicationData.CurrrentVersion,
                "Однократное навязчивое приглашаение поддержать автора\n\rПриятного пользования!", 2);
            PlayerPrefs.SetInt(ApplicationData.CurrrentVersion, 1);
        }
        
        PlayLogManager.Instance.SendLogToServer();
    }

    // Проверка наличия аргумента
    bool ContainsArgument(string[] args, string argName)
    {
        foreach (string arg in args)
        {
            if (arg.Equals(argName, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    // Получение значения аргумента
    string GetArgumentValue(string[] args, string argName)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // The i + 1 check stops a trailing flag with no value from reading past the end: {app,
            // -mode} returns null, while {app, -MODE, demo} returns demo because the match ignores
            // case.
            if (args[i].Equals(argName, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
