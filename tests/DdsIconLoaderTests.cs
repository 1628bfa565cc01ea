using System.Drawing;
using System.Text;
using Xunit;

namespace Fable2PubGames.Launcher.Tests;

public class DdsIconLoaderTests
{
    /// <summary>
    /// An 8×8 file: the top-left block is opaque red, the other three blue at alpha index 2.
    /// </summary>
    private static string WriteDds(string fourCc, int blockCount)
    {
        var data = new byte[128 + 16 * blockCount];
        Encoding.ASCII.GetBytes("DDS ").CopyTo(data, 0);
        BitConverter.GetBytes(8).CopyTo(data, 12);
        BitConverter.GetBytes(8).CopyTo(data, 16);
        Encoding.ASCII.GetBytes(fourCc).CopyTo(data, 84);

        ulong alphaIndexTwo = 0;
        for (var pixel = 0; pixel < 16; pixel++)
            alphaIndexTwo |= 2UL << (3 * pixel);

        for (var block = 0; block < blockCount; block++)
        {
            var offset = 128 + 16 * block;
            data[offset] = 255;
            data[offset + 1] = 0;
            BitConverter.GetBytes((ushort)0xF800).CopyTo(data, offset + 8);
            BitConverter.GetBytes((ushort)0x001F).CopyTo(data, offset + 10);
            if (block == 0)
                continue;

            Array.Copy(BitConverter.GetBytes(alphaIndexTwo), 0, data, offset + 2, 6);
            BitConverter.GetBytes(0x55555555u).CopyTo(data, offset + 12);
        }

        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dds");
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void Dxt5FileLoadsAs32x32IconWithItsBlocksColoursAndAlpha()
    {
        using var icon = DdsIconLoader.TryLoadIcon(WriteDds("DXT5", 4));

        Assert.NotNull(icon);
        Assert.Equal(new Size(32, 32), icon!.Size);
        using var bitmap = icon.ToBitmap();
        Assert.Equal(Color.FromArgb(255, 255, 0, 0), bitmap.GetPixel(4, 4));
        // With alpha 255 then 0, index 2 is the first interpolated level, 218.
        var translucent = bitmap.GetPixel(27, 27);
        Assert.Equal(new[] { 218, 0, 0 }, new int[] { translucent.A, translucent.R, translucent.G });
        // The icon stores premultiplied pixels, so blue may come back a step or two short.
        Assert.InRange(translucent.B, 250, 255);
    }

    [Theory]
    [InlineData("DXT1", 4)]
    // 128 bytes, shorter than the 144 that the header check needs.
    [InlineData("DXT5", 0)]
    public void OtherFormatOrShortFileGivesNull(string fourCc, int blockCount)
    {
        Assert.Null(DdsIconLoader.TryLoadIcon(WriteDds(fourCc, blockCount)));
    }
}
