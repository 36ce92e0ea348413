// Replacement for the imagery platform, which can't be had here: the browse image it returns, a
// tiny uncompressed RGB TIFF made in code, its colours taken from the image id.
using System.IO;

namespace ImageryPlatform
{
    internal static class BrowseTiff
    {
        private const int Size = 16;

        /// <summary>
        /// A 16 x 16, 8-bit RGB, single-strip, uncompressed little-endian TIFF: a gradient over a
        /// base colour derived from the image id, so each image has its own browse.
        /// </summary>
        public static byte[] Create(string imageId)
        {
            uint hash = 2166136261;
            foreach (char c in imageId)
                hash = (hash ^ c) * 16777619;

            const int entryCount = 9;
            const int bitsOffset = 8 + 2 + entryCount * 12 + 4;
            const int pixelOffset = bitsOffset + 6;
            const int pixelBytes = Size * Size * 3;

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)'I');
                writer.Write((byte)'I');
                writer.Write((ushort)42);
                writer.Write(8u);

                writer.Write((ushort)entryCount);
                WriteEntry(writer, 256, 3, 1, Size);            // ImageWidth
                WriteEntry(writer, 257, 3, 1, Size);            // ImageLength
                WriteEntry(writer, 258, 3, 3, bitsOffset);      // BitsPerSample, 3 values stored after the directory
                WriteEntry(writer, 259, 3, 1, 1);               // Compression: none
                WriteEntry(writer, 262, 3, 1, 2);               // PhotometricInterpretation: RGB
                WriteEntry(writer, 273, 4, 1, pixelOffset);     // StripOffsets
                WriteEntry(writer, 277, 3, 1, 3);               // SamplesPerPixel
                WriteEntry(writer, 278, 3, 1, Size);            // RowsPerStrip
                WriteEntry(writer, 279, 4, 1, pixelBytes);      // StripByteCounts
                writer.Write(0u);                               // no further directory

                for (int i = 0; i < 3; i++)
                    writer.Write((ushort)8);

                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        writer.Write((byte)(hash + x * 8));
                        writer.Write((byte)((hash >> 8) + y * 8));
                        writer.Write((byte)(hash >> 16));
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>One 12-byte directory entry; a SHORT value sits in the low half of the value field.</summary>
        private static void WriteEntry(BinaryWriter writer, ushort tag, ushort type, uint count, int value)
        {
            writer.Write(tag);
            writer.Write(type);
            writer.Write(count);
            if (type == 3 && count == 1)
            {
                writer.Write((ushort)value);
                writer.Write((ushort)0);
            }
            else
            {
                writer.Write((uint)value);
            }
        }
    }
}
