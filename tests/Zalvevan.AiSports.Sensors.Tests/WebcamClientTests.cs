using Xunit;
using Zalvevan.AiSports.Sensors.Abstractions;

namespace Zalvevan.AiSports.Sensors.Tests;

public class WebcamClientTests
{
    [Theory]
    [InlineData("camera.local", "admin", "p@ss:w/rd", 8554u, "rtsp://admin:p%40ss%3Aw%2Frd@camera.local:8554/")]
    [InlineData("camera.local", null, null, 554u, "rtsp://camera.local:554/")]
    public void CreateRTSP_BuildsTheStreamAddress(string host, string? userName, string? password, uint port, string url)
    {
        Assert.Equal(url, WebcamClient.CreateRTSP(host, userName, password, port).Url);
    }
}
