/*
 * Renders video frames into a pair of same-sized Bgra32 WriteableBitmaps. Every push writes into
 * the back bitmap, marks it dirty and then swaps the two references, so the bitmap just written
 * becomes the one CurrentBuffer returns. Frames arrive either as an FFmpeg frame, copied row by
 * row from its first data plane, or as a raw byte array copied as one block. Resize rebuilds both
 * bitmaps, so callers must read CurrentBuffer again after each push or resize. WriteableBitmap is
 * a dispatcher object, which is why the async overload moves the work onto the bitmap's
 * dispatcher.
 */
using FFmpeg.AutoGen.Abstractions;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoFrame = Zalvevan.AiSports.Sensors.Things.VideoFrame;

namespace Zalvevan.AiSports.Sensors.WPF;

public class DoubleBufferRenderer : IDisposable
{
    private WriteableBitmap? _frontBuffer;
    private WriteableBitmap? _backBuffer;

    /// <summary>
    /// SwapBuffer and the byte-array push check this outside the lock, so they return early instead
    /// of waiting while a swap is in progress.
    /// </summary>
    private volatile bool _isSwapping;
    private readonly object _swapLock = new object();

    // 存储元数据
    private int _width;
    private int _height;
    private PixelFormat _pixelFormat;
    private double _dpiX;
    private double _dpiY;
    /// <summary>
    /// Bytes per row for the current size, computed in Initialize; for Bgra32 at 640 pixels it is
    /// 640 * (32 / 8) = 2560.
    /// </summary>
    private int _stride;

    /// <summary>
    /// 获取当前用于渲染的位图源
    /// </summary>
    public WriteableBitmap? CurrentBuffer
    {
        get
        {
            // Taken under the same lock as the swap, so a reader never sees the tuple exchange
            // half done, when both fields could hold the same bitmap.
            lock (_swapLock)
            {
                return _frontBuffer;
            }
        }
    }

    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// DPI and pixel format are fixed before Initialize runs, because Initialize reads _pixelFormat
    /// to compute the stride.
    /// </summary>
    public DoubleBufferRenderer(int width = 640, int height = 480)
    {
        _dpiX = 96;
        _dpiY = 96;
        _pixelFormat = PixelFormats.Bgra32;
        Initialize(width, height);
    }

    private void Initialize(int width, int height)
    {
        if (width <= 0) throw new ArgumentException("宽度必须大于0", nameof(width));
        if (height <= 0) throw new ArgumentException("高度必须大于0", nameof(height));

        // 释放旧缓冲区
        _frontBuffer?.Freeze();
        // The old bitmaps are frozen and dropped, not reused, so an element still showing the
        // previous CurrentBuffer keeps the old bitmap until it is given a new one.
        _backBuffer?.Freeze();

        _width = width;
        _height = height;
        _stride = _width * (_pixelFormat.BitsPerPixel / 8);

        // 创建双缓冲
        _frontBuffer = new WriteableBitmap(_width, _height, _dpiX, _dpiY, _pixelFormat, null);
        _backBuffer = new WriteableBitmap(_width, _height, _dpiX, _dpiY, _pixelFormat, null);

        // 初始化为黑色
        ClearBuffer(_frontBuffer);
        ClearBuffer(_backBuffer);
    }

    private unsafe void ClearBuffer(WriteableBitmap? buffer, uint color = 0xFF000000)
    {
        if (buffer == null) return;

        try
        {
            buffer.Lock();
            byte* pixels = (byte*)buffer.BackBuffer;
            // Counts bytes rather than pixels (rows times stride, e.g. 480 * 2560 = 1,228,800),
            // and the loop writes one 32-bit colour every four bytes.
            int totalPixels = buffer.PixelHeight * buffer.BackBufferStride;

            for (int i = 0; i < totalPixels; i += 4)
            {
                *(uint*)(pixels + i) = color;
            }

            // Marks the whole bitmap as changed so WPF copies the new pixels to the display when
            // the bitmap is unlocked.
            buffer.AddDirtyRect(new Int32Rect(0, 0, buffer.PixelWidth, buffer.PixelHeight));
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// 交换缓冲区（前后台切换）
    /// </summary>
    private void SwapBuffer()
    {
        // If a swap is already in progress, this call returns without exchanging, and the freshly
        // written back buffer stays hidden until the next push swaps.
        if (_isSwapping) return;

        lock (_swapLock)
        {
            _isSwapping = true;
            try
            {
                // 安全交换引用
                (_frontBuffer, _backBuffer) = (_backBuffer, _frontBuffer);
            }
            finally
            {
                _isSwapping = false;
            }
        }
    }

    /// <summary>
    /// 接收新视频帧的渲染方法（输入为AVFrame）
    /// </summary>
    /// <param name="frame">FFmpeg解码后的视频帧</param>
    public unsafe void PushingFrame(VideoFrame frame)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        if (_backBuffer == null)
            return;

        // Expects the frame's first data plane to hold packed 4-byte pixels with at least _height
        // rows, and the renderer to already match the frame's size, as RTSPPreview ensures before
        // pushing.
        AVFrame avFrame = frame.Frame;
        _backBuffer.Lock();

        try
        {
            // FFmpeg BGRA/RGBA 视频帧结构体
            // uint8_t *data[AV_NUM_DATA_POINTERS];
            // int linesize[AV_NUM_DATA_POINTERS];
            // 以 AV_PIX_FMT_BGRA 或 AV_PIX_FMT_RGBA 为例：

            byte* srcBuffer = avFrame.data[0];
            byte* dstBuffer = (byte*)_backBuffer.BackBuffer;

            int srcStride = avFrame.linesize[0];
            int dstStride = _backBuffer.BackBufferStride;

            // Copies only the shorter of the two row widths, so neither row is overrun when FFmpeg
            // pads its linesize; a linesize of 5120 and a bitmap stride of 5120 copy 5120 bytes
            // for each of _height rows.
            int bytesToCopy = Math.Min(srcStride, dstStride);
            for (int y = 0; y < _height; y++)
            {
                Buffer.MemoryCopy(srcBuffer + y * srcStride, dstBuffer + y * dstStride, bytesToCopy, bytesToCopy);
            }

            _backBuffer.AddDirtyRect(new Int32Rect(0, 0, _width, _height));
        }
        finally
        {
            _backBuffer.Unlock();
        }

        // Runs after Unlock, so the bitmap that becomes front already holds the complete frame.
        SwapBuffer();
    }

    /// <summary>
    /// 同步接收新视频帧并渲染（RTSP专用）
    /// </summary>
    /// <param name="frameData">原始帧数据（BGRA/RGBA格式）</param>
    /// <param name="format">帧数据格式（默认BGRA32）</param>
    public void PushingFrame(byte[] frameData, PixelFormat? format = null)
    {
        // Unlike the FFmpeg overload, a swap in progress drops the whole frame before anything is
        // written.
        if (_backBuffer == null || _isSwapping)
            return;

        format ??= _pixelFormat;
        // Row size rounded up to whole bytes; at 1280 pixels and 32 bits, (40960 + 7) / 8 = 5120,
        // so a 720-row frame needs at least 3,686,400 bytes.
        int stride = (_width * format.Value.BitsPerPixel + 7) / 8;

        try
        {
            _backBuffer.Lock();

            // A shorter array is skipped without copying, yet the swap below still runs and shows
            // the other buffer's older content.
            if (frameData.Length >= stride * _height)
            {
                // 安全拷贝像素数据到后缓冲（使用传入的bitmap实例）
                Marshal.Copy(
                    frameData,
                    0,
                    _backBuffer.BackBuffer,
                    stride * _height
                );

                _backBuffer.AddDirtyRect(new Int32Rect(0, 0, _width, _height));
            }
        }
        finally
        {
            _backBuffer.Unlock();
        }

        // 交换缓冲
        SwapBuffer();
    }

    /// <summary>
    /// 异步接收新视频帧的方法
    /// </summary>
    /// <param name="frameData">原始帧数据（BGRA/RGBA格式）</param>
    /// <param name="format">帧数据格式（默认BGRA32）</param>
    public async Task PushingFrameAsync(byte[] frameData, PixelFormat? format = null)
    {
        if (_backBuffer == null)
            return;

        // Runs the synchronous overload on the back bitmap's dispatcher thread, where the bitmap
        // may be locked and written; the task completes when that call finishes.
        await _backBuffer.Dispatcher.InvokeAsync(() => PushingFrame(frameData, format));
    }

    /// <summary>
    /// 调整缓冲区尺寸（支持动态切换视频分辨率）
    /// </summary>
    public void Resize(int newWidth, int newHeight)
    {
        // The same size returns without touching the bitmaps; any other size replaces both through
        // Initialize, which blackens them.
        if (newWidth == _width && newHeight == _height)
            return;

        if (newWidth <= 0) throw new ArgumentException("宽度必须大于0", nameof(newWidth));
        if (newHeight <= 0) throw new ArgumentException("高度必须大于0", nameof(newHeight));

        _width = newWidth;
        _height = newHeight;

        Initialize(_width, _height);
    }

    /// <summary>
    /// 清空当前显示的帧内容（黑屏）
    /// </summary>
    public void Clear()
    {
        ClearBuffer(_frontBuffer);
        ClearBuffer(_backBuffer);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Afterwards both fields are null, so every push returns early and CurrentBuffer returns
        // null.
        _frontBuffer?.Freeze();
        _backBuffer?.Freeze();
        _frontBuffer = null;
        _backBuffer = null;
    }
}
