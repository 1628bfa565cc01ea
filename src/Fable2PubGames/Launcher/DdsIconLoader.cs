/*
 * Turns a DDS texture file into a 32x32 icon. TryLoadIcon checks the header and format, DecodeDxt5
 * expands the compressed 4x4 blocks into a full-size bitmap, and the result is scaled and
 * converted through a native icon handle. FromRgb565 and Blend supply the block colours, and every
 * rejection or failure yields null rather than an exception.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace Fable2PubGames.Launcher;

internal static class DdsIconLoader
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint handle);

    public static Icon? TryLoadIcon(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            var data = File.ReadAllBytes(path);

            // Rejects files shorter than the 128-byte header plus one 16-byte block, or files
            // without the "DDS " magic.
            if (data.Length < 144 ||
                data[0] != (byte)'D' || data[1] != (byte)'D' ||
                data[2] != (byte)'S' || data[3] != (byte)' ')
            {
                return null;
            }

            var height = BitConverter.ToInt32(data, 12);
            var width = BitConverter.ToInt32(data, 16);

            // Keeps the decoded bitmap at most 2048x2048 pixels.
            if (width <= 0 || height <= 0 || width > 2048 || height > 2048)
                return null;

            // Offset 84 holds the pixel format's four-character code, and only DXT5 is decoded.
            var fourCc = Encoding.ASCII.GetString(data, 84, 4);
            if (fourCc != "DXT5")
                return null;

            using var decoded = DecodeDxt5(data, width, height);
            using var resized = new Bitmap(decoded, new Size(32, 32));
            // GetHicon yields an unmanaged handle; the clone below is what leaves this method, and
            // finally releases the handle whether or not cloning succeeds.
            var handle = resized.GetHicon();

            try
            {
                using var icon = Icon.FromHandle(handle);
                return (Icon)icon.Clone();
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        catch
        {
            // Any I/O, decode or GDI+ error ends here as null.
            return null;
        }
    }

    private static Bitmap DecodeDxt5(byte[] data, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var offset = 128;
        // Rounds up to whole blocks: a width of 5 gives 2 block columns, and x 5 to 7 in the
        // second column are skipped below.
        var blockCountX = (width + 3) / 4;
        var blockCountY = (height + 3) / 4;

        for (var blockY = 0; blockY < blockCountY; blockY++)
        {
            for (var blockX = 0; blockX < blockCountX; blockX++)
            {
                // A file that ends mid-image returns the blocks decoded so far.
                if (offset + 16 > data.Length)
                    return bitmap;

                var alpha0 = data[offset];
                var alpha1 = data[offset + 1];
                var alphaTable = new byte[8];
                alphaTable[0] = alpha0;
                alphaTable[1] = alpha1;

                // With alpha0 > alpha1 the table gets six interpolated steps, e.g. 255 and 0 give
                // 218 in slot 2; otherwise it gets four steps plus fixed 0 and 255 in slots 6 and
                // 7.
                if (alpha0 > alpha1)
                {
                    for (var index = 1; index <= 6; index++)
                        alphaTable[index + 1] = (byte)(((7 - index) * alpha0 + index * alpha1) / 7);
                }
                else
                {
                    for (var index = 1; index <= 4; index++)
                        alphaTable[index + 1] = (byte)(((5 - index) * alpha0 + index * alpha1) / 5);

                    alphaTable[6] = 0;
                    alphaTable[7] = 255;
                }

                ulong alphaBits = 0;
                for (var index = 0; index < 6; index++)
                    alphaBits |= (ulong)data[offset + 2 + index] << (8 * index);

                var color0 = BitConverter.ToUInt16(data, offset + 8);
                var color1 = BitConverter.ToUInt16(data, offset + 10);
                var first = FromRgb565(color0);
                var second = FromRgb565(color1);
                // Entries 2 and 3 are the 2:1 and 1:2 mixes of the two endpoint colours.
                var colors = new Color[]
                {
                    first,
                    second,
                    Blend(first, second, 2, 1),
                    Blend(first, second, 1, 2)
                };

                var colorBits = BitConverter.ToUInt32(data, offset + 12);
                // Pixels run row-major within the block: pixelIndex 5 is (1,1), read from colour
                // bits 10-11 and alpha bits 15-17.
                for (var pixelIndex = 0; pixelIndex < 16; pixelIndex++)
                {
                    var x = blockX * 4 + pixelIndex % 4;
                    var y = blockY * 4 + pixelIndex / 4;

                    if (x >= width || y >= height)
                        continue;

                    var color = colors[(int)((colorBits >> (pixelIndex * 2)) & 0b11)];
                    var alphaIndex = (int)((alphaBits >> (pixelIndex * 3)) & 0b111);
                    var alpha = alphaTable[alphaIndex];

                    bitmap.SetPixel(x, y, Color.FromArgb(alpha, color.R, color.G, color.B));
                }

                offset += 16;
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Expands 5-6-5 bits to 0-255 with rounding: red 31 gives (31*255+15)/31 = 255 and red 16
    /// gives 132.
    /// </summary>
    private static Color FromRgb565(ushort value)
    {
        var red = (value >> 11) & 0b11111;
        var green = (value >> 5) & 0b111111;
        var blue = value & 0b11111;

        return Color.FromArgb(
            (red * 255 + 15) / 31,
            (green * 255 + 31) / 63,
            (blue * 255 + 15) / 31);
    }

    /// <summary>
    /// Weighted integer average per channel, truncated; weights 2 and 1 on red 255 and 0 give 510/3
    /// = 170.
    /// </summary>
    private static Color Blend(Color first, Color second, int firstWeight, int secondWeight)
    {
        var divisor = firstWeight + secondWeight;
        return Color.FromArgb(
            (first.R * firstWeight + second.R * secondWeight) / divisor,
            (first.G * firstWeight + second.G * secondWeight) / divisor,
            (first.B * firstWeight + second.B * secondWeight) / divisor);
    }
}
