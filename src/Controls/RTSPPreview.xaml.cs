/*
 * Shows an RTSP stream in a WPF control. Play builds a WebcamClient from Host, UserName, Password
 * and Port, subscribes PushingPreview to its frame event and starts extraction, and IsPlaying then
 * gates every later step. For each frame, the extraction thread updates the frame rate and
 * counters, then queues UI work that resizes the renderer when the frame size changes, pushes the
 * frame, reassigns the image source and raises OverlayPaint. UpdateScales fits the video into the
 * control, keeps its aspect ratio and records the centring offsets. Stop clears IsPlaying before
 * tearing down the client, so queued callbacks return early.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Zalvevan.AiSports.Sensors.Abstractions;
using Zalvevan.AiSports.Sensors.Things;
using VideoFrame = Zalvevan.AiSports.Sensors.Things.VideoFrame;

namespace Zalvevan.AiSports.Sensors.WPF;

/// <summary>
/// Raised after each rendered frame, after Stop and on each size change, so handlers can redraw
/// using ScaleRatio and the offsets.
/// </summary>
public delegate void OverlayPaintEventHandler(RTSPPreview sender, TransparentLayer overlay);

public partial class RTSPPreview
{
    private readonly DoubleBufferRenderer _renderer;
    private WebcamClient? _webcamClient;

    public uint Port { set; get; } = 554;

    public float ScaleRatio { get; private set; } = 1;

    /// <summary>
    /// Before layout, ActualWidth and ActualHeight are 0, so the UpdateScales call here leaves
    /// ScaleRatio at 0 until the SizeChanged handler runs.
    /// </summary>
    public RTSPPreview()
    {
        InitializeComponent();
        // Starts at 1280x720; PushingPreview resizes it when the first frame of a different size
        // arrives.
        _renderer = new DoubleBufferRenderer(1280, 720);
        preview.Source = _renderer.CurrentBuffer;

        // 加载时立即同步尺寸
        UpdateScales();
    }

    public string Host { set; get; }

    public string UserName { set; get; }

    public string Password { get; set; }

    private static readonly DependencyProperty PreviewWidthProperty =
        DependencyProperty.Register(
            "PreviewWidth",
            typeof(double),
            typeof(RTSPPreview),
            new PropertyMetadata(640.0));

    private static readonly DependencyProperty PreviewHeightProperty =
        DependencyProperty.Register(
            "PreviewHeight",
            typeof(double),
            typeof(RTSPPreview),
            new PropertyMetadata(640.0));

    private static readonly DependencyProperty NumberDisplayedProperty =
        DependencyProperty.Register(
            nameof(NumberDisplayed),
            typeof(bool),
            typeof(RTSPPreview),
            new PropertyMetadata(false));

    [Browsable(true)]
    [DefaultValue(false)]
    [Description("是否展示帧序号、帧率、时间")]
    public bool NumberDisplayed
    {
        get => (bool)GetValue(NumberDisplayedProperty);
        set => SetValue(NumberDisplayedProperty, value);
    }

    public bool IsPlaying { get; private set; }

    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }

    public int Fps { get; private set; }

    private long _currentNumber;
    private long _currentTimestamp;
    private double _currentPts;

    /// <summary>
    /// Read only when Play runs, so assigning it during playback has no effect until the next Play.
    /// </summary>
    public Action<VideoFrame>? OnExtracted { get; set; }

    /// <summary>
    /// When set, each frame is also copied into a new Bgra32 byte array on the extraction thread.
    /// </summary>
    public Action<VideoFrameWithBuffer>? OnFrameProcessing { set; get; }

    public TransparentLayer Overlay => graphics;

    private OverlayPaintEventHandler? _onOverlayPaintEvent;

    [Description("视频叠加透明层绘制事件")]
    public event OverlayPaintEventHandler OverlayPaint
    {
        add => _onOverlayPaintEvent += value;
        remove => _onOverlayPaintEvent -= value;
    }

    public double PreviewWidth
    {
        set => SetValue(PreviewWidthProperty, value);
        get => (double)GetValue(PreviewWidthProperty);
    }

    public double PreviewHeight
    {
        set => SetValue(PreviewHeightProperty, value);
        get => (double)GetValue(PreviewHeightProperty);
    }

    private void UpdateScales()
    {
        if (this._renderer is null)
        {
            return;
        }

        // 画面可现实区域
        double maxWidth = this.ActualWidth;
        double maxHeight = this.ActualHeight;

        // Takes the smaller axis ratio so the whole frame fits; for a 1000x500 control and
        // 1280x720 video, min(0.781, 0.694) = 0.694, giving about 888.9x500.
        ScaleRatio = Convert.ToSingle(Math.Min(maxWidth / _renderer.Width, maxHeight / _renderer.Height));

        // 图片实际绘制区域
        PreviewWidth = _renderer.Width * ScaleRatio;
        PreviewHeight = _renderer.Height * ScaleRatio;

        // Half of the unused space on each axis centres the image; in the example above, OffsetX
        // is about 55.6 and OffsetY is 0.
        OffsetX = maxWidth - PreviewWidth;
        OffsetX /= 2;
        OffsetY = maxHeight - PreviewHeight;
        OffsetY /= 2;
    }

    private void PushingPreview(VideoFrame frame)
    {
        if (IsPlaying == false)
        {
            return;
        }

        // A gap of 40 gives 1000 / 40 = 25 FPS, and a gap of 33 gives 30.3, rounded up to 31; a
        // zero or negative gap keeps the last value, and the first frame is measured against 0.
        long ts = frame.Timestamp - _currentTimestamp;
        if (ts > 0)
        {
            Fps = Convert.ToInt32(Math.Ceiling(1000f / ts));
        }
        _currentNumber = frame.Number;
        _currentPts = frame.PresentTimestamp;
        _currentTimestamp = frame.Timestamp;

        // The renderer's bitmaps and the controls belong to the UI thread; BeginInvoke queues the
        // work there without making extraction wait.
        this.Dispatcher.BeginInvoke(() =>
        {
            // 停止后才执行的帧已随客户端释放，不再绘制
            if (IsPlaying == false)
            {
                return;
            }

            // A resize replaces both bitmaps, so the fit is recalculated for the new dimensions
            // and the source is reassigned below.
            if (frame.Width != _renderer.Width || frame.Height != _renderer.Height)
            {
                _renderer.Resize(frame.Width, frame.Height);
                UpdateScales();
            }

            _renderer.PushingFrame(frame);
            // Reassigned on every frame because each push swaps which of the renderer's bitmaps is
            // front.
            preview.Source = _renderer.CurrentBuffer;

            if (NumberDisplayed)
            {
                // PresentTimestamp is treated as seconds, so 65.5 shows as 00:01:05.500.
                TimeSpan timeSpan = System.TimeSpan.FromMilliseconds(_currentPts * 1000);
                string content = $"{_currentNumber} / {Fps}FPS {timeSpan:hh\\:mm\\:ss\\.fff}";
                overview.Text = content;
            }

            _onOverlayPaintEvent?.Invoke(this, graphics);
        });

        if (OnFrameProcessing is not null)
        {
            // Runs on the extraction thread independently of the queued UI work, so the handler
            // may get a frame before or after it is shown.
            byte[] textureBuffer = frame.GetImageBuffer(ImageFormat.Bgra32).ToArray();
            VideoFrameWithBuffer fwb = new VideoFrameWithBuffer(frame.Width, frame.Height,
                textureBuffer)
            {
                Number = frame.Number,
                PresentTimestamp = frame.PresentTimestamp,
                PreserveDuration = frame.PreserveDuration,
                Timestamp = frame.Timestamp
            };
            OnFrameProcessing.Invoke(fwb);
        }
    }

    public void Play()
    {
        if (IsPlaying)
        {
            return;
        }

        // A new client is created for each Play; Stop disposes it and sets the field back to null.
        _webcamClient = WebcamClient.CreateRTSP(Host, UserName, Password, Port);

        _webcamClient.OnExtractFrame += PushingPreview;

        if (OnExtracted is not null)
        {
            // Binds the delegate held at this moment, so replacing OnExtracted later does not
            // reach this client.
            _webcamClient.OnExtractFrame += OnExtracted.Invoke;
        }

        _webcamClient.Connect();
        _webcamClient.StartExtract();

        IsPlaying = true;
    }

    public void Stop()
    {
        if (IsPlaying == false)
        {
            return;
        }

        // Cleared first, so frames arriving during teardown and UI callbacks still in the queue
        // return without touching the renderer.
        IsPlaying = false;

        // 等待仍在使用的 video frame 释放完毕
        Thread.Sleep(100);

        _webcamClient?.StopExtract();
        _webcamClient?.Disconnect();
        _webcamClient?.Dispose();
        _webcamClient = null;
        // Both buffers turn black, and overlay handlers are then told to repaint over the empty
        // picture.
        _renderer.Clear();
        _onOverlayPaintEvent?.Invoke(this, graphics);
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Recomputes the fit for the new control size, then lets overlay handlers redraw at the
        // new scale and offsets.
        UpdateScales();
        _onOverlayPaintEvent?.Invoke(this, graphics);
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        Stop();
        // Stop runs first so no more frames are pushed; after Dispose the renderer holds no
        // bitmaps and later pushes are ignored.
        _renderer?.Dispose();
    }
}
