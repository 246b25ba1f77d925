using System;
using System.IO;
using System.IO.Compression;

namespace NoQuarter.Scripting
{
    /// <summary>A small, bounded PNG reader.</summary>
    /// <remarks>
    /// <para>
    /// This decoder is deliberately small rather than complete: still, non-interlaced images in
    /// greyscale or indexed colour at 1, 2, 4 or 8 bits, or grey-alpha, RGB or RGBA at 8 bits per
    /// channel, under a size bound, and nothing else.
    /// Ancillary chunks are skipped whole; every chunk that is not understood and not marked
    /// ancillary refuses the image, as the specification requires.
    /// Compressed image data goes through the platform's own deflate, not one written here.
    /// </para>
    /// <para>
    /// Every entry point fails as <c>null</c> with an error message rather than an exception
    /// for damaged input.
    /// </para>
    /// </remarks>
    public static class PngDecoder
    {
        private const int SignatureLength = 8;

        public sealed class Image
        {
            public int Width;
            public int Height;
            /// <summary>Tightly packed red, green, blue, alpha: four bytes per pixel, <c>Width * Height * 4</c> of them.</summary>
            public byte[] Rgba;
        }

        /// <summary>True only for the fixed eight bytes every PNG starts with — a cheap check, not validation.</summary>
        public static bool LooksLikePng(byte[] bytes)
        {
            return bytes != null
                && bytes.Length >= SignatureLength
                && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71
                && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10;
        }

        /// <summary>
        /// Reads just the header: the size and format, without decompressing any picture data.
        /// Fails on every reason the header alone shows a picture cannot be used.
        /// </summary>
        public static Header? ReadHeader(byte[] png, int maxWidth, int maxHeight, out string error)
        {
            error = null;
            if (!LooksLikePng(png)) { error = "not a PNG file"; return null; }
            int pos = SignatureLength;
            uint[] crcTable = BuildCrcTable();
            string type;
            int start, length;
            // The header must be the very first chunk, and its CRC is checked like any other.
            if (!NextChunk(png, crcTable, ref pos, out type, out start, out length, out error)) return null;
            if (type != "IHDR" || length != 13) { error = "the PNG does not start with its header"; return null; }
            Header h = new Header();
            // A width or height with the top bit set reads as negative and is refused by the bound
            // below.
            h.Width = ReadInt(png, start);
            h.Height = ReadInt(png, start + 4);
            h.BitDepth = png[start + 8];
            h.ColorType = png[start + 9];
            h.Interlaced = png[start + 12] != 0;
            if (h.Width <= 0 || h.Height <= 0 || h.Width > maxWidth || h.Height > maxHeight)
            {
                // Negative sizes are shown as zero so the message does not print a wrapped value.
                error = string.Format("the image is {0}×{1}; at most {2}×{3}", Math.Max(0, h.Width), Math.Max(0, h.Height), maxWidth, maxHeight);
                return null;
            }
            // Compression and filter methods other than zero are the only ones the specification defines.
            if (png[start + 10] != 0 || png[start + 11] != 0) { error = "unknown PNG compression or filter method"; return null; }
            if (h.Interlaced) { error = "interlaced PNGs are not supported (save it without interlacing)"; return null; }
            if (!Supported(h.ColorType, h.BitDepth))
            {
                error = h.BitDepth == 16
                    ? "16-bit PNGs are not supported (save it as 8-bit)"
                    : string.Format("unsupported PNG format (colour type {0}, {1}-bit)", h.ColorType, h.BitDepth);
                return null;
            }
            return h;
        }

        /// <summary>Colour types and bit depths the reader turns into pictures.</summary>
        private static bool Supported(int colorType, int bitDepth)
        {
            switch (colorType)
            {
                case 0: return bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8;
                case 3: return bitDepth == 1 || bitDepth == 2 || bitDepth == 4 || bitDepth == 8;
                case 2: case 4: case 6: return bitDepth == 8;
                default: return false;
            }
        }

        /// <summary>Decodes a bounded, non-interlaced PNG into RGBA pixels; null with an <paramref name="error"/> otherwise.</summary>
        /// <remarks>Any structural damage is the same refusal.</remarks>
        public static Image Decode(byte[] png, int maxWidth, int maxHeight, out string error)
        {
            try { return DecodeChecked(png, maxWidth, maxHeight, out error); }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is OverflowException)
            {
                error = "the PNG is damaged: " + ex.Message;
                return null;
            }
        }

        private static Image DecodeChecked(byte[] png, int maxWidth, int maxHeight, out string error)
        {
            Header? maybe = ReadHeader(png, maxWidth, maxHeight, out error);
            if (!maybe.HasValue) return null;
            Header h = maybe.Value;

            // Sizes come from the already bounded header.
            int channels = h.ColorType == 2 ? 3 : h.ColorType == 4 ? 2 : h.ColorType == 6 ? 4 : 1;
            int bitsPerPixel = channels * h.BitDepth;
            // Rounded up to whole bytes: a 5-pixel row at 1 bit a pixel takes 1 byte, at 2 bits 2
            // bytes.
            long rowBytes = (h.Width * (long)bitsPerPixel + 7) / 8;
            // The exact size of the filtered image data: every row plus its filter type byte.
            long maximum = h.Height * (1L + rowBytes);

            uint[] crcTable = BuildCrcTable();
            byte[] palette = null;
            byte[] paletteAlpha = null;
            int[] colorKey = null;
            MemoryStream imageData = new MemoryStream();

            int pos = SignatureLength;
            bool first = true;
            bool dataStarted = false, dataEnded = false, done = false;
            while (!done)
            {
                string type;
                int start, length;
                if (!NextChunk(png, crcTable, ref pos, out type, out start, out length, out error)) return null;
                // The first chunk is the header, already read above.
                if (first) { first = false; continue; }
                switch (type)
                {
                    case "IHDR":
                        error = "the PNG has a second header";
                        return null;
                    case "PLTE":
                        // At most 256 entries of three bytes; a palette after image data has begun
                        // is refused.
                        if (length % 3 != 0 || length == 0 || length > 768 || dataStarted)
                        {
                            error = "the PNG palette is malformed";
                            return null;
                        }
                        palette = new byte[length];
                        Buffer.BlockCopy(png, start, palette, 0, length);
                        break;
                    case "tRNS":
                        if (h.ColorType == 3)
                        {
                            if (length > 256) { error = "the PNG transparency is malformed"; return null; }
                            paletteAlpha = new byte[length];
                            Buffer.BlockCopy(png, start, paletteAlpha, 0, length);
                        }
                        else if (h.ColorType == 0 && length == 2) colorKey = new[] { ReadU16(png, start) };
                        else if (h.ColorType == 2 && length == 6) colorKey = new[] { ReadU16(png, start), ReadU16(png, start + 2), ReadU16(png, start + 4) };
                        break;
                    case "IDAT":
                        // All image data chunks must be consecutive; dataEnded is set by the first
                        // other chunk that follows them.
                        if (dataEnded) { error = "the PNG's image data is split by other chunks"; return null; }
                        dataStarted = true;
                        imageData.Write(png, start, length);
                        break;
                    case "IEND":
                        done = true;
                        break;
                    default:
                        // A capital first letter marks a chunk as critical, so one not understood
                        // here cannot be skipped.
                        if (Char.IsUpper(type[0])) { error = "the PNG has an unknown required chunk '" + type + "'"; return null; }
                        break; // Ancillary: skipped whole
                }
                if (dataStarted && type != "IDAT") dataEnded = true;
            }
            // Checked after IEND is reached, so chunk order has been fully validated before any
            // inflating.
            if (!dataStarted) { error = "the PNG has no image data"; return null; }
            if (h.ColorType == 3 && palette == null) { error = "the indexed PNG has no palette"; return null; }

            byte[] raw = Inflate(imageData.ToArray(), maximum, out error);
            if (raw == null) return null;
            // Filters compare whole bytes, so sub-byte pixels use one byte as their left
            // neighbour.
            if (!Unfilter(raw, h.Height, (int)rowBytes, Math.Max(1, bitsPerPixel / 8), out error)) return null;

            Image image = new Image { Width = h.Width, Height = h.Height };
            image.Rgba = ToRgba(raw, h, (int)rowBytes, palette, paletteAlpha, colorKey);
            return image;
        }

        /// <summary>Inflates a zlib stream, requiring exactly as much output as the header says the picture is.</summary>
        private static byte[] Inflate(byte[] zlib, long expected, out string error)
        {
            error = null;
            // CMF/FLG: deflate, a 32K window or less, a pair the check value divides evenly, and no preset dictionary.
            if (zlib.Length < 2 || (zlib[0] & 0x0F) != 8 || (zlib[0] >> 4) > 7
                || ((zlib[0] << 8 | zlib[1]) % 31) != 0 || (zlib[1] & 0x20) != 0)
            {
                error = "the PNG's image data is not a plain zlib stream";
                return null;
            }
            // The output buffer is allocated up front at this size, so this keeps one image from
            // asking for more than a gigabyte.
            if (expected > 1073741823L) { error = "the image is too large"; return null; }
            byte[] buffer = new byte[expected];
            using (DeflateStream stream = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2, false), CompressionMode.Decompress))
            {
                int got = 0;
                while (got < buffer.Length)
                {
                    int n = stream.Read(buffer, got, buffer.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                // A stream that ends before every row is filled is refused rather than leaving
                // zero rows.
                if (got < buffer.Length) { error = "the PNG's image data is truncated"; return null; }
                byte[] extra = new byte[1];
                // Any further output is more than the header names.
                if (stream.Read(extra, 0, 1) > 0) { error = "the PNG has more image data than its size"; return null; }
            }
            return buffer;
        }

        /// <summary>Reverses the per-row filters, in place on the raw rows.</summary>
        private static bool Unfilter(byte[] raw, int height, int rowBytes, int bpp, out string error)
        {
            error = null;
            int stride = rowBytes + 1; // the filter type byte leads every row
            for (int r = 0; r < height; r++)
            {
                int o = r * stride, filter = raw[o], data = o + 1;
                // The first row has no row above; Up, Average and Paeth then treat it as zeros.
                int above = r == 0 ? -1 : (r - 1) * stride + 1;
                switch (filter)
                {
                    case 0: // None
                        break;
                    case 1: // Sub
                        // The first bpp bytes have no left neighbour and are left as they are.
                        for (int i = bpp; i < rowBytes; i++) raw[data + i] = (byte)(raw[data + i] + raw[data + i - bpp]);
                        break;
                    case 2: // Up
                        if (above >= 0) for (int i = 0; i < rowBytes; i++) raw[data + i] = (byte)(raw[data + i] + raw[above + i]);
                        break;
                    case 3: // Average
                        for (int i = 0; i < rowBytes; i++)
                        {
                            int left = i < bpp ? 0 : raw[data + i - bpp];
                            int up = above < 0 ? 0 : raw[above + i];
                            // Sum before halving, in int, so the average of 200 and 100 is 150
                            // rather than wrapped.
                            raw[data + i] = (byte)(raw[data + i] + (left + up) / 2);
                        }
                        break;
                    case 4: // Paeth
                        for (int i = 0; i < rowBytes; i++)
                        {
                            int left = i < bpp ? 0 : raw[data + i - bpp];
                            int up = above < 0 ? 0 : raw[above + i];
                            int upLeft = above < 0 || i < bpp ? 0 : raw[above + i - bpp];
                            raw[data + i] = (byte)(raw[data + i] + Paeth(left, up, upLeft));
                        }
                        break;
                    default:
                        error = "the PNG uses an unknown row filter " + filter;
                        return false;
                }
            }
            return true;
        }

        /// <summary>The Paeth predictor, exactly as PNG defines it.</summary>
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            // Ties go to the left, then above, then upper-left, as PNG orders them.
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        /// <summary>Packed rows to four bytes a pixel: greyscale and indexed samples widen, and a transparency key or palette alpha sets the alpha.</summary>
        private static byte[] ToRgba(byte[] raw, Header h, int rowBytes, byte[] palette, byte[] paletteAlpha, int[] key)
        {
            byte[] pixels = new byte[(long)h.Width * h.Height * 4];
            int stride = rowBytes + 1;
            // The largest sample at this depth: 1 at 1 bit, 15 at 4 bits, 255 at 8 bits.
            int maximum = (1 << h.BitDepth) - 1;
            for (int y = 0; y < h.Height; y++)
            {
                int row = y * stride + 1;
                int o = y * h.Width * 4;
                for (int x = 0; x < h.Width; x++)
                {
                    byte red, green, blue, alpha = 255;
                    switch (h.ColorType)
                    {
                        case 0: // Greyscale, 1/2/4/8 bits
                        {
                            int sample = Sample(raw, row, x, h.BitDepth);
                            // Widens to 0–255: a 4-bit sample of 15 becomes 255 and 5 becomes 85.
                            byte level = (byte)(sample * 255 / maximum);
                            red = green = blue = level;
                            if (key != null && sample == key[0]) alpha = 0;
                            break;
                        }
                        case 2: // Truecolour RGB
                        {
                            int i = row + x * 3;
                            red = raw[i]; green = raw[i + 1]; blue = raw[i + 2];
                            if (key != null && red == key[0] && green == key[1] && blue == key[2]) alpha = 0;
                            break;
                        }
                        case 3: // Indexed, 1/2/4/8 bits — an index past the palette is black
                        {
                            int sample = Sample(raw, row, x, h.BitDepth);
                            int p = sample * 3;
                            // An index may reach past a short palette, so it is checked against
                            // the palette length.
                            if (p + 2 < palette.Length) { red = palette[p]; green = palette[p + 1]; blue = palette[p + 2]; }
                            else red = green = blue = 0;
                            if (paletteAlpha != null && sample < paletteAlpha.Length) alpha = paletteAlpha[sample];
                            break;
                        }
                        case 4: // Greyscale with alpha
                        {
                            int i = row + x * 2;
                            red = green = blue = raw[i];
                            alpha = raw[i + 1];
                            break;
                        }
                        default: // RGBA, 8-bit
                        {
                            int i = row + x * 4;
                            red = raw[i]; green = raw[i + 1]; blue = raw[i + 2]; alpha = raw[i + 3];
                            break;
                        }
                    }
                    pixels[o] = red; pixels[o + 1] = green; pixels[o + 2] = blue; pixels[o + 3] = alpha;
                    o += 4;
                }
            }
            return pixels;
        }

        /// <summary>Picks pixel <paramref name="x"/>'s value out of a packed row — 8-bit samples are bytes, and 1/2/4-bit rows pack several to a byte, most significant first.</summary>
        private static int Sample(byte[] raw, int row, int x, int bits)
        {
            if (bits == 8) return raw[row + x];
            int bit = x * bits;
            // For 2-bit pixels, pixel 1 sits at bit 2 and is shifted right by 4.
            int shift = 8 - bits - (bit & 7);
            return (raw[row + (bit >> 3)] >> shift) & ((1 << bits) - 1);
        }

        /// <summary>Reads one chunk: length, type and data location, with its CRC — which covers the type — checked.</summary>
        private static bool NextChunk(byte[] png, uint[] crcTable, ref int pos, out string type, out int dataStart, out int length, out string error)
        {
            type = null;
            dataStart = 0;
            length = 0;
            error = null;
            if (png.Length - pos < 12) { error = "the PNG ends early"; return false; }
            // The length is read as unsigned so that a value past 2^31 fails the bound rather than
            // turning negative.
            long declared = (uint)ReadInt(png, pos);
            // The 12 bytes are the length, type and CRC around the data, so the data and its CRC
            // both lie inside the file.
            if (declared > png.Length - pos - 12) { error = "a PNG chunk runs past the end of the file"; return false; }
            length = (int)declared;
            char[] name = new char[4];
            for (int i = 0; i < 4; i++)
            {
                byte letter = png[pos + 4 + i];
                // Only ASCII letters are accepted, which keeps the case test on the first letter
                // meaningful.
                if ((letter < 65 || letter > 90) && (letter < 97 || letter > 122)) { error = "a PNG chunk has a bad name"; return false; }
                name[i] = (char)letter;
            }
            type = new string(name);
            dataStart = pos + 8;
            // The CRC covers the four type bytes and the data but not the length.
            uint expected = Crc(png, pos + 4, length + 4, crcTable); // type, then data
            if ((uint)ReadInt(png, dataStart + length) != expected) { error = "the PNG's '" + type + "' chunk is damaged (bad CRC)"; return false; }
            pos = dataStart + length + 4;
            return true;
        }

        private static int ReadInt(byte[] b, int i)
        {
            return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
        }

        private static int ReadU16(byte[] b, int i)
        {
            return (b[i] << 8) | b[i + 1];
        }

        private static uint Crc(byte[] bytes, int start, int count, uint[] table)
        {
            // Standard CRC-32: start from all ones and invert at the end.
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++) crc = table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>The chunk CRC's polynomial table.</summary>
        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint value = n;
                for (int k = 0; k < 8; k++) value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                table[n] = value;
            }
            return table;
        }

        public struct Header
        {
            public int Width;
            public int Height;
            public int BitDepth;
            public int ColorType;
            public bool Interlaced;
        }
    }
}
