/*
 * Stand-in for Unity Netcode for GameObjects (and Unity.Collections' Allocator): a NetworkManager
 * that hosts or joins over TCP on this machine (ConnectionAddress and ConnectionPort stand in for
 * the transport's connection data), named messages framed on the stream, and byte-buffer
 * FastBufferWriter/FastBufferReader. Socket threads only queue what arrives; received messages and
 * disconnects reach their handlers on the main thread, in NetworkManager.Update during a frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _position;

        /// <summary>
        /// The allocator is ignored and the whole buffer is made at once, sized to the larger of
        /// size and maxSize. Netcode's writer starts at size and grows on demand up to maxSize, so
        /// the writable limit is the same, and with maxSize left at -1 both stop at size.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1) => _buffer = new byte[Math.Max(size, maxSize)];

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T v = value;
            Span<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref v, 1));
            if (_position + bytes.Length > _buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(_buffer.AsSpan(_position));
            _position += bytes.Length;
        }

        internal byte[] ToArray() => _buffer.AsSpan(0, _position).ToArray();
        /// <summary>
        /// Dispose does nothing here, since the buffer is a managed array. Netcode's writer frees
        /// its native memory on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) => _data = data;

        public bool TryBeginRead(int bytes) => _position + bytes <= _data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = MemoryMarshal.AsBytes(stackalloc T[1]).Length;
            if (_position + size > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_data.AsSpan(_position));
            _position += size;
        }

        public void Dispose() { }
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored. Every message goes over one TCP stream, so it arrives
        /// reliably and in order whatever is asked, while Netcode's unreliable modes may drop or
        /// reorder messages.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => _manager.Send(clientId, messageName, messageStream.ToArray());

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        // The message that tells a joining client its id; named messages never use an empty name.
        private const string Welcome = "";

        public static NetworkManager Singleton { get; private set; }
        public string ConnectionAddress = "127.0.0.1";
        public ushort ConnectionPort = 7777;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientDisconnectCallback;

        private sealed class Link
        {
            public TcpClient Tcp;
            public BinaryWriter Out;
        }

        private readonly Dictionary<ulong, Link> _links = new();
        private readonly ConcurrentQueue<Action> _inbox = new();
        private TcpListener _listener;
        private ulong _nextId = 1;

        private void Awake() => Singleton = this;
        private void OnDestroy() => Shutdown();

        // Everything the socket threads queued runs here, on the main thread.
        private void Update()
        {
            while (_inbox.TryDequeue(out Action a)) a();
        }

        public bool StartHost()
        {
            Begin(true, ServerClientId);
            try
            {
                _listener = new TcpListener(IPAddress.Parse(ConnectionAddress), ConnectionPort);
                _listener.Start();
            }
            catch (SocketException e)
            {
                Shutdown();
                Debug($"cannot host on {ConnectionAddress}:{ConnectionPort}: {e.Message}");
                return false;
            }
            IsConnectedClient = true;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            TcpListener listener = _listener;
            Background(() =>
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    _inbox.Enqueue(() => Accepted(listener, c));
                }
            });
            return true;
        }

        public bool StartClient()
        {
            var tcp = new TcpClient { NoDelay = true };
            try { tcp.Connect(ConnectionAddress, ConnectionPort); }
            catch (SocketException e)
            {
                Debug($"cannot join {ConnectionAddress}:{ConnectionPort}: {e.Message}");
                return false;
            }
            Begin(false, 0);
            Open(ServerClientId, tcp);
            return true;
        }

        public void Shutdown()
        {
            IsListening = IsServer = IsConnectedClient = false;
            _listener?.Stop();
            _listener = null;
            foreach (Link l in _links.Values) l.Tcp.Close();
            _links.Clear();
            ConnectedClients.Clear();
            CustomMessagingManager = null;
        }

        private void Begin(bool server, ulong localId)
        {
            Shutdown();
            IsListening = true;
            IsServer = server;
            LocalClientId = localId;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Accepted(TcpListener listener, TcpClient tcp)
        {
            if (listener != _listener) { tcp.Close(); return; }
            ulong id = _nextId++;
            tcp.NoDelay = true;
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            Open(id, tcp);
            Send(id, Welcome, BitConverter.GetBytes(id));
        }

        // Starts the reading thread of one connection: each frame is a name, a length and a payload.
        private void Open(ulong peer, TcpClient tcp)
        {
            var link = new Link { Tcp = tcp, Out = new BinaryWriter(tcp.GetStream()) };
            _links[peer] = link;
            var reader = new BinaryReader(tcp.GetStream());
            Background(() =>
            {
                try
                {
                    while (true)
                    {
                        string name = reader.ReadString();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        _inbox.Enqueue(() => Received(peer, link, name, payload));
                    }
                }
                finally { _inbox.Enqueue(() => Dropped(peer, link)); }
            });
        }

        private void Received(ulong peer, Link link, string name, byte[] payload)
        {
            if (!_links.TryGetValue(peer, out Link l) || l != link) return;
            if (name == Welcome && !IsServer)
            {
                LocalClientId = BitConverter.ToUInt64(payload, 0);
                IsConnectedClient = true;
                ConnectedClients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
                return;
            }
            CustomMessagingManager?.Deliver(name, peer, payload);
        }

        private void Dropped(ulong peer, Link link)
        {
            if (!_links.TryGetValue(peer, out Link l) || l != link) return;
            _links.Remove(peer);
            l.Tcp.Close();
            ConnectedClients.Remove(peer);
            OnClientDisconnectCallback?.Invoke(peer);
            // A client that lost the host has no session left.
            if (!IsServer) Shutdown();
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!_links.TryGetValue(IsServer ? clientId : ServerClientId, out Link l)) return;
            try
            {
                l.Out.Write(name);
                l.Out.Write(payload.Length);
                l.Out.Write(payload);
                l.Out.Flush();
            }
            catch (IOException) { } // the reading thread reports the drop
        }

        private static void Background(Action loop) => new Thread(() =>
        {
            try { loop(); }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }) { IsBackground = true }.Start();

        private static void Debug(string msg) => Console.WriteLine("[Netcode] " + msg);
    }
}
