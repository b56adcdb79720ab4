/*
 * Runs the built program as its own dotnet process against a temporary root folder, then checks
 * its exit code, the raw bytes on stdout and the messages on stderr. Run lays out config.json, an
 * optional metricsmonitor.json and a devices folder of WAV files, each listed as a capture device.
 * Wav writes those device files. The facts cover choosing the device and the sample rate, and the
 * paths that end without audio.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// "Line In" only has to occur within the device name "USB Line In" for the tests using this
    /// constant to find that device.
    /// </summary>
    private const string Config = "{ \"audio\": { \"audioDevice\": \"Line In\" } }";

    [Fact]
    public void StreamsTheDeviceNamedInTheArgumentsAsFloatStereo()
    {
        // Mono becomes stereo float: 16384 gives 0.5 twice and -32768 gives -1. So four samples
        // make 4 × 2 channels × 4 bytes = 32 bytes, the amount awaited.
        short[] samples = { 0, 16384, -32768, 32767 };
        // The argument differs in case and keeps its quotes, yet must still select "USB Line In".
        var (code, output, _) = Run(new[] { "8000", "\"line IN\"" }, "{}", null, Wav("USB Line In", 8000, samples), 32);
        Assert.Equal(0, code);
        Assert.Equal(samples.SelectMany(s => new[] { s / 32768f, s / 32768f }), MemoryMarshal.Cast<byte, float>(output).ToArray());
    }

    [Fact]
    public void TakesTheDeviceFromConfigAndTheRateFromMetricsMonitor()
    {
        // 800 samples at 8000 Hz last 0.1 s, which at 16000 Hz is 1600 stereo float frames of 8
        // bytes each.
        var (code, output, _) = Run(new string[0], Config, "{ \"sampleRate\": 16000 }", Wav("USB Line In", 8000, new short[800]), 1600 * 8);
        Assert.Equal(0, code);
        Assert.Equal(1600 * 8, output.Length);
    }

    [Fact]
    public void NamesEveryAvailableDeviceWhenNoneMatches()
    {
        var (_, output, err) = Run(new[] { "48000", "nothing" }, Config, null, folder => { Wav("Mic A", 8000)(folder); Wav("USB Line In", 8000)(folder); });
        Assert.Empty(output);
        Assert.Contains("Device containing 'nothing' NOT FOUND!", err);
        Assert.Contains(" - Mic A", err);
        Assert.Contains(" - USB Line In", err);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(null, "{ \"sampleRate\": 0 }")]
    [InlineData("-48000", null)]
    public void FallsBackTo192000Hz(string rate, string metrics)
    {
        // expected is 0, so Enter goes out at once, yet the format line must still reach stderr.
        var (_, _, err) = Run(rate == null ? new string[0] : new[] { rate }, Config, metrics, Wav("USB Line In", 8000, 0));
        Assert.Contains("[C#] Format: 192000 Hz, 32 Bit, 2 Ch (Float32)", err);
    }

    [Theory]
    [InlineData(null, "config.json NOT FOUND!", 0)]
    [InlineData("{}", "[C#] Error: No Audio Device specified", 0)]
    [InlineData(Config, "[C#] Critical Error initializing WASAPI: ", 1)]
    public void EndsWithoutAudio(string config, string message, int code)
    {
        // The device file is not a WAV, so once a device is configured, starting capture throws
        // and the exit code is 1.
        var (exit, output, err) = Run(new string[0], config, null, folder => File.WriteAllText(Path.Combine(folder, "USB Line In.wav"), "not a wave file"));
        Assert.Equal(code, exit);
        Assert.Empty(output);
        Assert.Contains(message, err);
    }

    // Lays out a root folder with the program's files in bin/, runs it as the host server does and
    // sends Enter once `expected` bytes are on stdout (or the program has ended).
    private static (int Code, byte[] Out, string Err) Run(string[] args, string config, string metrics,
        Action<string> devices, int expected = 0)
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "Program.*").Concat(Directory.GetFiles(AppContext.BaseDirectory, "NAudio*.dll")))
            File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
        if (config != null) File.WriteAllText(Path.Combine(root, "config.json"), config);
        if (metrics != null)
        {
            Directory.CreateDirectory(Path.Combine(root, "plugins_configs"));
            File.WriteAllText(Path.Combine(root, "plugins_configs", "metricsmonitor.json"), metrics);
        }
        devices(Directory.CreateDirectory(Path.Combine(root, "devices")).FullName);

        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(root, "bin", "Program.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["CAPTURE_DEVICES"] = Path.Combine(root, "devices");
        using var process = Process.Start(start);
        var output = new MemoryStream();
        // Both streams are drained concurrently, so neither pipe fills up and blocks the program.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        var err = process.StandardError.ReadToEndAsync();
        var deadline = DateTime.Now.AddSeconds(30);
        while (output.Length < expected && !process.HasExited && DateTime.Now < deadline) Thread.Sleep(10);
        // Writing throws once the program has already ended and closed its input.
        try { process.StandardInput.WriteLine(); } catch (IOException) { }
        process.WaitForExit();
        // Waiting for the copy after exit puts every written byte into output before it is read.
        copy.Wait();
        Directory.Delete(root, true);
        return (process.ExitCode, output.ToArray(), err.Result);
    }

    /// <summary>
    /// Writes 16-bit mono, so a call with no samples leaves a file with a header and no data.
    /// </summary>
    private static Action<string> Wav(string name, int rate, params short[] samples) => folder =>
    {
        using var writer = new WaveFileWriter(Path.Combine(folder, name + ".wav"), new WaveFormat(rate, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
    };
}
