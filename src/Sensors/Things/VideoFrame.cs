using FFmpeg.AutoGen.Abstractions;
using System;

namespace Zalvevan.AiSports.Sensors.Things;

/// <summary>
/// 解码后的视频帧（BGRA，逐行紧密排列于 data[0]）
/// </summary>
public class VideoFrame
{
    public VideoFrame(AVFrame frame)
    {
        Frame = frame;
    }

    /// <summary>
    /// FFmpeg 视频帧
    /// </summary>
    public AVFrame Frame { get; }

    public int Width => Frame.width;

    public int Height => Frame.height;

    /// <summary>
    /// 帧序号（从 1 开始）
    /// </summary>
    public long Number { get; init; }

    /// <summary>
    /// 提取时刻（Unix 毫秒）
    /// </summary>
    public long Timestamp { get; init; }

    /// <summary>
    /// 显示时间（秒）
    /// </summary>
    public double PresentTimestamp { get; init; }

    /// <summary>
    /// 帧时长（秒）
    /// </summary>
    public double PreserveDuration { get; init; }

    /// <summary>
    /// 获取帧像素数据，每行 Width * 4 字节，共 Height 行
    /// </summary>
    /// <param name="format">像素格式</param>
    public unsafe ReadOnlySpan<byte> GetImageBuffer(ImageFormat format)
    {
        return new ReadOnlySpan<byte>(Frame.data[0], Width * 4 * Height);
    }
}
