/*
 * Streams the machine's playback audio to a peer and plays audio received from one. On the capture
 * side, WASAPI loopback buffers are mixed down to mono, linearly resampled to the configured rate
 * and handed to the send callback behind a BinaryProtocol header, either as raw 16-bit PCM or as
 * 20 ms Opus frames. On the playback side, PCM chunks are queued directly and Opus packets are
 * decoded first, both into one buffered 16-bit mono player that is rebuilt whenever the incoming
 * rate changes. The Opus encoder is created only in StartCapture, so UseOpus must be set before
 * capture starts for Opus to be sent.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Concentus;
using Concentus.Enums;

namespace BranoMex.Services
{
    public sealed class AudioService : IDisposable
    {
        public const int DefaultSampleRate = 16000;
        private const int OpusFrameMs = 20;

        private readonly Func<ReadOnlyMemory<byte>, Task> _sendBinary;
        private readonly int _sampleRate;

        // ---- Capture (loopback) ----
        private WasapiLoopbackCapture? _capture;
        /// <summary>
        /// Fractional read position into the next capture buffer, carried across callbacks so that
        /// resampling stays continuous between them.
        /// </summary>
        private double _resamplePos;

        // ---- Opus output (controlled PC) ----
        private IOpusEncoder? _opusEncoder;
        private int _opusFrameSamples;
        /// <summary>
        /// Holds resampled samples that do not yet fill a whole Opus frame until the next buffer
        /// arrives.
        /// </summary>
        private readonly List<short> _opusFrameBuffer = new();

        public bool UseOpus { get; set; } = false;

        // ---- Playback (controller) ----
        private BufferedWaveProvider? _playBuffer;
        private WaveOutEvent? _player;
        private int _playSampleRate;
        private IOpusDecoder? _opusDecoder;
        private int _opusDecoderSampleRate;

        public AudioService(Func<ReadOnlyMemory<byte>, Task> sendBinary, int sampleRateHz = DefaultSampleRate)
        {
            _sendBinary = sendBinary;
            _sampleRate = sampleRateHz > 0 ? sampleRateHz : DefaultSampleRate;
        }

        /// <summary>
        /// Rates of 16000 Hz and above get 32 kbit/s and lower rates get 24 kbit/s; for example,
        /// 8000 gives 24000.
        /// </summary>
        private static int BitrateForSampleRate(int sampleRateHz)
            => sampleRateHz switch { >= DefaultSampleRate => 32000, _ => 24000 };

        // ============================================================
        // Capture side — WASAPI loopback -> resample -> stream
        // ============================================================

        public void StartCapture()
        {
            if (_capture != null) return;
            _resamplePos = 0;
            // At 16000 Hz a 20 ms frame is 16000 * 20 / 1000 = 320 samples.
            _opusFrameSamples = _sampleRate * OpusFrameMs / 1000;
            _opusFrameBuffer.Clear();

            if (UseOpus)
            {
                _opusEncoder = OpusCodecFactory.CreateEncoder(
                    _sampleRate, 1,
                    OpusApplication.OPUS_APPLICATION_VOIP);
                _opusEncoder.Bitrate = BitrateForSampleRate(_sampleRate);
                _opusEncoder.UseInbandFEC = true;
                _opusEncoder.PacketLossPercent = 5;
            }

            _capture = new WasapiLoopbackCapture();
            _capture.DataAvailable += OnData;
            _capture.StartRecording();
        }

        public void StopCapture()
        {
            if (_capture == null) return;
            // The handler is detached before stopping, so no more buffers reach OnData while the
            // capture and encoder are torn down.
            _capture.DataAvailable -= OnData;
            try { _capture.StopRecording(); } catch { }
            _capture.Dispose();
            _capture = null;
            _opusEncoder?.Dispose();
            _opusEncoder = null;
            _opusFrameBuffer.Clear();
        }

        private void OnData(object? sender, WaveInEventArgs e)
        {
            var fmt = _capture!.WaveFormat;
            int channels = Math.Max(1, fmt.Channels);
            int bytesPerSample = fmt.BitsPerSample / 8;
            int blockAlign = bytesPerSample * channels;
            // A sample width under 8 bits gives a zero block size, and such buffers are skipped
            // rather than divided by zero.
            if (blockAlign == 0) return;

            int frames = e.BytesRecorded / blockAlign;
            if (frames == 0) return;

            // Only 32-bit float and 16-bit integer samples are decoded; for any other integer
            // width nothing is added, so the mixed frame is silent.
            bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat;

            var mono = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float sum = 0f;
                int off = i * blockAlign;
                for (int ch = 0; ch < channels; ch++)
                {
                    int p = off + ch * bytesPerSample;
                    if (isFloat)
                        sum += BitConverter.ToSingle(e.Buffer, p);
                    else if (bytesPerSample == 2)
                        sum += BitConverter.ToInt16(e.Buffer, p) / 32768f;
                }
                mono[i] = sum / channels;
            }

            // The ratio is input samples per output sample. For example, 48000 / 16000 = 3, so a
            // 480-frame buffer is read at positions 0, 3, ... 477, which gives 160 outputs, and
            // the position ends at 480.
            double ratio = (double)fmt.SampleRate / _sampleRate;
            var outSamples = new List<short>(frames);
            while (_resamplePos < frames)
            {
                int i0 = (int)_resamplePos;
                float frac = (float)(_resamplePos - i0);
                // Each output interpolates linearly between two neighbouring input frames; the
                // last frame of a buffer has no neighbour, so it is used as is.
                float s = i0 + 1 < frames
                    ? mono[i0] * (1 - frac) + mono[i0 + 1] * frac
                    : mono[i0];
                int v = (int)(s * 32767);
                // Clamped so that values outside -1..1 saturate instead of wrapping around.
                outSamples.Add((short)Math.Clamp(v, short.MinValue, short.MaxValue));
                _resamplePos += ratio;
            }
            // Subtracting the frame count re-bases the position onto the next buffer. In the 48000
            // Hz example it drops from 480 to 0, while at 44100 Hz (ratio 2.75625) a fraction
            // carries over.
            _resamplePos -= frames;

            if (outSamples.Count == 0) return;

            if (UseOpus && _opusEncoder != null)
                SendOpus(outSamples);
            else
                SendPcm(outSamples);
        }

        private void SendPcm(List<short> outSamples)
        {
            int payloadLen = outSamples.Count * 2;
            int total = BinaryProtocol.HeaderSize + payloadLen;
            // The rented array can be longer than needed, so the exact length travels with it, and
            // SendAndReturnAsync returns it to the pool after sending.
            byte[] buf = ArrayPool<byte>.Shared.Rent(total);
            BinaryProtocol.WriteHeader(buf, BinaryProtocol.Kind.Audio, _sampleRate, 0);
            for (int i = 0; i < outSamples.Count; i++)
            {
                short v = outSamples[i];
                buf[BinaryProtocol.HeaderSize + i * 2] = (byte)(v & 0xFF);
                buf[BinaryProtocol.HeaderSize + i * 2 + 1] = (byte)((v >> 8) & 0xFF);
            }
            // The send is not awaited, so the capture callback never waits on the network.
            _ = SendAndReturnAsync(buf, total);
        }

        private void SendOpus(List<short> newSamples)
        {
            _opusFrameBuffer.AddRange(newSamples);

            short[] tempFrame = ArrayPool<short>.Shared.Rent(_opusFrameSamples);
            byte[] opusBuf = ArrayPool<byte>.Shared.Rent(4000);
            try
            {
                // Only complete frames are encoded. With 160 new samples per buffer and 320 per
                // frame, one packet goes out every second buffer and the remainder waits.
                while (_opusFrameBuffer.Count >= _opusFrameSamples)
                {
                    _opusFrameBuffer.CopyTo(0, tempFrame, 0, _opusFrameSamples);
                    // Samples are removed before encoding, so a frame that fails to encode is
                    // dropped rather than retried.
                    _opusFrameBuffer.RemoveRange(0, _opusFrameSamples);

                    int opusLen;
                    try
                    {
                        opusLen = _opusEncoder!.Encode(tempFrame.AsSpan(0, _opusFrameSamples), _opusFrameSamples, opusBuf.AsSpan(), opusBuf.Length);
                    }
                    catch (Exception encEx)
                    {
                        DebugLog.Write("Audio", $"Opus encode failed: {encEx.GetType().Name} {encEx.Message}");
                        continue;
                    }
                    if (opusLen > 0)
                    {
                        int total = BinaryProtocol.HeaderSize + opusLen;
                        // The packet is copied into its own rented buffer because opusBuf is
                        // reused for the next frame and returned when this method ends.
                        byte[] buf = ArrayPool<byte>.Shared.Rent(total);
                        BinaryProtocol.WriteHeader(buf, BinaryProtocol.Kind.OpusAudio, _sampleRate, 0);
                        Buffer.BlockCopy(opusBuf, 0, buf, BinaryProtocol.HeaderSize, opusLen);
                        _ = SendAndReturnAsync(buf, total);
                    }
                }
            }
            finally
            {
                ArrayPool<short>.Shared.Return(tempFrame);
                ArrayPool<byte>.Shared.Return(opusBuf);
            }
        }

        private async Task SendAndReturnAsync(byte[] packet, int len)
        {
            try { await _sendBinary(new ReadOnlyMemory<byte>(packet, 0, len)); }
            catch { }
            finally { ArrayPool<byte>.Shared.Return(packet); }
        }

        // ============================================================
        // Playback side
        // ============================================================

        public void PlayChunk(ReadOnlySpan<byte> pcm, int sampleRateHz)
        {
            // Chunks outside 8000..48000 Hz are dropped. The bytes are queued as 16-bit mono
            // little-endian samples, which is the player's format.
            if (sampleRateHz < 8000 || sampleRateHz > 48000) return;
            EnsurePlayer(sampleRateHz);
            _playBuffer!.AddSamples(pcm.ToArray(), 0, pcm.Length);
        }

        public void PlayOpusChunk(ReadOnlySpan<byte> opusPacket, int sampleRateHz)
        {
            // Only sample rates an Opus decoder accepts get past this check; any other rate drops
            // the packet.
            switch (sampleRateHz)
            {
                case 8000:
                case 12000:
                case 16000:
                case 24000:
                case 48000:
                    break;
                default:
                    return;
            }
            // The decoder is created lazily and replaced whenever a packet's rate differs from the
            // current decoder's rate.
            if (_opusDecoder == null || _opusDecoderSampleRate != sampleRateHz)
            {
                _opusDecoder?.Dispose();
                _opusDecoder = OpusCodecFactory.CreateDecoder(sampleRateHz, 1);
                _opusDecoderSampleRate = sampleRateHz;
            }

            // Leaves room for 120 ms of mono samples, the longest Opus frame; at 48000 Hz that is
            // 48000 * 20 * 6 / 1000 = 5760 samples on the stack.
            Span<short> frame = stackalloc short[(sampleRateHz * OpusFrameMs * 6) / 1000];
            int n;
            try { n = _opusDecoder.Decode(opusPacket, frame, frame.Length, false); }
            catch (Exception decEx)
            {
                DebugLog.Write("Audio", $"Opus decode failed: {decEx.GetType().Name} {decEx.Message}");
                return;
            }
            // A decode error or an empty result drops the packet without touching the player.
            if (n <= 0) return;
            EnsurePlayer(sampleRateHz);
            var bytes = new byte[n * 2];
            for (int i = 0; i < n; i++)
            {
                short v = frame[i];
                bytes[i * 2] = (byte)(v & 0xFF);
                bytes[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
            }
            _playBuffer!.AddSamples(bytes, 0, bytes.Length);
        }

        private void EnsurePlayer(int sampleRateHz)
        {
            int sr = sampleRateHz > 0 ? sampleRateHz : DefaultSampleRate;
            if (_player != null && _playSampleRate != sr)
            {
                // One player can only run at one rate; rebuild it when the sample rate changes.
                try { _player.Stop(); } catch { }
                _player.Dispose();
                _player = null;
                _playBuffer = null;
            }
            if (_player == null)
            {
                _playSampleRate = sr;
                var fmt = new WaveFormat(sr, 16, 1);
                // The buffer holds up to 3 s of audio, and with DiscardOnBufferOverflow set, data
                // arriving while it is full is thrown away instead of raising an error.
                _playBuffer = new BufferedWaveProvider(fmt)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(3)
                };
                _player = new WaveOutEvent();
                _player.Init(_playBuffer);
                _player.Play();
            }
        }

        public void Dispose()
        {
            StopCapture();
            try { _player?.Stop(); } catch { }
            _player?.Dispose();
            _player = null;
            _opusDecoder?.Dispose();
            _opusDecoder = null;
        }
    }
}
