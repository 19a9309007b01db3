/*
 * Turns an overlay name and a tray icon size into drawing data, with no drawing of its own.
 * BoxSize sets the side of a square pinned to the icon's bottom-right corner, Box places it, and
 * ShapeFor builds the shape inside that box. PaintFor picks its colours from the overlay name and
 * whether the taskbar is light. Both return null for a name they do not list, and nothing is
 * shared between calls.
 */
using System;
using System.Collections.Generic;

namespace SolviDor.Core.State
{
    /// <summary>
    /// Which members matter depends on Kind: Polygon reads Points, Ring and Disc read the centre
    /// and Radius (Ring also StrokeWidth), and Bars and Square read Rectangles.
    /// </summary>
    public sealed class OverlayShape
    {
        public string Overlay { get; set; }
        public OverlayKind Kind { get; set; }

        public float CentreX { get; set; }
        public float CentreY { get; set; }
        public float Radius { get; set; }
        public float StrokeWidth { get; set; }

        /// <summary>
        /// Each pair is one point, with x as the key and y as the value; both lists start empty
        /// rather than null.
        /// </summary>
        public IReadOnlyList<KeyValuePair<float, float>> Points { get; set; } = new KeyValuePair<float, float>[0];
        public IReadOnlyList<PixelRect> Rectangles { get; set; } = new PixelRect[0];
    }

    /// <summary>
    /// The colours a state overlay is drawn with: the fill and, where there is
    /// one, the outline around it.
    /// </summary>
    public sealed class OverlayPaint
    {
        public int Fill { get; set; }
        /// <summary>
        /// Null means no outline; PaintFor sets one only for a light taskbar.
        /// </summary>
        public int? Edge { get; set; }
    }

    /// <summary>
    /// Where a state overlay is drawn on the tray glyph, and which colours, as pure
    /// data - no drawing call and no platform type.
    /// </summary>
    public static class OverlayGeometry
    {
        // The tray icon sizes the overlay is drawn for.
        public static readonly int[] IconSizes = { 16, 20, 24, 28, 32, 40, 48, 64 };

        public static int BoxSize(int iconSize)
        {
            // Half the icon side, rounded, and never under 2: a 16-pixel icon gives 8, a 40-pixel
            // icon gives 20.
            return Math.Max(2, (int)Math.Round(iconSize * 8.0 / 16.0));
        }

        public static PixelRect Box(int iconSize)
        {
            int box = BoxSize(iconSize);
            // For a 16-pixel icon this is (8,8)-(16,16), the icon's bottom-right quarter.
            return new PixelRect(iconSize - box, iconSize - box, iconSize, iconSize);
        }

        public static OverlayShape ShapeFor(string overlay, int iconSize)
        {
            var box = Box(iconSize);
            int boxSize = box.Width;
            // Float so that an odd box side still centres on a half pixel; for a 16-pixel icon the
            // centre is (12,12).
            float cx = box.Left + boxSize / 2.0f;
            float cy = box.Top + boxSize / 2.0f;

            switch (overlay)
            {
                // A triangle with its apex at the top middle of the box and its base along the
                // box's bottom edge.
                case "attention":
                    return new OverlayShape
                    {
                        Overlay = overlay,
                        Kind = OverlayKind.Polygon,
                        Points = new[]
                        {
                            new KeyValuePair<float, float>(cx, box.Top),
                            new KeyValuePair<float, float>(box.Right, box.Bottom),
                            new KeyValuePair<float, float>(box.Left, box.Bottom),
                        },
                    };

                case "offline":
                    return new OverlayShape
                    {
                        Overlay = overlay,
                        Kind = OverlayKind.Ring,
                        CentreX = cx,
                        CentreY = cy,
                        Radius = boxSize / 2.0f,
                        StrokeWidth = Math.Max(1, (float)Math.Round(iconSize / 16.0)),
                    };

                case "paused":
                {
                    // Traced for 32: box 16, bar width 2, gap (16-4)/3 = 4, so the bars span x
                    // 20-22 and 26-28, full box height.
                    int barWidth = Math.Max(1, (int)Math.Round(iconSize / 16.0));
                    int gap = Math.Max(1, (boxSize - 2 * barWidth) / 3);
                    int leftBar = box.Left + gap;
                    int rightBar = box.Right - gap - barWidth;
                    return new OverlayShape
                    {
                        Overlay = overlay,
                        Kind = OverlayKind.Bars,
                        Rectangles = new[]
                        {
                            new PixelRect(leftBar, box.Top, leftBar + barWidth, box.Bottom),
                            new PixelRect(rightBar, box.Top, rightBar + barWidth, box.Bottom),
                        },
                    };
                }

                case "working":
                    return new OverlayShape
                    {
                        Overlay = overlay,
                        Kind = OverlayKind.Disc,
                        CentreX = cx,
                        CentreY = cy,
                        Radius = boxSize / 2.0f,
                    };

                case "update":
                    return new OverlayShape
                    {
                        Overlay = overlay,
                        Kind = OverlayKind.Square,
                        Rectangles = new[] { box },
                    };

                // Any other name, including null, yields no shape.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The colours an overlay is drawn with, chosen after what it is drawn over:
        /// a bright fill on a light background is not seen.
        /// </summary>
        public static OverlayPaint PaintFor(string overlay, bool lightTaskbar)
        {
            // The outline is drawn only on a light taskbar.
            int? edge = lightTaskbar ? (int?)0x0A0A0A : null;

            switch (overlay)
            {
                case "attention":
                    return new OverlayPaint { Fill = 0xFFB800, Edge = edge };

                case "offline":
                    // On a light taskbar the offline, paused and update fills take the same value
                    // as the outline, while attention and working keep one fill on either taskbar.
                    return new OverlayPaint { Fill = lightTaskbar ? 0x0A0A0A : 0x8A90B8, Edge = edge };

                case "paused":
                    return new OverlayPaint { Fill = lightTaskbar ? 0x0A0A0A : 0xF4F5FF, Edge = edge };

                case "working":
                    return new OverlayPaint { Fill = 0x3D63FF, Edge = edge };

                case "update":
                    return new OverlayPaint { Fill = lightTaskbar ? 0x0A0A0A : 0xF4F5FF, Edge = edge };

                default:
                    return null;
            }
        }
    }
}
