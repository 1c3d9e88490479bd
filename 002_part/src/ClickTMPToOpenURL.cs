/*
 * Treats the attached TMP text as a link and opens it with Application.OpenURL when it is clicked.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(TMP_Text))]
public class ClickTMPToOpenURL : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text _text;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A null or empty text opens nothing.
        if(!string.IsNullOrEmpty(_text.text))
        {
            Application.OpenURL(_text.text);
        }
    }
}
