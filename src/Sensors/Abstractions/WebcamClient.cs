using FFmpeg.AutoGen.Abstractions;
using FFmpeg.AutoGen.Bindings.DynamicallyLoaded;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Zalvevan.AiSports.Sensors.Things;

namespace Zalvevan.AiSports.Sensors.Abstractions;

/// <summary>
/// 网络摄像头客户端：通过 FFmpeg 拉取视频流，解码并转换为 BGRA 后逐帧推送
/// </summary>
public unsafe class WebcamClient : IDisposable
{
    // FFmpeg 函数表只加载一次
    private static readonly Lazy<bool> _bindings = new(() =>
    {
        DynamicallyLoadedBindings.Initialize();
        return true;
    });

    private AVFormatContext* _formatContext;
    private AVCodecContext* _codecContext;
    private SwsContext* _swsContext;
    private AVPacket* _packet;
    private AVFrame* _decodedFrame;
    private AVFrame* _bgraFrame;
    private int _streamIndex;
    private double _timeBase;

    private Thread? _extractThread;
    private volatile bool _extracting;

    // 停止提取时中断阻塞中的读取（FFmpeg 在等待网络数据时轮询）
    private readonly AVIOInterruptCB_callback _interrupt;

    /// <summary>
    /// 每提取一帧（BGRA）触发一次，在提取线程上调用
    /// </summary>
    public event Action<VideoFrame>? OnExtractFrame;

    internal string Url { get; }

    private WebcamClient(string url)
    {
        Url = url;
        _interrupt = _ => _extractThread is not null && !_extracting ? 1 : 0;
    }

    /// <summary>
    /// 创建 RTSP 摄像头客户端（尚未连接）
    /// </summary>
    public static WebcamClient CreateRTSP(string host, string? userName, string? password, uint port)
    {
        string credentials = string.IsNullOrEmpty(userName)
            ? string.Empty
            : $"{Uri.EscapeDataString(userName)}:{Uri.EscapeDataString(password ?? string.Empty)}@";
        return new WebcamClient($"rtsp://{credentials}{host}:{port}/");
    }

    /// <summary>
    /// 打开视频流并准备解码器
    /// </summary>
    public void Connect()
    {
        _ = _bindings.Value;

        AVFormatContext* formatContext = ffmpeg.avformat_alloc_context();
        formatContext->interrupt_callback.callback = _interrupt;
        AVDictionary* options = null;
        ffmpeg.av_dict_set(&options, "rtsp_transport", "tcp", 0);
        int result = ffmpeg.avformat_open_input(&formatContext, Url, null, &options);
        ffmpeg.av_dict_free(&options);
        ThrowIfError(result);
        _formatContext = formatContext;

        ThrowIfError(ffmpeg.avformat_find_stream_info(_formatContext, null));

        AVCodec* codec = null;
        _streamIndex = ThrowIfError(ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0));
        AVStream* stream = _formatContext->streams[_streamIndex];
        _timeBase = ffmpeg.av_q2d(stream->time_base);

        _codecContext = ffmpeg.avcodec_alloc_context3(codec);
        ThrowIfError(ffmpeg.avcodec_parameters_to_context(_codecContext, stream->codecpar));
        ThrowIfError(ffmpeg.avcodec_open2(_codecContext, codec, null));

        _packet = ffmpeg.av_packet_alloc();
        _decodedFrame = ffmpeg.av_frame_alloc();
        _bgraFrame = ffmpeg.av_frame_alloc();
    }

    /// <summary>
    /// 在后台线程开始提取视频帧
    /// </summary>
    public void StartExtract()
    {
        _extracting = true;
        _extractThread = new Thread(Extract) { IsBackground = true, Name = nameof(WebcamClient) };
        _extractThread.Start();
    }

    /// <summary>
    /// 停止提取并等待提取线程结束
    /// </summary>
    public void StopExtract()
    {
        _extracting = false;
        _extractThread?.Join();
        _extractThread = null;
    }

    /// <summary>
    /// 释放解码器、转换上下文、帧与数据包，并关闭视频流
    /// </summary>
    public void Disconnect()
    {
        AVCodecContext* codecContext = _codecContext;
        ffmpeg.avcodec_free_context(&codecContext);
        _codecContext = null;

        ffmpeg.sws_freeContext(_swsContext);
        _swsContext = null;

        AVFrame* frame = _decodedFrame;
        ffmpeg.av_frame_free(&frame);
        _decodedFrame = null;

        frame = _bgraFrame;
        ffmpeg.av_frame_free(&frame);
        _bgraFrame = null;

        AVPacket* packet = _packet;
        ffmpeg.av_packet_free(&packet);
        _packet = null;

        AVFormatContext* formatContext = _formatContext;
        ffmpeg.avformat_close_input(&formatContext);
        _formatContext = null;
    }

    public void Dispose()
    {
        StopExtract();
        Disconnect();
    }

    private void Extract()
    {
        long number = 0;

        // 读到流结束或被停止为止
        while (_extracting && ffmpeg.av_read_frame(_formatContext, _packet) >= 0)
        {
            try
            {
                if (_packet->stream_index != _streamIndex || ffmpeg.avcodec_send_packet(_codecContext, _packet) < 0)
                {
                    continue;
                }

                while (ffmpeg.avcodec_receive_frame(_codecContext, _decodedFrame) >= 0)
                {
                    try
                    {
                        OnExtractFrame?.Invoke(ToBgra(++number));
                    }
                    catch (Exception)
                    {
                        // 单帧转换失败或处理程序抛出异常时跳过该帧，异常不能结束进程
                    }

                    ffmpeg.av_frame_unref(_decodedFrame);
                }
            }
            finally
            {
                ffmpeg.av_packet_unref(_packet);
            }
        }
    }

    /// <summary>
    /// 将解码帧转换为 BGRA（逐行紧密排列），尺寸变化时才重新分配
    /// </summary>
    private VideoFrame ToBgra(long number)
    {
        int width = _decodedFrame->width;
        int height = _decodedFrame->height;

        if (_bgraFrame->width != width || _bgraFrame->height != height)
        {
            ffmpeg.av_frame_unref(_bgraFrame);
            _bgraFrame->width = width;
            _bgraFrame->height = height;
            _bgraFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
            ThrowIfError(ffmpeg.av_frame_get_buffer(_bgraFrame, 1));
        }

        _swsContext = ffmpeg.sws_getCachedContext(_swsContext, width, height, (AVPixelFormat)_decodedFrame->format,
            width, height, AVPixelFormat.AV_PIX_FMT_BGRA, (int)SwsFlags.SWS_BILINEAR, null, null, null);
        ThrowIfError(ffmpeg.sws_scale_frame(_swsContext, _bgraFrame, _decodedFrame));

        return new VideoFrame(*_bgraFrame)
        {
            Number = number,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            PresentTimestamp = _decodedFrame->best_effort_timestamp * _timeBase,
            PreserveDuration = _decodedFrame->duration * _timeBase
        };
    }

    /// <summary>
    /// FFmpeg 返回负值时抛出带错误描述的异常
    /// </summary>
    private static int ThrowIfError(int result)
    {
        if (result < 0)
        {
            byte* buffer = stackalloc byte[1024];
            ffmpeg.av_strerror(result, buffer, 1024);
            throw new InvalidOperationException(Marshal.PtrToStringUTF8((IntPtr)buffer));
        }

        return result;
    }
}
