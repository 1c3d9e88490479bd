/*
 * Turns a font file path into a TextMeshPro font asset. It returns null for a null or empty path,
 * and returns null with a logged error when either conversion step fails.
 */
using TMPro;
using UnityEngine;

public static class FontLoader
{
    public static TMP_FontAsset LoadTTF(string fontPath)
    {
        if (string.IsNullOrEmpty(fontPath))
        {
            return null;
        }

        Font font = new Font(fontPath);
        if (font == null)
        {
            Debug.LogError("Не удалось загрузить шрифт из " + fontPath);
            return null;
        }

        TMP_FontAsset tmpFontAsset = TMP_FontAsset.CreateFontAsset(font);
        if (tmpFontAsset == null)
        {
            Debug.LogError("Не удалось создать TMP Font Asset из " + fontPath);
            return null;
        }

        return tmpFontAsset;
    }
}
