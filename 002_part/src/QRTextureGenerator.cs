using QRCoder;
using UnityEngine;

/// <summary>
/// Draws the QR code of a text into a texture, each module a square of pixelsPerModule pixels
/// (dark modules black, the rest and the quiet zone white).
/// </summary>
public static class QRTextureGenerator
{
    public static Texture2D GenerateQRCodeTexture(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        var matrix = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q).ModuleMatrix;
        int modules = matrix.Count, size = modules * pixelsPerModule;
        var pixels = new Color[size * size];
        // Texture rows go from the bottom up, matrix rows from the top down.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = matrix[modules - 1 - y / pixelsPerModule][x / pixelsPerModule] ? Color.black : Color.white;
        var texture = new Texture2D(size, size) { filterMode = FilterMode.Point };
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}
