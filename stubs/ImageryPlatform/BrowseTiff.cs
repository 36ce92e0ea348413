// Replacement for the imagery platform, which can't be had here: the images it returns (browse and
// raster analytics), tiny uncompressed GeoTIFFs made in code over the record's bbox, each band's
// values taken from the image id and the band's name.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ImageryPlatform
{
    internal static class BrowseTiff
    {
        private const int Size = 16;

        /// <summary>
        /// A 16 x 16, 8 bits per band, single-strip, uncompressed little-endian GeoTIFF of the
        /// record (a discovery item) holding the bands in the order given, RGB when there are three
        /// and grey otherwise: a gradient over a base value derived from the record's id and the
        /// band's name, so each image and band has its own. Its GeoTIFF tags place it over the bbox
        /// of the record's geometry in EPSG:4326.
        /// </summary>
        public static byte[] Create(JObject record, IReadOnlyList<string> bands)
        {
            double[][] points = Geometry.Read(record["geometry"]).SelectMany(polygon => polygon).SelectMany(ring => ring).ToArray();
            double west = points.Min(p => p[0]), south = points.Min(p => p[1]), east = points.Max(p => p[0]), north = points.Max(p => p[1]);
            uint[] bases = bands.Select(band => ((string)record["id"] + "/" + band).Aggregate(2166136261, (hash, c) => (hash ^ c) * 16777619)).ToArray();

            const int entryCount = 12;
            const int bitsOffset = 8 + 2 + entryCount * 12 + 4;
            int scaleOffset = bitsOffset + (bands.Count > 2 ? bands.Count * 2 : 0);
            int tiepointOffset = scaleOffset + 3 * 8;
            int geoKeysOffset = tiepointOffset + 6 * 8;
            int pixelOffset = geoKeysOffset + 16 * 2;
            int pixelBytes = Size * Size * bands.Count;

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
                WriteEntry(writer, 258, 3, (uint)bands.Count, bands.Count > 2 ? bitsOffset : 8);   // BitsPerSample, 8 a band, stored after the directory past two
                WriteEntry(writer, 259, 3, 1, 1);               // Compression: none
                WriteEntry(writer, 262, 3, 1, bands.Count == 3 ? 2 : 1);   // PhotometricInterpretation: RGB, or grey
                WriteEntry(writer, 273, 4, 1, pixelOffset);     // StripOffsets
                WriteEntry(writer, 277, 3, 1, bands.Count);     // SamplesPerPixel
                WriteEntry(writer, 278, 3, 1, Size);            // RowsPerStrip
                WriteEntry(writer, 279, 4, 1, pixelBytes);      // StripByteCounts
                WriteEntry(writer, 33550, 12, 3, scaleOffset);  // ModelPixelScale
                WriteEntry(writer, 33922, 12, 6, tiepointOffset);   // ModelTiepoint
                WriteEntry(writer, 34735, 3, 16, geoKeysOffset);    // GeoKeyDirectory
                writer.Write(0u);                               // no further directory

                for (int i = 0; i < bands.Count && bands.Count > 2; i++)
                    writer.Write((ushort)8);
                // Pixel scale, then pixel (0, 0) tied to the north-west corner.
                foreach (double value in new[] { (east - west) / Size, (north - south) / Size, 0, 0, 0, 0, west, north, 0 })
                    writer.Write(value);
                // Version 1.1.0 and three keys: geographic model, pixel is area, WGS 84 (EPSG:4326).
                foreach (ushort value in new ushort[] { 1, 1, 0, 3, 1024, 0, 1, 2, 1025, 0, 1, 1, 2048, 0, 1, 4326 })
                    writer.Write(value);

                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        foreach (uint value in bases)
                            writer.Write((byte)(value + (x + y) * 8));
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>One 12-byte directory entry; one or two SHORT values (here alike) sit in the value field.</summary>
        private static void WriteEntry(BinaryWriter writer, ushort tag, ushort type, uint count, int value)
        {
            writer.Write(tag);
            writer.Write(type);
            writer.Write(count);
            if (type == 3 && count <= 2)
            {
                writer.Write((ushort)value);
                writer.Write((ushort)(count == 2 ? value : 0));
            }
            else
            {
                writer.Write((uint)value);
            }
        }
    }
}
