using System.Drawing;
using System.Drawing.Imaging;
using SolviDor.App.Host;

namespace SolviDor.App;

/// <summary>
/// The hidden render of the tray icons — <c>--test-icon-sheet &lt;folder&gt;</c>, test-only (it works only
/// together with <c>--test-prefix</c>). Draws every overlay at every size the shell uses, on both a dark
/// and a light ground, once in colour and once greyscale, and saves four PNGs. The greyscale sheets are
/// the colour-blindness check: the dot must read by shape and size, never by hue alone.
/// </summary>
[AppMode("--test-icon-sheet")]
public sealed class IconSheetMode : IAppMode
{
    /// <summary>
    /// Row order on the sheet follows this array; each name is passed to TrayIcons.Render as it
    /// stands.
    /// </summary>
    private static readonly string[] Overlays = ["none", "attention", "offline", "paused", "working", "update"];
    private static readonly int[] Sizes = [16, 20, 24, 32];
    private static readonly Color DarkGround = Color.FromArgb(28, 28, 28);
    private static readonly Color LightGround = Color.FromArgb(243, 243, 243);
    /// <summary>
    /// A 32px icon becomes a 320px tile, so each column is 320 + 14 + 32 + 14 = 380px wide.
    /// </summary>
    private const int Zoom = 10;    // every pixel drawn 10x10 — bigger than the icon itself, to look at
    private const int Pad = 14;

    public int Run(string[] args, AppIdentity identity)
    {
        if (!identity.IsTest)
        {
            Console.Error.WriteLine("The switch --test-icon-sheet is for tests and works only together with --test-prefix.");
            return Program.ExitUsage;
        }
        string folder = Switches.Value(args, "--test-icon-sheet");
        // An empty or blank value is refused rather than drawing into the working folder.
        if (string.IsNullOrWhiteSpace(folder)) { Console.Error.WriteLine("--test-icon-sheet needs a folder."); return 64; }
        Draw(folder);
        return 0;
    }

    internal static void Draw(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (bool lightSet in new[] { false, true })
        {
            string set = lightSet ? "light-set" : "dark-set";
            using var colour = Sheet(lightSet);
            colour.Save(Path.Combine(directory, "icon-sheet-" + set + ".png"), ImageFormat.Png);
            using var grey = Grey(colour);
            grey.Save(Path.Combine(directory, "icon-sheet-greyscale-" + set + ".png"), ImageFormat.Png);
        }
    }

    /// <summary>
    /// One sheet holds both grounds side by side, dark panel left and light panel right, with every
    /// icon drawn from the one icon set chosen by lightSet.
    /// </summary>
    private static Bitmap Sheet(bool lightSet)
    {
        // A column holds the zoomed tile and the real-size one; the biggest tile is the 32px one.
        const int PanelWidth = Zoom * 32 + Pad + 32 + Pad, RowHeight = Zoom * 32 + Pad;
        // With four sizes: 4 × 380 + 14 = 1534px per panel, 3068px wide; six rows give 6 × 334 +
        // 14 = 2018px high.
        int panelWidth = Sizes.Length * PanelWidth + Pad;
        int width = panelWidth * 2, height = Overlays.Length * RowHeight + Pad;
        var sheet = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(sheet);
        for (int panel = 0; panel < 2; panel++)
        {
            // Each panel is filled before its icons are drawn, so transparent icon pixels show the
            // ground.
            using var ground = new SolidBrush(panel == 0 ? DarkGround : LightGround);
            g.FillRectangle(ground, panel * panelWidth, 0, panelWidth, height);
            for (int row = 0; row < Overlays.Length; row++)
            {
                for (int column = 0; column < Sizes.Length; column++)
                {
                    int size = Sizes[column];
                    int x = panel * panelWidth + Pad + column * PanelWidth, y = Pad + row * RowHeight;
                    using Bitmap icon = SolviDor.App.Host.TrayIcons.Render(size, lightSet, Overlays[row]);
                    // Nearest-neighbour with half-pixel offset keeps each source pixel a crisp
                    // 10×10 block instead of a blurred ramp.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    // Every size is zoomed into the top-left of a 320px slot, so smaller sizes
                    // leave empty space below and to the right.
                    g.DrawImage(icon, new Rectangle(x, y, size * Zoom, size * Zoom), 0, 0, size, size, GraphicsUnit.Pixel);
                    g.DrawImage(icon, new Rectangle(x + Zoom * 32 + Pad, y, size, size), 0, 0, size, size, GraphicsUnit.Pixel);  // the real size, too
                }
            }
        }
        return sheet;
    }

    /// <summary>
    /// Pixel-by-pixel GetPixel/SetPixel is slow but fine for a one-off test sheet of this size.
    /// </summary>
    private static Bitmap Grey(Bitmap source)
    {
        var grey = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        for (int y = 0; y < source.Height; y++)
        {
            for (int x = 0; x < source.Width; x++)
            {
                Color colour = source.GetPixel(x, y);
                // Rec. 709 luma weights: pure green (0,255,0) becomes 182, pure blue (0,0,255)
                // only 18, so hue-only differences collapse as they would for the eye.
                int luma = (int)Math.Round(0.2126 * colour.R + 0.7152 * colour.G + 0.0722 * colour.B);
                // Alpha is kept as it is, so the transparent background stays transparent.
                grey.SetPixel(x, y, Color.FromArgb(colour.A, luma, luma, luma));
            }
        }
        return grey;
    }
}
