// Stand-in for the game's network: each connection is one TCP socket on 127.0.0.1 carrying messages of a method
// name and a package. A server listens on a port; a client connects to it.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

public class ZNet
{
	public static ZNet instance;
	private readonly bool m_isServer;
	private readonly List<ZNetPeer> m_peers = new();

	public ZNet(bool isServer, int port)
	{
		if (m_isServer = isServer)
		{
			TcpListener listener = new(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() => { while (true) Open(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
		}
		else Open(new TcpClient(IPAddress.Loopback.ToString(), port));
		instance = this;
	}

	// Handles the connection's messages on a thread of its own until it ends.
	private void Open(TcpClient client)
	{
		ZNetPeer peer = new() { m_rpc = new ZRpc(client.GetStream()) };
		lock (m_peers) m_peers.Add(peer);
		OnNewConnection(peer);
		new Thread(() =>
		{
			BinaryReader reader = new(peer.m_rpc.m_stream);
			try
			{
				while (true) peer.m_rpc.m_functions.GetValueOrDefault(reader.ReadString())?.Invoke(peer.m_rpc, new ZPackage(reader.ReadBytes(reader.ReadInt32())));
			}
			catch (Exception e) when (e is IOException or ObjectDisposedException) { }
			Disconnect(peer);
		}) { IsBackground = true }.Start();
	}

	public bool IsServer() => m_isServer;
	[MethodImpl(MethodImplOptions.NoInlining)] public void OnNewConnection(ZNetPeer peer) { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Disconnect(ZNetPeer peer)
	{
		lock (m_peers) m_peers.Remove(peer);
		peer.m_rpc.m_stream.Close();
	}

	public List<ZNetPeer> GetPeers()
	{
		lock (m_peers) return [..m_peers];
	}
}

public class ZNetPeer
{
	public ZRpc m_rpc;
}

// Packages are the only parameters carried.
public class ZRpc(Stream stream)
{
	internal readonly Stream m_stream = stream;
	internal readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();

	public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, package) => f(rpc, (T)(object)package);

	public void Invoke(string method, params object[] parameters)
	{
		byte[] data = ((ZPackage)parameters[0]).GetArray();
		lock (m_stream)
			try
			{
				BinaryWriter writer = new(m_stream);
				writer.Write(method);
				writer.Write(data.Length);
				writer.Write(data);
			}
			catch (Exception e) when (e is IOException or ObjectDisposedException) { }
	}
}

public class ZPackage
{
	private readonly MemoryStream m_stream = new();

	public ZPackage() { }
	public ZPackage(byte[] data) => m_stream = new MemoryStream(data);
	public void Write(string data) => new BinaryWriter(m_stream).Write(data);
	public void Write(int data) => new BinaryWriter(m_stream).Write(data);
	public string ReadString() => new BinaryReader(m_stream).ReadString();
	public int ReadInt() => new BinaryReader(m_stream).ReadInt32();
	public byte[] GetArray() => m_stream.ToArray();
}
