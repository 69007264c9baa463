using FFmpeg.AutoGen.Abstractions;
using Xunit;
using Zalvevan.AiSports.Sensors.Things;

namespace Zalvevan.AiSports.Sensors.Tests;

public class VideoFrameTests
{
    [Fact]
    public unsafe void GetImageBuffer_ReturnsTheFramesBgraBytesInOrder()
    {
        // 3 x 2 像素的 BGRA 画面，每个字节各不相同
        byte[] pixels = new byte[3 * 4 * 2];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = (byte)(i + 1);
        }

        fixed (byte* data = pixels)
        {
            AVFrame frame = new AVFrame { width = 3, height = 2 };
            frame.data[0] = data;
            frame.linesize[0] = 3 * 4;

            byte[] buffer = new VideoFrame(frame).GetImageBuffer(ImageFormat.Bgra32).ToArray();

            Assert.Equal(pixels, buffer);
        }
    }
}
