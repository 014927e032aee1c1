using System.Buffers;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace BranoMex.Services.Capture;

/// <summary>
/// Zapisuje podawane klatki BGRA do pliku mp4 (H.264). Kodowanie odbywa się na osobnym
/// wątku, a kolejka jest krótka, żeby wywołujący nigdy nie czekał na zapis.
/// Zmiana rozmiaru klatki zamyka bieżący plik i otwiera nowy.
/// </summary>
public sealed class CanvasRecorder : IDisposable
{
    /// <summary>Nominalna liczba klatek na sekundę w nagłówku strumienia. Znaczniki czasu próbek
    /// pochodzą z zegara, więc rzeczywisty odstęp między klatkami może być zmienny.</summary>
    public const int FramesPerSecond = 15;

    /// <summary>
    /// 10,000,000 / 15 = 666,666 in 100 ns units (about 66.7 ms, integer division). Every sample
    /// gets this nominal duration, whatever the real spacing between frames.
    /// </summary>
    private const long FrameDuration100ns = 10_000_000 / FramesPerSecond;

    /// <summary>
    /// Ticks is the Stopwatch timestamp taken in Submit, so the sample time reflects when the frame
    /// was handed over, not when it was encoded.
    /// </summary>
    private sealed record Picture(byte[] Bgra, int Width, int Height, long Ticks);

    private string _directory = "";
    private BlockingCollection<Picture>? _queue;
    private Thread? _worker;
    /// <summary>
    /// Static so that MFStartup runs once per process, however many recorders exist.
    /// </summary>
    private static bool _mfStarted;

    public bool IsRecording => _queue != null;
    public string? OutputPath { get; private set; }

    /// <summary>Zgłaszane z wątku kodującego, gdy zapis się nie powiedzie; argumentem jest
    /// zlokalizowany komunikat błędu.</summary>
    public event Action<string>? Failed;

    public void Begin(string outputDirectory)
    {
        // A second Begin first ends the previous file and worker before the new queue replaces the
        // old one.
        Stop();
        Directory.CreateDirectory(outputDirectory);
        _directory = outputDirectory;
        // Capacity 2 with TryAdd in Submit means that when encoding falls behind, frames are
        // dropped rather than the caller blocking.
        _queue = new BlockingCollection<Picture>(boundedCapacity: 2);
        // The worker captures this local queue, not the field, so it keeps draining its own queue
        // after _queue is cleared or replaced.
        var queue = _queue;
        _worker = new Thread(() => Run(queue))
        {
            IsBackground = true,
            Name = "CanvasRecorder"
        };
        _worker.Start();
    }

    /// <summary>Zwraca false, gdy nagrywanie nie trwa albo kolejka jest pełna — wywołujący
    /// nie jest wtedy wstrzymywany.</summary>
    public bool Submit(byte[] bgra, int width, int height)
    {
        // Local copy, because Stop or a failing worker can set _queue to null at any moment.
        var q = _queue;
        if (q == null) return false;
        try
        {
            // On true, the recorder owns bgra: Write returns it to ArrayPool<byte>.Shared. It must
            // therefore be rented from that pool and left untouched afterwards. On false, the
            // caller keeps it.
            return q.TryAdd(new Picture(bgra, width, height, Stopwatch.GetTimestamp()));
        }
        catch (InvalidOperationException)
        {
            // TryAdd throws once CompleteAdding has run, which happens when Stop or the failing
            // worker closed the queue after the null check.
            return false;  // już zakończona
        }
    }

    public void Stop()
    {
        var q = _queue;
        if (q == null) return;
        // Cleared before completing, so IsRecording turns false and new Submit calls are refused
        // first.
        _queue = null;
        // The worker's consuming loop drains the remaining pictures, ends, and finalizes the file.
        q.CompleteAdding();
        // Waits at most 10 s for finalization; the queue is disposed either way.
        _worker?.Join(TimeSpan.FromSeconds(10));
        _worker = null;
        q.Dispose();
    }

    private void Run(BlockingCollection<Picture> queue)
    {
        IMFSinkWriter? writer = null;
        int stream = -1;
        int width = 0, height = 0;
        long zeroTicks = 0;
        try
        {
            foreach (var picture in queue.GetConsumingEnumerable())
            {
                // Each file has one fixed frame size, so the first picture or a size change opens
                // a new file.
                if (writer == null || picture.Width != width || picture.Height != height)
                {
                    Finish(ref writer);
                    width = picture.Width;
                    height = picture.Height;
                    writer = Open(width, height, out stream);
                    // Czas próbek liczony jest od pierwszej klatki danego pliku.
                    zeroTicks = picture.Ticks;
                }
                // Stopwatch ticks converted to 100 ns units, multiplying before dividing to keep
                // precision. Example: Frequency 10,000,000 and 1.5 s elapsed gives 15,000,000 ×
                // 10,000,000 / 10,000,000 = 15,000,000.
                var sampleTime = (picture.Ticks - zeroTicks) * 10_000_000L / Stopwatch.Frequency;
                Write(writer, stream, picture, sampleTime);
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("Recording", $"canvas recording failed: {ex.GetType().Name} {ex.Message}");
            Failed?.Invoke(Localization.Instance.T("Recording_Error_WriteFailed"));
            // Makes Submit return false and IsRecording report false after a failure. A later
            // Begin's queue, which replaced this worker's after a timed-out Stop, stays.
            Interlocked.CompareExchange(ref _queue, null, queue);
            // Closing the queue makes later TryAdd calls throw, so they are refused. Stop may
            // already have disposed it.
            try { queue.CompleteAdding(); } catch (ObjectDisposedException) { }
        }
        finally
        {
            // Runs on both normal end and failure, so whatever was written gets finalized.
            Finish(ref writer);
        }
    }

    private IMFSinkWriter Open(int width, int height, out int stream)
    {
        EnsureMFStarted();
        // Local time to the second. A second file within the same second (for example after a
        // resize) gets milliseconds added.
        OutputPath = Path.Combine(_directory, $"BranoMex-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        if (File.Exists(OutputPath))
            OutputPath = Path.Combine(_directory, $"BranoMex-{DateTime.Now:yyyyMMdd-HHmmss-fff}.mp4");
        using var attributes = MediaFactory.MFCreateAttributes(2);
        // Pozwala sink writerowi użyć sprzętowego kodera, jeśli jest dostępny.
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, true);
        var writer = MediaFactory.MFCreateSinkWriterFromURL(OutputPath, null, attributes);
        try
        {
            using var output = MediaFactory.MFCreateMediaType();
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)BitrateFor(width, height));
            output.Set(MediaTypeAttributeKeys.FrameSize, PackSize(width, height));
            output.Set(MediaTypeAttributeKeys.FrameRate, PackSize(FramesPerSecond, 1));
            output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            output.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackSize(1, 1));
            stream = writer.AddStream(output);

            using var input = MediaFactory.MFCreateMediaType();
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            input.Set(MediaTypeAttributeKeys.FrameSize, PackSize(width, height));
            input.Set(MediaTypeAttributeKeys.FrameRate, PackSize(FramesPerSecond, 1));
            input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackSize(1, 1));
            // Input is RGB32, which is BGRA byte order in memory; the sink writer must bridge it to
            // the H.264 output type.
            writer.SetInputMediaType(stream, input, null);
            // Must follow all AddStream and SetInputMediaType calls.
            writer.BeginWriting();
            DebugLog.Write("Recording", $"canvas recording to {OutputPath} at {width}x{height}");
            return writer;
        }
        catch
        {
            // A writer that could not start is released, so its file and COM object do not stay
            // open.
            writer.Dispose();
            throw;
        }
    }

    private static void Write(IMFSinkWriter writer, int stream, Picture picture, long sampleTime100ns)
    {
        // 4 bytes per pixel. Bgra must hold at least Width × Height × 4 bytes with no row padding.
        int size = picture.Width * picture.Height * 4;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(size);
        buffer.Lock(out nint dest, out _, out _);
        // Piksele przychodzą od góry, a bufor RGB32 jest zapisywany od dołu — odwracamy kolejność wierszy.
        int rowBytes = picture.Width * 4;
        for (int y = 0; y < picture.Height; y++)
            Marshal.Copy(picture.Bgra, y * rowBytes, dest + (picture.Height - 1 - y) * rowBytes, rowBytes);
        buffer.Unlock();
        // The pixels are already copied into the Media Foundation buffer, so the pooled array goes
        // back here. Nothing may read picture.Bgra after this.
        ArrayPool<byte>.Shared.Return(picture.Bgra);
        // Without setting the length, the buffer counts as holding no data.
        buffer.CurrentLength = size;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = sampleTime100ns;
        sample.SampleDuration = FrameDuration100ns;
        writer.WriteSample(stream, sample);
    }

    private static void Finish(ref IMFSinkWriter? writer)
    {
        if (writer == null) return;
        try
        {
            // Finalize completes the mp4 file. A failure is only logged, so Dispose still runs and
            // the next file can open.
            writer.Finalize();
        }
        catch (Exception ex)
        {
            DebugLog.Write("Recording", $"canvas Finalize failed: {ex.GetType().Name} {ex.Message}");
        }
        writer.Dispose();
        writer = null;
    }

    private static int BitrateFor(int width, int height)
        => (int)Math.Clamp((long)width * height * 15 / 10, 1_000_000, 12_000_000);

    private static void EnsureMFStarted()
    {
        if (_mfStarted) return;
        // CheckError throws on failure, leaving _mfStarted false so the next Open tries again.
        MediaFactory.MFStartup(true).CheckError();
        _mfStarted = true;
    }

    /// <summary>
    /// Two 32-bit values in one UINT64, first value in the high half. 1920×1080 →
    /// 0x00000780_00000438.
    /// </summary>
    private static ulong PackSize(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    public void Dispose() => Stop();
}
