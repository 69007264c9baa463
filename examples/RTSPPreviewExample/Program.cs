using System;
using System.Windows;
using System.Windows.Media;
using Zalvevan.AiSports.Sensors.WPF;

namespace RTSPPreviewExample;

/// <summary>
/// 示例：RTSPPreviewExample 主机 [端口] [用户名] [密码]
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        RTSPPreview preview = new RTSPPreview
        {
            Host = args[0],
            Port = args.Length > 1 ? uint.Parse(args[1]) : 554,
            UserName = args.Length > 2 ? args[2] : string.Empty,
            Password = args.Length > 3 ? args[3] : string.Empty,
            NumberDisplayed = true
        };
        Window window = new Window { Title = "RTSPPreview", Width = 960, Height = 540, Content = preview };

        // 画面外框与中心点
        preview.OverlayPaint += (sender, overlay) =>
        {
            overlay.Clear();
            if (!sender.IsPlaying)
            {
                return;
            }

            double left = sender.OffsetX, top = sender.OffsetY;
            double right = left + sender.PreviewWidth, bottom = top + sender.PreviewHeight;
            overlay.DrawPolyline(new[]
            {
                new Point(left, top), new Point(right, top), new Point(right, bottom), new Point(left, bottom), new Point(left, top)
            }, Brushes.Lime, 2);
            overlay.DrawCircle(new Point((left + right) / 2, (top + bottom) / 2), 8 * sender.ScaleRatio, Brushes.Red);
        };

        // 在提取线程上调用，标题回到界面线程更新
        preview.OnFrameProcessing = frame => window.Dispatcher.BeginInvoke(() =>
            window.Title = $"RTSPPreview #{frame.Number} {frame.Width}x{frame.Height} {frame.Buffer.Length} bytes");

        window.Loaded += (_, _) => preview.Play();
        window.Closing += (_, _) => preview.Stop();
        new Application().Run(window);
    }
}
