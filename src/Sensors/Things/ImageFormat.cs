namespace Zalvevan.AiSports.Sensors.Things;

/// <summary>
/// 图像像素格式
/// </summary>
public enum ImageFormat
{
    /// <summary>
    /// 每像素 4 字节，依次为 B、G、R、A
    /// </summary>
    Bgra32
}
