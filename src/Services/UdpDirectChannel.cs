/*
 * Sets up a direct UDP link to one peer. GatherCandidatesAsync binds the socket and lists local
 * and server-reflected addresses, and it must run before ConnectAsync, which returns false while
 * no socket exists. ConnectAsync starts the receive loop and sends token probes until a probe or
 * ack confirms the peer. Ready fires once, when a confirmed peer and a crypto object both exist,
 * in either order. Payloads are sealed, split into fragments and sent under a lock shared with
 * probing. Incoming fragments are reassembled, opened and raised as BinaryReceived, and Closed
 * follows when the loop of a ready channel ends.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BranoMex.Services;

public sealed class UdpDirectChannel : IDisposable
{
	private const byte PktProbe = 0x00;
	private const byte PktProbeAck = 0x01;
	private const byte PktData = 0x02;
	private const byte PktKeepAlive = 0x03;

	private const int MaxDatagram = 1200;
	private const int DataHeader = 9;
	/// <summary>
	/// 1200 - 9 leaves 1191 payload bytes per fragment.
	/// </summary>
	private const int MaxFragData = MaxDatagram - DataHeader;
	/// <summary>
	/// Caps a sealed frame at 7044 * 1191 = 8,389,404 bytes; SendBinaryAsync drops larger frames
	/// without sending or throwing, and the Reassembler rejects larger counts.
	/// </summary>
	private const int MaxFragmentsPerFrame = 7044;

	private readonly byte[] _token;
	private DirectCrypto? _crypto;
	private Socket? _socket;
	private EndPoint? _peer;
	/// <summary>
	/// Volatile because the receive loop sets it while ConnectAsync and senders read it from other
	/// threads.
	/// </summary>
	private volatile bool _ready;
	private bool _peerConfirmed;
	private uint _sendFrameId;

	public bool IsReady => _ready;

	public event EventHandler<ReadOnlyMemory<byte>>? BinaryReceived;

	public event EventHandler? Ready;

	public event EventHandler? Closed;

	private readonly CancellationTokenSource _cts = new();
	private readonly SemaphoreSlim _sendLock = new(1, 1);
	private readonly object _readyLock = new();

	public UdpDirectChannel(byte[] token) => _token = token;

	public void SetCrypto(DirectCrypto crypto)
	{
		_crypto = crypto;
		TrySignalReady();
	}

	public async Task<List<string>> GatherCandidatesAsync(string stunHost, int stunPort, CancellationToken ct)
	{
		_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		DisableConnectionReset(_socket);
		try { _socket.ReceiveBufferSize = 4 * 1024 * 1024; } catch { }
		try { _socket.SendBufferSize = 4 * 1024 * 1024; } catch { }
		// Port 0 lets the OS pick a port, and every candidate string below shares it.
		_socket.Bind(new IPEndPoint(IPAddress.Any, 0));
		var port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
		var candidates = new List<string>();
		foreach (var ip in GetPrivateIPv4())
			candidates.Add($"{ip}:{port}");
		// The reply is accepted only from the resolved server address and is taken as ASCII
		// "ip:port" text.
		var mapped = await QueryStunAsync(stunHost, stunPort, ct);
		if (mapped != null && !candidates.Contains(mapped))
			candidates.Add(mapped);
		return candidates;
	}

	private async Task<string?> QueryStunAsync(string stunHost, int stunPort, CancellationToken ct)
	{
		try
		{
			var addresses = await Dns.GetHostAddressesAsync(stunHost, ct);
			var server = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
			if (server == null)
				return null;
			var serverEp = new IPEndPoint(server, stunPort);
			var probe = new byte[32];
			RandomNumberGenerator.Fill(probe);
			// Three tries of 500 ms each. A per-try timeout is swallowed and the next try follows,
			// while outer cancellation falls to the outer catch and yields null.
			for (var attempt = 0; attempt < 3; attempt++)
			{
				await _socket!.SendToAsync(probe, SocketFlags.None, serverEp, ct);
				using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
				timeout.CancelAfter(500);
				try
				{
					var buf = new byte[64];
					var any = new IPEndPoint(IPAddress.Any, 0);
					var result = await _socket.ReceiveFromAsync(buf, SocketFlags.None, any, timeout.Token);
					if (result.ReceivedBytes > 0 && ((IPEndPoint)result.RemoteEndPoint).Address.Equals(server))
						return Encoding.ASCII.GetString(buf, 0, result.ReceivedBytes);
				}
				catch (OperationCanceledException) when (!ct.IsCancellationRequested)
				{
				}
			}
		}
		catch
		{
		}
		return null;
	}

	public async Task<bool> ConnectAsync(IEnumerable<string> peerCandidates, TimeSpan timeout, CancellationToken outer)
	{
		if (_socket == null)
			return false;
		var targets = new List<IPEndPoint>();
		foreach (var candidate in peerCandidates)
			if (TryParseEndpoint(candidate, out var ep))
				targets.Add(ep);
		if (targets.Count == 0)
			return false;
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(outer, _cts.Token);
		linked.CancelAfter(timeout);
		// Not awaited and tied to _cts rather than the connect timeout, so the loop keeps
		// receiving after ConnectAsync returns, until Dispose cancels it.
		_ = ReceiveLoopAsync(_cts.Token);
		var probe = new byte[1 + 32];
		probe[0] = PktProbe;
		_token.CopyTo(probe, 1);
		try
		{
			// Every 50 ms all targets are probed again. _ready also needs SetCrypto, so without
			// crypto this runs until the timeout and returns false.
			while (!linked.IsCancellationRequested && !_ready)
			{
				await _sendLock.WaitAsync(linked.Token).ConfigureAwait(false);
				try
				{
					foreach (var target in targets)
					{
						try { await _socket.SendToAsync(probe, SocketFlags.None, target, linked.Token); } catch { }
					}
				}
				finally
				{
					_sendLock.Release();
				}
				await Task.Delay(50, linked.Token);
			}
		}
		catch (OperationCanceledException)
		{
		}
		return _ready;
	}

	private async Task ReceiveLoopAsync(CancellationToken token)
	{
		var buf = new byte[2048];
		var reasm = new Reassembler();
		try
		{
			while (!token.IsCancellationRequested)
			{
				var any = new IPEndPoint(IPAddress.Any, 0);
				SocketReceiveFromResult res;
				try
				{
					// The buffer is reused for each datagram, which works because the Reassembler
					// copies fragment bytes before the next receive.
					res = await _socket!.ReceiveFromAsync(buf, SocketFlags.None, any, token);
				}
				catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
				{
					// A reset on UDP only reports an earlier send that was not delivered, so the
					// loop goes on.
					continue;
				}
				if (res.ReceivedBytes < 1)
					continue;
				var remote = res.RemoteEndPoint;
				HandleDatagram(buf, res.ReceivedBytes, remote, reasm);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch
		{
		}
		finally
		{
			// Any exit, cancellation or error, reaches FailToRelay.
			FailToRelay();
		}
	}

	private void HandleDatagram(byte[] buf, int len, EndPoint remote, Reassembler reasm)
	{
		var type = buf[0];
		if (type == PktProbe)
		{
			// Acking a valid probe with our own token lets the sender confirm us too, even when
			// only one direction's probes get through.
			if (len == 33 && ConstantTimeTokenMatch(buf, 1))
			{
				ConfirmPeer(remote);
				var ack = new byte[33];
				ack[0] = PktProbeAck;
				_token.CopyTo(ack, 1);
				try { _socket!.SendTo(ack, remote); } catch { }
			}
			return;
		}
		if (type == PktProbeAck)
		{
			if (len == 33 && ConstantTimeTokenMatch(buf, 1))
				ConfirmPeer(remote);
			return;
		}
		if (type == PktData)
		{
			// Data is taken only from the confirmed peer endpoint.
			if (_peer == null || !remote.Equals(_peer))
				return;
			if (len < DataHeader)
				return;
			// Header: byte 0 type, bytes 1-4 frame id, 5-6 fragment index, 7-8 fragment count, all
			// little-endian.
			var frameId = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(1, 4));
			var idx = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(5, 2));
			var count = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(7, 2));
			var frame = reasm.Add(frameId, idx, count, buf, DataHeader, len - DataHeader);
			if (frame != null)
			{
				// Nothing is raised before crypto is set or when Open returns null.
				var opened = _crypto?.Open(frame);
				if (opened != null)
					BinaryReceived?.Invoke(this, new ReadOnlyMemory<byte>(opened));
			}
		}
	}

	private void ConfirmPeer(EndPoint remote)
	{
		// The first confirmed endpoint wins; later probes from other endpoints are still acked but
		// do not replace it.
		if (_peer != null)
			return;
		_peer = remote;
		_peerConfirmed = true;
		TrySignalReady();
	}

	private void TrySignalReady()
	{
		lock (_readyLock)
		{
			// The lock makes check-and-set atomic, so Ready fires once even if SetCrypto and
			// ConfirmPeer race. The event is raised outside the lock.
			if (_ready || !_peerConfirmed || _crypto == null)
				return;
			_ready = true;
		}
		Ready?.Invoke(this, EventArgs.Empty);
	}

	public async Task SendBinaryAsync(ReadOnlyMemory<byte> payload)
	{
		var socket = _socket;
		var peer = _peer;
		var crypto = _crypto;
		if (!_ready || socket == null || peer == null || crypto == null)
			throw new InvalidOperationException("udp channel not ready");
		var sealed_ = crypto.Seal(payload.Span);
		// Ceiling division: 2500 sealed bytes give (2500 + 1190) / 1191 = 3 fragments of 1191,
		// 1191 and 118 bytes.
		var fragCount = (sealed_.Length + MaxFragData - 1) / MaxFragData;
		// Only an empty sealed buffer gives 0; it still goes out as one header-only datagram.
		if (fragCount == 0)
			fragCount = 1;
		if (fragCount > MaxFragmentsPerFrame)
			return;
		await _sendLock.WaitAsync().ConfigureAwait(false);
		try
		{
			// Taken under the lock so frame ids follow send order. The id wraps past
			// uint.MaxValue, which IsNewer handles.
			var frameId = _sendFrameId++;
			for (var i = 0; i < fragCount; i++)
			{
				var off = i * MaxFragData;
				var len = Math.Min(MaxFragData, sealed_.Length - off);
				var dgram = new byte[DataHeader + len];
				dgram[0] = PktData;
				BinaryPrimitives.WriteUInt32LittleEndian(dgram.AsSpan(1, 4), frameId);
				BinaryPrimitives.WriteUInt16LittleEndian(dgram.AsSpan(5, 2), (ushort)i);
				BinaryPrimitives.WriteUInt16LittleEndian(dgram.AsSpan(7, 2), (ushort)fragCount);
				Buffer.BlockCopy(sealed_, off, dgram, DataHeader, len);
				await socket.SendToAsync(dgram, SocketFlags.None, peer, _cts.Token).ConfigureAwait(false);
			}
		}
		finally
		{
			_sendLock.Release();
		}
	}

	private static void DisableConnectionReset(Socket socket)
	{
		try
		{
			const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
			// Four zero bytes switch reset reporting off; where the control code is unsupported
			// the exception is ignored.
			socket.IOControl(SIO_UDP_CONNRESET, new byte[4], null);
		}
		catch
		{
		}
	}

	private bool ConstantTimeTokenMatch(byte[] buf, int offset)
	{
		// Keeps a short buffer from making the slice throw.
		if (offset + _token.Length > buf.Length)
			return false;
		return CryptographicOperations.FixedTimeEquals(buf.AsSpan(offset, _token.Length), _token);
	}

	private void FailToRelay()
	{
		// Closed fires only for a channel that had become ready.
		var wasReady = _ready;
		_ready = false;
		if (wasReady)
			Closed?.Invoke(this, EventArgs.Empty);
	}

	private static IEnumerable<string> GetPrivateIPv4()
	{
		foreach (var endpoint in DirectChannel.GetLanEndpoints(0))
			yield return endpoint.Substring(0, endpoint.LastIndexOf(':'));
	}

	private static bool TryParseEndpoint(string ep, out IPEndPoint result)
	{
		result = new IPEndPoint(IPAddress.Any, 0);
		var colon = ep.LastIndexOf(':');
		if (colon <= 0 || colon == ep.Length - 1)
			return false;
		if (!IPAddress.TryParse(ep.AsSpan(0, colon), out var address))
			return false;
		if (!int.TryParse(ep.AsSpan(colon + 1), out var port) || port <= 0 || port > 65535)
			return false;
		result = new IPEndPoint(address, port);
		return true;
	}

	public void Dispose()
	{
		try { _cts.Cancel(); } catch { }
		try { _socket?.Dispose(); } catch { }
		_crypto?.Dispose();
		_sendLock.Dispose();
		_cts.Dispose();
	}

	/// <summary>
	/// Tracks the newest frame id and the last completed id. Partials older than the newest by 4 or
	/// more are dropped, and nothing at or before the last completed frame is delivered.
	/// </summary>
	private sealed class Reassembler
	{
		private const int Slots = 4;

		private uint _newest;
		private bool _any;
		private uint _lastCompleted;
		private bool _anyCompleted;
		private readonly List<Partial> _partials = new();

		public byte[]? Add(uint frameId, ushort idx, ushort count, byte[] src, int srcOff, int srcLen)
		{
			if (count == 0 || idx >= count || count > MaxFragmentsPerFrame)
				return null;
			if (_anyCompleted && !IsNewer(frameId, _lastCompleted))
				return null;
			// With newest 10, frame 6 gives 10 - 6 = 4 and is dropped, while frame 7 is kept.
			if (_any && unchecked((int)(_newest - frameId)) >= Slots)
				return null;
			var partial = _partials.Find(p => p.FrameId == frameId);
			if (partial == null)
			{
				partial = new Partial { FrameId = frameId, Count = count, Frags = new byte[count][] };
				_partials.Add(partial);
				if (!_any || IsNewer(frameId, _newest))
				{
					_newest = frameId;
					_any = true;
				}
				// A new newest id evicts partials that fall out of the 4-id window.
				_partials.RemoveAll(p => unchecked((int)(_newest - p.FrameId)) >= Slots);
				if (!_partials.Contains(partial))
					return null;
			}
			if (count != partial.Count)
				return null;
			// A repeated fragment is ignored, so Have counts distinct fragments only.
			if (partial.Frags[idx] != null)
				return null;
			var frag = new byte[srcLen];
			Buffer.BlockCopy(src, srcOff, frag, 0, srcLen);
			partial.Frags[idx] = frag;
			partial.Have++;
			if (partial.Have < partial.Count)
				return null;
			var total = 0;
			foreach (var f in partial.Frags) total += f.Length;
			var full = new byte[total];
			var pos = 0;
			foreach (var f in partial.Frags)
			{
				Buffer.BlockCopy(f, 0, full, pos, f.Length);
				pos += f.Length;
			}
			_partials.Remove(partial);
			// Completing a frame discards every older partial, so an older frame never completes
			// afterwards and arrives out of order.
			_partials.RemoveAll(p => !IsNewer(p.FrameId, frameId));
			_lastCompleted = frameId;
			_anyCompleted = true;
			return full;
		}

		/// <summary>
		/// The signed difference survives wraparound: a = 1 and b = 0xFFFFFFFF give 2, so 1 counts
		/// as newer.
		/// </summary>
		private static bool IsNewer(uint a, uint b) => unchecked((int)(a - b)) > 0;

		private sealed class Partial
		{
			public uint FrameId;
			public ushort Count;
			public int Have;
			public byte[][] Frags = Array.Empty<byte[]>();
		}
	}
}
