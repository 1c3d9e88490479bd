using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Drags a divider between two sibling panels, re-anchoring both panels and itself so they split
/// the parent at the pointer position.
/// </summary>
[RequireComponent(typeof(RectTransform), typeof(Image))]
public class CanvasDivider : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    [Header("Canvas References")]
    [SerializeField] private RectTransform _topOrLeftCanvas;      // Левый/Верхний Canvas
    [SerializeField] private RectTransform _bottomOrRightCanvas; // Правый/Нижний Canvas

    [Header("Resize Settings")]
    [SerializeField] private bool _isVertical = true; // Вертикальная разметка (горизонтальный разделитель)
    /// <summary>
    /// Divider thickness in parent units; the anchors only place the divider's centre line, so this
    /// sets its visible width or height.
    /// </summary>
    private float _dividerSize = 10f;         // Толщина разделителя

    private RectTransform _rectTransform;
    private RectTransform _parentRect;
    private bool _isDragging;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _parentRect = _rectTransform.parent as RectTransform;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _isDragging = true;
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Converts the pointer to parent-local space; if the point cannot be mapped this drag
        // event is skipped and the layout stays as it was.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _parentRect, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
        {
            return;
        }

        float normalizedPosition;

        // Горизонтальная разметка (вертикальный разделитель)
        if (!_isVertical)
        {
            float parentWidth = _parentRect.rect.width;
            // Local coordinates are centred on the parent, so adding half the width gives a 0..1
            // fraction; with width 800 and x = -200, (−200+400)/800 = 0.25. The clamp to
            // 0.05..0.95 keeps each panel at least 5% wide.
            normalizedPosition = Mathf.Clamp((localPoint.x + parentWidth / 2f) / parentWidth, 0.05f, 0.95f);
            UpdateVerticalLayout(normalizedPosition);
        }
        else // Вертикальная разметка (горизонтальный разделитель)
        {
            float parentHeight = _parentRect.rect.height;
            // Same mapping on the y axis, measured from the bottom edge, so 0 is the bottom and 1
            // is the top.
            normalizedPosition = Mathf.Clamp((localPoint.y + parentHeight / 2f) / parentHeight, 0.05f, 0.95f);
            UpdateHorizontalLayout(normalizedPosition);
        }
    }

    /// <summary>
    /// Left panel gets anchors 0..position, right panel gets position..1, so the two always meet
    /// exactly at the divider.
    /// </summary>
    private void UpdateVerticalLayout(float normalizedPosition)
    {
        // Левый Canvas: от левого края до позиции разделителя
        _topOrLeftCanvas.anchorMin = new Vector2(0, 0); // Фиксация по левому краю
        _topOrLeftCanvas.anchorMax = new Vector2(normalizedPosition, 1); // Растягивание до разделителя

        // Разделитель: анкоры центрируются в позиции разделения
        _rectTransform.anchorMin = new Vector2(normalizedPosition, 0);
        _rectTransform.anchorMax = new Vector2(normalizedPosition, 1);
        // Zeroing the offset keeps the divider centred on its anchor line instead of keeping any
        // earlier drag offset.
        _rectTransform.anchoredPosition = Vector2.zero; // Сброс смещения
        _rectTransform.sizeDelta = new Vector2(_dividerSize, 0); // Сохраняем ширину, высоту растягиваем

        // Правый Canvas: от разделителя до правого края
        _bottomOrRightCanvas.anchorMin = new Vector2(normalizedPosition, 0);
        _bottomOrRightCanvas.anchorMax = new Vector2(1, 1);
    }


    /// <summary>
    /// Top panel spans position..1 and bottom panel spans 0..position along y, so a larger position
    /// makes the top panel smaller.
    /// </summary>
    private void UpdateHorizontalLayout(float normalizedPosition)
    {
        // Верхний Canvas: от верхнего края до позиции разделителя
        _topOrLeftCanvas.anchorMin = new Vector2(0, normalizedPosition); // Растягивание снизу до разделителя
        _topOrLeftCanvas.anchorMax = new Vector2(1, 1); // Фиксация по верхнему краю

        // Разделитель: анкоры центрируются в позиции разделения
        _rectTransform.anchorMin = new Vector2(0, normalizedPosition);
        _rectTransform.anchorMax = new Vector2(1, normalizedPosition);
        _rectTransform.anchoredPosition = Vector2.zero; // Сброс смещения
        _rectTransform.sizeDelta = new Vector2(0, _dividerSize); // Сохраняем высоту, ширину растягиваем

        // Нижний Canvas: от позиции разделителя до нижнего края
        _bottomOrRightCanvas.anchorMin = new Vector2(0, 0);
        _bottomOrRightCanvas.anchorMax = new Vector2(1, normalizedPosition);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _isDragging = false;
    }
}
