// Stand-in for the PNG encoder behind UnityEngine's Texture2D.EncodeToPNG (the Unity engine is not
// available here): 8-bit RGB or RGBA, no interlace, filter 0 on every row.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly uint[] crcTable = MakeCrcTable();

        // Texture rows run bottom-up; PNG rows run top-down.
        public static byte[] Encode(int width, int height, Color32[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var raw = new byte[height * (1 + width * channels)];
            int i = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[i++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[y * width + x];
                    raw[i++] = p.r;
                    raw[i++] = p.g;
                    raw[i++] = p.b;
                    if (alpha) raw[i++] = p.a;
                }
            }

            var header = new MemoryStream();
            WriteBig(header, (uint)width);
            WriteBig(header, (uint)height);
            header.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", Zlib(raw));
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // DeflateStream writes raw deflate; zlib wraps it in a 2-byte header and an Adler-32.
        static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            WriteBig(output, (b << 16) | a);
            return output.ToArray();
        }

        static void WriteChunk(Stream png, string type, byte[] data)
        {
            var typeBytes = Encoding.ASCII.GetBytes(type);
            WriteBig(png, (uint)data.Length);
            png.Write(typeBytes, 0, 4);
            png.Write(data, 0, data.Length);
            uint crc = Crc(0xFFFFFFFF, typeBytes);
            WriteBig(png, Crc(crc, data) ^ 0xFFFFFFFF);
        }

        static uint Crc(uint crc, byte[] data)
        {
            foreach (byte d in data) crc = crcTable[(crc ^ d) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        static void WriteBig(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }
    }
}
