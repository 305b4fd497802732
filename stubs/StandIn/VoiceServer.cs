// A stand-in for the launcher's voice server, for tests and local runs, on 127.0.0.1.
// It speaks the protocol as src/LauncherVoiceClient.cs writes and reads it: TCP control packets
// (8-byte header: uint32 magic, uint16 type, uint16 payload length, little-endian) and UDP audio
// datagrams (16-byte header: uint32 magic, byte type, byte mode, uint16 length, uint32 session id,
// uint32 sequence). Channels live in memory only and go away with the process.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalleVan.StandIn
{
    /// <summary>
    /// One TCP listener with a thread per connection, and one UDP socket with a receive thread.
    /// All channel and session state is guarded by _lock. Each session has its own write lock, and
    /// _lock is always taken before a write lock, never the other way round.
    /// </summary>
    public sealed class VoiceServer
    {
        public VoiceServer(IPAddress address, int controlPort, int audioPort)
        {
            _address = address;
            _controlPort = controlPort;
            _audioPort = audioPort;
        }

        /// <summary>
        /// Binds the TCP listener and the UDP socket, starts the background threads and returns.
        /// A bind failure is thrown to the caller.
        /// </summary>
        public void Start()
        {
            _listener = new TcpListener(_address, _controlPort);
            _listener.Start();
            _udp = new Socket(_address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _udp.Bind(new IPEndPoint(_address, _audioPort));

            StartThread(AcceptLoop, "VoiceAccept");
            StartThread(UdpLoop, "VoiceUdp");
        }

        private static void StartThread(ThreadStart body, string name)
        {
            Thread thread = new Thread(body);
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                Session session = new Session(client);
                StartThread(() => Serve(session), "VoiceSession");
            }
        }

        /// <summary>
        /// Reads packets until the connection ends or loses sync (bad magic). However it ends, the
        /// session leaves its channel and is removed.
        /// </summary>
        private void Serve(Session session)
        {
            byte[] header = new byte[8];
            try
            {
                while (true)
                {
                    session.Stream.ReadExactly(header, 0, 8);
                    uint magic = ReadUInt32Le(header, 0);
                    ushort type = ReadUInt16Le(header, 4);
                    ushort length = ReadUInt16Le(header, 6);
                    if (magic != Magic)
                        break;
                    byte[] payload = new byte[length];
                    session.Stream.ReadExactly(payload, 0, length);
                    Handle(session, type, payload);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (_lock)
                {
                    if (session.Id != 0 && _sessions.Remove(session.Id))
                        RemoveFromChannel(session);
                }
                session.Close();
            }
        }

        private void Handle(Session session, ushort type, byte[] payload)
        {
            if (type == CtrlHello)
            {
                if (session.Id == 0 && payload.Length >= 4 + MaxNickname)
                    Register(session, payload);
                return;
            }
            // Nothing but a hello is served before the welcome.
            if (session.Id == 0)
                return;

            if (type == CtrlAudioFallback)
            {
                if (payload.Length >= 1 + AudioPayloadSize && payload[0] == ModeChannel)
                    RelayAudio(session, payload, 1);
                return;
            }
            if (type == CtrlPing)
            {
                session.Send(CtrlPong, new byte[0]);
                return;
            }

            lock (_lock)
            {
                switch (type)
                {
                    case CtrlChannelListRequest:
                        session.Send(CtrlChannelList, BuildChannelList());
                        break;

                    case CtrlCreateChannel:
                        if (payload.Length >= MaxChannelName + 1 + MaxChannelPassword)
                            CreateChannel(session, payload);
                        break;

                    case CtrlJoinChannel:
                        if (payload.Length >= 4 + MaxChannelPassword)
                            JoinChannel(session, ReadUInt32Le(payload, 0), ReadFixedUtf8(payload, 4, MaxChannelPassword));
                        break;

                    case CtrlLeaveChannel:
                        Leave(session);
                        break;

                    case CtrlInvitePlayer:
                        if (payload.Length >= MaxNickname)
                            Invite(session, ReadFixedUtf8(payload, 0, MaxNickname));
                        break;

                    case CtrlInviteResponse:
                        if (payload.Length >= 5)
                            RespondInvite(session, ReadUInt32Le(payload, 0), payload[4] != 0);
                        break;

                    case CtrlKickPlayer:
                        if (payload.Length >= 4)
                            Kick(session, ReadUInt32Le(payload, 0));
                        break;
                }
            }
        }

        private void Register(Session session, byte[] payload)
        {
            lock (_lock)
            {
                session.PlayerId = ReadUInt32Le(payload, 0);
                session.Nickname = ReadFixedUtf8(payload, 4, MaxNickname);
                uint id;
                do
                {
                    id = (uint)Random.Shared.NextInt64(1, 0x100000000L);
                }
                while (_sessions.ContainsKey(id));
                session.Id = id;
                _sessions[id] = session;
                // Sent under the lock, so no invite or state can reach the client before it.
                byte[] welcome = new byte[4];
                WriteUInt32Le(welcome, 0, id);
                session.Send(CtrlWelcome, welcome);
            }
        }

        private void CreateChannel(Session session, byte[] payload)
        {
            string name = ReadFixedUtf8(payload, 0, MaxChannelName).Trim();
            byte access = payload[MaxChannelName];
            string password = access == ChannelPublic ? ReadFixedUtf8(payload, MaxChannelName + 1, MaxChannelPassword) : string.Empty;
            if (name.Length == 0 || (access != ChannelPublic && access != ChannelPrivate))
            {
                session.Send(CtrlCreateChannelResult, BuildCreateResult(false, 0,
                    name.Length == 0 ? "Не удалось создать канал: пустое название" : "Не удалось создать канал: неизвестный тип доступа"));
                return;
            }

            if (session.Channel != null)
                Leave(session);
            Channel channel = new Channel();
            channel.Id = _nextChannelId++;
            channel.Name = name;
            channel.Access = access;
            channel.Password = password;
            channel.Owner = session;
            channel.Members.Add(session);
            _channels[channel.Id] = channel;
            session.Channel = channel;

            session.Send(CtrlCreateChannelResult, BuildCreateResult(true, channel.Id, "Канал «" + name + "» создан"));
            session.Send(CtrlChannelState, BuildChannelState(channel));
        }

        private void JoinChannel(Session session, uint channelId, string password)
        {
            Channel channel;
            if (!_channels.TryGetValue(channelId, out channel))
            {
                SendError(session, "Не удалось войти: канал не найден");
                return;
            }
            if (channel.Access == ChannelPrivate && session.Channel != channel)
            {
                SendError(session, "Не удалось войти: в приватный канал входят только по приглашению");
                return;
            }
            if (channel.Password.Length != 0 && password != channel.Password)
            {
                SendError(session, "Не удалось войти: неверный пароль канала");
                return;
            }
            Enter(session, channel);
        }

        private void Invite(Session session, string nickname)
        {
            Channel channel = session.Channel;
            if (channel == null || channel.Owner != session)
            {
                SendError(session, "Не удалось пригласить: приглашать может только владелец канала");
                return;
            }
            nickname = nickname.Trim();
            Session target = _sessions.Values.FirstOrDefault(
                s => string.Equals(s.Nickname, nickname, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                SendError(session, "Не удалось пригласить: игрок «" + nickname + "» не в сети");
                return;
            }

            target.Invites.Add(channel.Id);
            target.Send(CtrlInviteEvent, Build(writer =>
            {
                writer.Write(channel.Id);
                WriteFixedUtf8(writer, channel.Name, MaxChannelName);
                WriteFixedUtf8(writer, channel.Owner.Nickname, MaxNickname);
                writer.Write(channel.Access);
            }));
        }

        /// <summary>
        /// An invite is used up by either answer. Accepting it skips the password check but not
        /// the member limit.
        /// </summary>
        private void RespondInvite(Session session, uint channelId, bool accept)
        {
            bool invited = session.Invites.Remove(channelId);
            if (!accept)
                return;
            Channel channel;
            if (!invited || !_channels.TryGetValue(channelId, out channel))
            {
                SendError(session, "Не удалось войти: приглашение не найдено или канал закрыт");
                return;
            }
            Enter(session, channel);
        }

        private void Kick(Session session, uint playerId)
        {
            Channel channel = session.Channel;
            if (channel == null || channel.Owner != session)
            {
                SendError(session, "Не удалось исключить: это может только владелец канала");
                return;
            }
            Session target = channel.Members.FirstOrDefault(m => m.PlayerId == playerId && m != session);
            if (target == null)
                return;
            RemoveFromChannel(target);
            target.Send(CtrlChannelState, BuildChannelState(null));
        }

        /// <summary>
        /// A member who enters its own channel again just gets the state. Anyone else needs a free
        /// slot, and leaves its current channel first.
        /// </summary>
        private void Enter(Session session, Channel channel)
        {
            if (session.Channel == channel)
            {
                session.Send(CtrlChannelState, BuildChannelState(channel));
                return;
            }
            if (channel.Members.Count >= MaxChannelMembers)
            {
                SendError(session, "Не удалось войти: канал заполнен");
                return;
            }
            if (session.Channel != null)
                Leave(session);
            channel.Members.Add(session);
            session.Channel = channel;
            session.Invites.Remove(channel.Id);
            Broadcast(channel);
        }

        /// <summary>
        /// The leaver always gets the empty state, even when it was in no channel.
        /// </summary>
        private void Leave(Session session)
        {
            RemoveFromChannel(session);
            session.Send(CtrlChannelState, BuildChannelState(null));
        }

        /// <summary>
        /// An owner who leaves hands the channel to the member who joined next; the last member
        /// to leave closes it. The remaining members get the new state.
        /// </summary>
        private void RemoveFromChannel(Session session)
        {
            Channel channel = session.Channel;
            if (channel == null)
                return;
            channel.Members.Remove(session);
            session.Channel = null;
            if (channel.Members.Count == 0)
            {
                _channels.Remove(channel.Id);
                return;
            }
            if (channel.Owner == session)
                channel.Owner = channel.Members[0];
            Broadcast(channel);
        }

        private void Broadcast(Channel channel)
        {
            byte[] state = BuildChannelState(channel);
            foreach (Session member in channel.Members)
                member.Send(CtrlChannelState, state);
        }

        private static void SendError(Session session, string text)
        {
            session.Send(CtrlError, Build(writer => WriteFixedUtf8(writer, text, 128)));
        }

        private static byte[] Build(Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Public channels only, oldest first, at most 24 entries of 107 bytes.
        /// </summary>
        private byte[] BuildChannelList()
        {
            List<Channel> list = _channels.Values
                .Where(c => c.Access == ChannelPublic)
                .OrderBy(c => c.Id)
                .Take(MaxPublicChannels)
                .ToList();
            return Build(writer =>
            {
                writer.Write((ushort)list.Count);
                foreach (Channel channel in list)
                {
                    writer.Write(channel.Id);
                    writer.Write(channel.Owner.PlayerId);
                    WriteFixedUtf8(writer, channel.Name, MaxChannelName);
                    WriteFixedUtf8(writer, channel.Owner.Nickname, MaxNickname);
                    writer.Write((byte)channel.Members.Count);
                    writer.Write((byte)MaxChannelMembers);
                    writer.Write((byte)(channel.Password.Length != 0 ? 1 : 0));
                }
            });
        }

        /// <summary>
        /// 107-byte header and 16 member slots of 37 bytes, 699 bytes in all. A null channel gives
        /// the all-zero state that means "not in a channel".
        /// </summary>
        private static byte[] BuildChannelState(Channel channel)
        {
            if (channel == null)
                return new byte[ChannelStateSize];
            return Build(writer =>
            {
                writer.Write(channel.Id);
                writer.Write(channel.Owner.PlayerId);
                WriteFixedUtf8(writer, channel.Name, MaxChannelName);
                WriteFixedUtf8(writer, channel.Owner.Nickname, MaxNickname);
                writer.Write(channel.Access);
                writer.Write(ModeChannel);
                writer.Write((byte)channel.Members.Count);
                for (int i = 0; i < MaxChannelMembers; i++)
                {
                    Session member = i < channel.Members.Count ? channel.Members[i] : null;
                    writer.Write(member == null ? 0u : member.PlayerId);
                    WriteFixedUtf8(writer, member == null ? string.Empty : member.Nickname, MaxNickname);
                    writer.Write((byte)(member != null && member == channel.Owner ? 1 : 0));
                }
            });
        }

        private static byte[] BuildCreateResult(bool success, uint channelId, string message)
        {
            return Build(writer =>
            {
                writer.Write((byte)(success ? 1 : 0));
                writer.Write(channelId);
                WriteFixedUtf8(writer, message, 128);
            });
        }

        private void UdpLoop()
        {
            byte[] buffer = new byte[2048];
            while (true)
            {
                EndPoint remote = new IPEndPoint(_address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int received;
                try { received = _udp.ReceiveFrom(buffer, ref remote); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (received < UdpHeaderSize || ReadUInt32Le(buffer, 0) != Magic)
                    continue;

                byte type = buffer[4];
                byte mode = buffer[5];
                ushort length = ReadUInt16Le(buffer, 6);
                uint sessionId = ReadUInt32Le(buffer, 8);
                IPEndPoint from = (IPEndPoint)remote;
                Session session;
                lock (_lock)
                {
                    if (!_sessions.TryGetValue(sessionId, out session))
                        continue;
                    // The first hello binds the endpoint; datagrams from any other one are dropped.
                    if (type == UdpHello && session.UdpEndPoint == null)
                        session.UdpEndPoint = new IPEndPoint(from.Address, from.Port);
                    if (!from.Equals(session.UdpEndPoint))
                        continue;
                }

                if (type == UdpHello)
                    SendUdp(from, UdpAck, 0, sessionId, 0, buffer, 0, 0);
                else if (type == UdpAudio && mode == ModeChannel && length == AudioPayloadSize &&
                         received >= UdpHeaderSize + AudioPayloadSize)
                    RelayAudio(session, buffer, UdpHeaderSize);
            }
        }

        /// <summary>
        /// Sends the sender's 218-byte audio payload, with its player id in the first 4 bytes, to
        /// every other member of its channel: by UDP to members that said hello, else by TCP.
        /// </summary>
        private void RelayAudio(Session sender, byte[] data, int offset)
        {
            List<Session> targets;
            lock (_lock)
            {
                if (sender.Channel == null)
                    return;
                targets = sender.Channel.Members.Where(m => m != sender).ToList();
            }

            byte[] fallback = new byte[1 + AudioPayloadSize];
            fallback[0] = ModeChannel;
            Buffer.BlockCopy(data, offset, fallback, 1, AudioPayloadSize);
            WriteUInt32Le(fallback, 1, sender.PlayerId);
            foreach (Session target in targets)
            {
                IPEndPoint endPoint;
                lock (_lock)
                    endPoint = target.UdpEndPoint;
                if (endPoint == null)
                {
                    target.Send(CtrlAudioFallback, fallback);
                    continue;
                }
                uint sequence = (uint)Interlocked.Increment(ref target.UdpSequence);
                SendUdp(endPoint, UdpAudio, ModeChannel, target.Id, sequence, fallback, 1, AudioPayloadSize);
            }
        }

        /// <summary>
        /// Writes the 16-byte header (magic, type, mode, length, session id, sequence) and the
        /// payload taken from data at offset, and sends the datagram. Send errors are ignored.
        /// </summary>
        private void SendUdp(IPEndPoint endPoint, byte type, byte mode, uint sessionId, uint sequence, byte[] data, int offset, int length)
        {
            byte[] packet = new byte[UdpHeaderSize + length];
            WriteUInt32Le(packet, 0, Magic);
            packet[4] = type;
            packet[5] = mode;
            WriteUInt16Le(packet, 6, length);
            WriteUInt32Le(packet, 8, sessionId);
            WriteUInt32Le(packet, 12, sequence);
            Buffer.BlockCopy(data, offset, packet, UdpHeaderSize, length);
            try { _udp.SendTo(packet, endPoint); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private static void WriteUInt16Le(byte[] buffer, int offset, int value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)value);
        }

        private static void WriteUInt32Le(byte[] buffer, int offset, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), value);
        }

        private static ushort ReadUInt16Le(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset));
        }

        private static uint ReadUInt32Le(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
        }

        /// <summary>
        /// Same rule as the client: at most size - 1 bytes of text, cut on a character boundary,
        /// zero padded to size.
        /// </summary>
        private static void WriteFixedUtf8(BinaryWriter writer, string value, int size)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            int length = Math.Min(bytes.Length, Math.Max(0, size - 1));
            while (length > 0 && length < bytes.Length && (bytes[length] & 0xC0) == 0x80)
                length--;
            writer.Write(bytes, 0, length);
            if (length < size)
                writer.Write(new byte[size - length]);
        }

        private static string ReadFixedUtf8(byte[] data, int offset, int size)
        {
            int end = offset;
            int limit = Math.Min(data.Length, offset + size);
            while (end < limit && data[end] != 0)
                end++;
            return Encoding.UTF8.GetString(data, offset, end - offset);
        }

        private const uint Magic = 826496585u;
        private const int MaxNickname = 32;
        private const int MaxChannelName = 64;
        private const int MaxChannelPassword = 32;
        private const int MaxChannelMembers = 16;
        private const int MaxPublicChannels = 24;
        private const int ChannelStateSize = 4 + 4 + MaxChannelName + MaxNickname + 3 + MaxChannelMembers * (4 + MaxNickname + 1);
        private const byte ModeChannel = 2;
        private const byte ChannelPublic = 1;
        private const byte ChannelPrivate = 2;
        private const ushort CtrlHello = 1;
        private const ushort CtrlWelcome = 2;
        private const ushort CtrlCreateChannel = 10;
        private const ushort CtrlInvitePlayer = 11;
        private const ushort CtrlInviteEvent = 12;
        private const ushort CtrlInviteResponse = 13;
        private const ushort CtrlLeaveChannel = 14;
        private const ushort CtrlKickPlayer = 15;
        private const ushort CtrlChannelState = 16;
        private const ushort CtrlChannelListRequest = 17;
        private const ushort CtrlChannelList = 18;
        private const ushort CtrlJoinChannel = 19;
        private const ushort CtrlAudioFallback = 20;
        private const ushort CtrlCreateChannelResult = 22;
        private const ushort CtrlError = 90;
        private const ushort CtrlPing = 91;
        private const ushort CtrlPong = 92;
        private const byte UdpHello = 1;
        private const byte UdpAudio = 3;
        private const byte UdpAck = 4;
        private const int UdpHeaderSize = 16;
        private const int AudioPayloadSize = 218;

        private readonly object _lock = new object();
        private readonly Dictionary<uint, Session> _sessions = new Dictionary<uint, Session>();
        private readonly Dictionary<uint, Channel> _channels = new Dictionary<uint, Channel>();
        private readonly IPAddress _address;
        private readonly int _controlPort;
        private readonly int _audioPort;
        private TcpListener _listener;
        private Socket _udp;
        private uint _nextChannelId = 1;

        private sealed class Session
        {
            public Session(TcpClient client)
            {
                client.NoDelay = true;
                _client = client;
                Stream = client.GetStream();
                // A client that stops reading cannot hold _lock for longer than this.
                Stream.WriteTimeout = 5000;
            }

            public readonly NetworkStream Stream;
            public readonly HashSet<uint> Invites = new HashSet<uint>();
            public uint Id;
            public uint PlayerId;
            public string Nickname = string.Empty;
            public Channel Channel;
            public IPEndPoint UdpEndPoint;
            public int UdpSequence;

            /// <summary>
            /// One packet per call, written whole under the session's write lock. A failed write
            /// closes the connection, and its reader thread then cleans up.
            /// </summary>
            public void Send(ushort type, byte[] payload)
            {
                byte[] packet = new byte[8 + payload.Length];
                WriteUInt32Le(packet, 0, Magic);
                WriteUInt16Le(packet, 4, type);
                WriteUInt16Le(packet, 6, payload.Length);
                Buffer.BlockCopy(payload, 0, packet, 8, payload.Length);
                lock (_writeLock)
                {
                    try { Stream.Write(packet, 0, packet.Length); }
                    catch (Exception) { Close(); }
                }
            }

            public void Close()
            {
                try { _client.Close(); } catch { }
            }

            private readonly object _writeLock = new object();
            private readonly TcpClient _client;
        }

        private sealed class Channel
        {
            public readonly List<Session> Members = new List<Session>();
            public uint Id;
            public string Name;
            public byte Access;
            public string Password;
            public Session Owner;
        }
    }
}
