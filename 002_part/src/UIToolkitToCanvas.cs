/*
 * Draws a UIDocument's UI Toolkit panel into a RenderTexture sized to a RectTransform and shows it
 * on a RawImage in a uGUI canvas, mapping pointer positions back into panel space. OnEnable clones
 * the PanelSettings and builds everything, Update rebuilds when the target's size changes, and
 * OnDisable frees the texture and the clone. Each rebuild makes the texture first, then points the
 * panel and the RawImage at it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class UIToolkitToCanvas : MonoBehaviour
{
    [Header("Target Canvas")]
    [SerializeField] private RectTransform _targetCanvas;
    /// <summary>
    /// SetupRawImage skips when this is null, but the screen-to-panel function reads its
    /// rectTransform.
    /// </summary>
    public RawImage _outputRawImage;

    [Header("Render Settings")]
    [SerializeField] private FilterMode _filterMode = FilterMode.Bilinear;
    [SerializeField] private int _antiAliasing = 4;
    [SerializeField] private RenderTextureFormat _format = RenderTextureFormat.ARGB32;

    /// <summary>
    /// Template only; each enable works on a copy of it.
    /// </summary>
    [SerializeField] private PanelSettings panelSettings;
    public UIDocument _uiDocument;

    public RenderTexture _renderTexture;
    /// <summary>
    /// Rounded size of the last build; starts at 0 by 0.
    /// </summary>
    private Vector2 _lastSize = new Vector2();

    private void Awake()
    {
    }

    private void OnEnable()
    {
        _uiDocument = GetComponent<UIDocument>();
        // A copy, so setting targetTexture and the reference resolution does not change the asset
        // that other documents may share.
        _uiDocument.panelSettings = Instantiate(panelSettings);
        if (_targetCanvas == null)
        {
            _targetCanvas = GetComponent<RectTransform>();
        }
        // Forced, so a re-enable builds even when the size equals the one kept from before.
        UpdateRender(true);
    }

    private void OnDisable()
    {
        ReleaseTexture();
        // The copy made in OnEnable is this component's own; the next enable makes a new one.
        Destroy(_uiDocument.panelSettings);
    }

    private void Update()
    {
        if (_targetCanvas == null) return;

        Vector2 currentSize = _targetCanvas.rect.size;
        // The raw size is compared with the rounded one, so a width of 800.4 differs every frame.
        // UpdateRender then rounds it to 800 and returns early.
        if (_lastSize != currentSize)
        {
            UpdateRender();
        }
    }

    /// <summary>
    /// Sizes are rounded and kept at least 1, so an empty rect still gets a 1 by 1 texture.
    /// </summary>
    private void UpdateRender(bool force = false)
    {
        Rect canvasRect = _targetCanvas.rect;
        int width = Mathf.Max(1, Mathf.RoundToInt(canvasRect.width));
        int height = Mathf.Max(1, Mathf.RoundToInt(canvasRect.height));

        Vector2 newSize = new Vector2(width, height);
        if (!force && _lastSize == newSize) return;
        _lastSize = newSize;

        SetupRenderTexture(width, height);
        SetupPanelSettings(width, height);
        SetupRawImage();
    }

    private void SetupRenderTexture(int width, int height)
    {
        // The old texture is freed before the new one replaces it.
        ReleaseTexture();

        _renderTexture = new RenderTexture(width, height, 24, _format)
        {
            filterMode = _filterMode,
            antiAliasing = _antiAliasing,
        };
        _renderTexture.Create();
    }

    private void SetupPanelSettings(int width, int height)
    {
        if (_uiDocument.panelSettings == null) return;

        _uiDocument.panelSettings.targetTexture = _renderTexture;
        // Keeps the reference width and sets the reference height to the texture's height;
        // scale-with-screen-size then fits the panel to the texture.
        _uiDocument.panelSettings.referenceResolution = new Vector2Int(_uiDocument.panelSettings.referenceResolution.x, height);
        _uiDocument.panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        _uiDocument.panelSettings.scale = 1f;

        _uiDocument.panelSettings.SetScreenToPanelSpaceFunction((screenPosition) =>
        {
            var uiRect = _outputRawImage.rectTransform;
            Vector2 localPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(uiRect, screenPosition, null, out localPos);
            var rect = uiRect.rect;

            // x is scaled from the image rect to texture pixels: with a centred 800-wide rect
            // (rect.x = -400) and a 1600-wide texture, localPos.x 0 gives 400 / 800 × 1600 = 800.
            // y is not scaled; at Screen.height 1080 the added term is 27.
            float x = (localPos.x - rect.x) / rect.width * width;
            // В UI Toolkit в координатах нет реального значения нижнего экрана, поэтому необходимо поднимать с коэфициентом
            float y = localPos.y + rect.height + Screen.height * 0.025f; // Translate Y=0 from below screen to top screen

            return new Vector2(x, y);
        });
    }

    /// <summary>
    /// Stretches the image to fill its parent with no offsets.
    /// </summary>
    private void SetupRawImage()
    {
        if (_outputRawImage == null) return;

        _outputRawImage.texture = _renderTexture;
        var rt = _outputRawImage.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Release frees the GPU memory, Destroy removes the object, and setting the field to null
    /// makes a second call do nothing.
    /// </summary>
    private void ReleaseTexture()
    {
        if (_renderTexture != null)
        {
            _renderTexture.Release();
            Destroy(_renderTexture);
            _renderTexture = null;
        }
    }
}
