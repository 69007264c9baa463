// 替代品（stub）：代替 NuGet 包 FFmpeg.AutoGen.Bindings.DynamicallyLoaded（此处的包源不提供）。
// 只含本项目调用的成员：按 FFmpeg.AutoGen.Abstractions 9.0.1.1 对应的主版本号加载
// avutil、avcodec、avformat、swscale 四个共享库，并把它们导出的函数填入 vectors 函数表。
using FFmpeg.AutoGen.Abstractions;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen.Bindings.DynamicallyLoaded;

public static class DynamicallyLoadedBindings
{
    /// <summary>
    /// FFmpeg 共享库所在目录，为空时按系统默认顺序查找
    /// </summary>
    public static string LibrariesPath { get; set; } = string.Empty;

    /// <summary>
    /// 加载 FFmpeg 共享库并填充 vectors 中的函数
    /// </summary>
    /// <exception cref="DllNotFoundException">缺少某个共享库</exception>
    public static void Initialize()
    {
        IntPtr[] libraries =
        {
            Load("avutil", ffmpeg.LIBAVUTIL_VERSION_MAJOR),
            Load("avcodec", ffmpeg.LIBAVCODEC_VERSION_MAJOR),
            Load("avformat", ffmpeg.LIBAVFORMAT_VERSION_MAJOR),
            Load("swscale", ffmpeg.LIBSWSCALE_VERSION_MAJOR)
        };

        foreach (FieldInfo field in typeof(vectors).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            foreach (IntPtr library in libraries)
            {
                if (NativeLibrary.TryGetExport(library, field.Name, out IntPtr address))
                {
                    field.SetValue(null, Marshal.GetDelegateForFunctionPointer(address, field.FieldType));
                    break;
                }
            }
        }
    }

    private static IntPtr Load(string name, int major)
    {
        string fileName = OperatingSystem.IsWindows() ? $"{name}-{major}.dll" : $"lib{name}.so.{major}";
        string path = Path.Combine(LibrariesPath, fileName);

        if (!NativeLibrary.TryLoad(path, out IntPtr library))
        {
            throw new DllNotFoundException($"找不到 FFmpeg 共享库：{path}");
        }

        return library;
    }
}
