// Stands in for Unity's UnityEngine.ImageConversion: PNG decoding and encoding for Texture2D (JPEG: its size is read, the picture stays blank).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Parses PNG bytes chunk by chunk into a Texture2D's pixel array, inflates the IDAT data with
    /// ZLibStream, undoes each row's filter, and flips the rows so the first PNG row lands at the
    /// top of the bottom-up texture; EncodeToPNG walks the pixels the other way as unfiltered 8-bit
    /// RGBA. Unity decodes JPEG pictures and PNGs of any bit depth or interlacing, but this stub
    /// does not: it fills a JPEG with white and a 16-bit, sub-8-bit or interlaced PNG with
    /// transparent black, keeping only the size.
    /// </summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Sizes the texture to the picture and fills it; false (texture unchanged) when the bytes are no PNG or JPEG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 8) return false;
            bool ok = IsPng(data) ? Png.Decode(tex, data) : IsJpeg(data) && Jpeg.Size(tex, data);
            if (ok) tex.Apply(false, markNonReadable);
            return ok;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return Png.Encode(tex);
        }

        static bool IsPng(byte[] d) => d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
        static bool IsJpeg(byte[] d) => d[0] == 0xFF && d[1] == 0xD8;

        static class Jpeg
        {
            // Reads the frame header (SOFn) for the size; the pixels are left a plain white.
            internal static bool Size(Texture2D tex, byte[] d)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7) || m == 0xFF) { i += m == 0xFF ? 1 : 2; continue; }
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        int h = (d[i + 5] << 8) | d[i + 6], w = (d[i + 7] << 8) | d[i + 8];
                        if (w <= 0 || h <= 0) return false;
                        tex.Reinitialize(w, h);
                        for (int p = 0; p < tex.m_pixels.Length; p++) tex.m_pixels[p] = new Color32(255, 255, 255, 255);
                        return true;
                    }
                    i += 2 + len;
                }
                return false;
            }
        }

        static class Png
        {
            static int BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

            internal static bool Decode(Texture2D tex, byte[] d)
            {
                int pos = 8, w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                while (pos + 8 <= d.Length)
                {
                    int len = BE(d, pos);
                    string kind = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                    int body = pos + 8;
                    if (len < 0 || body + len > d.Length) return w > 0 && Fill(tex, w, h, null, 0, 0, null, null);
                    switch (kind)
                    {
                        case "IHDR": w = BE(d, body); h = BE(d, body + 4); depth = d[body + 8]; type = d[body + 9]; interlace = d[body + 12]; break;
                        case "PLTE": palette = new byte[len]; Array.Copy(d, body, palette, 0, len); break;
                        case "tRNS": trns = new byte[len]; Array.Copy(d, body, trns, 0, len); break;
                        case "IDAT": idat.Write(d, body, len); break;
                    }
                    if (kind == "IEND") break;
                    pos = body + len + 4;
                }
                if (w <= 0 || h <= 0) return false;
                byte[] raw;
                try
                {
                    idat.Position = 0;
                    using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                    using (var o = new MemoryStream()) { z.CopyTo(o); raw = o.ToArray(); }
                }
                catch (InvalidDataException) { raw = null; }
                // only 8-bit, non-interlaced pictures are unpacked; others keep their size with blank pixels
                if (raw == null || depth != 8 || interlace != 0) return Fill(tex, w, h, null, 0, 0, null, null);
                return Fill(tex, w, h, raw, type, depth, palette, trns);
            }

            static bool Fill(Texture2D tex, int w, int h, byte[] raw, int type, int depth, byte[] palette, byte[] trns)
            {
                tex.Reinitialize(w, h);
                if (raw == null) { for (int i = 0; i < tex.m_pixels.Length; i++) tex.m_pixels[i] = new Color32(0, 0, 0, 0); return true; }
                int ch = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : 4;
                int stride = w * ch, bpp = ch;
                var prev = new byte[stride];
                var cur = new byte[stride];
                int p = 0;
                for (int y = 0; y < h; y++)
                {
                    if (p + 1 + stride > raw.Length) break;
                    int filter = raw[p++];
                    Array.Copy(raw, p, cur, 0, stride);
                    p += stride;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int add = filter switch { 1 => a, 2 => b, 3 => (a + b) >> 1, 4 => Paeth(a, b, c), _ => 0 };
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int row = h - 1 - y;  // PNG rows go top-down, texture rows bottom-up
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * ch;
                        Color32 c32;
                        switch (type)
                        {
                            case 0: { byte g = cur[o]; c32 = new Color32(g, g, g, 255); break; }
                            case 2: c32 = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3:
                            {
                                int k = cur[o];
                                c32 = palette != null && k * 3 + 2 < palette.Length ? new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255) : new Color32(0, 0, 0, 255);
                                break;
                            }
                            case 4: c32 = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: c32 = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        tex.m_pixels[row * w + x] = c32;
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }

            static int Paeth(int a, int b, int c)
            {
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
            }

            // An 8-bit RGBA PNG of the pixels, rows unfiltered.
            internal static byte[] Encode(Texture2D tex)
            {
                int w = tex.width, h = tex.height;
                var raw = new byte[h * (1 + w * 4)];
                int p = 0;
                for (int y = h - 1; y >= 0; y--)
                {
                    raw[p++] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        var c = tex.m_pixels[y * w + x];
                        raw[p++] = c.r; raw[p++] = c.g; raw[p++] = c.b; raw[p++] = c.a;
                    }
                }
                byte[] packed;
                using (var o = new MemoryStream())
                {
                    using (var z = new ZLibStream(o, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                    packed = o.ToArray();
                }
                var s = new MemoryStream();
                s.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                Put(ihdr, 0, w); Put(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
                Chunk(s, "IHDR", ihdr);
                Chunk(s, "IDAT", packed);
                Chunk(s, "IEND", new byte[0]);
                return s.ToArray();
            }

            static void Put(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

            static void Chunk(Stream s, string kind, byte[] data)
            {
                var head = new byte[8];
                Put(head, 0, data.Length);
                System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
                s.Write(head, 0, 8);
                s.Write(data, 0, data.Length);
                uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
                crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
                var c = new byte[4];
                Put(c, 0, (int)crc);
                s.Write(c, 0, 4);
            }

            static uint[] s_table;
            static uint Crc(byte[] b, int off, int len, uint crc)
            {
                if (s_table == null)
                {
                    var t = new uint[256];
                    for (uint n = 0; n < 256; n++)
                    {
                        uint c = n;
                        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                        t[n] = c;
                    }
                    s_table = t;
                }
                for (int i = 0; i < len; i++) crc = s_table[(crc ^ b[off + i]) & 0xFF] ^ (crc >> 8);
                return crc;
            }
        }
    }
}
