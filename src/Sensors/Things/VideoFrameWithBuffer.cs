namespace Zalvevan.AiSports.Sensors.Things;

/// <summary>
/// 带像素数据副本的视频帧（BGRA）
/// </summary>
public class VideoFrameWithBuffer
{
    public VideoFrameWithBuffer(int width, int height, byte[] buffer)
    {
        Width = width;
        Height = height;
        Buffer = buffer;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// BGRA 像素数据，每行 Width * 4 字节
    /// </summary>
    public byte[] Buffer { get; }

    public long Number { get; set; }

    public long Timestamp { get; set; }

    public double PresentTimestamp { get; set; }

    public double PreserveDuration { get; set; }
}
