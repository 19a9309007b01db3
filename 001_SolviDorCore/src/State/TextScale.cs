using System;

namespace SolviDor.Core.State;

/// <summary>
/// Text size as it reaches this product. Windows records the accessibility text setting
/// as a percentage.
/// </summary>
public static class TextScale
{
    public const int MinPercent = 100;
    public const int MaxPercent = 225;

    public const string RegistrySubKey = @"SOFTWARE\Microsoft\Accessibility";
    public const string RegistryValueName = "TextScaleFactor";

    /// <summary>100 is no scaling; the recorded value is a percentage, clamped to the
    /// range Control Panel itself offers.</summary>
    public static double FromPercent(int? percent)
    {
        // No recorded value means no text scaling.
        if (percent is null) return 1.0;
        // A value outside the range is pulled back into it; for example 300 gives 2.25 and 80
        // gives 1.0.
        var clamped = Math.Max(MinPercent, Math.Min(MaxPercent, percent.Value));
        return clamped / 100.0;
    }

    /// <summary>
    /// The physical size the shell window is created at, clamped so the client area
    /// stays on the current work area. The text scale multiplies the same logical
    /// measurements the DPI scale sizes.
    /// </summary>
    public static PixelSize ClientPixels(
        double widthDip, double heightDip, PixelRect workArea, double dpiScale, double textScale,
        int frameWidth = 0, int frameHeight = 0)
    {
        // Zero or negative scales fall back to 1.0, so a bad reading never gives a zero-sized
        // window.
        var scale = dpiScale > 0 ? dpiScale : 1.0;
        var texto = textScale > 0 ? textScale : 1.0;
        // A 32 DIP margin at the DPI scale; at 1.5 that is 48 px.
        var margin = (int)Math.Round(32 * scale);
        // For example 400 DIP at DPI 1.5 and text 1.25 gives 750 px.
        var width = (int)Math.Round(widthDip * scale * texto);
        var height = (int)Math.Round(heightDip * scale * texto);
        // Frames are subtracted only when positive, and the limit never drops below 1 px, even on
        // a tiny work area.
        var maximumWidth = Math.Max(1, workArea.Width - margin - Math.Max(0, frameWidth));
        var maximumHeight = Math.Max(1, workArea.Height - margin - Math.Max(0, frameHeight));
        return new PixelSize(Math.Min(width, maximumWidth), Math.Min(height, maximumHeight));
    }
}

public struct PixelSize
{
    public int Width;
    public int Height;

    public PixelSize(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public override string ToString() => $"{Width}x{Height}";
}
