/*
 * Forwards files dropped onto the window to CollectionController, passing the drop point as a
 * Vector3 with z = 0. The hook is installed and subscribed while the component is enabled and
 * unsubscribed when it is disabled.
 */
using System;
using System.Collections.Generic;
using B83.Win32;
using UnityEngine;

public class DragDropReceiver : MonoBehaviour
{
    [SerializeField] private CollectionController collectionController;
    private void OnEnable()
    {
        UnityDragAndDropHook.InstallHook();
        UnityDragAndDropHook.OnDroppedFiles += OnFiles;
    }
    private void OnDisable()
    {
        UnityDragAndDropHook.OnDroppedFiles -= OnFiles;
        if (Application.platform == RuntimePlatform.WindowsEditor ||
            Application.platform == RuntimePlatform.WindowsPlayer)
        {
            UnityDragAndDropHook.UninstallHook();
        }
    }
    void OnFiles(List<string> aFiles, POINT aPos)
    {
        // Exceptions from the controller are logged and swallowed here, so they never reach the
        // hook's callback.
        try
        {
            collectionController.OnDragDrop(aFiles, new Vector3(aPos.x, aPos.y, 0));
        }
        catch (Exception e)
        {
            Debug.LogError("Drag&Drop Error: " + e.Message);
        }
    }

    void OnDestroy()
    { }
}
