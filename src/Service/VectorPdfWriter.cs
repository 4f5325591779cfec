/*
 * Writes a multi-page PDF 1.4 file by hand, with each page's vector content stream followed by
 * invisible text so the page can be searched and copied. Object numbers are fixed: catalog 1, page
 * tree 2, font objects 3 to 8, then for page i a page dictionary at 9+2i and its content stream at
 * 10+2i. Each object's byte offset is recorded as it is written, and the cross-reference table at
 * the end is built from those offsets. Text is drawn with one embedded CID font under Identity-H,
 * so each UTF-16 code unit is written as a two-byte code. A ToUnicode map sends each code back to
 * the same character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace 光泽度Pro.Service
{
    /// <summary>
    /// ContentStream holds drawing operators and must be ASCII, because it is encoded with
    /// Encoding.ASCII; SearchableText can hold any characters, since it is hex-encoded before being
    /// written.
    /// </summary>
    internal sealed record VectorPdfPage(string ContentStream, string SearchableText);

    internal static class VectorPdfWriter
    {
        public static void Write(string filePath, IReadOnlyList<VectorPdfPage> pages, double pageWidth, double pageHeight)
        {
            // Checked before the FileStream opens, so an empty report leaves any existing file
            // untouched.
            if (pages.Count == 0)
            {
                throw new InvalidOperationException("没有可写入 PDF 的报告页面。");
            }

            using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            // Index 0 is a placeholder for the free object 0, so offsets[n] is the position of
            // object n.
            var offsets = new List<long> { 0L };
            // The font loader receives every page's searchable text; from it come the widths,
            // glyph map and font bytes written into objects 4 to 8.
            var embeddedFont = EmbeddedPdfFont.LoadDefault(pages.Select(page => page.SearchableText));

            // The second header line is a comment of high bytes, and Latin1 writes each of those
            // characters as a single byte.
            var header = Encoding.Latin1.GetBytes("%PDF-1.4\n%âãÏÓ\n");
            stream.Write(header, 0, header.Length);
            WriteObject(stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
            // These page references must match pageObject in the loop below. Example: 3 pages give
            // "9 0 R 11 0 R 13 0 R".
            var pageObjectRefs = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{9 + i * 2} 0 R"));
            WriteObject(stream, offsets, 2, $"<< /Type /Pages /Count {pages.Count} /Kids [{pageObjectRefs}] >>");
            WriteObject(stream, offsets, 3, "<< /Type /Font /Subtype /Type0 /BaseFont /SimHeiEmbedded /Encoding /Identity-H /DescendantFonts [4 0 R] /ToUnicode 7 0 R >>");
            WriteObject(stream, offsets, 4, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /SimHeiEmbedded /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
                $"/FontDescriptor 5 0 R /CIDToGIDMap 8 0 R /DW {embeddedFont.DefaultWidth} /W {embeddedFont.WidthArray} >>");
            WriteObject(stream, offsets, 5,
                $"<< /Type /FontDescriptor /FontName /SimHeiEmbedded /Flags 4 " +
                $"/FontBBox [{embeddedFont.BBox}] /ItalicAngle 0 /Ascent {embeddedFont.Ascent} /Descent {embeddedFont.Descent} " +
                $"/CapHeight {embeddedFont.CapHeight} /StemV 80 /FontFile2 6 0 R >>");
            // Length1 gives the font program's byte length, which FontFile2 requires. No stream
            // here is compressed, so Length equals the raw byte count.
            WriteStreamObject(stream, offsets, 6, embeddedFont.FontBytes, $"/Length1 {embeddedFont.FontBytes.Length}");
            WriteStreamObject(stream, offsets, 7, Encoding.ASCII.GetBytes(BuildToUnicodeCMap(pages)), string.Empty);
            WriteStreamObject(stream, offsets, 8, embeddedFont.CidToGidMap, string.Empty);

            for (var i = 0; i < pages.Count; i++)
            {
                var pageObject = 9 + i * 2;
                var contentObject = pageObject + 1;
                var pageDictionary =
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {FormatPdfNumber(pageWidth)} {FormatPdfNumber(pageHeight)}] " +
                    $"/Resources << /Font << /F0 3 0 R >> >> /Contents {contentObject} 0 R >>";
                WriteObject(stream, offsets, pageObject, pageDictionary);

                // The hidden text comes after the visible drawing, so it is painted last but stays
                // invisible because of render mode 3.
                var contentText = pages[i].ContentStream + BuildHiddenTextContent(pages[i].SearchableText, pageHeight);
                var contentBytes = Encoding.ASCII.GetBytes(contentText);
                WriteStreamObject(stream, offsets, contentObject, contentBytes, string.Empty);
            }

            var xrefPosition = stream.Position;
            // Eight fixed objects plus two per page. Example: 2 pages give objects 1 to 12, an
            // xref count of 13 and /Size 13.
            var objectCount = 8 + pages.Count * 2;
            WriteAscii(stream, $"xref\n0 {objectCount + 1}\n");
            // Each xref entry is exactly 20 bytes, with a ten-digit offset and a trailing space
            // before the newline; the free-entry line and the D10 format below both keep that
            // width.
            WriteAscii(stream, "0000000000 65535 f \n");
            for (var objectNumber = 1; objectNumber <= objectCount; objectNumber++)
            {
                WriteAscii(stream, $"{offsets[objectNumber]:D10} 00000 n \n");
            }

            WriteAscii(stream, $"trailer\n<< /Size {objectCount + 1} /Root 1 0 R >>\nstartxref\n{xrefPosition}\n%%EOF");
        }

        /// <summary>
        /// The offset is taken before the "n 0 obj" header is written, which is the position the
        /// xref entry must point to.
        /// </summary>
        private static void WriteObject(Stream stream, List<long> offsets, int objectNumber, string body)
        {
            EnsureOffsetSlot(offsets, objectNumber);
            offsets[objectNumber] = stream.Position;
            WriteAscii(stream, $"{objectNumber} 0 obj\n{body}\nendobj\n");
        }

        private static void WriteStreamObject(Stream stream, List<long> offsets, int objectNumber, byte[] data, string extraDictionary)
        {
            EnsureOffsetSlot(offsets, objectNumber);
            offsets[objectNumber] = stream.Position;
            // Extra keys such as Length1 go before Length. An empty extra string gives a
            // dictionary with Length alone.
            var dictionary = string.IsNullOrWhiteSpace(extraDictionary)
                ? $"<< /Length {data.Length} >>"
                : $"<< {extraDictionary} /Length {data.Length} >>";
            WriteAscii(stream, $"{objectNumber} 0 obj\n{dictionary}\nstream\n");
            stream.Write(data, 0, data.Length);
            WriteAscii(stream, "\nendstream\nendobj\n");
        }

        /// <summary>
        /// Pads the list so objects can be written in any order; a slot never written keeps offset
        /// 0.
        /// </summary>
        private static void EnsureOffsetSlot(List<long> offsets, int objectNumber)
        {
            while (offsets.Count <= objectNumber)
            {
                offsets.Add(0L);
            }
        }

        /// <summary>
        /// Each distinct character in the searchable text, excluding control and surrogate code
        /// units, is mapped to itself, because Identity-H codes here are the UTF-16 values.
        /// Characters are sorted, then emitted in bfchar blocks of at most 100 entries, the most
        /// one block may hold. Example: 250 characters make blocks of 100, 100 and 50.
        /// </summary>
        private static string BuildToUnicodeCMap(IReadOnlyList<VectorPdfPage> pages)
        {
            var characters = pages
                .SelectMany(page => page.SearchableText ?? string.Empty)
                .Where(c => !char.IsControl(c) && !char.IsSurrogate(c))
                .Distinct()
                .OrderBy(c => c)
                .ToList();

            var builder = new StringBuilder();
            builder.AppendLine("/CIDInit /ProcSet findresource begin");
            builder.AppendLine("12 dict begin");
            builder.AppendLine("begincmap");
            builder.AppendLine("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def");
            builder.AppendLine("/CMapName /Adobe-Identity-UCS def");
            builder.AppendLine("/CMapType 2 def");
            builder.AppendLine("1 begincodespacerange");
            builder.AppendLine("<0000> <FFFF>");
            builder.AppendLine("endcodespacerange");

            for (var start = 0; start < characters.Count; start += 100)
            {
                var chunk = characters.Skip(start).Take(100).ToList();
                builder.AppendLine($"{chunk.Count} beginbfchar");
                foreach (var c in chunk)
                {
                    var hex = ((int)c).ToString("X4", CultureInfo.InvariantCulture);
                    builder.AppendLine($"<{hex}> <{hex}>");
                }

                builder.AppendLine("endbfchar");
            }

            builder.AppendLine("endcmap");
            builder.AppendLine("CMapName currentdict /CMap defineresource pop");
            builder.AppendLine("end");
            builder.AppendLine("end");
            return builder.ToString();
        }

        private static void WriteAscii(Stream stream, string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string BuildHiddenTextContent(string searchableText, double pageHeight)
        {
            if (string.IsNullOrWhiteSpace(searchableText))
            {
                return "";
            }

            var builder = new StringBuilder();
            var lineIndex = 0;
            // At most 96 text pieces per page are written; any further lines of searchable text
            // are dropped.
            foreach (var line in SplitSearchableText(searchableText).Take(96))
            {
                var y = Math.Max(1, pageHeight - 1 - (lineIndex * 1.2));
                builder.AppendLine("BT");
                builder.AppendLine("/F0 1 Tf");
                // Render mode 3 draws neither fill nor stroke, so the text can be selected and
                // searched but never shows.
                builder.AppendLine("3 Tr");
                // Each line has its own BT block, which resets the text matrix, so this Td acts as
                // an absolute position.
                builder.AppendLine($"1 {FormatPdfNumber(y)} Td");
                builder.Append('<');
                builder.Append(ToUtf16Hex(line));
                builder.AppendLine("> Tj");
                builder.AppendLine("ET");
                lineIndex++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lines are trimmed, blank lines are skipped, and each line is cut into pieces of at most
        /// 100 characters. Example: a 250-character line yields pieces of 100, 100 and 50.
        /// </summary>
        private static IEnumerable<string> SplitSearchableText(string value)
        {
            using var reader = new StringReader(value);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                for (var i = 0; i < line.Length; i += 100)
                {
                    yield return line.Substring(i, Math.Min(100, line.Length - i));
                }
            }
        }

        /// <summary>
        /// Writes each UTF-16 code unit as four hex digits, matching the two-byte Identity-H codes
        /// and the ToUnicode entries. Example: "A" becomes 0041.
        /// </summary>
        private static string ToUtf16Hex(string value)
        {
            var builder = new StringBuilder(value.Length * 4);
            foreach (var ch in value)
            {
                builder.Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Up to three decimals with a period separator, whatever the current culture. Example:
        /// 595.2756 gives "595.276" and 842.0 gives "842".
        /// </summary>
        private static string FormatPdfNumber(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
