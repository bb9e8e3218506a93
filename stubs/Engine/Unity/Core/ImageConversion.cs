// Stand-in for Texture2D's image conversion: real PNG encoding and decoding of its pixels (8/16-bit grey, RGB, palette, with alpha; not interlaced); JPG is written as PNG, and JPEG files are not decoded.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public sealed partial class Texture2D
    {
        /// <summary>The pixels as an RGBA PNG, top row first.</summary>
        public byte[] EncodeToPNG() => Png.Encode(m_Pixels, m_Width, m_Height);
        /// <summary>No JPEG encoder here: the same pixels as PNG (LoadImage reads them back).</summary>
        public byte[] EncodeToJPG(int quality) => EncodeToPNG();
        public byte[] EncodeToJPG() => EncodeToPNG();

        /// <summary>Takes the size and pixels of a PNG; false (texture unchanged) for anything it cannot decode.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// markNonReadable is ignored here, so the pixels stay readable, whereas in Unity true
        /// drops the CPU-side copy of the image once it is uploaded.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            var image = Png.Decode(data);
            if (image == null) return false;
            m_Width = image.Value.width; m_Height = image.Value.height; m_Pixels = image.Value.pixels;
            format = TextureFormat.RGBA32;
            return true;
        }
    }

    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint BigEndian(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            BigEndian(s, (uint)data.Length); s.Write(t); s.Write(data); BigEndian(s, Crc(t, data));
        }

        internal static byte[] Encode(Color32[] pixels, int width, int height)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < width; x++) { var c = pixels[y * width + x]; z.WriteByte(c.r); z.WriteByte(c.g); z.WriteByte(c.b); z.WriteByte(c.a); }
                }
            var header = new MemoryStream();
            BigEndian(header, (uint)width); BigEndian(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            var png = new MemoryStream();
            png.Write(Signature);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        internal static (int width, int height, Color32[] pixels)? Decode(byte[] data)
        {
            if (data == null || data.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return null;
            int width = 0, height = 0, depth = 0, colorType = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 12 <= data.Length;)
            {
                int length = (int)BigEndian(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (length < 0 || pos + 12 + length > data.Length) return null;
                int at = pos + 8;
                if (type == "IHDR")
                {
                    width = (int)BigEndian(data, at); height = (int)BigEndian(data, at + 4);
                    depth = data[at + 8]; colorType = data[at + 9];
                    if (data[at + 12] != 0) return null; // interlaced
                }
                else if (type == "PLTE") palette = data.AsSpan(at, length).ToArray();
                else if (type == "tRNS") alpha = data.AsSpan(at, length).ToArray();
                else if (type == "IDAT") idat.Write(data, at, length);
                else if (type == "IEND") break;
                pos += 12 + length;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || channels == 0 || !(depth == 8 || (depth == 16 && colorType != 3)) || (colorType == 3 && palette == null)) return null;
            int bpp = channels * depth / 8, stride = width * bpp;
            var raw = new byte[height * (stride + 1)];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return null;
            }
            catch (InvalidDataException) { return null; }

            var pixels = new Color32[width * height];
            var prior = new byte[stride];
            var line = new byte[stride];
            for (int row = 0; row < height; row++)
            {
                int filter = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prior[i], c = i >= bpp ? prior[i - bpp] : 0;
                    int p = filter switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => -1 };
                    if (p < 0) return null;
                    line[i] = (byte)(line[i] + p);
                }
                int y = height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    byte S(int k) => line[x * bpp + k * depth / 8];
                    Color32 px;
                    switch (colorType)
                    {
                        case 0: px = new Color32(S(0), S(0), S(0), 255); break;
                        case 2: px = new Color32(S(0), S(1), S(2), 255); break;
                        case 3:
                            int e = S(0);
                            if (e * 3 + 2 >= palette.Length) return null;
                            px = new Color32(palette[e * 3], palette[e * 3 + 1], palette[e * 3 + 2], alpha != null && e < alpha.Length ? alpha[e] : (byte)255);
                            break;
                        case 4: px = new Color32(S(0), S(0), S(0), S(1)); break;
                        default: px = new Color32(S(0), S(1), S(2), S(3)); break;
                    }
                    pixels[y * width + x] = px;
                }
                (prior, line) = (line, prior);
            }
            return (width, height, pixels);
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
