using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SolviDor.Core.Studio;

/// <summary>
/// Result of an in-memory probe of a PDF's drawn text.
/// </summary>
public sealed class PdfTextProbeResult
{
    public PdfTextProbeResult(bool hasEncrypt, int streamsMeetingThreshold, int totalNonWhitespaceChars)
    {
        HasEncrypt = hasEncrypt;
        StreamsMeetingThreshold = streamsMeetingThreshold;
        TotalNonWhitespaceChars = totalNonWhitespaceChars;
    }

    public bool HasEncrypt { get; private set; }
    public int StreamsMeetingThreshold { get; private set; }
    public int TotalNonWhitespaceChars { get; private set; }

    /// <summary>
    /// Compares qualifying streams, not pages, with pageCount. Three 40-char streams pass for a
    /// 3-page file even if all sit on one page. Encryption or a pageCount of zero always gives
    /// false.
    /// </summary>
    public bool LooksFullyDigital(int pageCount)
    {
        return !HasEncrypt
            && pageCount > 0
            && StreamsMeetingThreshold >= pageCount;
    }
}

/// <summary>
/// Byte-level scan only: no objects, xref table or /Length values are parsed.
/// </summary>
public static class PdfTextProbe
{
    private static readonly byte[] StreamMarker = Encoding.ASCII.GetBytes("stream");
    private static readonly byte[] EndStreamMarker = Encoding.ASCII.GetBytes("endstream");
    private static readonly byte[] EncryptMarker = Encoding.ASCII.GetBytes("/Encrypt");
    /// <summary>
    /// 2 MiB (2,097,152 bytes) caps both the raw stream length and the inflated output.
    /// </summary>
    private const int MaxStreamDecodeBytes = 2 * 1024 * 1024;

    /// <summary>
    /// In-memory probe of a PDF's text content. Never touches the filesystem.
    ///
    /// Heuristics:
    /// - /Encrypt anywhere means encrypted.
    /// - Image, object, xref and unsupported-filter streams are skipped.
    /// - Every stream carrying 40+ drawn non-whitespace characters counts
    /// towards the streams meeting the threshold.
    /// </summary>
    public static PdfTextProbeResult Analyze(byte[] pdfBytes)
    {
        // Null or under 16 bytes reads as unencrypted with no text.
        if (pdfBytes == null || pdfBytes.Length < 16) return new PdfTextProbeResult(false, 0, 0);
        // Matched anywhere in the raw bytes, even inside compressed data, and then every count is
        // zero.
        if (IndexOfBytes(pdfBytes, EncryptMarker, 0, pdfBytes.Length) >= 0) return new PdfTextProbeResult(true, 0, 0);

        int streamsMeeting = 0;
        int totalChars = 0;
        int searchStart = 0;
        while (searchStart < pdfBytes.Length)
        {
            int streamKeyword = IndexOfBytes(pdfBytes, StreamMarker, searchStart, pdfBytes.Length);
            if (streamKeyword < 0) break;

            // Rejects matches inside a longer word, such as the tail of "endstream".
            if (streamKeyword > 0 && IsPdfWordChar(pdfBytes[streamKeyword - 1]))
            {
                searchStart = streamKeyword + StreamMarker.Length;
                continue;
            }

            int contentStart = streamKeyword + StreamMarker.Length;
            // Data starts after CRLF, LF or a lone CR. A keyword with no line break after it is
            // passed over as plain text.
            if (contentStart < pdfBytes.Length && pdfBytes[contentStart] == (byte)'\r')
            {
                contentStart++;
                if (contentStart < pdfBytes.Length && pdfBytes[contentStart] == (byte)'\n') contentStart++;
            }
            else if (contentStart < pdfBytes.Length && pdfBytes[contentStart] == (byte)'\n')
            {
                contentStart++;
            }
            else
            {
                searchStart = streamKeyword + StreamMarker.Length;
                continue;
            }

            int endKeyword = IndexOfBytes(pdfBytes, EndStreamMarker, contentStart, pdfBytes.Length);
            // With no closing keyword, scanning stops; streams already counted are kept.
            if (endKeyword < 0) break;

            int endContent = endKeyword;
            // Length comes from where endstream sits, not /Length. Trailing CR and LF bytes are
            // trimmed as the line end before the keyword.
            while (endContent > contentStart && (pdfBytes[endContent - 1] == (byte)'\n' || pdfBytes[endContent - 1] == (byte)'\r'))
            {
                endContent--;
            }

            // The stream dictionary is approximated by the 512 bytes before the keyword.
            int dictStart = Math.Max(0, streamKeyword - 512);
            // ASCII turns bytes above 127 into '?'. The window may also hold the end of an earlier
            // object, whose names then apply to this stream too.
            string dictWindow = Encoding.ASCII.GetString(pdfBytes, dictStart, streamKeyword - dictStart);

            // Set before any skip, so every continue below resumes past this endstream.
            searchStart = endKeyword + EndStreamMarker.Length;

            if (dictWindow.IndexOf("/Image", StringComparison.Ordinal) >= 0
                || dictWindow.IndexOf("/ObjStm", StringComparison.Ordinal) >= 0
                || dictWindow.IndexOf("/XRef", StringComparison.Ordinal) >= 0
                || dictWindow.IndexOf("/DCTDecode", StringComparison.Ordinal) >= 0
                || dictWindow.IndexOf("/JPXDecode", StringComparison.Ordinal) >= 0
                || dictWindow.IndexOf("/JBIG2Decode", StringComparison.Ordinal) >= 0
                || dictWindow.IndexOf("/CCITTFaxDecode", StringComparison.Ordinal) >= 0)
            {
                continue;
            }

            int contentLength = endContent - contentStart;
            // Empty streams and those over 2 MiB raw are skipped without decoding.
            if (contentLength <= 0 || contentLength > MaxStreamDecodeBytes) continue;

            // Only FlateDecode is decoded, and any other /Filter is skipped. A filter list that
            // includes FlateDecode is inflated as if that were its only filter.
            bool isCompressed = dictWindow.IndexOf("/FlateDecode", StringComparison.Ordinal) >= 0;
            bool hasUnsupportedFilter = !isCompressed
                && dictWindow.IndexOf("/Filter", StringComparison.Ordinal) >= 0;
            if (hasUnsupportedFilter) continue;

            // Inflated output stops at 2 MiB, so only the first 2 MiB of a larger stream are
            // counted.
            byte[] decoded = isCompressed
                ? TryDecompressFlate(pdfBytes, contentStart, contentLength)
                : SliceBytes(pdfBytes, contentStart, contentLength);
            if (decoded is null || decoded.Length == 0) continue;

            int nonWs = CountTextOperatorCharacters(decoded);
            if (nonWs <= 0) continue;

            totalChars += nonWs;
            // Every stream with drawn chars adds to the total; only those with 40 or more add to
            // the threshold count.
            if (nonWs >= 40) streamsMeeting++;
        }

        return new PdfTextProbeResult(false, streamsMeeting, totalChars);
    }

    /// <summary>
    /// Counts non-whitespace characters a PDF content stream would *draw*
    /// (strings shown by Tj, TJ, ' and " inside BT/ET), ignoring graphics
    /// commands that merely share the stream.
    ///
    /// Uses a content-stream tokenizer so that literal and hex strings are
    /// consumed whole and their bytes are never read as operators.
    /// </summary>
    public static int CountTextOperatorCharacters(byte[] contentStream)
    {
        if (contentStream == null || contentStream.Length == 0) return 0;
        // Latin-1 maps each byte to one char, so any bytes decode and positions match byte
        // offsets.
        string txt = Encoding.Latin1.GetString(contentStream);
        int n = txt.Length;
        int i = 0;
        bool inBt = false;
        int pendingChars = 0;
        int total = 0;

        while (i < n)
        {
            char c = txt[i];

            // A comment runs to the line end and hides any operators on that line.
            if (c == '%')
            {
                while (i < n && txt[i] != '\n' && txt[i] != '\r') i++;
                continue;
            }
            if (char.IsWhiteSpace(c)) { i++; continue; }

            if (c == '(')
            {
                int chars = ReadLiteralStringChars(txt, ref i);
                if (inBt) pendingChars += chars;
                continue;
            }

            if (c == '<')
            {
                // "<<" is skipped as two chars; its ">>" falls to the single-char skip below.
                if (i + 1 < n && txt[i + 1] == '<')
                {
                    i += 2; // dict open: never a drawn string.
                    continue;
                }
                int chars = ReadHexStringChars(txt, ref i);
                if (inBt) pendingChars += chars;
                continue;
            }

            // Brackets leave pendingChars alone, so every string in a TJ array adds up until TJ.
            if (c == '[' || c == ']' || c == '>' || c == ')') { i++; continue; }

            // Names such as a font resource are skipped whole and keep the pending string.
            if (c == '/')
            {
                i++;
                while (i < n && !IsDelimiterOrSpace(txt[i])) i++;
                continue;
            }

            // Both are delimiters, so they arrive here as one char and never inside a word.
            if (c == '\'' || c == '"')
            {
                // The ' and " operators move to the next line and show the pending string.
                if (inBt && pendingChars > 0)
                {
                    total += pendingChars;
                    pendingChars = 0;
                }
                i++;
                continue;
            }

            // Every delimiter has a branch above, so a word has at least one char and the loop
            // always advances.
            int wStart = i;
            while (i < n && !IsDelimiterOrSpace(txt[i])) i++;
            string word = txt.Substring(wStart, i - wStart);

            // BT and ET drop a string no operator showed, e.g. "(abc) ET" adds nothing.
            if (word == "BT")
            {
                inBt = true;
                pendingChars = 0;
            }
            else if (word == "ET")
            {
                inBt = false;
                pendingChars = 0;
            }
            else if (inBt)
            {
                if (word == "Tj" || word == "TJ")
                {
                    total += pendingChars;
                    pendingChars = 0;
                }
                else if (word != "Tf" && word != "Td" && word != "TD" && word != "Tm"
                         && word != "T*" && word != "Tc" && word != "Tw" && word != "Tz"
                         && word != "TL" && word != "Tr" && word != "Ts"
                         && !IsNumericWord(word))
                {
                    // Any other operator inside BT/ET discards the pending string
                    // so only strings a text-show operator actually drew are counted.
                    pendingChars = 0;
                }
            }
        }

        return total;
    }

    /// <summary>Reads a PDF literal string body, honouring nesting and escapes.
    /// Returns the printable-char count and leaves
    /// <paramref name="i"/> just past the closing paren.</summary>
    private static int ReadLiteralStringChars(string text, ref int i)
    {
        // An unterminated string consumes the rest of the text.
        int n = text.Length;
        int depth = 1;
        int chars = 0;
        i++; // skip the open paren
        while (i < n && depth > 0)
        {
            char ch = text[i++];
            if (ch == '\\')
            {
                if (i < n)
                {
                    // An escaped paren counts as one char and leaves the depth unchanged.
                    char e = text[i++];
                    // An escaped line break or whitespace is not a drawn char.
                    if (e != '\r' && e != '\n' && !char.IsWhiteSpace(e)) chars++;
                }
                continue;
            }
            // Unescaped nested parens change the depth but are never counted.
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (!char.IsWhiteSpace(ch) && ch >= ' ') chars++;
        }
        return chars;
    }

    /// <summary>Reads a PDF hex string body, counting the hex
    /// digits (each pair = one char). Returns the count and leaves
    /// <paramref name="i"/> just past the closing angle bracket.</summary>
    private static int ReadHexStringChars(string text, ref int i)
    {
        // Non-hex chars such as whitespace are ignored. An odd digit count rounds down:
        // "<48656C6C6F>" has 10 digits and gives 5, "<414>" gives 1.
        int n = text.Length;
        int hex = 0;
        i++; // skip the open bracket
        while (i < n && text[i] != '>')
        {
            char ch = text[i++];
            if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F')) hex++;
        }
        // With no '>', i is left at the end of the text.
        if (i < n && text[i] == '>') i++;
        return hex / 2;
    }

    private static bool IsDelimiterOrSpace(char c) =>
        char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '<' || c == '>' || c == '[' ||
        c == ']' || c == '/' || c == '%' || c == '\'' || c == '"';

    /// <summary>
    /// Accepts any mix of digits, signs and dots, e.g. "-0.5", "12" or "+".
    /// </summary>
    private static bool IsNumericWord(string word)
    {
        if (string.IsNullOrEmpty(word)) return false;
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i];
            if ((c < '0' || c > '9') && c != '-' && c != '+' && c != '.') return false;
        }
        return true;
    }

    /// <summary>
    /// Letters, digits, '_' or '-' right before "stream" mean the match sits inside another word.
    /// </summary>
    private static bool IsPdfWordChar(byte b) =>
        (b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9') || b == '_' || b == '-';

    /// <summary>
    /// Copies a range of bytes into a new array.
    /// </summary>
    private static byte[] SliceBytes(byte[] src, int offset, int length)
    {
        var dest = new byte[length];
        Buffer.BlockCopy(src, offset, dest, 0, length);
        return dest;
    }

    /// <summary>
    /// One-shot ZLib-then-raw-Deflate attempt. Returns null on any
    /// failure — caller is expected to skip the stream.
    /// </summary>
    private static byte[]? TryDecompressFlate(byte[] src, int offset, int length)
    {
        // ZLib first, then raw deflate. Any exception in either try, including on truncated data,
        // gives null and the stream is skipped.
        try
        {
            // Wraps the slice of the source array without copying it.
            using var ms = new MemoryStream(src, offset, length, writable: false);
            using var z = new ZLibStream(ms, CompressionMode.Decompress);
            return ReadBounded(z, MaxStreamDecodeBytes);
        }
        catch
        {
            // Retry as raw deflate without a zlib header.
            try
            {
                using var ms = new MemoryStream(src, offset, length, writable: false);
                using var z = new DeflateStream(ms, CompressionMode.Decompress);
                return ReadBounded(z, MaxStreamDecodeBytes);
            }
            catch
            {
                return null;
            }
        }
    }

    private static byte[] ReadBounded(Stream stream, int maxBytes)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        int total = 0, read;
        // Each read asks for no more than what is left under maxBytes, so output never passes
        // maxBytes. The excess is dropped without error.
        while ((read = stream.Read(buffer, 0, Math.Min(buffer.Length, maxBytes - total))) > 0)
        {
            ms.Write(buffer, 0, read);
            total += read;
            if (total >= maxBytes) break;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// end is exclusive. Returns -1 when the range is shorter than the needle.
    /// </summary>
    private static int IndexOfBytes(byte[] haystack, byte[] needle, int start, int end)
    {
        if (needle.Length == 0 || end - start < needle.Length) return -1;
        int lastStart = end - needle.Length;
        byte first = needle[0];
        for (int i = start; i <= lastStart; i++)
        {
            if (haystack[i] != first) continue;
            bool match = true;
            for (int j = 1; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j]) { match = false; break; }
            }
            if (match) return i;
        }
        return -1;
    }
}
