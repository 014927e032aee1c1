/*
 * Captures one monitor's desktop through DXGI desktop duplication, copying each new image from the
 * GPU into a pinned byte array. A GDI+ Bitmap is built over that same array's address.
 * TryAcquireFrame drives everything: it initialises lazily, retries lost duplication with
 * rate-limited backoff, copies through a CPU-readable staging texture and collects dirty
 * rectangles. A successful acquire leaves the DXGI frame held until Release is called. One
 * CapturedFrame object and one pixel buffer are reused, so each acquire overwrites what earlier
 * callers were handed. ShouldDemote reports when failures have lasted long enough to stop using
 * this source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Dxgi = Vortice.DXGI;
using D3D = Vortice.Direct3D;

namespace BranoMex.Services.Capture
{
    public sealed partial class DxgiScreenSource : IScreenSource, IDisposable
    {
        /// <summary>
        /// Acquire timeout used by Probe for its single test acquire.
        /// </summary>
        private const uint AcquireTimeoutMs = 8;
        /// <summary>
        /// Upper bound on reinitialisation attempts within one MaxReinitWindow, enforced by
        /// TryReinitialize.
        /// </summary>
        private const int MaxReinitAttemptsPerLossEvent = 5;

        private ID3D11Device? _device;
        private ID3D11DeviceContext? _context;
        private IDXGIOutputDuplication? _duplication;
        private ID3D11Texture2D? _staging;
        private int _stagingWidth, _stagingHeight;
        private byte[]? _pixelBuffer;
        private System.Drawing.Bitmap? _bitmap;
        /// <summary>
        /// Address of the pinned pixel array, passed to the Bitmap as its scan0. Pinning keeps the
        /// address fixed for the array's lifetime.
        /// </summary>
        private nint _pixelBufferAddr;
        /// <summary>
        /// True from a successful AcquireNextFrame until Release. It ensures ReleaseFrame is called
        /// only while a frame is held.
        /// </summary>
        private bool _holdingFrame;
        /// <summary>
        /// Set by MarkLost and cleared only when TryReinitialize succeeds. While set,
        /// TryAcquireFrame goes through the retry path first.
        /// </summary>
        private bool _lost;
        private DateTime _lossWindowStartUtc;
        private int _reinitAttemptsInWindow;
        /// <summary>
        /// Counted only when lazy initialisation fails in TryAcquireFrame. It matters for
        /// ShouldDemote only while no initialisation has ever succeeded.
        /// </summary>
        private int _initFailures;
        private bool _everInitialized;
        private DateTime _lostSinceUtc;   // first MarkLost of current outage
        /// <summary>
        /// Delay before each retry, indexed by attempt number with the last value repeated: 100,
        /// 300, 800, 800 and 800 ms for the five allowed attempts.
        /// </summary>
        private static readonly int[] ReinitBackoffMs = { 100, 300, 800 };
        private static readonly TimeSpan MaxReinitWindow = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan LostBeforeDemote = TimeSpan.FromSeconds(90);
        private const int InitFailuresBeforeDemote = 3;
        /// <summary>
        /// The single instance returned from every acquire and reuse call. Its fields are
        /// overwritten in place on each call.
        /// </summary>
        private readonly CapturedFrame _frame = new();
        /// <summary>
        /// Grown on demand by ReadDirtyRects and never shrunk.
        /// </summary>
        private Vortice.RawRect[] _dirtyRectBuffer = new Vortice.RawRect[64];
        private Vortice.DXGI.OutduplMoveRect[] _moveRectBuffer = new Vortice.DXGI.OutduplMoveRect[16];
        private const int RectSize = 16; // RawRect size in bytes (4 ints)
        private const int MoveRectSize = 24; // OutduplMoveRect size in bytes (8-byte source point + 16-byte destination rect)
        /// <summary>
        /// Set after a successful copy and cleared whenever the duplication is disposed. This stops
        /// TryReuseLastFrame from serving an image taken from a previous output or device.
        /// </summary>
        private bool _reuseValid;

        /// <summary>
        /// -1 makes FindOutput take the adapter's first output.
        /// </summary>
        private int _monitorIndex = -1;
        public int MonitorIndex
        {
            get => _monitorIndex;
            set
            {
                if (_monitorIndex == value) return;
                _monitorIndex = value;

                // Force duplication to be re-created on the next TryAcquireFrame for the new output.
                // ID3D11Device is reused (it isn't tied to a specific output), but IDXGIOutputDuplication is.
                if (_duplication != null)
                    DisposeDuplicationOnly();
            }
        }

        /// <summary>
        /// Set from the duplication's mode at initialisation, then from the desktop texture size on
        /// each copied frame.
        /// </summary>
        public (int Width, int Height) CurrentSize { get; private set; }

        /// <summary>
        /// Returns false only when initialisation fails, something throws, or the test acquire
        /// marked the source lost. A timeout or a logged non-loss failure still counts as usable.
        /// </summary>
        public static bool Probe()
        {
            try
            {
                using var src = new DxgiScreenSource();
                if (!src.TryInitialize()) return false;
                // No desktop changes in a test run means AcquireNextFrame legitimately times out;
                // only a hard failure (AccessLost etc.) should make us report unusable.
                bool acquired = src.TryAcquireFrame((int)AcquireTimeoutMs, out _);
                // Release does nothing unless a frame is actually held.
                src.Release();
                return acquired || !src._lost;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches only the outputs of the adapter the device was created on, disposing each
        /// non-matching output. A negative index, a null name or no match falls back to output 0,
        /// and the result is null only when that enumeration fails. The caller disposes the
        /// returned output.
        /// </summary>
        private IDXGIOutput? FindOutput(IDXGIDevice dxgiDevice, int monitorIndex)
        {
            using var adapter = dxgiDevice.GetAdapter();
            if (monitorIndex < 0)
                return adapter.EnumOutputs(0, out var first).Failure ? null : first;

            string? wanted = MonitorEnumerator.GetDeviceName(monitorIndex);
            if (wanted != null)
            {
                for (uint i = 0; ; i++)
                {
                    var hr = adapter.EnumOutputs(i, out var output);
                    if (hr.Failure || output == null) break;
                    if (string.Equals(output.Description.DeviceName, wanted, StringComparison.OrdinalIgnoreCase))
                        return output;
                    output.Dispose();
                }
            }
            return adapter.EnumOutputs(0, out var primary).Failure ? null : primary;
        }

        /// <summary>
        /// Creates the D3D11 device and context when there are none, then duplicates the output
        /// for MonitorIndex. Returns false on any failure, leaving no duplication behind.
        /// </summary>
        private bool TryInitialize()
        {
            try
            {
                // A removed device (driver reset, GPU timeout) can't duplicate again: start over.
                if (_device == null || _device.DeviceRemovedReason.Failure)
                {
                    // Staging texture, bitmap and context belong to the old device, so everything
                    // is disposed along with it and rebuilt. This also clears _reuseValid.
                    DisposeDeviceChain();
                    // BGRA support is what the B8G8R8A8 desktop and staging textures need.
                    var hr = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                        new[] { FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0 },
                        out ID3D11Device device, out ID3D11DeviceContext context);
                    if (hr.Failure) return false;
                    _device = device;
                    _context = context;
                }

                using var dxgiDevice = _device.QueryInterface<IDXGIDevice>();
                using var output = FindOutput(dxgiDevice, _monitorIndex);
                if (output == null) return false;
                using var output1 = output.QueryInterface<IDXGIOutput1>();
                // Fails with E_ACCESSDENIED on the secure desktop and NOT_CURRENTLY_AVAILABLE when
                // too many duplications exist; the catch below turns that into false.
                _duplication = output1.DuplicateOutput(_device);
                // Gives CurrentSize a value before the first frame arrives.
                var mode = _duplication.Description.ModeDescription;
                CurrentSize = ((int)mode.Width, (int)mode.Height);
                // Never reset afterwards, so once any initialisation succeeds, the init-failure
                // arm of ShouldDemote no longer applies.
                _everInitialized = true;
                return true;
            }
            catch
            {
                // Also clears _reuseValid, so no stale image can be reused after a failed attempt.
                DisposeDuplicationOnly();
                return false;
            }
        }

        /// <summary>
        /// True if the first three lazy initialisations all failed before any success, or if the
        /// current outage has lasted over 90 seconds. For example, a source lost at T and still
        /// lost at T+91 s reports true. _lostSinceUtc comes from the first MarkLost of the outage.
        /// </summary>
        public bool ShouldDemote
            => (!_everInitialized && _initFailures >= InitFailuresBeforeDemote)
            || (_lost && DateTime.UtcNow - _lostSinceUtc > LostBeforeDemote);

        /// <summary>
        /// Returns true only when a new desktop image has been copied into the pixel buffer. Width,
        /// Height, WasResize and the dirty rects are then filled in, while Pixels stays null until
        /// EnsurePixels. It returns false on timeout, when no new image is presented, and on loss
        /// or any failure.
        /// </summary>
        public bool TryAcquireFrame(int timeoutMs, out CapturedFrame frame)
        {
            frame = _frame;
            // Cleared on every call so EnsurePixels always attaches the current buffer.
            _frame.Pixels = null;
            _frame.WasResize = false;

            // If previously lost, try to reinitialize within backoff budget — rate-limited so
            // a permanently-broken environment doesn't hang the capture loop.
            if (_lost && !TryReinitialize()) { frame = _frame; return false; }

            // _initFailures grows only here. The lost-state retry path returns before reaching
            // this check.
            if (_duplication == null && !TryInitialize())
            {
                _initFailures++;
                return false;
            }

            // A negative timeout is treated as zero, which polls without waiting.
            var hr = _duplication!.AcquireNextFrame((uint)Math.Max(0, timeoutMs), out var frameInfo, out var resource);
            // A timeout just means nothing changed on screen. It counts as neither a failure nor a
            // loss.
            if (hr == Vortice.DXGI.ResultCode.WaitTimeout) return false;
            if (hr.Failure)
            {
                // These codes mean the duplication or device is unusable, so the next call goes
                // through the backoff reinitialisation. Any other failure is only logged, and the
                // next call simply tries again.
                if (hr == Vortice.DXGI.ResultCode.AccessLost
                    || hr == Vortice.DXGI.ResultCode.DeviceRemoved
                    || hr == Vortice.DXGI.ResultCode.DeviceReset
                    || hr == Vortice.DXGI.ResultCode.DeviceHung)
                {
                    MarkLost();
                }
                else
                {
                    LogAcquireFailureThrottled(hr);
                }
                return false;
            }

            // Set before the try so every exit path below releases the frame.
            _holdingFrame = true;
            try
            {
                // The "no new frame" condition is signaled by LastPresentTime == 0 in the frame info.
                if (frameInfo.LastPresentTime == 0)
                {
                    // Nothing stays held. The pixel buffer still contains the previous image, so
                    // TryReuseLastFrame can serve it.
                    resource?.Dispose();
                    Release();
                    return false;
                }

                using var tex = resource.QueryInterface<ID3D11Texture2D>();
                var desc = tex.Description;
                int width = (int)desc.Width;
                int height = (int)desc.Height;

                // Recreate staging texture if size changed
                bool needsRecreate = width != _stagingWidth || height != _stagingHeight || _staging == null;
                // Recreation also replaces _pixelBuffer and _bitmap, so references handed out
                // earlier point at the old objects. WasResize signals this to consumers.
                if (needsRecreate)
                    RecreateStaging(width, height);

                // Only the staging texture, created with CPU read access, is mapped. The acquired
                // desktop texture is copied into it first, and both must have the same dimensions.
                _context!.CopyResource(_staging!, tex);

                var mapHr = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out var mapped);
                if (mapHr.Failure)
                {
                    resource.Dispose();
                    Release();
                    LogAcquireFailureThrottled(mapHr);
                    return false;
                }

                try
                {
                    int rowBytes = width * 4;
                    // Without row padding, the whole image is copied in one call of width*4*height
                    // bytes.
                    if (mapped.RowPitch == (uint)rowBytes)
                    {
                        Marshal.Copy(mapped.DataPointer, _pixelBuffer!, 0, rowBytes * height);
                    }
                    else
                    {
                        // Padded rows are copied one at a time, dropping the padding. For example,
                        // width 1366 gives 5464 row bytes; with a RowPitch of 5632, each source
                        // row skips 168 bytes.
                        unsafe
                        {
                            byte* srcBase = (byte*)mapped.DataPointer;
                            fixed (byte* dstPin = _pixelBuffer)
                            {
                                for (int y = 0; y < height; y++)
                                    Buffer.MemoryCopy(
                                        srcBase + y * mapped.RowPitch,
                                        dstPin + y * rowBytes,
                                        rowBytes, rowBytes);
                            }
                        }
                    }
                }
                finally
                {
                    // Unmap runs in finally so the staging texture is never left mapped when a
                    // copy throws.
                    _context.Unmap(_staging!, 0);
                }

                // The desktop resource is no longer needed once the pixels are on the CPU, but the
                // frame stays held until Release.
                resource.Dispose();

                _frame.Width = width;
                _frame.Height = height;
                CurrentSize = (width, height);
                // Also true for the very first frame, since the staging texture starts out null.
                _frame.WasResize = needsRecreate;

                // Query dirty rects. If we can't, DirtyRectsValid stays false and the
                // frame is painted in full — never skip encoding because this failed.
                ReadDirtyRects(width, height);

                _reinitAttemptsInWindow = 0; // success — reset the budget
                // Reuse becomes valid only after a complete copy.
                _reuseValid = true;
                frame = _frame;
                return true;
            }
            catch
            {
                // A failed copy (a removed device, for example) counts as a loss, so the next call
                // re-initialises instead of failing silently.
                resource?.Dispose();
                // Release may itself call MarkLost; its own exceptions are swallowed so MarkLost
                // below still runs.
                try { Release(); } catch { }
                MarkLost();
                return false;
            }
        }

        /// <summary>
        /// DirtyRectsValid ends true only when the frame has no move rects and its dirty rects were
        /// read successfully. In every other case consumers get a full-frame paint.
        /// </summary>
        private void ReadDirtyRects(int w, int h)
        {
            _frame.DirtyRectsValid = false;
            _frame.DirtyRects = null;

            try
            {
                // Move rects are not translated into dirty rects, so any move
                // forces a full-frame paint.
                uint movesNeeded;
                // A zero-byte buffer size makes DXGI report the required byte count in
                // movesNeeded. The call fails when that count is nonzero, and the buffer is then
                // regrown.
                var mhr = _duplication!.GetFrameMoveRects(0, _moveRectBuffer, out movesNeeded);
                if (mhr.Failure && movesNeeded > 0)
                {
                    // For example, 48 required bytes gives 48/24+1 = 3 entries, one more than
                    // needed.
                    _moveRectBuffer = new Vortice.DXGI.OutduplMoveRect[movesNeeded / MoveRectSize + 1];
                    mhr = _duplication.GetFrameMoveRects((uint)(_moveRectBuffer.Length * MoveRectSize), _moveRectBuffer, out movesNeeded);
                }
                // movesNeeded is a byte count, so 48 bytes means two moves.
                int moveCount = mhr.Success ? (int)(movesNeeded / MoveRectSize) : 0;
                if (moveCount > 0) return; // moved content; falls back to full-frame paint

                uint bytesNeeded;
                var hr = _duplication!.GetFrameDirtyRects(0, _dirtyRectBuffer, out bytesNeeded);
                if (hr.Failure && bytesNeeded > 0)
                {
                    // For example, 160 required bytes gives 160/16+1 = 11 entries for 10
                    // rectangles.
                    _dirtyRectBuffer = new Vortice.RawRect[bytesNeeded / RectSize + 1];
                    hr = _duplication.GetFrameDirtyRects((uint)(_dirtyRectBuffer.Length * RectSize), _dirtyRectBuffer, out bytesNeeded);
                }
                if (hr.Failure) return;

                // The count comes from the returned byte count, not the buffer length, which can
                // be larger.
                int count = (int)(bytesNeeded / RectSize);
                var rects = new List<System.Drawing.Rectangle>(count);
                for (int i = 0; i < count; i++)
                {
                    var r = _dirtyRectBuffer[i];
                    // Right and Bottom are exclusive edges, so subtracting gives width and height
                    // directly.
                    rects.Add(new System.Drawing.Rectangle(r.Left, r.Top,
                        r.Right - r.Left, r.Bottom - r.Top));
                }
                _frame.DirtyRects = rects;
                _frame.DirtyRectsValid = true;
            }
            catch
            {
                _frame.DirtyRectsValid = false;
                _frame.DirtyRects = null;
            }
        }

        /// <summary>
        /// Ends the hold that a successful TryAcquireFrame leaves in place; DXGI expects it before
        /// the next AcquireNextFrame. A failing ReleaseFrame marks the source lost.
        /// </summary>
        public void Release()
        {
            if (!_holdingFrame) return;
            _holdingFrame = false;
            try { _duplication?.ReleaseFrame(); } catch { MarkLost(); }
        }

        /// <summary>
        /// Re-presents the last copied image without touching the GPU, as a full-frame update with
        /// no resize. It works only while a copy made since the duplication was last created is
        /// still valid.
        /// </summary>
        public bool TryReuseLastFrame(out CapturedFrame frame)
        {
            frame = _frame;
            if (!_reuseValid || _pixelBuffer == null || _bitmap == null
                || _stagingWidth <= 0 || _stagingHeight <= 0)
                return false;

            _frame.Width = _stagingWidth;
            _frame.Height = _stagingHeight;
            _frame.Pixels = null;
            _frame.WasResize = false;
            _frame.DirtyRectsValid = false;
            _frame.DirtyRects = null;
            return true;
        }

        /// <summary>
        /// Logs at most once every five seconds. The first failure always logs because the last-log
        /// time starts at MinValue.
        /// </summary>
        private void LogAcquireFailureThrottled(SharpGen.Runtime.Result result)
        {
            DateTime now = DateTime.UtcNow;
            if (now - _lastAcquireFailureLogUtc < AcquireFailureLogInterval) return;
            _lastAcquireFailureLogUtc = now;
            DebugLog.Write("Capture",
                $"DXGI acquire failed: 0x{result.Code:X8} {result.Description}");
        }

        /// <summary>
        /// Attaches the shared pixel buffer at offset 0. The same array is overwritten by the next
        /// successful copy and replaced when the size changes.
        /// </summary>
        public void EnsurePixels(CapturedFrame frame)
        {
            if (frame.Pixels != null) return;
            frame.Pixels = _pixelBuffer;
            frame.PixelOffset = 0;
        }

        /// <summary>
        /// The frame argument is not used; the one Bitmap built over the pixel buffer is returned.
        /// </summary>
        public System.Drawing.Bitmap? TryGetBitmap(CapturedFrame frame) => _bitmap;

        /// <summary>
        /// The old bitmap is disposed before the array it wraps is replaced.
        /// </summary>
        private void RecreateStaging(int w, int h)
        {
            _staging?.Dispose();
            _bitmap?.Dispose();

            var desc = new Texture2DDescription
            {
                Width = (uint)w, Height = (uint)h,
                MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None
            };

            // B8G8R8A8 matches the desktop format, so CopyResource can copy straight into this
            // texture.
            _staging = _device!.CreateTexture2D(desc);
            _stagingWidth = w;
            _stagingHeight = h;

            int rowBytes = w * 4;
            // Pinned so the address handed to the Bitmap never moves. Rows have no padding, so the
            // layout matches the copy loop.
            _pixelBuffer = GC.AllocateArray<byte>(rowBytes * h, pinned: true);
            _pixelBufferAddr = Marshal.UnsafeAddrOfPinnedArrayElement(_pixelBuffer, 0);

            // Format32bppRgb ignores the fourth byte of each pixel.
            _bitmap = new System.Drawing.Bitmap(
                w, h, rowBytes,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb,
                _pixelBufferAddr
            );
        }

        private System.DateTime _lastAcquireFailureLogUtc = System.DateTime.MinValue;
        private static readonly TimeSpan AcquireFailureLogInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Only the first call of an outage records the start times and logs. Later calls do
        /// nothing until TryReinitialize clears _lost.
        /// </summary>
        private void MarkLost()
        {
            if (!_lost)
            {
                _lost = true;
                _lostSinceUtc = DateTime.UtcNow;
                _lossWindowStartUtc = DateTime.UtcNow;
                DebugLog.Write("Capture", "DXGI duplication lost (secure desktop, lock, mode change or driver reset) — re-initialising with backoff");
                _reinitAttemptsInWindow = 0;
            }
        }

        /// <summary>
        /// Sleeps on the calling thread before each attempt. Within one 3-second window at most
        /// five attempts run, sleeping 100, 300, 800, 800 and 800 ms. A sixth call in the same
        /// window returns false at once without sleeping, and the count restarts once the window is
        /// older than three seconds.
        /// </summary>
        private bool TryReinitialize()
        {
            var now = DateTime.UtcNow;
            if (now - _lossWindowStartUtc > MaxReinitWindow)
            {
                // Start a new loss window — don't let time drift (or accumulated burned attempts) count against us.
                _lossWindowStartUtc = now;
                _reinitAttemptsInWindow = 0;
            }

            if (_reinitAttemptsInWindow >= MaxReinitAttemptsPerLossEvent)
                return false;

            int delay = ReinitBackoffMs[Math.Min(_reinitAttemptsInWindow, ReinitBackoffMs.Length - 1)];
            _reinitAttemptsInWindow++;
            Thread.Sleep(delay);

            // Only the IDXGIOutputDuplication object is disposed here; it is re-created by TryInitialize.
            DisposeDuplicationOnly();

            // On failure _lost stays set, so the next acquire retries through this path.
            if (!TryInitialize()) return false;

            _lost = false;
            _frame.WasResize = true; // signals consumers to rebuild their buffers
            return true;
        }

        /// <summary>
        /// Keeps the device, context, staging texture, pixel buffer and bitmap, and clears
        /// _reuseValid.
        /// </summary>
        private void DisposeDuplicationOnly()
        {
            _reuseValid = false;
            _duplication?.Dispose();
            _duplication = null;
        }

        /// <summary>
        /// Disposes the duplication and the device's resources before the context and device.
        /// </summary>
        private void DisposeDeviceChain()
        {
            _reuseValid = false;
            _duplication?.Dispose(); _duplication = null;
            _staging?.Dispose(); _staging = null;
            _bitmap?.Dispose(); _bitmap = null;
            _context?.Dispose(); _context = null;
            _device?.Dispose(); _device = null;
        }

        /// <summary>
        /// Disposal releases every DXGI and D3D object along with the bitmap.
        /// </summary>
        public void Dispose() => DisposeDeviceChain();
    }
}
