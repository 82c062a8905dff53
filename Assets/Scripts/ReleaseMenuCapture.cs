using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes the current frame, menus included, as a PNG of a given size for release screenshots.
/// </summary>
public static class ReleaseMenuCapture
{
    /// <summary>Waits for the end of the frame, so the overlay menus are drawn, then saves it.</summary>
    public static IEnumerator SaveFrame(string path, int width, int height)
    {
        yield return new WaitForEndOfFrame();
        Save(path, width, height);
    }

    /// <summary>
    /// Captures the screen now and scales it to width x height; the folder is created if needed.
    /// </summary>
    public static void Save(string path, int width, int height)
    {
        width = Mathf.Max(1, width);
        height = Mathf.Max(1, height);
        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
        Texture2D output = new Texture2D(width, height, TextureFormat.RGB24, false);
        try
        {
            output.SetPixels(Scale(shot.GetPixels(), shot.width, shot.height, width, height));
            output.Apply();
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, output.EncodeToPNG());
        }
        finally
        {
            Object.Destroy(shot);
            Object.Destroy(output);
        }
    }

    /// <summary>Bilinear resampling of a bottom-up pixel block to the asked size.</summary>
    private static Color[] Scale(Color[] source, int sourceWidth, int sourceHeight, int width, int height)
    {
        var result = new Color[width * height];
        if (source == null || source.Length < sourceWidth * sourceHeight || sourceWidth < 1 || sourceHeight < 1) return result;
        for (int y = 0; y < height; y++)
        {
            float v = height == 1 ? 0f : y * (sourceHeight - 1f) / (height - 1f);
            int y0 = (int)v, y1 = Mathf.Min(y0 + 1, sourceHeight - 1);
            float ty = v - y0;
            for (int x = 0; x < width; x++)
            {
                float u = width == 1 ? 0f : x * (sourceWidth - 1f) / (width - 1f);
                int x0 = (int)u, x1 = Mathf.Min(x0 + 1, sourceWidth - 1);
                float tx = u - x0;
                Color bottom = Color.Lerp(source[y0 * sourceWidth + x0], source[y0 * sourceWidth + x1], tx);
                Color top = Color.Lerp(source[y1 * sourceWidth + x0], source[y1 * sourceWidth + x1], tx);
                result[y * width + x] = Color.Lerp(bottom, top, ty);
            }
        }
        return result;
    }
}
