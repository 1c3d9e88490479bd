/*
 * Shows a draggable message box with a title, a message and one button; PlaylistController creates
 * it from a prefab and calls Setup right after Instantiate, before Start runs. Start wires drag
 * events on movingPanel, removes every other dialog and takes search focus, which OnDestroy hands
 * back however the dialog is closed. The Setup type decides whether it closes by button, by Escape
 * or by a two-second timer.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ApplicationData;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class Dialog : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI messageText;
    public Button cancelButton;
    public GameObject movingPanel;

    private bool isDragging = false;
    private Vector3 offset;
    /// <summary>
    /// Set by Setup types 1 and 3; only then does Escape close the dialog.
    /// </summary>
    bool escCanceling;

    void Start()
    {

        AddDragHandlers();
        // A new dialog replaces any open one, including inactive ones; they go at once, so their
        // OnDestroy runs before the search focus is taken below.
        DestroyAllOtherInstances();
        ApplicationData.activeSearchfocus = false;
    }

    // Функция для уничтожения всех остальных экземпляров
    public void DestroyAllOtherInstances()
    {
        GameObject currentObject = this.gameObject;
        foreach (Dialog obj in FindObjectsByType<Dialog>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (obj != null && obj.gameObject != currentObject)
            {
                DestroyImmediate(obj.gameObject);
            }
        }
    }


    void Update()
    {
        // Removal is scheduled 0.1 s ahead rather than done at once.
        if (escCanceling && Input.GetKeyDown(KeyCode.Escape))
        {
            Destroy(gameObject, 0.1f);
            return;
        }

    }

    public void Setup(string title, string message, int typeDialog = 2)
    {
        titleText.text = title;
        messageText.text = message;
        // Listeners are cleared first so a repeated Setup leaves a single Close handler.
        cancelButton.onClick.RemoveAllListeners();
      
        // Type 1: Ok button and Escape. Type 2, the default: Ok button plus removal 2 s after
        // Setup. Type 3: no button, Escape only. Any other number only sets the texts and leaves
        // the button with no listener.
        switch (typeDialog)
        {
            case 1:
                cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ok";
                cancelButton.onClick.AddListener(delegate { Close(); });
                escCanceling = true;
                break;
            // dialog ouk
            case 2:
                cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ok";
                cancelButton.onClick.AddListener(delegate { Close(); });
                Destroy(gameObject, 2);
                break;
            case 3:
                cancelButton.gameObject.SetActive(false);
                escCanceling = true;
                break;
        }

    }

    public void Close()
    {
        Destroy(gameObject);
    }


    public void OnDestroy()
    {
        ApplicationData.activeSearchfocus = true;
    }

    /// <summary>
    /// movingPanel is the drag handle, but the whole dialog's transform moves. An existing
    /// EventTrigger is reused and the three entries are appended to it.
    /// </summary>
    void AddDragHandlers()
    {
        // Получаем компонент EventTrigger или добавляем его, если его нет
        EventTrigger trigger = movingPanel.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = movingPanel.AddComponent<EventTrigger>();
        }

        // Добавляем обработчик события BeginDrag
        EventTrigger.Entry beginDragEntry = new EventTrigger.Entry();
        beginDragEntry.eventID = EventTriggerType.BeginDrag;
        beginDragEntry.callback.AddListener((data) => { OnBeginDrag((PointerEventData)data); });
        trigger.triggers.Add(beginDragEntry);

        // Добавляем обработчик события Drag
        EventTrigger.Entry dragEntry = new EventTrigger.Entry();
        dragEntry.eventID = EventTriggerType.Drag;
        dragEntry.callback.AddListener((data) => { OnDrag((PointerEventData)data); });
        trigger.triggers.Add(dragEntry);

        // Добавляем обработчик события EndDrag
        EventTrigger.Entry endDragEntry = new EventTrigger.Entry();
        endDragEntry.eventID = EventTriggerType.EndDrag;
        endDragEntry.callback.AddListener((data) => { OnEndDrag((PointerEventData)data); });
        trigger.triggers.Add(endDragEntry);
    }

    void OnBeginDrag(PointerEventData eventData)
    {

        isDragging = true;
        // The gap between dialog and pointer is kept so the dialog doesn't jump: pivot at
        // (500,300) and pointer at (520,310) give offset (-20,-10).
        offset = transform.position - (Vector3)eventData.position;
    }
    void OnDrag(PointerEventData eventData)
    {

        if (isDragging)
        {
            transform.position = (Vector3)eventData.position + offset;
        }
    }

    void OnEndDrag(PointerEventData eventData)
    {
        isDragging = false;

    }
}
