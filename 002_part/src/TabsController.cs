using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pairs buttons with tab canvases by index; the buttons come from all descendants, while the tabs
/// are only the direct child canvases.
/// </summary>
public class TabsController : MonoBehaviour
{
    [SerializeField] private Canvas canvasOfTabs;
    [SerializeField] private GameObject canvasOfButtons;
    [SerializeField] private GameObject settingsCanvas;
    private Button[] buttons;
    private Canvas[] tabs;

    private Color activeColor = new Color(0.84f, 0.84f, 0.84f); // 215/255
    private Color disableColor = new Color(0.79f, 0.79f, 0.79f); // 201/255

    private void Start()
    {
        // Get all buttons in the buttons object and its children
        buttons = canvasOfButtons.GetComponentsInChildren<Button>(true);

        // Get direct child canvases
        Canvas[] allCanvases = canvasOfTabs.GetComponentsInChildren<Canvas>(true);
        // Nested canvases inside a tab are excluded by keeping only those whose parent is the tabs
        // root.
        tabs = allCanvases.Where(canvas => canvas.transform.parent == canvasOfTabs.transform).ToArray();

        // Verify we have the same number of tabs and buttons
        if (buttons.Length != tabs.Length)
        {
            // If the counts differ, no listeners are added and no tab is activated, so the screen
            // stays as it was authored.
            Debug.LogError("В настройках число кнопок не соответтвует числу вкладок");
            return;
        }

        // Add click listeners to buttons
        for (int i = 0; i < buttons.Length; i++)
        {
            // Each listener needs its own copy of the index; capturing the loop variable would
            // give every listener the final value.
            int currentIndex = i; // Capture index for closure
            buttons[i].onClick.AddListener(() => SetActiveTab(currentIndex));
        }

        // Initialize with first tab active
        SetActiveTab(0);
    }

    /// <summary>
    /// Shows only the tab at the given index and tints its button; an index outside the range hides
    /// every tab.
    /// </summary>
    private void SetActiveTab(int index)
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            if (i == index)
            {
                // Активируем выбранную вкладку и кнопку
                tabs[i].gameObject.SetActive(true);
                buttons[i].image.color = activeColor;
            }
            else
            {
                // Деактивируем остальные вкладки и кнопки
                tabs[i].gameObject.SetActive(false);
                buttons[i].image.color = disableColor;
            }
        }
    }
}
