using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BranoMex.Services;

/// <summary>
/// Links host and viewer over one TCP connection on the LAN, so binary frames skip the relay.
/// The viewer opens the connection and sends the 32-byte token from the host's DirectOffer; the
/// host answers with the same token, and from then on each frame goes as a 4-byte little-endian
/// length followed by its bytes, in both directions.
/// </summary>
public sealed class DirectChannel : IDisposable
{
	private const int TokenSize = 32;
	private const int LengthPrefix = 4;
	/// <summary>
	/// The same inbound cap as the relay socket's; a larger length closes the channel.
	/// </summary>
	private const int MaxIncomingFrameBytes = 16 * 1024 * 1024;

	private readonly CancellationTokenSource _cts = new();
	private readonly SemaphoreSlim _sendLock = new(1, 1);
	private TcpListener? _listener;
	private NetworkStream? _stream;
	private volatile bool _ready;
	private int _claimed;
	private int _closed;
	private WebSocketManager.SendTiming _lastBinarySendTiming;

	/// <summary>True from the token exchange until the connection ends.</summary>
	public bool IsReady => _ready;

	/// <summary>How long the last frame waited for the send lock vs on the socket.</summary>
	public WebSocketManager.SendTiming LastBinarySendTiming => _lastBinarySendTiming;

	/// <summary>Raised once, when the token exchange has made the connection the channel.</summary>
	public event EventHandler? Ready;

	/// <summary>Raised once, when the channel is disposed or its connection ends.</summary>
	public event EventHandler? Closed;

	/// <summary>Raised on the receive thread with each whole incoming frame.</summary>
	public event EventHandler<ReadOnlyMemory<byte>>? BinaryReceived;

	/// <summary>
	/// A fresh random token for one offer; the TCP and UDP channels of that offer share it.
	/// </summary>
	public static byte[] NewToken() => RandomNumberGenerator.GetBytes(TokenSize);

	/// <summary>
	/// "ip:port" for each private IPv4 address (10/8, 172.16/12, 192.168/16) on the interfaces that
	/// are up.
	/// </summary>
	public static List<string> GetLanEndpoints(int port)
	{
		var endpoints = new List<string>();
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != OperationalStatus.Up)
				continue;
			foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
			{
				var address = unicast.Address;
				if (address.AddressFamily != AddressFamily.InterNetwork)
					continue;
				var b = address.GetAddressBytes();
				if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))
					endpoints.Add($"{address}:{port}");
			}
		}
		return endpoints;
	}

	/// <summary>
	/// Listens on all interfaces on a free port and returns it. The first connection that presents
	/// the token becomes the channel and listening stops; a connection with a wrong token is
	/// closed and listening goes on.
	/// </summary>
	public int StartHostListener(byte[] token)
	{
		var listener = new TcpListener(IPAddress.Any, 0);
		listener.Start();
		_listener = listener;
		_ = AcceptLoopAsync(listener, token, _cts.Token);
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	private async Task AcceptLoopAsync(TcpListener listener, byte[] token, CancellationToken ct)
	{
		try
		{
			while (true)
			{
				var socket = await listener.AcceptSocketAsync(ct).ConfigureAwait(false);
				// Each connection is checked on its own, so one that never sends its token does
				// not hold up the others.
				_ = CheckViewerAsync(socket, token, ct);
			}
		}
		catch
		{
			// Stopping the listener or Dispose ends the loop.
		}
	}

	private async Task CheckViewerAsync(Socket socket, byte[] token, CancellationToken ct)
	{
		var stream = new NetworkStream(socket, ownsSocket: true);
		try
		{
			var presented = new byte[TokenSize];
			await stream.ReadExactlyAsync(presented, ct).ConfigureAwait(false);
			if (CryptographicOperations.FixedTimeEquals(presented, token) && Interlocked.Exchange(ref _claimed, 1) == 0)
			{
				_listener?.Stop();
				// The echoed token tells the viewer it reached this host; it goes out before any
				// frame.
				await stream.WriteAsync(token, ct).ConfigureAwait(false);
				Attach(socket, stream);
				return;
			}
		}
		catch
		{
		}
		stream.Dispose();
	}

	/// <summary>
	/// Tries all endpoints at once, presents the token, and becomes Ready on the first that answers
	/// with it. Gives up quietly after the timeout.
	/// </summary>
	public async Task ConnectAsViewerAsync(IEnumerable<string> endpoints, byte[] token, TimeSpan timeout, CancellationToken ct)
	{
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
		linked.CancelAfter(timeout);
		var attempts = new List<Task>();
		foreach (var endpoint in endpoints)
			if (IPEndPoint.TryParse(endpoint, out var ep))
				attempts.Add(TryHostAsync(ep, token, linked));
		await Task.WhenAll(attempts).ConfigureAwait(false);
	}

	private async Task TryHostAsync(IPEndPoint endpoint, byte[] token, CancellationTokenSource attempt)
	{
		var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		var stream = (NetworkStream?)null;
		try
		{
			await socket.ConnectAsync(endpoint, attempt.Token).ConfigureAwait(false);
			stream = new NetworkStream(socket, ownsSocket: true);
			await stream.WriteAsync(token, attempt.Token).ConfigureAwait(false);
			var answer = new byte[TokenSize];
			await stream.ReadExactlyAsync(answer, attempt.Token).ConfigureAwait(false);
			if (CryptographicOperations.FixedTimeEquals(answer, token) && Interlocked.Exchange(ref _claimed, 1) == 0)
			{
				// The other attempts are no longer needed.
				attempt.Cancel();
				Attach(socket, stream);
				return;
			}
		}
		catch
		{
		}
		if (stream != null)
			stream.Dispose();
		else
			socket.Dispose();
	}

	private void Attach(Socket socket, NetworkStream stream)
	{
		socket.NoDelay = true;
		Interlocked.Exchange(ref _stream, stream);
		// A Dispose that ran during the token exchange did not see this stream, so it is closed
		// here.
		if (Volatile.Read(ref _closed) != 0)
		{
			stream.Dispose();
			return;
		}
		_ready = true;
		Ready?.Invoke(this, EventArgs.Empty);
		_ = ReceiveLoopAsync(stream, _cts.Token);
	}

	private async Task ReceiveLoopAsync(NetworkStream stream, CancellationToken ct)
	{
		var header = new byte[LengthPrefix];
		try
		{
			while (true)
			{
				await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
				var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
				if (length > MaxIncomingFrameBytes)
					break;
				var frame = new byte[length];
				await stream.ReadExactlyAsync(frame, ct).ConfigureAwait(false);
				BinaryReceived?.Invoke(this, frame);
			}
		}
		catch
		{
			// The peer closed the connection, the socket failed, or Dispose cancelled the read.
		}
		Close();
	}

	/// <summary>
	/// Sends one length-prefixed frame. Sends are serialised so frames never interleave; a failed
	/// write closes the channel, since the peer can no longer find the frame boundaries.
	/// </summary>
	public async Task SendBinaryAsync(ReadOnlyMemory<byte> payload)
	{
		var stream = _stream;
		if (!_ready || stream == null)
			throw new InvalidOperationException("direct channel not ready");
		// Prefix and payload go in one write.
		var frame = new byte[LengthPrefix + payload.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)payload.Length);
		payload.CopyTo(frame.AsMemory(LengthPrefix));
		var sw = Stopwatch.StartNew();
		await _sendLock.WaitAsync().ConfigureAwait(false);
		var lockWaitMs = sw.Elapsed.TotalMilliseconds;
		try
		{
			sw.Restart();
			await stream.WriteAsync(frame, _cts.Token).ConfigureAwait(false);
			_lastBinarySendTiming = new WebSocketManager.SendTiming(lockWaitMs, sw.Elapsed.TotalMilliseconds);
		}
		catch
		{
			Close();
			throw;
		}
		finally
		{
			_sendLock.Release();
		}
	}

	private void Close()
	{
		if (Interlocked.Exchange(ref _closed, 1) != 0)
			return;
		_ready = false;
		try { _cts.Cancel(); } catch { }
		try { _listener?.Stop(); } catch { }
		try { Volatile.Read(ref _stream)?.Dispose(); } catch { }
		Closed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Stops listening or connecting, closes the connection and raises Closed once.
	/// </summary>
	public void Dispose() => Close();
}
