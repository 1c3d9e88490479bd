/*
 * Holds a track item's text and image references; Awake caches its RectTransform and a base size,
 * and Delete removes the whole item.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using static ApplicationData;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UI.Image;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(CanvasGroup))] 
public class prefabTrack : MonoBehaviour
{
    [Header("Display Settings")]
    public TextMeshProUGUI pathText;           
    public Image image;

    private RectTransform rectTransform;
    private Vector2 originalSize;


    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        originalSize = rectTransform.sizeDelta;
        // Height comes from the prefab's sizeDelta; width is fixed at 100.
        originalSize.x = 100;
    }

    public void Delete()
    {
        Destroy(this.gameObject);
    }
}
