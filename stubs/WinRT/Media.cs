// Stand-in for Windows.Globalization, Windows.Graphics.Imaging, Windows.Media.Ocr and
// Windows.Data.Pdf, which cannot run here. Images decode through System.Drawing (real pixel
// sizes); OCR recognizes no text (there is no recognizer here); a PDF's pages are counted from
// its "/Type /Page" objects and render as blank PNGs of the asked size.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
        public string DisplayName => new CultureInfo(LanguageTag).DisplayName;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, Yuy2 = 107 }
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Bitmap pixels, BitmapPixelFormat format, BitmapAlphaMode alpha)
        {
            Pixels = pixels; BitmapPixelFormat = format; BitmapAlphaMode = alpha;
        }
        internal Bitmap Pixels { get; }
        public int PixelWidth => Pixels.Width;
        public int PixelHeight => Pixels.Height;
        public BitmapPixelFormat BitmapPixelFormat { get; }
        public BitmapAlphaMode BitmapAlphaMode { get; }
        public void Dispose() => Pixels.Dispose();
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] _data;
        private BitmapDecoder(byte[] data, int w, int h) { _data = data; PixelWidth = (uint)w; PixelHeight = (uint)h; }
        public uint PixelWidth { get; }
        public uint PixelHeight { get; }

        /// <summary>Reads the stream from its position; a stream that is no image is refused.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Async.Run(() =>
        {
            var ms = new MemoryStream();
            RandomAccessStream.Of(stream).CopyTo(ms);
            var data = ms.ToArray();
            using var probe = Decode(data);
            return new BitmapDecoder(data, probe.Width, probe.Height);
        });

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) => Async.Run(() =>
        {
            using var source = Decode(_data);
            // Whatever format is asked for, the pixels are drawn as 32-bit ARGB, and the format is
            // only recorded on the result. Windows converts to the asked format, such as Gray8.
            var bgra = new Bitmap(source.Width, source.Height,
                alpha == BitmapAlphaMode.Premultiplied ? PixelFormat.Format32bppPArgb : PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bgra)) g.DrawImage(source, 0, 0, source.Width, source.Height);
            return new SoftwareBitmap(bgra, format, alpha);
        });

        private static Bitmap Decode(byte[] data)
        {
            Bitmap? image = null;
            try { image = new Bitmap(new MemoryStream(data)); _ = image.Width; return image; }
            catch (ArgumentException ex) { image?.Dispose(); throw new InvalidDataException("The image cannot be decoded.", ex); }
        }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord(string text, Rect box)
    {
        public string Text { get; } = text;
        public Rect BoundingRect { get; } = box;
    }

    public sealed class OcrLine(string text, IReadOnlyList<OcrWord> words)
    {
        public string Text { get; } = text;
        public IReadOnlyList<OcrWord> Words { get; } = words;
    }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;
        public string Text => string.Join(" ", Lines.Select(l => l.Text));
        public double? TextAngle => null;
    }

    public sealed class OcrEngine
    {
        private OcrEngine(Language language) { RecognizerLanguage = language; }
        public Language RecognizerLanguage { get; }
        public static uint MaxImageDimension => 10000;

        /// <summary>The user's UI language is the one recognizer language here.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            [new Language(CultureInfo.CurrentUICulture.Name is { Length: > 0 } n ? n : "en-US")];

        /// <summary>
        /// Here this never gives null, unlike Windows, which gives null when no language in the
        /// user's profile has a recognizer.
        /// </summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() => new(AvailableRecognizerLanguages[0]);

        public static OcrEngine? TryCreateFromLanguage(Language language) =>
            AvailableRecognizerLanguages.Any(l => string.Equals(l.LanguageTag, language?.LanguageTag, StringComparison.OrdinalIgnoreCase))
                ? new OcrEngine(language!) : null;

        /// <summary>No recognizer runs here: every bitmap gives a result with no lines.</summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Async.Run(() =>
        {
            if (bitmap.PixelWidth > MaxImageDimension || bitmap.PixelHeight > MaxImageDimension)
                throw new ArgumentException("The bitmap is larger than MaxImageDimension.", nameof(bitmap));
            return new OcrResult([]);
        });
    }
}

namespace Windows.Data.Pdf
{
    using Size = Windows.Foundation.Size;

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfPage : IDisposable
    {
        internal PdfPage(uint index, Size size) { Index = index; Size = size; }
        public uint Index { get; }
        public Size Size { get; }

        /// <summary>Writes a white PNG of the asked size (the page size when none is asked) and leaves the stream at its end.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options) => Async.Run(() =>
        {
            int w = (int)(options?.DestinationWidth ?? 0), h = (int)(options?.DestinationHeight ?? 0);
            if (w == 0) w = h == 0 ? (int)Math.Round(Size.Width) : (int)Math.Round(Size.Width * h / Size.Height);
            if (h == 0) h = (int)Math.Round(Size.Height * w / Size.Width);
            using var page = new Bitmap(Math.Max(1, w), Math.Max(1, h));
            using (var g = System.Drawing.Graphics.FromImage(page)) g.Clear(Color.White);
            page.Save(RandomAccessStream.Of(output), ImageFormat.Png);
        });

        public IAsyncAction RenderToStreamAsync(IRandomAccessStream output) => RenderToStreamAsync(output, new PdfPageRenderOptions());

        /// <summary>
        /// Dispose does nothing here; on Windows it releases the page.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class PdfDocument
    {
        private static readonly Regex PageObject = new(@"/Type\s*/Page(?![A-Za-z])", RegexOptions.Compiled);
        private static readonly Regex MediaBox = new(@"/MediaBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]", RegexOptions.Compiled);
        private readonly List<Size> _pages;
        private PdfDocument(List<Size> pages) { _pages = pages; }

        public uint PageCount => (uint)_pages.Count;
        /// <summary>
        /// Always false here; Windows reports whether the document needs a password.
        /// </summary>
        public bool IsPasswordProtected => false;

        public PdfPage GetPage(uint pageIndex) =>
            pageIndex < PageCount ? new PdfPage(pageIndex, _pages[(int)pageIndex]) : throw new ArgumentOutOfRangeException(nameof(pageIndex));

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(IStorageFile file) => Async.Run(() =>
        {
            // Latin-1 keeps one char per byte, so offsets and markers read as in the file.
            var text = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file.Path));
            if (!text.StartsWith("%PDF-", StringComparison.Ordinal))
                throw new InvalidDataException("The file is not a PDF document.");
            var fallback = MediaBox.Match(text) is { Success: true } first ? SizeOf(first) : new Size(612, 792);
            var pages = new List<Size>();
            // Here pages are listed in the order their objects appear in the file, not by the page
            // tree that Windows follows. A page without its own box takes the document's first
            // box, not a box inherited from its parent node.
            foreach (Match m in PageObject.Matches(text))
            {
                // The page's own box is searched in its object (from the last "obj" before it to
                // the next "endobj"); without one the document's first box stands for it.
                var start = text.LastIndexOf(" obj", m.Index, StringComparison.Ordinal);
                var end = text.IndexOf("endobj", m.Index, StringComparison.Ordinal);
                if (start < 0) start = 0;
                if (end < 0) end = text.Length;
                var box = MediaBox.Match(text.Substring(start, end - start));
                pages.Add(box.Success ? SizeOf(box) : fallback);
            }
            return new PdfDocument(pages);
        });

        private static Size SizeOf(Match m)
        {
            double N(int i) => double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Size(Math.Abs(N(3) - N(1)), Math.Abs(N(4) - N(2)));
        }
    }
}
