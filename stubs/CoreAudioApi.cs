// Stand-in for the Windows WASAPI capture endpoints that this machine lacks; built only where the OS is
// not Windows (on Windows the real NAudio package serves). Each *.wav file in the folder named by the
// environment variable CAPTURE_DEVICES is one active capture device, named after the file.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Capture }

    public enum DeviceState { Active }

    public class MMDevice
    {
        internal string FilePath { get; }

        public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);

        internal MMDevice(string filePath) => FilePath = filePath;
    }

    public class MMDeviceEnumerator
    {
        // The files are all active capture devices, in name order; no variable or no folder: none.
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            string folder = Environment.GetEnvironmentVariable("CAPTURE_DEVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<MMDevice>();
            return Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).Select(f => new MMDevice(f)).ToList();
        }
    }

    public class WasapiCapture : IWaveIn
    {
        private readonly MMDevice device;
        private readonly int bufferMilliseconds;
        private volatile bool stopping;

        public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
        {
            device = captureDevice;
            bufferMilliseconds = audioBufferMillisecondsLength;
        }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        // Opens the device's file (a file that is not a WAV throws here, as a device that fails to start)
        // and converts it to the WaveFormat that was set: stereo, its sample rate, IEEE float.
        public void StartRecording()
        {
            var reader = new WaveFileReader(device.FilePath);
            ISampleProvider samples = reader.ToSampleProvider();
            if (samples.WaveFormat.Channels == 1) samples = samples.ToStereo();
            if (samples.WaveFormat.SampleRate != WaveFormat.SampleRate) samples = new WdlResamplingSampleProvider(samples, WaveFormat.SampleRate);
            new Thread(() => Capture(reader, samples.ToWaveProvider())).Start();
        }

        // Delivers a chunk of about bufferMilliseconds each period, nothing after the file's end, and
        // raises RecordingStopped once StopRecording was called.
        private void Capture(WaveFileReader reader, IWaveProvider output)
        {
            var buffer = new byte[WaveFormat.SampleRate * bufferMilliseconds / 1000 * output.WaveFormat.BlockAlign];
            while (!stopping)
            {
                int read = output.Read(buffer, 0, buffer.Length);
                if (read > 0) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                Thread.Sleep(bufferMilliseconds);
            }
            reader.Dispose();
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void StopRecording() => stopping = true;

        public void Dispose() => StopRecording();
    }
}
