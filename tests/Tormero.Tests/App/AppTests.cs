using System.Globalization;
using Tormero.App;
using Tormero.App.Ui;
using Tormero.Core.Support;

namespace Tormero.Tests.App;

public class AppTests
{
    [Fact]
    public void ShownTextIsWholeFromTenAndOneDecimalBelow()
    {
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("54", new Shown("CPU", 54.3, "°C", false).Text);
            Assert.Equal("4200", new Shown("Clock", 4200.4, "MHz", false).Text);
            Assert.Equal("7.5", new Shown("Load", 7.46, "%", false).Text);
            Assert.Equal("-", new Shown("Fan", double.NaN, "rpm", false).Text);
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void AlertCooldownLetsOneAlertPerSensorThroughPerWindow()
    {
        var gate = new AlertCooldown();
        var t = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var window = TimeSpan.FromMinutes(15);
        Assert.True(gate.Admit("cpu.temp", t, window));
        Assert.False(gate.Admit("cpu.temp", t.AddMinutes(14), window));
        Assert.True(gate.Admit("gpu.temp", t.AddMinutes(14), window));
        Assert.True(gate.Admit("cpu.temp", t.AddMinutes(15), window));
        gate.Clear();
        Assert.True(gate.Admit("cpu.temp", t.AddMinutes(16), window));
    }

    [Fact]
    public void PickedFilesTakeSixPicturesOrDocumentsOfEightMegabytesAtMost()
    {
        Assert.Null(PickedFiles.Refusal("screen.PNG", SupportClient.MaxFileBytes, 5));
        Assert.Contains("6 files", PickedFiles.Refusal("seventh.txt", 10, 6));
        Assert.Contains("pictures", PickedFiles.Refusal("setup.exe", 10, 0));
        Assert.Contains("8 MB", PickedFiles.Refusal("dump.log", SupportClient.MaxFileBytes + 1, 0));
    }

    [Fact]
    public void SupportTextNamesStatesSizesAndEveryProblemCode()
    {
        Assert.Equal(3, Enum.GetValues<SupportState>().Select(SupportText.StateText).Distinct().Count());
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("900 bytes", SupportText.Size(900));
            Assert.Equal("1.5 KB", SupportText.Size(1536));
            Assert.Equal("3.4 MB", SupportText.Size(3_565_158));
        }
        finally { CultureInfo.CurrentCulture = before; }
        var codes = new[] { "offline", "toomany", "refused", "gone", "kind", "failed" };
        var texts = codes.Select(SupportText.ProblemText).ToList();
        Assert.Equal(codes.Length, texts.Distinct().Count());
        Assert.DoesNotContain(texts, t => t.StartsWith("Something went wrong", StringComparison.Ordinal));
        Assert.Contains("weird", SupportText.ProblemText("weird"));
    }

    [Fact]
    public void SecondStartAsksTheFirstToShow()
    {
        var pipe = "TormeroApp.Test." + Guid.NewGuid().ToString("N")[..8];
        Assert.False(SingleInstance.AskToShow(pipe));
        using var shown = new ManualResetEventSlim();
        SingleInstance.Listen(pipe, shown.Set);
        Assert.True(SingleInstance.AskToShow(pipe));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(5)));
    }
}
