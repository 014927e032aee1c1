/*
 * A WPF window that shows one remote host's screen and forwards local keyboard, mouse, wheel, chat
 * and drawing input to that host as WsMessages. Binary packets arrive on the socket's read thread
 * in Ws_BinaryReceived. QueueRenderItem queues them under _frameLock and posts at most one
 * DrainPending to the dispatcher, which decodes JPEG keyframes, JPEG patches or H.264 data into a
 * WriteableBitmap canvas. Counters kept under the same lock feed a one-second stats overlay and a
 * two-second loss report, and the loss report, together with ping round-trip times, sets the
 * connection-quality dot. Stall, peer-timeout and ping timers watch the link, and
 * ShowSessionEndedBanner ends the session once and greys the last frame. The first codec seen
 * decides whether recording passes H.264 through or samples the canvas, and the Closed handler
 * stops every timer and unsubscribes from the socket events.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using BranoMex.Models;
using BranoMex.Services;
using BranoMex.Services.Capture;

namespace BranoMex;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// The same limit is applied to JPEG sizes, patch framebuffer sizes and decoded H.264 sizes
    /// before any pixel buffer is sized from them.
    /// </summary>
    private const int MaxDimension = 16_384; // 16 384×16 384 px of BGRA ≈ 1 GB — anything larger is hostile or buggy
    /// <summary>
    /// QueueRenderItem compares this with the whole _pending count, so queued config and JPEG items
    /// count toward the limit as well as deltas.
    /// </summary>
    private const int MaxPendingH264 = 120; // ~2 s at 60 fps of un-decoded inter-frames before giving up and requesting a keyframe
    /// <summary>
    /// MinValue makes the first RequestKeyframeIfDue call always send, because the gap from
    /// MinValue is far larger than the throttle.
    /// </summary>
    private DateTime _lastKeyframeRequestUtc = DateTime.MinValue;
    /// <summary>
    /// Minimum gap between RequestKeyframe messages. For example, failures at 0 ms, 100 ms and 600
    /// ms send requests only at 0 ms and 600 ms.
    /// </summary>
    private static readonly TimeSpan KeyframeRequestThrottle = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// While true, QueueRenderItem drops every H.264 delta without queuing it. Only an H.264 IDR
    /// reaching QueueRenderItem clears it, and both reads and writes happen under _frameLock.
    /// </summary>
    private bool _h264NeedsSync;
    /// <summary>
    /// Static, so the duplicate suppression for decoder diagnostics is shared by every viewer
    /// window in the process.
    /// </summary>
    private static string _lastDecoderDiagnostic = string.Empty;
    private static DateTime _lastDecoderDiagnosticUtc = DateTime.MinValue;
    /// <summary>
    /// An identical diagnostic message repeated within this interval is not logged again.
    /// </summary>
    private static readonly TimeSpan DiagnosticsRepeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used once the host has answered a SessionPong. Until then the longer legacy interval
    /// applies.
    /// </summary>
    private static readonly TimeSpan PeerTimeoutWithHeartbeat = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PeerTimeoutLegacy = TimeSpan.FromSeconds(45);

    // WebSocket ReadLoop is per-connection; events stay subscribed after this window opens (chat, main bus reconnect, etc.). Unsubscribe on Closed only.
    private readonly WebSocketManager _ws;
    /// <summary>
    /// Every outgoing message targets this id, and incoming messages are acted on only when FromId
    /// equals it.
    /// </summary>
    private readonly string _hostId;
    /// <summary>
    /// Installed in the constructor and disposed in the Closed handler.
    /// </summary>
    private readonly LowLevelKeyboardHook _keyboardHook = new();
    private ClipboardFileTransfer? _clipboardTransfer;
    /// <summary>
    /// Created with a send callback that does nothing, so this window uses it only to play audio
    /// received from the host.
    /// </summary>
    private readonly AudioService _audio;

    // Frame-slot handoff: ReadLoop used to queue one Dispatcher.BeginInvoke per binary packet. Under load those
    // accumulate faster than WPF can render. Now we just append to _pending and schedule at most one drain,
    // so the dispatcher holds at most one render callback regardless of how fast packets arrive.
    private enum RenderKind { JpegKeyframe, JpegPatch, H264Config, H264Key, H264Delta }
    /// <summary>
    /// One received render packet. Width and Height come from the binary header, and Payload is a
    /// private copy of the bytes after the header.
    /// </summary>
    private sealed class RenderItem
    {
        public RenderKind Kind;
        public int Width, Height;
        /// <summary>
        /// Defaults to an empty array, so code reading Payload.Length never sees null.
        /// </summary>
        public byte[] Payload = Array.Empty<byte>();
    }
    /// <summary>
    /// Guards _pending, _renderQueued, the stats and loss counters, _h264NeedsSync and the
    /// keyframe-request timestamp, all of which are touched from both the socket thread and the UI
    /// thread.
    /// </summary>
    private readonly object _frameLock = new();
    /// <summary>
    /// Render items received since the last drain. DrainPending swaps the whole list out in one
    /// step.
    /// </summary>
    private readonly List<RenderItem> _pending = new();
    /// <summary>
    /// True from the moment a DrainPending is posted until that drain takes the list. While it is
    /// set, further packets only append.
    /// </summary>
    private bool _renderQueued;
    /// <summary>
    /// Replaced by EnsureCanvas whenever the incoming frame size changes, and otherwise reused so
    /// that patches draw onto the previous picture.
    /// </summary>
    private WriteableBitmap? _canvas;
    private bool _statsVisible;
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Stays false until the first frame is queued. Until then the stats label shows "no data yet"
    /// rather than a codec.
    /// </summary>
    private bool _anyPacketReceived;
    /// <summary>
    /// _statFrames through _statKeyframes are per-second counters, read and zeroed together by
    /// UpdateStatsOverlay under _frameLock.
    /// </summary>
    private int _statFrames;
    private long _statBytes;
    private double _statDecodeMsSum;
    private int _statDropped;
    private int _statKeyframes;
    /// <summary>
    /// The loss counters are read and zeroed every two seconds by the _lossReportTimer handler.
    /// </summary>
    private int _lossReportDropped;
    private int _lossReportTotal;
    private readonly DispatcherTimer _lossReportTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Written only on the UI thread by ApplyRenderItem, and used only to choose the codec label in
    /// the stats overlay.
    /// </summary>
    private RenderKind? _lastFrameKind;
    /// <summary>
    /// Created lazily on the first H.264 config or frame, and disposed on Closed.
    /// </summary>
    private IH264Decoder? _h264Decoder;
    /// <summary>
    /// Static, so H264Decoder.Diagnostics is assigned once per process no matter how many windows
    /// create decoders.
    /// </summary>
    private static bool _decoderDiagnosticsWired;

    // Started/stopped by the Record button. An H.264 stream is passed through into the recorder;
    // on a canvas-fed stream (JPEG) a second recorder samples the canvas instead —
    // recording must stay usable at any quality.
    private readonly SessionRecorder _recorder = new();
    /// <summary>
    /// Fed from timer snapshots of _canvas when the stream is not H.264.
    /// </summary>
    private readonly CanvasRecorder _canvasRecorder = new();
    /// <summary>
    /// Created on the first canvas recording and then reused for each later recording.
    /// </summary>
    private DispatcherTimer? _canvasSampleTimer;
    /// <summary>
    /// The initializer is overwritten by the constructor argument.
    /// </summary>
    private readonly bool _allowRecording = true;
    private readonly DateTime _sessionStartedUtc = DateTime.UtcNow;
    /// <summary>
    /// Set once when the session ends, so the stats overlay stops counting session time after that.
    /// </summary>
    private TimeSpan? _sessionDurationFinal;

    /// <summary>
    /// Clamped to the range 20 to 100 in the constructor. It becomes the slider maximum.
    /// </summary>
    private readonly int _maxQuality;
    private const int MinQuality = 20;
    private readonly DispatcherTimer _proToastTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Applied both to chat text received from the host and to text sent by this viewer.
    /// </summary>
    private const int MaxChatMessageLength = 2_000;
    private readonly ObservableCollection<string> _chatMessages = new();
    /// <summary>
    /// Pixel size of the current canvas. Mouse-to-host mapping and scroll-mode sizing both depend
    /// on it, and it stays 0 until the first frame.
    /// </summary>
    private int _frameWidth;
    private int _frameHeight;
    private bool _drawModeActive;

    // Draw strokes accumulate viewer→host points: holding the left button down on the remote
    // image draws a transient red line that is removed again after a while.
    private bool _drawing;
    /// <summary>
    /// Sent with every DrawStroke batch of the stroke in progress, so the host can join batches
    /// into one line.
    /// </summary>
    private int _currentStrokeId;
    /// <summary>
    /// Increases with each new stroke, starting at 1.
    /// </summary>
    private int _nextStrokeId = 1;
    private Polyline? _localStrokeLine;
    private const string DrawStrokeColor = "#FF3B30"; // system red; distinct from chat accents
    /// <summary>
    /// Flat list of alternating relative x and y values in the range 0 to 1, for example 0.5, 0.25,
    /// 0.51, 0.26. It is emptied each time a batch is sent.
    /// </summary>
    private readonly List<double> _pendingStrokePoints = new();
    /// <summary>
    /// While a stroke is being drawn, the points gathered so far are sent every 40 ms instead of
    /// once per mouse move.
    /// </summary>
    private readonly DispatcherTimer _drawFlushTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Set by a LocalActivity message and cleared by _lockTimer 1.5 s after the last one, so local
    /// use on the host briefly blocks forwarded input.
    /// </summary>
    private bool _inputLocked;
    /// <summary>
    /// Mirrors the host's ViewerInputBlocked flag. Only another such message changes it.
    /// </summary>
    private bool _hostBlockedInput;
    private readonly DispatcherTimer _lockTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    private readonly DispatcherTimer _timeWarningTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Stays default until the first ping is sent, and no round-trip time is computed while it is
    /// default.
    /// </summary>
    private DateTime _lastPingSentUtc;
    /// <summary>
    /// Stays null until the first SessionPong, and RefreshConnectionQuality treats null as having
    /// no RTT sample.
    /// </summary>
    private double? _lastRttMs;
    private bool _isFullscreen;
    /// <summary>
    /// Set when Escape leaves fullscreen, so that the matching key-up is swallowed instead of
    /// reaching the host.
    /// </summary>
    private bool _escapeConsumedForFullscreenExit;
    /// <summary>
    /// The state, style and resize mode to restore when fullscreen is left.
    /// </summary>
    private WindowState _preFullscreenState;
    private WindowStyle _preFullscreenStyle;
    private ResizeMode _preFullscreenResizeMode;
    private enum DisplayMode { Fit, Actual, Zoom }
    private DisplayMode _displayMode = DisplayMode.Fit;
    /// <summary>
    /// Changed in steps of ZoomStep within the range MinZoom to MaxZoom. Only Zoom mode applies it.
    /// </summary>
    private double _zoomLevel = 1.0;
    private const double ZoomStep = 0.25;
    private const double MinZoom = 0.25;
    private const double MaxZoom = 4.0;
    /// <summary>
    /// Restarted by every drain that has a canvas. If it fires after 3 s without frames, it shows
    /// the waiting-for-image overlay and marks the video as stalled.
    /// </summary>
    private readonly DispatcherTimer _videoStallTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// While true and the session is still active, the connection quality is forced to Poor.
    /// </summary>
    private bool _videoStalled;

    // Safety net so a silently dead transport or a host that stopped sending heartbeats
    // can never leave the session open forever. The Disconnect handler on WebSocketManager
    // reaches this window when the connection itself drops; this timer catches the case
    // where the connection stays alive but the host app no longer responds (crash without
    // running OnHostDisconnected, half-open TCP, etc.) — fired when no signal of any kind
    // has been received from the host for ~3 × the host's heartbeat interval.
    private readonly DispatcherTimer _peerTimeout = new() { Interval = PeerTimeoutLegacy };
    /// <summary>
    /// Set on the first SessionPong. It switches _peerTimeout from the legacy interval to the
    /// shorter heartbeat interval.
    /// </summary>
    private bool _peerSupportsHeartbeat;
    /// <summary>
    /// Never reset once true. It suppresses input, drops render items in DrainPending, stops
    /// quality sends and blocks a second end-of-session banner.
    /// </summary>
    private bool _sessionEnded;
    /// <summary>
    /// Every tick sends a SessionPing. The pong both measures RTT and keeps _peerTimeout from
    /// firing.
    /// </summary>
    private readonly DispatcherTimer _pingTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Average decode time per frame, in ms, above which the stats overlay adds a warning sign.
    /// </summary>
    private const double DecodeMsWarningThreshold = 8.0;
    /// <summary>
    /// Volatile because Ws_BinaryReceived reads it on the socket thread, while the mute button
    /// toggles it on the UI thread.
    /// </summary>
    private volatile bool _audioMuted;
    /// <summary>
    /// Debounces slider changes made without dragging: a QualityChange goes out 250 ms after the
    /// last change.
    /// </summary>
    private readonly DispatcherTimer _qualitySendTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Starts at -1 so that the first SendQualityAsync always sends, whatever the slider shows.
    /// </summary>
    private int _lastSentQuality = -1;
    /// <summary>
    /// Stays null until the first counted frame. UpdateRecordAvailability then sets it, and it
    /// decides which recorder StartRecording uses.
    /// </summary>
    private bool? _streamIsH264;
    /// <summary>
    /// Ensures that auto-record starts at most once per window, even if the codec changes later.
    /// </summary>
    private bool _autoRecordStarted;
    /// <summary>
    /// Mouse position and toolbar offset captured when a drag starts. Each move adds the mouse
    /// delta to the saved offset.
    /// </summary>
    private Point _toolbarDragStart;
    private double _toolbarDragOriginX;
    private double _toolbarDragOriginY;
    private bool _toolbarDragging;

    // Wire layout is shared with the host: [0..11] = type, width, height (little-endian);
    // see BinaryProtocol for the type bytes.
    // Dimensions are checked here before they reach WriteableBitmap's constructor, which throws on zero or negative sizes.
    private static byte[]? DecodeJpegToBgra(byte[] jpeg, out int width, out int height)
    {
        // Zeroed first, so every failure path reports a 0×0 size together with the null result.
        width = height = 0;
        try
        {
            // The first pass creates the frame with delayed creation and no cache, which reads the
            // size from the header. Oversized images are rejected before the OnLoad decode below
            // allocates their pixels.
            using (var headerStream = new MemoryStream(jpeg))
            {
                var frame = BitmapFrame.Create(headerStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || frame.PixelWidth > MaxDimension || frame.PixelHeight > MaxDimension)
                    return null;
            }

            // A fresh stream is needed because the header pass disposed its own.
            using var stream = new MemoryStream(jpeg);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Checked again because a full decode is not guaranteed to report the same size as the
            // header pass.
            if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0 || bitmap.PixelWidth > MaxDimension || bitmap.PixelHeight > MaxDimension)
                return null;

            BitmapSource converted = bitmap;
            // Converts to Bgra32 when needed, because the canvas and every WritePixels call assume
            // 4 bytes per pixel in that order.
            if (bitmap.Format != PixelFormats.Bgra32)
                converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            converted.Freeze();

            width = converted.PixelWidth;
            height = converted.PixelHeight;
            if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension)
                return null;

            // Stride is 4 bytes per pixel. For example, 1920×1080 gives 7,680 bytes per row and
            // 8,294,400 bytes in total, and the 16,384 limit keeps the product below int.MaxValue.
            int stride = width * 4;
            var pixels = new byte[stride * height];
            converted.CopyPixels(pixels, stride, 0);
            return pixels;
        }
        catch
        {
            // Any decode or format exception turns into null. Callers skip the frame and leave the
            // canvas as it was.
            return null;
        }
    }

    /// <summary>
    /// Payload layout: an int32 count, then for each rectangle five int32 values (x, y, w, h, len)
    /// followed by len bytes of JPEG. Any bad field rejects the whole patch with null, so a partly
    /// valid patch is never drawn.
    /// </summary>
    private static List<(Int32Rect Rect, byte[] Pixels)>? ParsePatch(ReadOnlySpan<byte> payload, int fullW, int fullH)
    {
        // Reject obviously wrong framebuffer sizes up front.
        if (fullW <= 0 || fullH <= 0 || fullW > MaxDimension || fullH > MaxDimension || payload.Length < 4)
            return null;

        int p = 0;
        int count = ReadInt(payload, ref p);
        // The count cap bounds the list preallocation when a corrupt count arrives.
        if (count < 0 || count > 20_000) return null;
        var result = new List<(Int32Rect, byte[])>(count);
        for (int i = 0; i < count; i++)
        {
            // Each rectangle needs 20 header bytes, checked before the five reads so that ReadInt
            // never slices past the end.
            if (p + 20 > payload.Length) return null;
            int x = ReadInt(payload, ref p);
            int y = ReadInt(payload, ref p);
            int w = ReadInt(payload, ref p);
            int h = ReadInt(payload, ref p);
            int len = ReadInt(payload, ref p);
            // The long casts prevent overflow in the sum. For example, with fullW 1920, x 1900 and
            // w 32 the sum is 1932, which is above 1920, so the patch is rejected.
            if (w <= 0 || h <= 0 || x < 0 || y < 0 || (long)x + w > fullW || (long)y + h > fullH) return null;
            // Rejects negative lengths and lengths reaching past the payload. The long sum keeps a
            // huge len from wrapping around.
            if (len < 0 || (long)p + len > payload.Length) return null;
            var jpeg = payload.Slice(p, len).ToArray();
            p += len;
            var pixels = DecodeJpegToBgra(jpeg, out int dw, out int dh);
            // The decoded JPEG must exactly match the size declared for its rectangle. Otherwise
            // WritePixels would receive a buffer of the wrong size.
            if (pixels == null || dw != w || dh != h) return null;
            result.Add((new Int32Rect(x, y, w, h), pixels));
        }
        return result;
    }

    /// <summary>
    /// Reads a little-endian int32 at p and advances p by 4. Slice throws when fewer than 4 bytes
    /// remain, so callers check the length first.
    /// </summary>
    private static int ReadInt(ReadOnlySpan<byte> s, ref int p)
    {
        int v = BinaryPrimitives.ReadInt32LittleEndian(s.Slice(p, 4));
        p += 4;
        return v;
    }

    /// <summary>
    /// Runs on the socket read thread. It decides under _frameLock whether the item is kept,
    /// dropped or makes older items redundant, and it updates every counter in the same critical
    /// section.
    /// </summary>
    private void QueueRenderItem(RenderItem item, int bytes)
    {
        bool postDrain;
        lock (_frameLock)
        {
            if (IsSyncPoint(item.Kind))
            {
                // A sync point (JPEG keyframe or H.264 IDR) makes every older frame redundant; an
                // H.264 config sent just before the IDR stays, as the decoder and recorder need it.
                int discarded = _pending.RemoveAll(p => p.Kind != RenderKind.H264Config);
                _statDropped += discarded;
                _lossReportDropped += discarded;
                // Only an H.264 IDR clears the resync flag. A JPEG keyframe leaves it as it is.
                if (item.Kind == RenderKind.H264Key) _h264NeedsSync = false;
            }
            else if (item.Kind == RenderKind.H264Delta)
            {
                // Dropped deltas count toward the loss total here, because unlike queued items
                // they never reach the increment further down.
                if (_h264NeedsSync)
                {
                    // Decoder can't yield coherent frames until the next IDR — don't feed garbage and don't
                    // flood the channel with RequestKeyframe messages on every packet past the breakage.
                    _statDropped++;
                    _lossReportDropped++;
                    _lossReportTotal++;
                    return;
                }
                if (_pending.Count >= MaxPendingH264)
                {
                    // The decoder is falling behind (renderer starved, queue overflowing). Drop this delta,
                    // remember we're broken so the next deltas don't queue uselessly, and ask for a fresh IDR
                    // so the picture recovers instead of waiting for the next scheduled GOP boundary.
                    _statDropped++;
                    _lossReportDropped++;
                    _lossReportTotal++;
                    _h264NeedsSync = true;
                    // Called while holding _frameLock, which is what that method's throttle
                    // timestamp requires.
                    RequestKeyframeIfDue();
                    return;
                }
            }
            // postDrain is true only when no drain is outstanding. For example, ten packets
            // arriving before the dispatcher runs produce a single BeginInvoke.
            _pending.Add(item);
            postDrain = !_renderQueued;
            if (postDrain)
                _renderQueued = true;
            _anyPacketReceived = true;
            _statFrames++;
            _statBytes += bytes;
            // The total counts every item offered, accepted or dropped. For example, 3 dropped out
            // of 60 gives a loss rate of 0.05, which the quality dot shows as Poor.
            _lossReportTotal++;
            if (IsSyncPoint(item.Kind))
                _statKeyframes++;
        }
        // The post happens after the lock is released, so the lock is never held while calling
        // into the dispatcher.
        if (postDrain)
            _ = Dispatcher.BeginInvoke(DrainPending);
    }

    /// <summary>Callers hold _frameLock, which guards the throttle's timestamp.</summary>
    private void RequestKeyframeIfDue()
    {
        // Sends at most one RequestKeyframe per throttle window and silently skips calls inside
        // it. The send is not awaited.
        var now = DateTime.UtcNow;
        if (now - _lastKeyframeRequestUtc < KeyframeRequestThrottle) return;
        _lastKeyframeRequestUtc = now;
        _ = _ws.SendAsync(new WsMessage { Type = "RequestKeyframe", TargetId = _hostId });
    }

    /// <summary>
    /// Runs on the UI thread and applies every item that arrived since the last drain.
    /// </summary>
    private void DrainPending()
    {
        List<RenderItem> drain;
        // The list is swapped and the flag cleared in one locked step, so a packet arriving after
        // this point always posts a new drain instead of being stranded.
        lock (_frameLock)
        {
            drain = new List<RenderItem>(_pending);
            _pending.Clear();
            _renderQueued = false;
        }
        // After the session ends, drained items are thrown away, so the greyed last frame is never
        // replaced.
        if (drain.Count == 0 || _sessionEnded)
            return;
        // An exception stops the remaining items of this batch, but the peer and stall timers
        // below are still restarted.
        try
        {
            foreach (var item in drain)
                ApplyRenderItem(item);
        }
        catch
        {
            // Non-fatal — next message can still apply.
        }

        // Any drained packet counts as a sign of life from the host and restarts the peer timeout,
        // even when the host does not answer heartbeats.
        _peerTimeout.Stop();
        _peerTimeout.Start();
        // Until a canvas exists, for example when only an H.264 config or undecodable frames have
        // arrived, the overlay and the stall timer are left alone.
        if (_canvas == null)
            return;
        // Replaces any connecting or waiting text, except for the blocked-input notice, and undoes
        // the bold red look the stall handler applies.
        OverlayStatusText.Text = _hostBlockedInput ? Localization.Instance.T("Status_ViewerInputBlocked") : string.Empty;
        OverlayStatusText.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        OverlayStatusText.FontWeight = FontWeights.Normal;
        _videoStallTimer.Stop();
        _videoStallTimer.Start();
        _videoStalled = false;
    }

    /// <summary>
    /// Decodes one item onto the canvas and adds the elapsed time to the decode-time sum.
    /// </summary>
    private void ApplyRenderItem(RenderItem item)
    {
        var sw = Stopwatch.StartNew();
        // A patch payload of 4 bytes or fewer cannot hold a rectangle, so it does not update the
        // codec tracking that picks the recorder.
        if (item.Kind != RenderKind.JpegPatch || item.Payload.Length > 4)
        {
            _lastFrameKind = item.Kind;
            UpdateRecordAvailability(item.Kind is RenderKind.H264Config or RenderKind.H264Key or RenderKind.H264Delta);
        }
        switch (item.Kind)
        {
            case RenderKind.JpegKeyframe:
            {
                var pixels = DecodeJpegToBgra(item.Payload, out int w, out int h);
                if (pixels == null) return;
                // A keyframe sets the canvas size, so a change in host resolution first appears
                // here.
                EnsureCanvas(w, h);
                _canvas!.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                break;
            }
            case RenderKind.JpegPatch:
            {
                var patches = ParsePatch(item.Payload, item.Width, item.Height);
                if (patches == null) return;
                // A patch is applied only onto a canvas of the same framebuffer size. Otherwise it
                // is dropped until a keyframe establishes that size.
                if (_canvas == null || _canvas.PixelWidth != item.Width || _canvas.PixelHeight != item.Height) return;
                foreach (var (rect, pixels) in patches)
                    _canvas.WritePixels(rect, pixels, rect.Width * 4, 0);
                break;
            }
            case RenderKind.H264Config:
                ApplyH264Config(item.Payload);
                break;
            case RenderKind.H264Key:
            case RenderKind.H264Delta:
                ApplyH264Frame(item);
                break;
        }
        sw.Stop();
        // Taken under the lock because UpdateStatsOverlay reads and resets the sum under the same
        // lock.
        lock (_frameLock)
            _statDecodeMsSum += sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Hands the stream configuration to the decoder, creating it if necessary, and to the
    /// recorder. Failures are only logged, and the next config or frame tries again.
    /// </summary>
    private void ApplyH264Config(byte[] payload)
    {
        try
        {
            _h264Decoder ??= CreateH264Decoder();
            _h264Decoder?.SetConfig(payload);
            _recorder.SubmitConfig(payload);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Codec", $"H264 SetConfig failed: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Decodes one H.264 frame and copies it to the canvas. Each failure goes through
    /// NoteH264DecodeFailure, which forces a resync on the next IDR.
    /// </summary>
    private void ApplyH264Frame(RenderItem item)
    {
        // Payloads over 16 MiB are refused without being passed to the decoder.
        if (item.Payload.Length > 16 * 1024 * 1024)
        {
            NoteH264DecodeFailure("oversized payload");
            return;
        }

        if (_h264Decoder == null)
        {
            try { _h264Decoder = CreateH264Decoder(); }
            catch (Exception ex)
            {
                DebugLog.Write("Codec", $"H264 decoder creation failed: {ex.GetType().Name} {ex.Message}");
                NoteH264DecodeFailure("decoder unavailable");
                return;
            }
        }

        byte[]? bgra;
        int actualWidth, actualHeight;
        try { bgra = _h264Decoder.DecodeToBgra(item.Payload, out actualWidth, out actualHeight); }
        catch (Exception ex)
        {
            DebugLog.Write("Codec", $"H264 decode threw: {ex.GetType().Name} {ex.Message}");
            NoteH264DecodeFailure("decode exception");
            return;
        }
        if (bgra == null)
        {
            // A null result with LastResultWasPending means the decoder is holding input and has
            // no output yet. That is not treated as a failure.
            if (!_h264Decoder.LastResultWasPending)
                NoteH264DecodeFailure("decode returned null");
            return;
        }
        if (actualWidth <= 0 || actualHeight <= 0 || actualWidth > MaxDimension || actualHeight > MaxDimension)
        {
            NoteH264DecodeFailure("decoded dimensions out of range");
            return;
        }
        // Computed in long so the product cannot overflow. For example, 1920×1080 must give
        // exactly 8,294,400 bytes.
        long expectedBytes = (long)actualWidth * actualHeight * 4;
        if (expectedBytes <= 0 || bgra.Length != expectedBytes)
        {
            NoteH264DecodeFailure("buffer length mismatch");
            return;
        }

        // The header size is used only when it is positive and no larger than the decoded size.
        // For example, a decoded 1920×1088 picture with a header height of 1080 gives a 1920×1080
        // canvas.
        int w = item.Width > 0 && item.Width <= actualWidth ? item.Width : actualWidth;
        int h = item.Height > 0 && item.Height <= actualHeight ? item.Height : actualHeight;
        EnsureCanvas(w, h);
        if (_canvas == null || _canvas.PixelWidth != w || _canvas.PixelHeight != h)
            return;
        // The stride stays actualWidth*4 even when w is smaller, so every row is read from its
        // correct offset in the decoded buffer.
        _canvas.WritePixels(new Int32Rect(0, 0, w, h), bgra, actualWidth * 4, 0);
        // Only frames that decoded and passed the checks reach the recorder, which receives the
        // original compressed payload.
        if (_recorder.IsRecording)
            _recorder.SubmitFrame(item.Payload, actualWidth, actualHeight,
                item.Kind == RenderKind.H264Key, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Logs the reason, flushes the decoder and sets the resync flag so deltas are dropped until an
    /// IDR. It then asks the host for a keyframe, subject to the throttle.
    /// </summary>
    private void NoteH264DecodeFailure(string reason)
    {
        DebugLog.Write("Codec", $"H264 decode failure: {reason}");
        try { _h264Decoder?.Flush(); }
        catch (Exception ex) { DebugLog.Write("Codec", $"H264 Flush threw: {ex.GetType().Name} {ex.Message}"); }
        lock (_frameLock)
        {
            _h264NeedsSync = true;
            RequestKeyframeIfDue();
        }
    }

    /// <summary>
    /// Sync points are the items after which all older queued frames are redundant.
    /// </summary>
    private static bool IsSyncPoint(RenderKind k) => k is RenderKind.JpegKeyframe or RenderKind.H264Key;

    /// <summary>
    /// Diagnostics are wired before the first decoder is created, so messages from its creation are
    /// logged too.
    /// </summary>
    private IH264Decoder CreateH264Decoder()
    {
        WireDecoderDiagnostics();
        return H264Decoder.Create();
    }

    /// <summary>
    /// The callback skips a message identical to the previous one within DiagnosticsRepeatInterval.
    /// A different message, or the same one after 5 s, is logged.
    /// </summary>
    private static void WireDecoderDiagnostics()
    {
        if (_decoderDiagnosticsWired) return;
        _decoderDiagnosticsWired = true;
        H264Decoder.Diagnostics = message =>
        {
            var now = DateTime.UtcNow;
            if (message == _lastDecoderDiagnostic && now - _lastDecoderDiagnosticUtc < DiagnosticsRepeatInterval)
                return;
            _lastDecoderDiagnostic = message;
            _lastDecoderDiagnosticUtc = now;
            DebugLog.Write("Codec", $"decoder: {message}");
        };
    }

    /// <summary>
    /// True while either recorder is active. Toggle and tooltip logic use it without needing to
    /// know which one.
    /// </summary>
    private bool IsRecording => _recorder.IsRecording || _canvasRecorder.IsRecording;

    // Local keyboard/mouse → host events are suppressed while the host reports local activity,
    // while the host has blocked viewer input, and once the session is over.
    private bool InputSuppressed => _inputLocked || _hostBlockedInput || _sessionEnded;

    private enum ConnectionQuality { Unknown, Good, Fair, Poor }

    /// <summary>
    /// Loss of 5% or more gives Poor and loss of 1% or more gives Fair. RTT can only make the grade
    /// worse: 300 ms or more gives Poor, and 120 ms or more turns Good into Fair. For example, 2%
    /// loss with 150 ms is Fair, and 0.5% loss with 320 ms is Poor.
    /// </summary>
    private void RefreshConnectionQuality(double lossRate, bool haveLossSample)
    {
        string lossString = haveLossSample ? $"{lossRate * 100:0.0}%" : "—";
        string rttString = _lastRttMs is { } rtt ? $"{rtt:0} ms" : "—";

        // With neither a loss sample nor an RTT, the dot stays grey with the unknown tooltip.
        if (!haveLossSample && _lastRttMs == null)
        {
            QualityDot.Fill = Brushes.Gray;
            QualityDot.ToolTip = Localization.Instance.T("Viewer_QualityUnknown");
            return;
        }

        var quality = ConnectionQuality.Good;
        if (haveLossSample && lossRate >= 0.05) quality = ConnectionQuality.Poor;
        else if (haveLossSample && lossRate >= 0.01) quality = ConnectionQuality.Fair;
        if (_lastRttMs is { } r)
        {
            if (r >= 300 && quality != ConnectionQuality.Poor) quality = ConnectionQuality.Poor;
            else if (r >= 120 && quality == ConnectionQuality.Good) quality = ConnectionQuality.Fair;
        }
        // A stalled picture overrides good numbers while the session is still active.
        if (_videoStalled && !_sessionEnded) quality = ConnectionQuality.Poor;

        QualityDot.Fill = quality switch
        {
            ConnectionQuality.Good => new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)),
            ConnectionQuality.Fair => new SolidColorBrush(Color.FromRgb(0xF9, 0xA8, 0x25)),
            ConnectionQuality.Poor => new SolidColorBrush(Color.FromRgb(0xD3, 0x2D, 0x2D)),
            _ => Brushes.Gray,
        };
        QualityDot.ToolTip = Localization.Instance.T("Viewer_QualityTooltip", lossString, rttString);
    }

    private void FullscreenButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleFullscreen();
    }

    /// <summary>
    /// Toggles borderless fullscreen, saving state, style and resize mode on entry and restoring
    /// them on exit.
    /// </summary>
    private void ToggleFullscreen()
    {
        _isFullscreen = !_isFullscreen;
        if (_isFullscreen)
        {
            _preFullscreenState = WindowState;
            _preFullscreenStyle = WindowStyle;
            _preFullscreenResizeMode = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Going through Normal first makes the maximize take effect again under the new
            // borderless style, even if the window was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _preFullscreenStyle;
            ResizeMode = _preFullscreenResizeMode;
            WindowState = _preFullscreenState;
        }

        // Icon and tooltip are looked up from resources and localization by the new state.
        FullscreenIcon.Data = (Geometry)FindResource(_isFullscreen ? "IconFullscreenExit" : "IconFullscreenEnter");
        FullscreenButton.ToolTip = Localization.Instance.T(_isFullscreen ? "Viewer_ExitFullscreen" : "Viewer_EnterFullscreen");
    }

    private void InitDisplayModeCombo()
    {
        var loc = Localization.Instance;
        // Order matches DisplayMode: Fit, Actual, Zoom.
        DisplayModeCombo.Items.Add(loc.T("Viewer_DisplayFit"));
        // Index 1 is the 1:1 mode and index 2 is Zoom. DisplayModeCombo_SelectionChanged and
        // SetDisplayMode rely on this order.
        DisplayModeCombo.Items.Add(loc.T("Viewer_Display1To1"));
        DisplayModeCombo.Items.Add(loc.T("Viewer_DisplayZoom"));
        DisplayModeCombo.SelectedIndex = 0; // Fit
    }

    /// <summary>
    /// Any index other than 1 or 2, including -1 when nothing is selected, falls back to Fit.
    /// </summary>
    private void DisplayModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SetDisplayMode(DisplayModeCombo.SelectedIndex switch
        {
            1 => DisplayMode.Actual,
            2 => DisplayMode.Zoom,
            _ => DisplayMode.Fit,
        });
    }

    /// <summary>
    /// Keeps the combo, the scroll bars, the zoom controls and the image sizing consistent with the
    /// chosen mode. Leaving Fit while drawing turns draw mode off.
    /// </summary>
    private void SetDisplayMode(DisplayMode mode)
    {
        _displayMode = mode;
        int idx = mode switch
        {
            DisplayMode.Actual => 1,
            DisplayMode.Zoom => 2,
            _ => 0,
        };
        // The index is written only when it differs, so a combo change that already led here does
        // not set it a second time.
        if (DisplayModeCombo.SelectedIndex != idx)
            DisplayModeCombo.SelectedIndex = idx;

        // Fit has no scrollable overflow, so disable the bars there and let the frame fill the
        // viewer (image itself letterboxes); 1:1 and zoom scroll the frame in both axes.
        bool scroll = mode != DisplayMode.Fit;
        // Disabling the bars in Fit keeps the scroll viewer from offering overflow, so the image
        // is sized to the viewport.
        RemoteScreenScroll.HorizontalScrollBarVisibility = scroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        RemoteScreenScroll.VerticalScrollBarVisibility = scroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

        // 1:1 and zoom can overflow the viewer; draw-mode coordinate math assumes Fit, so leave draw mode.
        if (_drawModeActive && mode != DisplayMode.Fit)
            DrawModeButton_Click(this, new RoutedEventArgs());

        // The zoom buttons and the percentage are shown only in Zoom mode. The text is refreshed
        // there because the zoom may have changed while it was hidden.
        bool zoomMode = mode == DisplayMode.Zoom;
        ZoomOutButton.Visibility = zoomMode ? Visibility.Visible : Visibility.Collapsed;
        ZoomLevelText.Visibility = zoomMode ? Visibility.Visible : Visibility.Collapsed;
        ZoomInButton.Visibility = zoomMode ? Visibility.Visible : Visibility.Collapsed;
        if (zoomMode)
            ZoomLevelText.Text = $"{_zoomLevel * 100:0}%";

        ApplyImageSizing();
    }

    /// <summary>
    /// Fit stretches the image uniformly inside the available space. The other modes pin the image
    /// to the frame's pixel size, and Zoom also scales it.
    /// </summary>
    private void ApplyImageSizing()
    {
        if (_displayMode == DisplayMode.Fit)
        {
            RemoteScreenImage.Stretch = Stretch.Uniform;
            RemoteScreenImage.Width = double.NaN;
            RemoteScreenImage.Height = double.NaN;
            RemoteScreenImage.LayoutTransform = Transform.Identity;
            return;
        }

        // Scroll modes: natural pixel size (the canvas is 96 DPI, so one frame pixel per device-independent unit).
        RemoteScreenImage.Stretch = Stretch.None;
        // NaN leaves the size automatic until the first frame sets _frameWidth and _frameHeight.
        RemoteScreenImage.Width = _frameWidth > 0 ? _frameWidth : double.NaN;
        RemoteScreenImage.Height = _frameHeight > 0 ? _frameHeight : double.NaN;
        // A LayoutTransform, unlike a RenderTransform, changes the size the scroll viewer lays
        // out, so a zoomed frame can be scrolled over its full extent.
        RemoteScreenImage.LayoutTransform = _displayMode == DisplayMode.Zoom
            ? new ScaleTransform(_zoomLevel, _zoomLevel)
            : Transform.Identity;
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        AdjustZoom(ZoomStep);
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        AdjustZoom(-ZoomStep);
    }

    /// <summary>
    /// The value is rounded to two decimals before clamping to avoid floating-point drift. For
    /// example, 1.0 becomes 1.25, and 4.0 plus a step stays 4.0.
    /// </summary>
    private void AdjustZoom(double delta)
    {
        _zoomLevel = Math.Clamp(Math.Round(_zoomLevel + delta, 2), MinZoom, MaxZoom);
        ZoomLevelText.Text = $"{_zoomLevel * 100:0}%";
        ApplyImageSizing();
    }

    /// <summary>
    /// Wires every timer, the socket events, the recorders, the keyboard hook and the transfer
    /// services, then starts the stall, peer and ping timers. The Closed handler reverses all of
    /// this.
    /// </summary>
    public ViewerWindow(WebSocketManager ws, string hostId, int maxQuality = 100, string hostName = null, bool useOpus = false, bool allowRecording = true, bool allowFileTransfer = true)
    {
        InitializeComponent();

        _ws = ws;
        _hostId = hostId;
        // Values outside the range are clamped. For example, 10 becomes 20 and 150 becomes 100.
        _maxQuality = Math.Clamp(maxQuality, MinQuality, 100);
        _allowRecording = allowRecording;
        // Disabled until the stream codec is known: the format of the first frame decides which recorder is used.
        RecordButton.IsEnabled = false;
        // Called before any codec is known, so it shows either the start tooltip or the
        // recording-not-allowed tooltip.
        RefreshRecordButtonTooltip();
        ApplySessionLabels(hostName);
        // Starts the quality dot as grey and unknown.
        RefreshConnectionQuality(0, false);
        QualitySlider.Minimum = MinQuality;
        QualitySlider.Maximum = _maxQuality;
        // The starting slider value is 50, or the ceiling when the ceiling is lower. For example,
        // a ceiling of 40 starts at 40.
        QualitySlider.Value = Math.Min(50, _maxQuality);

        // The debounce timer stops itself, so each burst of slider changes sends at most one
        // QualityChange.
        _qualitySendTimer.Tick += async (_, _) => { _qualitySendTimer.Stop(); await SendQualityAsync(); };

        FileTransferButton.Visibility = allowFileTransfer ? Visibility.Visible : Visibility.Collapsed;

        _proToastTimer.Tick += (_, _) => { _proToastTimer.Stop(); ProOnlyToast.Visibility = Visibility.Collapsed; };

        // Takes and zeroes both loss counters in one locked step, so no packet is counted in two
        // reports.
        _lossReportTimer.Tick += (_, _) =>
        {
            int dropped;
            int total;
            lock (_frameLock)
            {
                dropped = _lossReportDropped;
                total = _lossReportTotal;
                _lossReportDropped = 0;
                _lossReportTotal = 0;
            }
            // No packets in the interval means no loss sample. Nothing is sent to the host, and
            // the dot is graded on RTT alone.
            if (total <= 0)
            {
                RefreshConnectionQuality(0, false);
                return;
            }
            double rate = (double)dropped / total;
            _ = _ws.SendAsync(new WsMessage
            {
                Type = "LossReport",
                TargetId = _hostId,
                LossRate = rate,
            });
            RefreshConnectionQuality(rate, true);
        };
        _lossReportTimer.Start();

        // Unless the setting is explicitly false (null counts as enabled), the window gets an id
        // built from the host id when its handle exists. The id is cleared again when the window
        // is closing.
        if (AppSettings.Load().SessionWindowsSeparateInTaskbar != false)
        {
            string appId = "BranoMex.Session." + _hostId;
            SourceInitialized += (_, _) => TaskbarIdentity.Set(new WindowInteropHelper(this).Handle, appId);
            Closing += (_, _) => TaskbarIdentity.Set(new WindowInteropHelper(this).Handle, null);
        }

        // These subscriptions are removed in the Closed handler.
        _ws.MessageReceived += Ws_MessageReceived;
        _ws.BinaryReceived += Ws_BinaryReceived;
        _ws.Disconnected += Ws_Disconnected;

        // Shared by both recorders. The stop and the warning run on the dispatcher, where
        // StopRecording can touch the UI.
        Action<string> onRecordFailed = message =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                StopRecording();
                Services.Dialog.Warn(Localization.Instance.T("Viewer_RecordFailedTitle"), message, this);
            });
        };
        _recorder.Failed += onRecordFailed;
        _canvasRecorder.Failed += onRecordFailed;

        // Every intercepted key is handed to the UI thread, where the suppression check runs and
        // the key is sent under a name. Three virtual keys get fixed names, and all others are
        // named through KeyInterop.
        _keyboardHook.KeyIntercepted += (vk, isDown) =>
        {
            _ = Dispatcher.Invoke(async () =>
            {
                if (InputSuppressed)
                    return;
                string key = vk switch
                {
                    0x5B => "LWin",
                    0x5C => "RWin",
                    0x09 => "Tab",
                    _ => KeyInterop.KeyFromVirtualKey(vk).ToString()
                };
                await _ws.SendAsync(new WsMessage { Type = "KeyPress", TargetId = _hostId, Key = key, KeyDown = isDown });
            });
        };
        // The hook intercepts shortcuts only while this window is active, so other windows keep
        // their own key handling.
        _keyboardHook.InterceptShortcutsWhen = () => IsActive;
        _keyboardHook.Install();
        _clipboardTransfer = new ClipboardFileTransfer(_ws, _hostId, this, true);
        _toolbarTransfers = new FileTransferService(_ws, _hostId);
        _toolbarTransfers.ProgressChanged += OnToolbarTransferProgress;

        ChatMessagesList.ItemsSource = _chatMessages;
        ChatTitleText.Text = Localization.Instance.T("Chat_Title");
        ChatSendButton.Content = Localization.Instance.T("Chat_Send");

        // Opus decoding is chosen by the constructor argument.
        _audio = new AudioService(_ => Task.CompletedTask, AudioService.DefaultSampleRate) { UseOpus = useOpus };

        QualitySpeedLabel.Text = Localization.Instance.T("Quality_Speed");
        QualityQualityLabel.Text = Localization.Instance.T("Quality_Quality");
        OverlayStatusText.Text = Localization.Instance.T("Status_Connecting");
        InitDisplayModeCombo();

        // The saved toolbar offset is restored here and clamped into the window by the Loaded
        // handler.
        var savedSettings = AppSettings.Load();
        SessionToolbarOffset.X = savedSettings.ToolbarOffsetX;
        SessionToolbarOffset.Y = savedSettings.ToolbarOffsetY;

        // Runs 1.5 s after the last LocalActivity. It clears the lock and restores the cursor,
        // unless the host still blocks input.
        _lockTimer.Tick += (_, _) =>
         {
             _lockTimer.Stop();
             _inputLocked = false;
             if (!_hostBlockedInput) RemoteScreenImage.Cursor = null;
         };
        _timeWarningTimer.Tick += (_, _) =>
        {
            _timeWarningTimer.Stop();
            TimeWarningBanner.Visibility = Visibility.Collapsed;
        };
        // Fires only if no drained frame has restarted the timer for 3 s. The stalled flag then
        // makes the quality dot Poor.
        _videoStallTimer.Tick += (_, _) =>
        {
            _videoStallTimer.Stop();
            _videoStalled = true;
            OverlayStatusText.Text = Localization.Instance.T("Status_WaitingForImage");
            OverlayStatusText.Background = new SolidColorBrush(Color.FromRgb(0xD3, 0x2D, 0x2D));
            OverlayStatusText.FontWeight = FontWeights.Bold;
        };
        // Fires when neither a pong nor a drained frame has arrived within the current interval,
        // and ends the session with a connection-lost banner.
        _peerTimeout.Tick += (_, _) =>
        {
            _peerTimeout.Stop();
            ShowSessionEndedBanner(Localization.Instance.T("Status_ConnectionLost"));
        };
        // The send time is stored before sending, so the RTT computed on the pong spans the full
        // round trip.
        _pingTimer.Tick += async (_, _) =>
        {
            _lastPingSentUtc = DateTime.UtcNow;
                await _ws.SendAsync(new WsMessage { Type = "SessionPing", TargetId = _hostId });
        };
        // Started here, before any frame, so the connecting text becomes the waiting-for-image
        // warning if nothing arrives within 3 s.
        _videoStallTimer.Start();
        _peerTimeout.Start();
        _pingTimer.Start();

        _statsTimer.Tick += (_, _) => UpdateStatsOverlay();
        if (AppSettings.Load().StatsHudByDefault) ToggleStatsOverlay();

        _drawFlushTimer.Tick += (_, _) => FlushStrokePoints();

        Closed += (_, _) =>
        {
            // Notify the host unless the caller suppressed it (e.g. a different machine was opened).
            if (!SuppressDisconnectOnClose)
            {
                // The host is told nothing when SuppressDisconnectOnClose is set. Everything below
                // runs in either case.
                _ = _ws.SendAsync(new WsMessage { Type = "Disconnect", TargetId = _hostId });
            }

            _keyboardHook.Dispose();
            _clipboardTransfer?.Dispose();
            _audio.Dispose();
            _h264Decoder?.Dispose();
            _canvasSampleTimer?.Stop();
            _recorder.Dispose();
            _canvasRecorder.Dispose();
            _lockTimer.Stop();
            _timeWarningTimer.Stop();
            _videoStallTimer.Stop();
            _peerTimeout.Stop();
            _pingTimer.Stop();
            _statsTimer.Stop();
            _lossReportTimer.Stop();
            _drawFlushTimer.Stop();
            _toolbarTransfers.Detach();
            _ws.MessageReceived -= Ws_MessageReceived;
            _ws.BinaryReceived -= Ws_BinaryReceived;
            _ws.Disconnected -= Ws_Disconnected;

            // Loads settings afresh and changes only the toolbar offset, so other settings saved
            // while the window was open are kept.
            var settingsOnClose = AppSettings.Load();
            settingsOnClose.ToolbarOffsetX = SessionToolbarOffset.X;
            settingsOnClose.ToolbarOffsetY = SessionToolbarOffset.Y;
            AppSettings.Save(settingsOnClose);
        };

        // Once layout is done: take keyboard focus and keep the restored toolbar position on screen.
        Loaded += (_, _) =>
        {
            // The remote image takes focus so key events reach the Preview handlers without a
            // click first.
            RemoteScreenImage.Focus();
            ClampToolbarIntoView();
        };
        SizeChanged += (_, _) => ClampToolbarIntoView();

        // Chat typing is left alone. Every other key is marked handled so WPF does not act on it
        // locally. F8 and F11 are local shortcuts, and Escape leaves fullscreen. System keys such
        // as Alt combinations are sent by their SystemKey value.
        PreviewKeyDown += async (_, e) =>
        {
            if (IsChatInputFocused())
                return;
            e.Handled = true;
            if (e.Key == Key.F8)
            {
                ToggleStatsOverlay();
                return;
            }
            if (e.Key == Key.F11)
            {
                ToggleFullscreen();
                return;
            }
            if (e.Key == Key.Escape && _isFullscreen)
            {
                _escapeConsumedForFullscreenExit = true;
                ToggleFullscreen();
                return;
            }
            if (InputSuppressed)
                return;
            Key forwarded = e.Key == Key.System ? e.SystemKey : e.Key;
            await _ws.SendAsync(new WsMessage { Type = "KeyPress", TargetId = _hostId, Key = forwarded.ToString(), KeyDown = true });
        };

        // Mirrors the key-down handler so that keys used locally (F8, F11, and the Escape that
        // left fullscreen) never send an unmatched key-up to the host.
        PreviewKeyUp += async (_, e) =>
        {
            if (IsChatInputFocused())
                return;
            e.Handled = true;
            if (e.Key is Key.F8 or Key.F11)
                return;
            if (e.Key == Key.Escape && _escapeConsumedForFullscreenExit)
            {
                _escapeConsumedForFullscreenExit = false;
                return;
            }
            if (InputSuppressed)
                return;
            Key forwarded = e.Key == Key.System ? e.SystemKey : e.Key;
            await _ws.SendAsync(new WsMessage { Type = "KeyPress", TargetId = _hostId, Key = forwarded.ToString(), KeyDown = false });
        };

        // Alt-Tab / window switch steal keyboard focus away from WPF (so PreviewKeyUp never fires
        // for the physical modifier release), so release every modifier on the host on deactivation.
        Deactivated += async (_, _) =>
        {
            // Eight key-up messages are awaited one after another, covering both sides of Ctrl,
            // Alt, Shift and Windows.
            foreach (var key in new[] { Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt, Key.LeftShift, Key.RightShift, Key.LWin, Key.RWin })
                await _ws.SendAsync(new WsMessage { Type = "KeyPress", TargetId = _hostId, Key = key.ToString(), KeyDown = false });
        };
    }

    /// <summary>
    /// Raised on the UI thread after a RestartAck, carrying the host id, once the session-ended
    /// banner is shown.
    /// </summary>
    public event EventHandler<string>? RestartRequested;

    /// <summary>Host remote id — use when another window should focus the session without sending a new Connect.</summary>
    public string HostId => _hostId;

    /// <summary>When true, the next <see cref="Window.Close"/> does not notify the host (e.g. user opened a different machine).</summary>
    public bool SuppressDisconnectOnClose { get; set; }

    /// <summary>
    /// Runs on the socket read thread. Each handled type is accepted only from _hostId, and UI
    /// changes are marshalled through Dispatcher.Invoke. Unknown types are ignored.
    /// </summary>
    private void Ws_MessageReceived(object? sender, WsMessage msg)
    {
        if (msg.Type == "Disconnect" && msg.FromId == _hostId)
        {
            Dispatcher.Invoke(() => ShowSessionEndedBanner(Localization.Instance.T("Status_HostDisconnected")));
            return;
        }

        if (msg.Type == "SessionPong" && msg.FromId == _hostId)
        {
            Dispatcher.Invoke(() =>
            {
                // The first pong proves that the host answers heartbeats, so the peer timeout
                // drops to the shorter interval from then on.
                if (!_peerSupportsHeartbeat)
                {
                    _peerSupportsHeartbeat = true;
                    _peerTimeout.Interval = PeerTimeoutWithHeartbeat;
                }
                _peerTimeout.Stop();
                _peerTimeout.Start();
                // RTT is measured from the most recent SessionPing send time.
                if (_lastPingSentUtc != default)
                    _lastRttMs = (DateTime.UtcNow - _lastPingSentUtc).TotalMilliseconds;
            });
            return;
        }

        if (msg.Type == "LocalActivity" && msg.FromId == _hostId)
        {
            Dispatcher.Invoke(() =>
            {
                // Each LocalActivity message restarts the 1.5 s lock, so continuous activity on
                // the host keeps the viewer locked.
                _inputLocked = true;
                RemoteScreenImage.Cursor = Cursors.No;
                _lockTimer.Stop();
                _lockTimer.Start();
            });
            return;
        }

        if (msg.Type == "SessionTimeWarning" && msg.FromId == _hostId)
        {
            Dispatcher.Invoke(ShowSessionTimeWarning);
            return;
        }

        if (msg.Type == "ViewerInputBlocked" && msg.FromId == _hostId)
        {
            Dispatcher.Invoke(() =>
            {
                // A missing Blocked value counts as false, which unblocks input.
                _hostBlockedInput = msg.Blocked == true;
                RemoteScreenImage.Cursor = InputSuppressed ? Cursors.No : null;
                OverlayStatusText.Text = _hostBlockedInput ? Localization.Instance.T("Status_ViewerInputBlocked") : string.Empty;
            });
            return;
        }

        if (msg.Type == "ChatMessage" && msg.FromId == _hostId)
        {
            var text = msg.ChatText;
            if (!string.IsNullOrEmpty(text))
            {
                // Text over the limit is cut. For example, 2,500 characters are reduced to the
                // first 2,000.
                if (text.Length > MaxChatMessageLength)
                    text = text[..MaxChatMessageLength];
                Dispatcher.Invoke(() =>
                {
                    // The host's messages are labelled with the name shown on the toolbar, and an
                    // incoming message opens the chat panel.
                    AppendChatMessage(ToolbarHostName.Text, text);
                    if (ChatPanel.Visibility != Visibility.Visible)
                        ChatPanel.Visibility = Visibility.Visible;
                });
            }
            return;
        }

        if (msg.Type == "RestartAck" && msg.FromId == _hostId)
        {
            // The host is about to restart: end the session here (the banner also stops the
            // timers) and let the owner of this window arm its reconnect.
            Dispatcher.Invoke(() =>
            {
                // The banner is shown before the event is raised, so the session is already marked
                // ended when the owner reacts.
                ShowSessionEndedBanner(Localization.Instance.T("Status_HostRestarting"));
                RestartRequested?.Invoke(this, _hostId);
            });
            return;
        }
    }

    /// <summary>
    /// The socket reports a lost connection. This leaves the window open with the ended banner and
    /// does not close it.
    /// </summary>
    private void Ws_Disconnected(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() => ShowSessionEndedBanner(Localization.Instance.T("Status_ConnectionLost")));
    }

    /// <summary>
    /// Each warning restarts the 10 s hide timer, so repeated warnings keep the banner visible.
    /// </summary>
    private void ShowSessionTimeWarning()
    {
        TimeWarningBannerText.Text = Localization.Instance.T("Status_SessionTimeWarning");
        TimeWarningBanner.Visibility = Visibility.Visible;
        _timeWarningTimer.Stop();
        _timeWarningTimer.Start();
    }

    /// <summary>
    /// Idempotent: only the first call sets the message and stops the stall, peer and ping timers.
    /// The stats and loss timers keep running until Closed.
    /// </summary>
    private void ShowSessionEndedBanner(string message)
    {
        if (_sessionEnded)
            return;
        _sessionEnded = true;
        _sessionDurationFinal ??= DateTime.UtcNow - _sessionStartedUtc;
        _videoStallTimer.Stop();
        _peerTimeout.Stop();
        _pingTimer.Stop();
        // The ended session's keys go, so a new request to this host goes out plain.
        _ws.ClearSessionCrypto(_hostId);

        // The window stays open, so the last frame and the chat remain visible under the banner.
        DisconnectBannerText.Text = message;
        DisconnectBanner.Visibility = Visibility.Visible;
        DesaturateLastFrame();
    }

    /// <summary>
    /// Replaces the image source with a Gray8 conversion of the current frame and leaves the canvas
    /// itself untouched.
    /// </summary>
    private void DesaturateLastFrame()
    {
        if (RemoteScreenImage.Source is not BitmapSource source)
            return;

        try
        {
            // Show the last frame in greyscale without touching the canvas itself.
            var grey = new FormatConvertedBitmap();
            // The conversion uses the current source, which is normally the canvas, so it captures
            // the frame as it looks at this moment.
            grey.BeginInit();
            grey.Source = source;
            grey.DestinationFormat = PixelFormats.Gray8;
            grey.EndInit();
            grey.Freeze();
            RemoteScreenImage.Source = grey;
        }
        catch
        {
            // Non-fatal — the last frame simply stays in colour.
        }
    }

    /// <summary>
    /// Runs on the socket read thread. Render packets go to QueueRenderItem with their full packet
    /// length as the byte count. Audio packets are posted to the dispatcher one by one, and any
    /// other kind is ignored.
    /// </summary>
    private void Ws_BinaryReceived(object? sender, ReadOnlyMemory<byte> message)
    {
        var span = message.Span;
        if (!BinaryProtocol.TryReadHeader(span, out var kind, out int w, out int h))
            return;
        var payload = span.Slice(BinaryProtocol.HeaderSize);

        // A kind that maps to null is not a render frame and falls through to the audio checks
        // below.
        RenderKind? renderKind = kind switch
        {
            BinaryProtocol.Kind.Frame => RenderKind.JpegKeyframe,
            BinaryProtocol.Kind.FramePatch => RenderKind.JpegPatch,
            BinaryProtocol.Kind.H264Config => RenderKind.H264Config,
            BinaryProtocol.Kind.H264Key => RenderKind.H264Key,
            BinaryProtocol.Kind.H264Delta => RenderKind.H264Delta,
            _ => null
        };
        if (renderKind != null)
        {
            QueueRenderItem(new RenderItem
            {
                Kind = renderKind.Value,
                Width = w,
                Height = h,
                Payload = payload.ToArray(),
            }, message.Length);
            return;
        }

        // Audio goes straight to Dispatcher.BeginInvoke; its chunks are not collapsed like render frames.
        if (kind == BinaryProtocol.Kind.Audio)
        {
            // Muted audio is dropped here on the socket thread, before any copy or dispatcher
            // post.
            if (_audioMuted) return;
            var pcm = payload.ToArray();
            // The header's width field is passed through unchanged as the second argument to the
            // audio service.
            _ = Dispatcher.BeginInvoke(() => _audio.PlayChunk(pcm, w));
        }
        else if (kind == BinaryProtocol.Kind.OpusAudio)
        {
            if (_audioMuted) return;
            var opus = payload.ToArray();
            _ = Dispatcher.BeginInvoke(() => _audio.PlayOpusChunk(opus, w));
        }
    }

    /// <summary>
    /// Shows or hides the overlay. The per-second refresh timer runs only while it is visible.
    /// </summary>
    private void ToggleStatsOverlay()
    {
        _statsVisible = !_statsVisible;
        StatsOverlay.Visibility = _statsVisible ? Visibility.Visible : Visibility.Collapsed;
        if (_statsVisible)
        {
            StatsOverlay.Text = "…";
            _statsTimer.Start();
        }
        else _statsTimer.Stop();
    }

    /// <summary>
    /// Takes and zeroes the per-second counters in one locked step, so the frame count is
    /// effectively frames per second.
    /// </summary>
    private void UpdateStatsOverlay()
    {
        int frames;
        long bytes;
        double decodeMs;
        int dropped;
        int keyframes;
        lock (_frameLock)
        {
            frames = _statFrames;
            bytes = _statBytes;
            decodeMs = _statDecodeMsSum;
            dropped = _statDropped;
            keyframes = _statKeyframes;
            _statFrames = 0;
            _statBytes = 0;
            _statDecodeMsSum = 0;
            _statDropped = 0;
            _statKeyframes = 0;
        }
        // Bytes per second converted to megabits. For example, 1,250,000 bytes in one second is
        // 10.0 Mbps.
        double mbps = bytes * 8.0 / 1_000_000.0;
        // The average is taken over accepted frames only. Dropped items add no decode time and no
        // frame count.
        double avgDecodeMs = frames > 0 ? decodeMs / frames : 0;
        string forced = AppSettings.Load().TransportMode;
        string forcedSuffix = forced == "Auto" ? string.Empty : "   [forced: " + forced + "]";
        string codecLabel;
        var sessionElapsed = _sessionDurationFinal ?? (DateTime.UtcNow - _sessionStartedUtc);
        if (!_anyPacketReceived)
            codecLabel = "no data yet";
        else if (_lastFrameKind is { } kind && (kind is RenderKind.H264Config or RenderKind.H264Key or RenderKind.H264Delta))
            codecLabel = frames > 0 ? $"H.264 ({keyframes} IDR/{frames})" : "H.264";
        else
            codecLabel = frames > 0 ? $"JPEG delta ({keyframes} keyframe{(keyframes == 1 ? "" : "s")}/{frames})" : "JPEG delta";
        // Sessions of one hour or more use the h:mm:ss format, and shorter ones use mm:ss.
        string sessionLabel = sessionElapsed.TotalHours >= 1
            ? sessionElapsed.ToString(@"h\:mm\:ss")
            : sessionElapsed.ToString(@"mm\:ss");
        string slow = avgDecodeMs > DecodeMsWarningThreshold ? " ⚠" : "";

        // Single TextBlock with a line break instead of two stacked lines.
        StatsOverlay.Text =
            $"{frames} fps   {mbps:0.0} Mbps   decode {avgDecodeMs:0.0} ms{slow}   dropped {dropped}   {_frameWidth}x{_frameHeight}\n" +
            $"{_ws.TransportMode}{forcedSuffix}   {codecLabel}   quality {(int)QualitySlider.Value}%   session {sessionLabel}";
    }

    /// <summary>
    /// While the thumb is being dragged nothing is scheduled, because DragCompleted sends the final
    /// value. Other changes, such as a click or a key, restart the 250 ms debounce. Reaching a
    /// ceiling of 80 or less shows the ceiling toast for 3 s.
    /// </summary>
    private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against calls made while the named toast elements are still null, as when the
        // event fires during initialization.
        if (ProOnlyToast == null || ProOnlyToastText == null)
            return;

        bool dragging = false;
        if (QualitySlider.Template?.FindName("PART_Track", QualitySlider) is System.Windows.Controls.Primitives.Track track)
        {
            if (track.Thumb is { IsDragging: true })
                dragging = true;
        }

        if (!dragging)
        {
            _qualitySendTimer.Stop();
            _qualitySendTimer.Start();
        }

        if (_maxQuality <= 80 && e.NewValue >= _maxQuality)
        {
            var loc = Localization.Instance;
            ProOnlyToastText.Text = loc.T("Quality_ProOnlyCeiling");
            ProOnlyToast.Visibility = Visibility.Visible;
            _proToastTimer.Stop();
            _proToastTimer.Start();
        }
    }

    private async void QualitySlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _qualitySendTimer.Stop();
        await SendQualityAsync();
    }

    /// <summary>
    /// Sends the slider value only if it differs from the last one sent and the session is still
    /// active. The value is truncated to an int.
    /// </summary>
    private async Task SendQualityAsync()
    {
        int quality = (int)QualitySlider.Value;
        if (quality == _lastSentQuality || _sessionEnded)
            return;
        _lastSentQuality = quality;
        await _ws.SendAsync(new WsMessage { Type = "QualityChange", TargetId = _hostId, Quality = quality });
    }

    /// <summary>
    /// Creates a new 96 DPI Bgra32 canvas only when the size changes, points the image at it and
    /// re-applies sizing for the new frame dimensions.
    /// </summary>
    private void EnsureCanvas(int width, int height)
    {
        if (_canvas != null && _canvas.PixelWidth == width && _canvas.PixelHeight == height)
            return;
        _canvas = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        RemoteScreenImage.Source = _canvas;
        _frameWidth = width;
        _frameHeight = height;
        ApplyImageSizing();
    }

    /// <summary>
    /// Maps the mouse position to a fraction of the uniformly fitted frame. For example, a 1000×600
    /// control with a 1920×1080 frame gives scale 0.5208, an image of 1000×562.5 and a top offset
    /// of 18.75. A point at (500, 300) then maps to (0.5, 0.5).
    /// </summary>
    private bool TryGetRelativePosition(MouseEventArgs e, out double relX, out double relY)
    {
        relX = relY = 0;
        if (RemoteScreenImage.Source == null || _frameWidth <= 0 || _frameHeight <= 0)
            return false;
        double controlW = RemoteScreenImage.ActualWidth;
        double controlH = RemoteScreenImage.ActualHeight;
        if (controlW <= 0 || controlH <= 0)
            return false;
        double scale = Math.Min(controlW / _frameWidth, controlH / _frameHeight);
        double imgW = _frameWidth * scale;
        double imgH = _frameHeight * scale;
        double offX = (controlW - imgW) / 2;
        double offY = (controlH - imgH) / 2;
        var pos = e.GetPosition(RemoteScreenImage);
        double px = pos.X - offX;
        double py = pos.Y - offY;
        // Points in the letterbox bars outside the picture return false, so nothing is sent for
        // them.
        if (px < 0 || py < 0 || px > imgW || py > imgH)
            return false;
        relX = Math.Clamp(px / imgW, 0, 1);
        relY = Math.Clamp(py / imgH, 0, 1);
        return true;
    }

    /// <summary>
    /// In draw mode, moves extend the stroke. Otherwise, positions inside the picture are sent as
    /// relative coordinates.
    /// </summary>
    private async void RemoteScreenImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drawModeActive)
        {
            DrawMove(e);
            return;
        }
        if (InputSuppressed)
            return;

        if (!TryGetRelativePosition(e, out double relX, out double relY))
            return;

        await _ws.SendAsync(new WsMessage { Type = "MouseMove", TargetId = _hostId, X = relX, Y = relY });
    }

    private async void RemoteScreenImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_drawModeActive)
        {
            if (e.ChangedButton == MouseButton.Left)
                DrawDown(e);
            return;
        }
        await SendMouseButton(e, true);
    }

    private async void RemoteScreenImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drawModeActive)
        {
            if (e.ChangedButton == MouseButton.Left)
                DrawUp();
            return;
        }
        await SendMouseButton(e, false);
    }

    private async Task SendMouseButton(MouseButtonEventArgs e, bool isDown)
    {
        if (InputSuppressed)
            return;
        // Buttons outside the five known ones send nothing.
        string? button = e.ChangedButton switch
        {
            MouseButton.Left => "left",
            MouseButton.Right => "right",
            MouseButton.Middle => "middle",
            MouseButton.XButton1 => "x1",
            MouseButton.XButton2 => "x2",
            _ => null
        };
        if (button == null)
            return;
        await _ws.SendAsync(new WsMessage { Type = "MouseClick", TargetId = _hostId, Button = button, KeyDown = isDown });
    }

    /// <summary>
    /// Handled is set first, so the local scroll viewer never scrolls on the wheel, even when
    /// nothing is sent.
    /// </summary>
    private async void RemoteScreenImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;

        if (_drawModeActive)
            return;

        if (InputSuppressed)
            return;

        // Shift + wheel scrolls horizontally.
        bool horizontal = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        await _ws.SendAsync(new WsMessage
        {
            Type = "MouseWheel",
            TargetId = _hostId,
            WheelDelta = e.Delta,
            Horizontal = horizontal
        });
    }

    private void FileTransferButton_Click(object sender, RoutedEventArgs e)
    {
        var win = new FileTransferWindow(_ws, _hostId, _hostId) { Owner = this };
        win.Show();
    }

    private readonly FileTransferService _toolbarTransfers;

    /// <summary>
    /// The ratio drives the fill width. For example, 25 of 100 bytes fills a quarter of the bar,
    /// and a total of 0 shows an empty bar.
    /// </summary>
    private void OnToolbarTransferProgress(TransferProgress progress)
    {
        Dispatcher.Invoke(() =>
        {
            if (progress.IsComplete)
            {
                ToolbarTransferProgress.Visibility = Visibility.Collapsed;
                return;
            }

            double ratio = progress.BytesTotal > 0 ? (double)progress.BytesDone / progress.BytesTotal : 0;
            ToolbarTransferProgress.Visibility = Visibility.Visible;
            ToolbarTransferProgressFill.Width = ToolbarTransferProgress.Width * Math.Clamp(ratio, 0, 1);
            ToolbarTransferProgress.ToolTip = Localization.Instance.T("FileTransfer_Progress", progress.FileName, $"{ratio * 100:F0}", $"{progress.MegabitsPerSecond:F1}");
        });
    }

    /// <summary>
    /// Opening the panel moves focus to the input box, which makes the key handlers stop forwarding
    /// keys to the host.
    /// </summary>
    private void ChatButton_Click(object sender, RoutedEventArgs e)
    {
        bool opening = ChatPanel.Visibility != Visibility.Visible;
        ChatPanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
        if (opening)
            ChatInputBox.Focus();
    }

    /// <summary>
    /// The scroll is queued through BeginInvoke so that it runs after the newly added item has been
    /// processed.
    /// </summary>
    private void AppendChatMessage(string senderLabel, string text)
    {
        _chatMessages.Add($"{senderLabel}: {text}");
        if (ChatScroll != null)
            _ = Dispatcher.BeginInvoke(() => ChatScroll.ScrollToBottom());
    }

    /// <summary>
    /// The text is trimmed and cut to the limit, then the box is cleared and the message echoed
    /// locally before it is sent. Empty text is ignored.
    /// </summary>
    private async void SendChatMessage()
    {
        string text = ChatInputBox.Text.Trim();
        if (text.Length == 0)
            return;
        if (text.Length > MaxChatMessageLength)
            text = text[..MaxChatMessageLength];

        ChatInputBox.Text = string.Empty;
        AppendChatMessage(Localization.Instance.T("Chat_You"), text);
        await _ws.SendAsync(new WsMessage { Type = "ChatMessage", TargetId = _hostId, ChatText = text });
    }

    private void ChatSendButton_Click(object sender, RoutedEventArgs e)
    {
        SendChatMessage();
    }

    private void ChatInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SendChatMessage();
            e.Handled = true;
        }
    }

    private bool IsChatInputFocused()
    {
        return ChatInputBox.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// Turning draw mode off mid-stroke finishes that stroke. Turning it on forces Fit, which
    /// SetDisplayMode does without calling back here.
    /// </summary>
    private void DrawModeButton_Click(object sender, RoutedEventArgs e)
    {
        _drawModeActive = !_drawModeActive;
        DrawModeIcon.Data = (Geometry)FindResource(_drawModeActive ? "IconPencilActive" : "IconPencil");
        DrawModeButton.ToolTip = Localization.Instance.T(_drawModeActive ? "Viewer_DrawModeOn" : "Viewer_DrawModeOff");
        ClearDrawingsButton.IsEnabled = _drawModeActive;

        if (!_drawModeActive && _drawing)
            DrawUp();
        if (_drawModeActive)
            SetDisplayMode(DisplayMode.Fit); // Draw coordinates map to the fit frame rect.
    }

    /// <summary>
    /// Clears the local strokes and tells the host to clear its own strokes.
    /// </summary>
    private async void ClearDrawingsButton_Click(object sender, RoutedEventArgs e)
    {
        DrawCanvas.Children.Clear();
        await _ws.SendAsync(new WsMessage { Type = "DrawClear", TargetId = _hostId });
    }

    /// <summary>
    /// Starts a stroke with a new id and a local polyline. The first point goes both into the
    /// pending batch and onto the polyline.
    /// </summary>
    private void DrawDown(MouseButtonEventArgs e)
    {
        if (!TryGetRelativePosition(e, out double relX, out double relY))
            return;

        _drawing = true;
        _currentStrokeId = _nextStrokeId++;
        _pendingStrokePoints.Clear();
        _pendingStrokePoints.Add(relX);
        _pendingStrokePoints.Add(relY);

        _localStrokeLine = new Polyline
        {
            Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(DrawStrokeColor)),
            StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        DrawCanvas.Children.Add(_localStrokeLine);

        var line = _localStrokeLine;
        // Each stroke has its own 15 s timer that removes only that polyline, whether or not the
        // stroke has ended.
        var expiry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        expiry.Tick += (_, _) =>
        {
            expiry.Stop();
            DrawCanvas.Children.Remove(line);
        };
        expiry.Start();

        AddLocalPoint(relX, relY);

        _drawFlushTimer.Start();
        // Capturing the mouse keeps move and up events coming to the image while the button is
        // held.
        RemoteScreenImage.CaptureMouse();
    }

    private void DrawMove(MouseEventArgs e)
    {
        if (!_drawing)
            return;

        // Points outside the fitted picture are skipped, so the stroke jumps to where the pointer
        // comes back in.
        if (!TryGetRelativePosition(e, out double relX, out double relY))
            return;

        _pendingStrokePoints.Add(relX);
        _pendingStrokePoints.Add(relY);
        AddLocalPoint(relX, relY);
    }

    /// <summary>
    /// Stops the periodic flush and sends the remaining points under the same stroke id before
    /// releasing the capture.
    /// </summary>
    private void DrawUp()
    {
        if (!_drawing)
            return;

        _drawing = false;
        _drawFlushTimer.Stop();
        FlushStrokePoints();
        _localStrokeLine = null;
        try { RemoteScreenImage.ReleaseMouseCapture(); } catch { }
    }

    private void AddLocalPoint(double relX, double relY)
    {
        if (_localStrokeLine == null)
            return;

        // Same fit math as TryGetRelativePosition, inverted.
        double controlW = RemoteScreenImage.ActualWidth;
        // Inverts the fit mapping. With the numbers from TryGetRelativePosition, the point (0.5,
        // 0.5) lands at (500, 300) in the control.
        double controlH = RemoteScreenImage.ActualHeight;
        if (controlW <= 0 || controlH <= 0 || _frameWidth <= 0 || _frameHeight <= 0)
            return;

        double scale = Math.Min(controlW / _frameWidth, controlH / _frameHeight);
        double imgW = _frameWidth * scale;
        double imgH = _frameHeight * scale;
        double offX = (controlW - imgW) / 2;
        double offY = (controlH - imgH) / 2;

        _localStrokeLine.Points.Add(new Point(offX + relX * imgW, offY + relY * imgH));
    }

    /// <summary>
    /// Fewer than two values mean there is no complete point to send. The list is copied and
    /// cleared before the await, so points added during the send go into the next batch.
    /// </summary>
    private async void FlushStrokePoints()
    {
        if (_pendingStrokePoints.Count < 2)
            return;

        var points = new List<double>(_pendingStrokePoints);
        _pendingStrokePoints.Clear();

        await _ws.SendAsync(new WsMessage
        {
            Type = "DrawStroke",
            TargetId = _hostId,
            DrawPoints = points,
            DrawColor = DrawStrokeColor,
            StrokeId = _currentStrokeId,
        });
    }

    /// <summary>
    /// Sets the toolbar labels, the window title and the localized tooltips. A sanitized, blank
    /// host name falls back to the unknown-host label and a title built from the id only.
    /// </summary>
    private void ApplySessionLabels(string hostName)
    {
        var loc = Localization.Instance;
        hostName = SanitizeLabel(hostName);
        bool hasName = !string.IsNullOrWhiteSpace(hostName);
        ToolbarHostName.Text = hasName ? hostName : loc.T("Viewer_UnknownHost");
        ToolbarHostId.Text = _hostId;
        Title = hasName
            ? $"{hostName} ({_hostId}) — {loc.T("Viewer_TitleSuffix")}"
            : $"{_hostId} — {loc.T("Viewer_TitleSuffix")}";

        FileTransferButton.ToolTip = loc.T("FileTransfer");
        AudioMuteButton.ToolTip = loc.T("Viewer_MuteAudio");
        RefreshRecordButtonTooltip();
        RestartHostButton.ToolTip = loc.T("Viewer_RestartHost");
        CtrlAltDelButton.ToolTip = loc.T("Viewer_CtrlAltDel");
        ChatButton.ToolTip = loc.T("Chat_ToolbarButton");
        DrawModeButton.ToolTip = loc.T(_drawModeActive ? "Viewer_DrawModeOn" : "Viewer_DrawModeOff");
        ClearDrawingsButton.ToolTip = loc.T("Viewer_ClearDrawings");
        FullscreenButton.ToolTip = loc.T(_isFullscreen ? "Viewer_ExitFullscreen" : "Viewer_EnterFullscreen");
        DisconnectButton.ToolTip = loc.T("Viewer_Disconnect");
    }

    internal static string SanitizeLabel(string? value) => PeerLabel.Sanitize(value);

    /// <summary>
    /// Muting stops new audio at the socket thread. Chunks already posted to the dispatcher still
    /// play.
    /// </summary>
    private void AudioMuteButton_Click(object sender, RoutedEventArgs e)
    {
        _audioMuted = !_audioMuted;
        AudioMuteIcon.Data = (Geometry)FindResource(_audioMuted ? "IconSpeakerMuted" : "IconSpeaker");
        AudioMuteButton.ToolTip = Localization.Instance.T(_audioMuted ? "Viewer_UnmuteAudio" : "Viewer_MuteAudio");
    }

    /// <summary>
    /// Asks for confirmation first. The host's RestartAck then ends the session through
    /// Ws_MessageReceived.
    /// </summary>
    private async void RestartHostButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sessionEnded)
            return;

        var loc = Localization.Instance;
        if (!Services.Dialog.Confirm(
            loc.T("Viewer_RestartHost"),
            loc.T("Viewer_RestartConfirm"),
            loc.T("Viewer_RestartConfirmButton"),
            loc.T("Cancel"),
            Dialogs.DialogKind.Warning,
            this))
            return;

        await _ws.SendAsync(new WsMessage { Type = "RestartHost", TargetId = _hostId });
    }

    private async void CtrlAltDelButton_Click(object sender, RoutedEventArgs e)
    {
        await _ws.SendAsync(new WsMessage { Type = "SendCtrlAltDel", TargetId = _hostId });
    }

    /// <summary>
    /// Closing runs the Closed handler, which sends Disconnect unless SuppressDisconnectOnClose is
    /// set.
    /// </summary>
    private void DisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsRecording)
            StopRecording();
        else
            StartRecording();
    }

    /// <summary>
    /// Recording that is not allowed takes precedence over the start and stop tooltips.
    /// </summary>
    private void RefreshRecordButtonTooltip()
    {
        var loc = Localization.Instance;
        RecordButton.ToolTip = !_allowRecording
            ? loc.T("Viewer_RecordingProOnly")
            : loc.T(IsRecording
                ? "Viewer_StopRecording"
                : "Viewer_StartRecording");
    }

    /// <summary>
    /// Learns (and re-learns) whether the stream is H.264: the record format depends on it.
    /// Switching codecs mid-recording closes the old segment and opens a fresh one in the
    /// right format; the very first observation also fires the one-shot auto-record.
    /// </summary>
    private void UpdateRecordAvailability(bool isH264)
    {
        // Nothing changes while the codec stays the same, so this is cheap to call on every frame.
        if (isH264 == _streamIsH264)
            return;
        bool firstObservation = _streamIsH264 == null;
        _streamIsH264 = isH264;

        if (IsRecording)
        {
            // Rare; a short gap in the new segment beats a corrupt old segment.
            StopRecording();
            // Restarting picks the recorder that matches the new codec, because StartRecording
            // reads the flag that was just updated.
            StartRecording();
        }

        RecordButton.IsEnabled = _allowRecording;
        // One-shot auto-record on the first codec observation.
        if (firstObservation && _allowRecording && !IsRecording && !_autoRecordStarted && AppSettings.Load().AutoRecordSessions)
        {
            // The flag is set before StartRecording, so a later codec change cannot start
            // auto-record again.
            _autoRecordStarted = true;
            StartRecording();
        }
        RefreshRecordButtonTooltip();
    }

    /// <summary>
    /// An empty folder setting uses the default folder. A configured folder is created if needed,
    /// and the default is used if that fails. The H.264 recorder is used only when the stream is
    /// known to be H.264.
    /// </summary>
    private void StartRecording()
    {
        string folder = AppSettings.Load().RecordingFolder;
        try
        {
            // An unusable configured folder (unmapped drive, missing NAS path) would otherwise
            // fail the start and then again on Finish — fall back to the default folder.
            if (string.IsNullOrWhiteSpace(folder))
                folder = AppSettingsData.DefaultRecordingFolder;
            else
                Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Recording", $"folder {folder} unusable ({ex.Message}); using the default");
            folder = AppSettingsData.DefaultRecordingFolder;
        }
        // H.264 stream → passthrough recorder; canvas-fed stream → encode the canvas itself
        if (_streamIsH264 == true)
            _recorder.Begin(folder);
        else
        {
            // The sample timer is created on first use and restarted for each recording.
            _canvasRecorder.Begin(folder);
            _canvasSampleTimer ??= CreateCanvasSampleTimer();
            _canvasSampleTimer.Start();
        }
        SetRecordIcon(true);
        RefreshRecordButtonTooltip();
    }

    /// <summary>
    /// Stops the timer and both recorders regardless of which one was running.
    /// </summary>
    private void StopRecording()
    {
        _canvasSampleTimer?.Stop();
        _recorder.Stop();
        _canvasRecorder.Stop();
        SetRecordIcon(false);
        RefreshRecordButtonTooltip();
    }

    private DispatcherTimer CreateCanvasSampleTimer()
    {
        // Background priority lets rendering and input run ahead of the sample copies. The
        // interval gives CanvasRecorder.FramesPerSecond ticks per second.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1000.0 / CanvasRecorder.FramesPerSecond) };
        timer.Tick += (_, _) =>
        {
            var canvas = _canvas; // snapshot of the field; the WriteableBitmap can be replaced by a new frame
            if (!_canvasRecorder.IsRecording || canvas == null)
                return;
            // The encoder needs even dimensions; leaving the cropping to it would re-allocate
            // and re-copy the bottom row and right column on every one of these 15 copies/s.
            int width = canvas.PixelWidth & ~1, height = canvas.PixelHeight & ~1;
            // Clearing the lowest bit rounds each side down to even. For example, 1366×767 becomes
            // 1366×766.
            if (width < 2 || height < 2)
                return;
            // A rented array may be larger than requested. Only the first width*height*4 bytes are
            // filled and read.
            var buffer = ArrayPool<byte>.Shared.Rent(width * height * 4);
            canvas.CopyPixels(new Int32Rect(0, 0, width, height), buffer, width * 4, 0);
            if (!_canvasRecorder.Submit(buffer, width, height))
                ArrayPool<byte>.Shared.Return(buffer); // no sample pushed, so nobody else returns it
        };
        return timer;
    }

    private void SetRecordIcon(bool recording)
    {
        RecordIdleIcon.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
        RecordActiveIcon.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Presses on buttons or combo boxes are left to those controls. Anywhere else, the press
    /// starts a drag from the current offset and captures the mouse.
    /// </summary>
    private void SessionToolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsWithinToolbarInteractiveControl(e.OriginalSource as DependencyObject))
            return;

        _toolbarDragStart = e.GetPosition(this);
        _toolbarDragOriginX = SessionToolbarOffset.X;
        _toolbarDragOriginY = SessionToolbarOffset.Y;
        _toolbarDragging = true;
        SessionToolbar.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree, or the logical tree where there is no visual parent, until it
    /// reaches the toolbar or the root.
    /// </summary>
    private bool IsWithinToolbarInteractiveControl(DependencyObject? source)
    {
        while (source != null && source != SessionToolbar)
        {
            if (source is Button or ComboBox)
                return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source) ?? System.Windows.LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    private void SessionToolbar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_toolbarDragging)
            return;

        var current = e.GetPosition(this);
        SessionToolbarOffset.X = _toolbarDragOriginX + (current.X - _toolbarDragStart.X);
        SessionToolbarOffset.Y = _toolbarDragOriginY + (current.Y - _toolbarDragStart.Y);
        // Clamping during the move keeps the toolbar from being dragged fully off the window.
        ClampToolbarIntoView();
    }

    private void SessionToolbar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_toolbarDragging)
            return;

        _toolbarDragging = false;
        SessionToolbar.ReleaseMouseCapture();
        ClampToolbarIntoView();
    }

    /// <summary>
    /// Keeps at least 40 px of the toolbar, or the whole toolbar if it is smaller, inside the
    /// window. Offsets are relative to the horizontally centred position. For example, a 1200 px
    /// window with a 600 px toolbar allows X from -860 to 860.
    /// </summary>
    private void ClampToolbarIntoView()
    {
        double toolbarW = SessionToolbar.ActualWidth;
        double toolbarH = SessionToolbar.ActualHeight;
        if (toolbarW <= 0 || toolbarH <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        const double minVisiblePx = 40;
        double centeredLeft = (ActualWidth - toolbarW) / 2;
        double visibleW = Math.Min(minVisiblePx, toolbarW);
        double visibleH = Math.Min(minVisiblePx, toolbarH);

        double minX = -centeredLeft - toolbarW + visibleW;
        double maxX = ActualWidth - centeredLeft - visibleW;
        double minY = -8 - toolbarH + visibleH;
        double maxY = ActualHeight - 8 - visibleH;

        // In a window too small for both limits, the minimum collapses onto the maximum, so Clamp
        // is never given an inverted range.
        if (minX > maxX)
            minX = maxX;
        if (minY > maxY)
            minY = maxY;

        SessionToolbarOffset.X = Math.Clamp(SessionToolbarOffset.X, minX, maxX);
        SessionToolbarOffset.Y = Math.Clamp(SessionToolbarOffset.Y, minY, maxY);
    }
}
