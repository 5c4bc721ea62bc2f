// Stand-in for Unity's ImageConversion.EncodeToPNG: writes a real PNG file (8-bit RGB for an RGB24
// texture, RGBA otherwise), rows top-down as PNG stores them, zlib-compressed, with CRC-32 chunks.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Always writes 8 bits per channel as RGB or RGBA in this stub, unlike Unity, which writes
        /// grayscale for single-channel red textures such as R8.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int width = tex.width, height = tex.height;
            bool alpha = tex.HasAlpha;
            int channels = alpha ? 4 : 3;
            var pixels = tex.GetPixels32();

            // Filter type 0 (None) before each row; Unity's row 0 is the bottom, PNG's the top.
            var raw = new byte[height * (1 + width * channels)];
            int at = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[at++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[row * width + x];
                    raw[at++] = p.r; raw[at++] = p.g; raw[at++] = p.b;
                    if (alpha) raw[at++] = p.a;
                }
            }

            byte[] compressed;
            using (var packed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(raw, 0, raw.Length);
                compressed = packed.ToArray();
            }

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var header = new byte[13];
                WriteBigEndian(header, 0, (uint)width);
                WriteBigEndian(header, 4, (uint)height);
                header[8] = 8;                       // bit depth
                header[9] = (byte)(alpha ? 6 : 2);   // colour type: RGBA or RGB
                header[10] = 0;                      // deflate
                header[11] = 0;                      // adaptive filtering
                header[12] = 0;                      // no interlace
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", compressed);
                WriteChunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }
        }

        static void WriteChunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            output.Write(length, 0, 4);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            output.Write(typeBytes, 0, 4);
            output.Write(data, 0, data.Length);
            uint crc = Crc32.Update(0xFFFFFFFFu, typeBytes);
            crc = Crc32.Update(crc, data) ^ 0xFFFFFFFFu;
            var crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc);
            output.Write(crcBytes, 0, 4);
        }

        static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        // The CRC-32 of PNG (ISO 3309, reflected polynomial 0xEDB88320).
        static class Crc32
        {
            static readonly uint[] table = Build();

            static uint[] Build()
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                return t;
            }

            internal static uint Update(uint crc, byte[] data)
            {
                foreach (byte b in data) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
                return crc;
            }
        }
    }
}
