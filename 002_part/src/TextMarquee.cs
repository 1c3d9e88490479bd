using UnityEngine;
using TMPro;

/// <summary>
/// Компонент для создания настраиваемого левостороннего сдвигающего текста с постоянной скоростью
/// </summary>
[RequireComponent(typeof(TextMeshProUGUI))]
public class TextMarquee : MonoBehaviour
{
    #region Настройки

    [Header("Настройки бегущей строки")]
    [SerializeField] public float scrollSpeed = 350f;          // Скорость прокрутки
    [SerializeField] private float startDelay = 2f;             // Задержка перед началом (сек)
    [SerializeField] private float endDelay = 2f;               // Задержка перед зацикливанием (сек)
    [SerializeField] private bool loop = true;                  // Зациклить текст
    [SerializeField] private bool playOnAwake = true;           // Воспроизводить автоматически

    #endregion

    #region Внутренние переменные

    private TextMeshProUGUI tmpText;          // Ссылка на компонент TMP
    private RectTransform textRectTransform;   // Трансформ текста
    private string originalText;              // Исходный текст
    private float textWidth;                  // Ширина текста
    private float containerWidth;             // Ширина контейнера
    private bool isPlaying;                   // Состояние воспроизведения
    private float delayTimer;                 // Таймер для задержек
    private bool isInDelay;                   // Флаг задержки
    private int lastDirection;                // Последнее направление (1=влево, -1=вправо)

    #endregion

    #region Инициализация

    private void Awake()
    {
        tmpText = GetComponent<TextMeshProUGUI>();
        textRectTransform = tmpText.rectTransform;
        // Text measurement and the start position happen in Awake, so layout changes made later
        // need UpdateTextDimensions or SetText.
        originalText = tmpText.text;

        CalculateTextDimensions();
        // Seeds the last direction so that Update does not reset on its first frame.
        lastDirection = GetDirection();

        if (playOnAwake)
        {
            Play();
        }
        else
        {
            Pause();
        }
    }

    #endregion

    #region Основная логика

    private void Update()
    {
        if (!isPlaying) return;

        // Проверяем изменение направления через скорость
        int currentDirection = GetDirection();
        // A speed flipped at runtime restarts from the opposite side; zero speed keeps the last
        // direction and the text stays where it is.
        if (currentDirection != 0 && currentDirection != lastDirection)
        {
            lastDirection = currentDirection;
            ResetPosition();
        }

        // Обработка задержек
        if (isInDelay)
        {
            delayTimer -= Time.deltaTime;
            if (delayTimer <= 0)
            {
                isInDelay = false;
            }
            // Nothing moves while the delay runs, so the text waits at its reset position.
            return;
        }

        // Сдвигаем текст (направление определяется знаком скорости)
        textRectTransform.anchoredPosition -= new Vector2(scrollSpeed * Time.deltaTime, 0);

        // Проверяем, не вышел ли текст за пределы
        if (HasPassedEnd())
        {
            if (loop)
            {
                // The end delay is set after ResetPosition, which arms startDelay, so the end delay
                // is the pause before the text comes round again.
                ResetPosition();
                if (endDelay > 0)
                {
                    isInDelay = true;
                    delayTimer = endDelay;
                }
            }
            else
            {
                // Without looping the text stops off-screen past the end; Restart brings it back.
                Pause();
            }
        }
    }

    #endregion

    #region Вспомогательные методы

    private void CalculateTextDimensions()
    {
        // Forces TMP to lay out the text now so preferredWidth matches the current text.
        tmpText.ForceMeshUpdate();
        textWidth = tmpText.preferredWidth;

        RectTransform containerRect = textRectTransform.parent as RectTransform;
        containerWidth = containerRect != null
            ? containerRect.rect.width
            : textRectTransform.rect.width;

        ResetPosition();
    }

    private void ResetPosition()
    {
        // The start point is one container width outside the opposite edge; with width 500 and
        // positive speed, x starts at 500 and ends at -500.
        float startPosX = (GetDirection() >= 0)
            ? containerWidth      // Положительная скорость -> начинаем справа
            : -containerWidth;    // Отрицательная скорость -> начинаем слева

        textRectTransform.anchoredPosition = new Vector2(
            startPosX,
            textRectTransform.anchoredPosition.y);

        // Every reset, including Stop and a direction change, starts the start delay again.
        if (startDelay > 0)
        {
            isInDelay = true;
            delayTimer = startDelay;
        }
    }
    private int GetDirection()
    {
        if (Mathf.Approximately(scrollSpeed, 0)) return 0;
        return scrollSpeed > 0 ? 1 : -1;
    }

    private bool HasPassedEnd()
    {
        int direction = GetDirection();
        if (direction == 0) return false;

        float xPos = textRectTransform.anchoredPosition.x;

        // The end is the container width or, for text longer than the container, the text width,
        // so the tail of long text has passed before it comes round again.
        float endPosX = Mathf.Max(containerWidth, textWidth);
        return direction > 0
            ? xPos <= -endPosX   // Сдвиг влево -> проверяем левый край
            : xPos >= endPosX;    // Сдвиг вправо -> проверяем правый край
    }

    #endregion

    #region Публичные методы управления

    /// <summary>
    /// Начать воспроизведение
    /// </summary>
    public void Play()
    {
        isPlaying = true;
    }

    /// <summary>
    /// Приостановить воспроизведение
    /// </summary>
    public void Pause()
    {
        isPlaying = false;
    }

    /// <summary>
    /// Полностью остановить и сбросить
    /// </summary>
    public void Stop()
    {
        // Stop leaves the start delay armed, so the next Play begins with that pause.
        Pause();
        ResetPosition();
    }

    /// <summary>
    /// Перезапустить анимацию
    /// </summary>
    public void Restart()
    {
        Stop();
        Play();
    }

    /// <summary>
    /// Изменить текст
    /// </summary>
    public void SetText(string newText)
    {
        originalText = newText;
        tmpText.text = newText;
        CalculateTextDimensions();
    }

    /// <summary>
    /// Обновить размеры (если изменился текст или контейнер)
    /// </summary>
    public void UpdateTextDimensions()
    {
        CalculateTextDimensions();
    }

    #endregion
}
