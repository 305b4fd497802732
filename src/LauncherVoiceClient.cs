/*
 * Keeps a voice chat session with a server. A TCP connection carries binary control packets, each
 * with an 8-byte header of magic, type and length. Microphone frames of 20 ms are ADPCM-encoded
 * into 218-byte payloads and sent over UDP, or over TCP while UDP is unacknowledged or failing.
 * ConnectAsync does the handshake, then starts the TCP receive, UDP receive and audio send threads
 * before it opens the audio device. The capture callback only queues frames for the send thread.
 * The playback callback mixes one decoded frame per remote speaker, taken from per-speaker jitter
 * queues. Separate locks guard sending, channel state, remote audio, the UDP socket and the
 * transmit queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalleVan
{
    /// <summary>
    /// Owns every socket, thread, timer and audio device of one session. A single instance can be
    /// connected again, because ConnectAsync begins by calling Disconnect to tear down whatever the
    /// previous session left behind.
    /// </summary>
    internal sealed class LauncherVoiceClient : IDisposable
    {
        /// <summary>
        /// Preallocates 48 outgoing payload buffers and 96 decoded PCM frames, so capture, send and
        /// receive normally reuse buffers instead of allocating one every 20 ms. When its pool is
        /// empty, the receive path allocates a new frame. The capture path instead recycles the
        /// oldest queued frame.
        /// </summary>
        public LauncherVoiceClient()
        {
            for (int i = 0; i < 48; i++)
            {
                _txFramePool.Push(new byte[AudioPayloadSize]);
            }

            for (int i = 0; i < 96; i++)
            {
                _rxFramePool.Push(new short[SamplesPerFrame]);
            }
        }

        /// <summary>
        /// Handlers run on whichever thread notices the change, often a background receive thread
        /// or the thread that calls Disconnect. StateChanged, ChannelsChanged, MembersChanged and
        /// StatusChanged are invoked inside a try/catch that swallows handler exceptions.
        /// </summary>
        public event Action StateChanged;
        public event Action ChannelsChanged;
        public event Action MembersChanged;
        public event Action<string> StatusChanged;
        public event Action<VoiceInviteInfo> InviteReceived;
        public event Action<double> MicLevelChanged;

        public bool IsConnected { get { return _connected; } }
        /// <summary>
        /// Zero means the client is not in any channel. Audio capture, playback mixing and incoming
        /// audio all check this value before doing any work.
        /// </summary>
        public uint CurrentChannelId { get { lock (_stateLock) return _channelId; } }
        public string CurrentChannelName { get { lock (_stateLock) return _channelName; } }
        /// <summary>
        /// True only while in a channel whose owner id equals the local id. That local id is hashed
        /// from the account name in ConnectAsync.
        /// </summary>
        public bool IsOwner { get { lock (_stateLock) return _channelId != 0 && _channelOwnerId == _localPlayerId; } }
        public bool ServerMuted { get { return _serverMuted; } }
        public double MicLevel { get { return _micLevel; } }
        /// <summary>
        /// The label follows _udpReady. It becomes true when the server acknowledges the UDP hello
        /// or UDP audio arrives, and false when a UDP send or hello fails.
        /// </summary>
        public string TransportText { get { return _udpReady ? "UDP · НИЗКАЯ ЗАДЕРЖКА" : "TCP · РЕЗЕРВ"; } }

        /// <summary>
        /// When enabled, any captured frame whose level reaches VoiceActivationThreshold is
        /// transmitted even while push-to-talk is not held.
        /// </summary>
        public bool VoiceActivation
        {
            get { return _voiceActivation; }
            set { _voiceActivation = value; }
        }

        public double VoiceActivationThreshold
        {
            get { return _voiceActivationThreshold; }
            // Clamped into 0.002..0.150, so setting 0.5 stores 0.150 and setting 0 stores 0.002.
            // The default, 0.015, is set on the field.
            set { _voiceActivationThreshold = Math.Max(0.002, Math.Min(0.150, value)); }
        }

        public int ChannelVolume
        {
            get { return _channelVolume; }
            set
            {
                // Clamped into 0..150 percent. The value is pushed to the open audio device right
                // away, and ConnectAsync and ApplyAudioDevices apply it to any device they open
                // later.
                _channelVolume = Math.Max(0, Math.Min(150, value));
                if (_audio != null)
                    _audio.OutputVolumePercent = _channelVolume;
            }
        }

        /// <summary>
        /// Connects TCP with a 5-second limit, exchanges Hello and Welcome, then starts the
        /// threads, the audio device and the ping timer, in that order. TCP and handshake failures
        /// surface as IOException, and a device failure as InvalidOperationException. Each failure
        /// path calls Disconnect first, so no half-started session is left running.
        /// </summary>
        public async Task ConnectAsync(
            string host,
            int port,
            int audioPort,
            string account,
            string displayName,
            int inputDeviceId,
            int outputDeviceId)
        {
            // Tears down any previous session before its fields are overwritten. Otherwise old
            // threads could keep running against the new stream.
            Disconnect();
            // A blank display name falls back to the raw account name. A non-blank one is trimmed
            // before it is sent in the hello.
            _nickname = string.IsNullOrWhiteSpace(displayName)
                ? account
                : displayName.Trim();
            // The id comes from the account, not the display name, so changing the display name
            // keeps the same player id.
            _localPlayerId = BuildLauncherPlayerId(account);
            _inputDeviceId = inputDeviceId;
            _outputDeviceId = outputDeviceId;

            // TcpClient.Connect не имеет таймаута: при заблокированном порте клиент
            // может зависнуть на фоновом потоке навсегда. Используем управляемый
            // ConnectAsync с явной защитой.
            TcpClient client = new TcpClient();
            // Disables Nagle's algorithm so small control packets and 219-byte fallback audio
            // frames go out at once instead of being held back for coalescing.
            client.NoDelay = true;
            try
            {
                Task connectTask = client.ConnectAsync(host, port);
                Task timeoutTask = Task.Delay(5000);
                // Whichever task finishes first wins. If the 5-second delay wins, the timeout
                // exception goes to the catch below, which closes the client.
                if (await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false) != connectTask)
                    throw new TimeoutException("VoiceServer не ответил за 5 секунд.");
                // Awaiting again rethrows a connect failure (for example a refused connection)
                // that WhenAny alone would not surface.
                await connectTask.ConfigureAwait(false);
                _tcp = client;
                _stream = client.GetStream();
                // Limited timeouts during the handshake make a silent server fail
                // ReadControlPacket below instead of blocking this task forever.
                _stream.ReadTimeout = 5000;
                _stream.WriteTimeout = 5000;
            }
            catch (Exception ex)
            {
                try { client.Close(); } catch { }
                Disconnect();
                throw new IOException("Нет TCP-соединения с VoiceServer " + host + ":" + port + ": " + ex.Message, ex);
            }

            // The hello payload is the 4-byte local id followed by the nickname in a zero-padded
            // 32-byte field, 36 bytes in all.
            byte[] hello;
            using (MemoryStream payloadStream = new MemoryStream())
            using (BinaryWriter payload = new BinaryWriter(payloadStream, Encoding.UTF8))
            {
                payload.Write(_localPlayerId);
                WriteFixedUtf8(payload, _nickname, MaxNickname);
                hello = payloadStream.ToArray();
            }

            ControlPacket welcome;
            try
            {
                // The receive thread does not exist yet, so the Welcome reply is read
                // synchronously here. ReadControlPacket must never run at the same time as
                // ReceiveLoop on the same stream.
                SendControl(CtrlHello, hello);
                welcome = ReadControlPacket(_stream);
                // A valid Welcome carries exactly four bytes: the session id that is read on the
                // next line.
                if (welcome.Type != CtrlWelcome || welcome.Payload.Length != 4)
                    throw new InvalidDataException("VoiceServer вернул неверный handshake.");
            }
            catch (Exception ex)
            {
                Disconnect();
                throw new IOException("TCP подключён, но VoiceServer не принял приветствие: " + ex.Message, ex);
            }
            // The session id is stamped into every UDP header. Incoming UDP acks are accepted only
            // when they carry the same value.
            _sessionId = BitConverter.ToUInt32(welcome.Payload, 0);

            // Рабочие соединения должны долго ожидать пакеты, а не выбрасывать исключение по таймауту.
            _stream.ReadTimeout = Timeout.Infinite;
            // Writes keep a 5-second limit, so a stalled server makes SendControl throw instead of
            // blocking the caller, which holds _sendLock while writing.
            _stream.WriteTimeout = 5000;

            _disconnectCts = new CancellationTokenSource();
            // This must be set before any thread starts, because every loop exits immediately
            // while _connected is false.
            _connected = true;
            // If UDP setup fails, _udp stays null. No UDP thread is then started, and all audio
            // goes through the TCP fallback.
            StartUdp(host, audioPort);

            _receiveThread = new Thread(ReceiveLoop);
            _receiveThread.IsBackground = true;
            _receiveThread.Priority = ThreadPriority.AboveNormal;
            _receiveThread.Name = "LauncherVoiceReceive";
            _receiveThread.Start();

            if (_udp != null)
            {
                _udpReceiveThread = new Thread(UdpReceiveLoop);
                _udpReceiveThread.IsBackground = true;
                _udpReceiveThread.Priority = ThreadPriority.AboveNormal;
                _udpReceiveThread.Name = "LauncherVoiceUdp";
                _udpReceiveThread.Start();
                // Sends the first UDP hello. PingTimer repeats it about once per second until an
                // ack sets _udpReady.
                SendUdpHello();
            }

            // The send thread starts before the audio device, so frames queued by the first
            // capture callbacks already have a consumer.
            _audioSendThread = new Thread(AudioSendLoop);
            _audioSendThread.IsBackground = true;
            _audioSendThread.Priority = ThreadPriority.AboveNormal;
            _audioSendThread.Name = "LauncherVoiceTx";
            _audioSendThread.Start();

            _audio = new WinMmVoiceAudio();
            _audio.OutputVolumePercent = _channelVolume;
            // The device pulls each playback frame from FillMixedPlaybackFrame. When that returns
            // false, the output buffer it was given has already been zeroed.
            _audio.PlaybackFrameProvider = FillMixedPlaybackFrame;
            _audio.CapturedFrame += Audio_CapturedFrame;
            // A failed device start undoes the whole session, including the TCP connection, before
            // the exception is thrown.
            if (!_audio.Start(_inputDeviceId, _outputDeviceId))
            {
                Disconnect();
                throw new InvalidOperationException("Не удалось открыть микрофон или устройство вывода.");
            }

            // Fires first after one second, then every second, for keep-alive pings and UDP hello
            // retries.
            _pingTimer = new Timer(PingTimer, null, 1000, 1000);
            // The reply arrives later on the receive thread as CtrlChannelList and ends up in
            // ParseChannelList.
            RequestChannelList();
            RaiseStatus("Подключено к VoiceServer");
            RaiseStateChanged();
        }

        /// <summary>
        /// Can be called repeatedly and from any thread, including ReceiveLoop's finally block;
        /// each resource is checked for null before it is closed. Clearing _connected first makes
        /// every loop exit. Closing the sockets afterwards unblocks any Read or Receive those loops
        /// are waiting in.
        /// </summary>
        public void Disconnect()
        {
            // Captured before _connected is cleared, so the leave packet is sent only when a live
            // session existed.
            bool hadSession = _connected;
            _connected = false;
            _pushToTalk = false;
            // Wakes AudioSendLoop at once, so it sees _connected is false without waiting out its
            // 20 ms timeout.
            try { _txSignal.Set(); } catch { }
            lock (_txLock)
            {
                // Returns every queued transmit buffer to the pool, so a later connection starts
                // with all 48 buffers available.
                while (_txAudioFrames.Count > 0)
                    _txFramePool.Push(_txAudioFrames.Dequeue());
            }

            try
            {
                // The leave packet has to be written before the stream is closed a few lines
                // below, or it can never reach the server.
                if (hadSession && _stream != null)
                    SendControl(CtrlLeaveChannel, new byte[0]);
            }
            catch { }

            try { if (_disconnectCts != null) _disconnectCts.Cancel(); }
            catch { }

            if (_pingTimer != null)
            {
                _pingTimer.Dispose();
                _pingTimer = null;
            }

            if (_audio != null)
            {
                // Unsubscribing before disposal ensures no further capture events from this device
                // reach Audio_CapturedFrame.
                _audio.CapturedFrame -= Audio_CapturedFrame;
                _audio.Dispose();
                _audio = null;
            }

            lock (_udpLock)
            {
                // Closing under _udpLock keeps SendUdpAudio and SendUdpHello from using the socket
                // mid-close. The close also ends the blocking Receive in UdpReceiveLoop.
                try { if (_udp != null) _udp.Close(); } catch { }
                _udp = null;
                _udpReady = false;
            }

            // Closing the stream makes ReceiveLoop's pending read throw. Because _connected is
            // already false, that loop reports no status and does not call Disconnect again.
            try { if (_stream != null) _stream.Close(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            _stream = null;
            _tcp = null;
            // Resetting the session id makes SendUdpHello skip until a new Welcome arrives.
            // Resetting the sequence makes the next session's first datagram carry sequence 1.
            _sessionId = 0;
            _udpSequence = 0;
            _lastUdpHelloTick = 0;

            lock (_stateLock)
            {
                _channelId = 0;
                _channelOwnerId = 0;
                _channelName = string.Empty;
                _members = new List<VoiceMemberInfo>();
            }

            lock (_remoteLock)
            {
                // Decoded frames still waiting in each speaker's jitter queue go back to the
                // receive pool before the dictionary is cleared.
                foreach (KeyValuePair<uint, Queue<short[]>> pair in _remoteFrames)
                {
                    Queue<short[]> queue = pair.Value;
                    while (queue.Count > 0)
                        _rxFramePool.Push(queue.Dequeue());
                }

                _remoteFrames.Clear();
                _lastSpeakingTick.Clear();
            }

            // These events are raised even when nothing was connected, for example when
            // ConnectAsync calls Disconnect as its first step.
            RaiseStateChanged();
            RaiseMembersChanged();
        }

        public void SetPushToTalk(bool active)
        {
            // Read by the capture callback on every frame and by GetMembersSnapshot. Disconnect
            // resets it to false.
            _pushToTalk = active;
        }

        /// <summary>
        /// While disconnected, this only stores the ids, and ConnectAsync later overwrites them
        /// with its own arguments. While connected, it disposes the current device and opens a new
        /// one. On failure, the unstarted instance stays in _audio and only a status message is
        /// raised; the network session remains connected.
        /// </summary>
        public void ApplyAudioDevices(int inputDeviceId, int outputDeviceId)
        {
            _inputDeviceId = inputDeviceId;
            _outputDeviceId = outputDeviceId;
            if (!_connected)
                return;

            if (_audio != null)
            {
                _audio.CapturedFrame -= Audio_CapturedFrame;
                _audio.Dispose();
            }

            _audio = new WinMmVoiceAudio();
            _audio.OutputVolumePercent = _channelVolume;
            _audio.PlaybackFrameProvider = FillMixedPlaybackFrame;
            _audio.CapturedFrame += Audio_CapturedFrame;
            if (!_audio.Start(_inputDeviceId, _outputDeviceId))
            {
                RaiseStatus("Не удалось переключить аудиоустройство");
                return;
            }

            RaiseStatus("Аудиоустройства применены");
        }

        /// <summary>
        /// Returns copies made under _stateLock. ParseChannelList replaces the whole list instead
        /// of editing it, so a copy is never half old and half new.
        /// </summary>
        public List<VoiceChannelInfo> GetChannelsSnapshot()
        {
            lock (_stateLock)
                return _channels.Select(CloneChannel).ToList();
        }

        /// <summary>
        /// The local member counts as speaking while push-to-talk is held or the mic level passes
        /// the activation threshold. A remote member counts as speaking if a frame from it arrived
        /// within the last 450 ms. _remoteLock is taken while _stateLock is held. No shown code
        /// takes them in the reverse order, and that order must be kept to avoid deadlock.
        /// </summary>
        public List<VoiceMemberInfo> GetMembersSnapshot()
        {
            int now = Environment.TickCount;
            lock (_stateLock)
            {
                List<VoiceMemberInfo> clone = new List<VoiceMemberInfo>();
                for (int i = 0; i < _members.Count; i++)
                {
                    VoiceMemberInfo member = _members[i];
                    bool speaking = false;
                    if (member.PlayerId == _localPlayerId)
                    {
                        speaking = _pushToTalk || (_voiceActivation && _micLevel >= _voiceActivationThreshold);
                    }
                    else
                    {
                        lock (_remoteLock)
                        {
                            int lastTick;
                            if (_lastSpeakingTick.TryGetValue(member.PlayerId, out lastTick))
                                speaking = now - lastTick < 450;
                        }
                    }
                    clone.Add(new VoiceMemberInfo
                    {
                        PlayerId = member.PlayerId,
                        Nickname = member.Nickname,
                        IsOwner = member.IsOwner,
                        IsSpeaking = speaking
                    });
                }
                return clone;
            }
        }

        public void RequestChannelList()
        {
            // Requests made while disconnected are silently ignored rather than reported.
            if (!_connected)
                return;
            SendControl(CtrlChannelListRequest, new byte[0]);
        }

        /// <summary>
        /// Sends a 64-byte name field, one access byte and a 32-byte password field, 97 bytes in
        /// all. The outcome arrives later as CtrlCreateChannelResult and is handled by
        /// ParseCreateResult.
        /// </summary>
        public void CreateChannel(string name, bool isPrivate, string password)
        {
            if (!_connected)
                return;

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // A blank name is replaced by a fixed default name. Long names are cut at a
                // character boundary to fit 63 bytes.
                WriteFixedUtf8(writer, string.IsNullOrWhiteSpace(name) ? "Голосовой канал" : name.Trim(), MaxChannelName);
                writer.Write(isPrivate ? ChannelPrivate : ChannelPublic);
                WriteFixedUtf8(writer, isPrivate ? string.Empty : (password ?? string.Empty), MaxChannelPassword);
                SendControl(CtrlCreateChannel, stream.ToArray());
            }
        }

        /// <summary>
        /// Sends the channel id followed by a 32-byte password field, 36 bytes in all. Id 0 is
        /// refused here because 0 means "no channel". Local state changes only when the server
        /// sends CtrlChannelState.
        /// </summary>
        public void JoinChannel(uint channelId, string password)
        {
            if (!_connected || channelId == 0)
                return;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(channelId);
                WriteFixedUtf8(writer, password ?? string.Empty, MaxChannelPassword);
                SendControl(CtrlJoinChannel, stream.ToArray());
            }
        }

        public void LeaveChannel()
        {
            if (!_connected)
                return;
            // Local channel fields stay as they are until the server answers with
            // CtrlChannelState. A state with channel id 0 also clears the remote audio queues.
            SendControl(CtrlLeaveChannel, new byte[0]);
        }

        /// <summary>
        /// The invitee is named by nickname in a 32-byte field. Blank names are dropped before
        /// anything is sent.
        /// </summary>
        public void Invite(string nickname)
        {
            if (!_connected || string.IsNullOrWhiteSpace(nickname))
                return;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                WriteFixedUtf8(writer, nickname.Trim(), MaxNickname);
                SendControl(CtrlInvitePlayer, stream.ToArray());
            }
        }

        /// <summary>
        /// Sends the channel id and one byte: 1 accepts the invite, 0 declines it.
        /// </summary>
        public void RespondInvite(uint channelId, bool accept)
        {
            if (!_connected || channelId == 0)
                return;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(channelId);
                writer.Write((byte)(accept ? 1 : 0));
                SendControl(CtrlInviteResponse, stream.ToArray());
            }
        }

        /// <summary>
        /// Sends only the 4-byte player id. Ownership is not checked here, so any refusal comes
        /// back from the server.
        /// </summary>
        public void Kick(uint playerId)
        {
            if (!_connected || playerId == 0)
                return;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(playerId);
                SendControl(CtrlKickPlayer, stream.ToArray());
            }
        }

        /// <summary>
        /// Runs on the audio capture thread for every captured frame. The level is stored for the
        /// UI before any other check, so the meter still moves while muted or outside a channel.
        /// Encoding happens here, but sending is left to AudioSendLoop.
        /// </summary>
        private void Audio_CapturedFrame(short[] frame, double level)
        {
            _micLevel = level;
            if (!_connected || _serverMuted || CurrentChannelId == 0)
                return;

            bool transmit = _pushToTalk;
            if (_voiceActivation && level >= _voiceActivationThreshold)
                transmit = true;
            if (!transmit)
                return;

            // When the pool is empty, the oldest queued payload is reused and its audio is
            // dropped. This way the capture thread never allocates here and never waits on the
            // network.
            byte[] payload = null;
            lock (_txLock)
            {
                if (_txFramePool.Count > 0)
                    payload = _txFramePool.Pop();
                else if (_txAudioFrames.Count > 0)
                    payload = _txAudioFrames.Dequeue();
            }
            if (payload == null)
                return;

            // On an encoding failure, the buffer goes straight back to the pool and nothing is
            // queued.
            if (!BuildAudioPayload(frame, CurrentChannelId, payload))
            {
                lock (_txLock)
                    _txFramePool.Push(payload);
                return;
            }

            lock (_txLock)
            {
                // Если отправка на мгновение отстала, отбрасываем старые кадры.
                // Этот обработчик выполняется в потоке захвата звука, поэтому
                // сетевая отправка здесь не выполняется.
                while (_txAudioFrames.Count >= MaxTxQueuedFrames)
                    _txFramePool.Push(_txAudioFrames.Dequeue());
                // With a cap of 32 frames of 20 ms each, at most 640 ms of speech waits for the
                // network before older frames are discarded.
                _txAudioFrames.Enqueue(payload);
            }
            // Wakes AudioSendLoop at once instead of waiting out its 20 ms timeout.
            _txSignal.Set();
        }

        /// <summary>
        /// Waits for a signal or at most 20 ms, then sends up to eight queued payloads before
        /// waiting again. The timeout lets the loop notice _connected is false even when no signal
        /// comes.
        /// </summary>
        private void AudioSendLoop()
        {
            while (_connected)
            {
                try { _txSignal.WaitOne(FrameMs); }
                catch { }

                for (int processedPackets = 0; processedPackets < 8 && _connected; processedPackets++)
                {
                    byte[] payload = null;
                    lock (_txLock)
                    {
                        if (_txAudioFrames.Count > 0)
                            payload = _txAudioFrames.Dequeue();
                    }
                    if (payload == null)
                        break;

                    try
                    {
                        // UDP is tried first when it is marked ready. If it is not ready, or the
                        // send fails, the same payload goes over TCP. An exception from the TCP
                        // write is swallowed, and that frame is lost.
                        if (!_udpReady || !SendUdpAudio(payload))
                            SendAudioFallback(payload);
                    }
                    catch { }
                    finally
                    {
                        // The buffer goes back to the pool whether or not either send succeeded,
                        // so the pool does not shrink over time.
                        lock (_txLock)
                            _txFramePool.Push(payload);
                    }
                }
            }
        }

        /// <summary>
        /// Payload layout, 218 bytes: bytes 0-3 are left zero, 4-7 hold the channel id, 8-51 are
        /// zero, 52-53 hold the ADPCM length and 54-217 the ADPCM data (54 + 164 = 218).
        /// ParseAudioPayload reads the same layout and takes the source id from bytes 0-3.
        /// </summary>
        private bool BuildAudioPayload(short[] frame, uint channelId, byte[] output)
        {
            if (frame == null || frame.Length < SamplesPerFrame ||
                output == null || output.Length < AudioPayloadSize)
                return false;

            // Pool buffers are reused, so clearing keeps stale bytes out of the fields this method
            // never writes.
            Array.Clear(output, 0, AudioPayloadSize);
            WriteUInt32Le(output, 4, channelId);
            // 320 PCM16 => 164 байта ADPCM.
            int adpcmLength = EncodeAdpcmFrame(frame, output, 54);
            // Also rejects any encoder result longer than the 164-byte region that starts at
            // offset 54.
            if (adpcmLength <= 0 || adpcmLength > AdpcmFrameSize)
                return false;
            WriteUInt16Le(output, 52, adpcmLength);
            return true;
        }

        /// <summary>
        /// Builds one 234-byte datagram: the 16-byte header followed by the 218-byte payload. The
        /// single shared packet buffer is used only inside _udpLock, so two sends cannot overwrite
        /// each other. Returns false instead of throwing, which lets the caller fall back to TCP.
        /// </summary>
        private bool SendUdpAudio(byte[] audioPayload)
        {
            if (audioPayload == null || audioPayload.Length != AudioPayloadSize)
                return false;

            lock (_udpLock)
            {
                if (_udp == null)
                    return false;
                try
                {
                    // Pre-increment: after a connect resets the counter to zero, the first audio
                    // datagram carries sequence 1.
                    uint sequence = ++_udpSequence;
                    WriteUInt32Le(_udpAudioPacket, 0, Magic);
                    _udpAudioPacket[4] = UdpAudio;
                    _udpAudioPacket[5] = ModeChannel;
                    WriteUInt16Le(_udpAudioPacket, 6, AudioPayloadSize);
                    WriteUInt32Le(_udpAudioPacket, 8, _sessionId);
                    WriteUInt32Le(_udpAudioPacket, 12, sequence);
                    Buffer.BlockCopy(audioPayload, 0, _udpAudioPacket, UdpHeaderSize, AudioPayloadSize);
                    _udp.Send(_udpAudioPacket, _udpAudioPacket.Length);
                    return true;
                }
                catch
                {
                    // A failed send marks UDP as unusable. Later frames go over TCP until an ack
                    // or UDP audio arrives. Meanwhile PingTimer starts sending hellos again.
                    _udpReady = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes an 8-byte header whose length is 219, then the single mode byte, then the
        /// 218-byte payload. All three writes happen inside _sendLock, so a control packet from
        /// another thread cannot land between them.
        /// </summary>
        private void SendAudioFallback(byte[] audioPayload)
        {
            if (audioPayload == null || audioPayload.Length != AudioPayloadSize)
                return;
            NetworkStream stream = _stream;
            if (stream == null)
                return;

            lock (_sendLock)
            {
                // The stream is read again inside the lock because Disconnect may have cleared it
                // since the check above.
                stream = _stream;
                if (stream == null)
                    return;
                WriteUInt32Le(_sendHeader, 0, Magic);
                WriteUInt16Le(_sendHeader, 4, CtrlAudioFallback);
                WriteUInt16Le(_sendHeader, 6, AudioPayloadSize + 1);
                stream.Write(_sendHeader, 0, _sendHeader.Length);
                stream.Write(_tcpModeBuffer, 0, _tcpModeBuffer.Length);
                stream.Write(audioPayload, 0, AudioPayloadSize);
            }
        }

        /// <summary>
        /// Takes at most one frame per speaker per call, so each queue drains at playback speed.
        /// Samples are summed in an int buffer and then clamped; for example, 20000 + 15000 = 35000
        /// is written as 32767. Returns false, leaving silence, when disconnected, outside a
        /// channel, or when no speaker has a queued frame.
        /// </summary>
        private bool FillMixedPlaybackFrame(short[] output)
        {
            if (output == null || output.Length < SamplesPerFrame)
                return false;

            // Clearing first means every early false return still hands the device a silent frame.
            Array.Clear(output, 0, output.Length);
            if (!_connected || CurrentChannelId == 0)
                return false;

            Array.Clear(_mixBuffer, 0, _mixBuffer.Length);
            bool mixedAny = false;
            lock (_remoteLock)
            {
                foreach (KeyValuePair<uint, Queue<short[]>> pair in _remoteFrames)
                {
                    Queue<short[]> queue = pair.Value;
                    if (queue == null || queue.Count == 0)
                        continue;

                    short[] remoteFrame = queue.Dequeue();
                    mixedAny = true;
                    for (int i = 0; i < SamplesPerFrame; i++)
                        _mixBuffer[i] += remoteFrame[i];
                    // The frame goes back to the pool as soon as it is added to the mix. Its
                    // samples now live only in _mixBuffer.
                    _rxFramePool.Push(remoteFrame);
                }
            }

            if (!mixedAny)
                return false;

            for (int i = 0; i < SamplesPerFrame; i++)
            {
                int mixed = _mixBuffer[i];
                if (mixed > 32767)
                    mixed = 32767;
                if (mixed < -32768)
                    mixed = -32768;
                output[i] = (short)mixed;
            }
            return true;
        }

        /// <summary>
        /// Runs on a timer thread about every second. Ping failures are ignored; a dead connection
        /// is noticed by ReceiveLoop instead.
        /// </summary>
        private void PingTimer(object state)
        {
            if (!_connected)
                return;
            try
            {
                SendControl(CtrlPing, new byte[0]);
            }
            catch { }

            // Retries the UDP hello while no ack has arrived, at most once per 900 ms. The int
            // subtraction of TickCount values stays correct when the counter wraps.
            if (!_udpReady && Environment.TickCount - _lastUdpHelloTick >= 900)
                SendUdpHello();
        }

        /// <summary>
        /// Binds an ephemeral local port and connects the socket to the server's audio port, so
        /// Send needs no endpoint. The 250 ms receive timeout lets UdpReceiveLoop wake up and
        /// recheck _connected. On any failure, _udp stays null and audio uses TCP only.
        /// </summary>
        private void StartUdp(string host, int audioPort)
        {
            UdpClient udp = null;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                udp.Client.ReceiveTimeout = 250;
                udp.Client.SendTimeout = 250;
                udp.Client.ReceiveBufferSize = 131072;
                udp.Client.SendBufferSize = 65536;
                udp.Connect(host, audioPort);

                lock (_udpLock)
                {
                    _udp = udp;
                    _udpReady = false;
                    _udpSequence = 0;
                }
            }
            catch
            {
                try { if (udp != null) udp.Close(); } catch { }
                lock (_udpLock)
                {
                    try { if (_udp != null) _udp.Close(); } catch { }
                    _udp = null;
                    _udpReady = false;
                }
            }
        }

        /// <summary>
        /// The hello is a bare 16-byte header of type UdpHello with mode 0 and sequence 0. It is
        /// skipped until the handshake has produced a session id. The send tick is recorded only
        /// after a successful send.
        /// </summary>
        private void SendUdpHello()
        {
            UdpClient udp;
            lock (_udpLock)
                udp = _udp;
            if (udp == null || _sessionId == 0)
                return;

            try
            {
                byte[] hello = BuildUdpPacket(UdpHello, 0, new byte[0], 0);
                // Checked again inside the lock because Disconnect may have closed and cleared the
                // socket after the copy above was taken.
                lock (_udpLock)
                {
                    if (_udp == null)
                        return;
                    _udp.Send(hello, hello.Length);
                }
                _lastUdpHelloTick = Environment.TickCount;
            }
            catch
            {
                _udpReady = false;
            }
        }

        /// <summary>
        /// Header layout: magic at 0-3, type at 4, mode at 5, payload length at 6-7, session id at
        /// 8-11, sequence at 12-15, then the payload.
        /// </summary>
        private byte[] BuildUdpPacket(byte type, byte mode, byte[] payload, uint sequence)
        {
            if (payload == null)
                payload = new byte[0];
            byte[] packet = new byte[UdpHeaderSize + payload.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = type;
            packet[5] = mode;
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)payload.Length), 0, packet, 6, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(_sessionId), 0, packet, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, packet, 12, 4);
            if (payload.Length != 0)
                Buffer.BlockCopy(payload, 0, packet, UdpHeaderSize, payload.Length);
            return packet;
        }

        /// <summary>
        /// Runs until disconnect or until the socket is gone. Acks and audio datagrams both mark
        /// UDP as ready. Audio is accepted only in channel mode and with the exact payload length.
        /// </summary>
        private void UdpReceiveLoop()
        {
            while (_connected)
            {
                UdpClient udp;
                lock (_udpLock)
                    udp = _udp;
                if (udp == null)
                    return;

                try
                {
                    // The timeout set in StartUdp makes this throw a SocketException with TimedOut
                    // every 250 ms of silence, which the first catch below treats as normal.
                    int received = udp.Client.Receive(_udpReceiveBuffer);
                    if (received < UdpHeaderSize)
                        continue;

                    uint magic = ReadUInt32Le(_udpReceiveBuffer, 0);
                    byte type = _udpReceiveBuffer[4];
                    byte mode = _udpReceiveBuffer[5];
                    ushort payloadLength = ReadUInt16Le(_udpReceiveBuffer, 6);
                    uint sessionId = ReadUInt32Le(_udpReceiveBuffer, 8);
                    if (magic != Magic)
                        continue;

                    // Only an ack with this session's id counts. StateChanged fires only on the
                    // transition from not ready to ready, so the transport label updates once.
                    if (type == UdpAck)
                    {
                        if (sessionId == _sessionId)
                        {
                            bool wasNotReady = !_udpReady;
                            _udpReady = true;
                            if (wasNotReady)
                                RaiseStateChanged();
                        }
                        continue;
                    }

                    if (type != UdpAudio || mode != ModeChannel)
                        continue;
                    // Both the declared length and the received byte count must cover a full
                    // 218-byte payload after the 16-byte header.
                    if (payloadLength != AudioPayloadSize || received < UdpHeaderSize + AudioPayloadSize)
                        continue;

                    // Receiving UDP audio also proves the path works in both directions, even if
                    // the ack itself was lost.
                    if (!_udpReady)
                    {
                        _udpReady = true;
                        RaiseStateChanged();
                    }
                    ParseAudioPayload(mode, _udpReceiveBuffer, UdpHeaderSize, AudioPayloadSize);
                }
                catch (SocketException ex)
                {
                    if (!_connected)
                        break;
                    // Таймаут и прерывание приёма являются штатными для UDP.
                    if (ex.SocketErrorCode == SocketError.TimedOut ||
                        ex.SocketErrorCode == SocketError.WouldBlock ||
                        ex.SocketErrorCode == SocketError.Interrupted)
                        continue;
                    // Any other socket error pauses for one frame time, so a persistent error does
                    // not spin the thread.
                    Thread.Sleep(FrameMs);
                }
                catch
                {
                    if (!_connected)
                        break;
                    Thread.Sleep(FrameMs);
                }
            }
        }

        /// <summary>
        /// Reads an 8-byte header and then its body, until the stream fails. A closed stream, end
        /// of stream or corrupt header all end the loop. A status is reported only if the failure
        /// did not come from a local Disconnect, and the finally block then tears the session down.
        /// </summary>
        private void ReceiveLoop()
        {
            try
            {
                while (_connected && _stream != null)
                {
                    NetworkStream stream = _stream;
                    if (stream == null)
                        break;
                    // Заголовок и ADPCM-пакет всегда одного размера: читаем напрямую без новых массивов.
                    ReadExactInto(stream, _tcpReceiveHeader, 0, _tcpReceiveHeader.Length);

                    uint magic = ReadUInt32Le(_tcpReceiveHeader, 0);
                    ushort type = ReadUInt16Le(_tcpReceiveHeader, 4);
                    ushort length = ReadUInt16Le(_tcpReceiveHeader, 6);
                    // A wrong magic or a length above 4096 makes further framing impossible, so
                    // the connection is dropped instead of trying to resynchronize.
                    if (magic != Magic || length > 4096)
                        throw new InvalidDataException("Повреждён пакет VoiceServer.");

                    // Fallback audio of exactly 219 bytes is read into a reused buffer. Every
                    // other packet allocates a payload array of the declared length.
                    if (type == CtrlAudioFallback && length == _tcpAudioBuffer.Length)
                    {
                        ReadExactInto(stream, _tcpAudioBuffer, 0, _tcpAudioBuffer.Length);
                        ParseTcpAudio(_tcpAudioBuffer);
                    }
                    else
                    {
                        byte[] payload = new byte[length];
                        if (length > 0)
                            ReadExactInto(stream, payload, 0, length);
                        ProcessPacket(new ControlPacket { Type = type, Payload = payload });
                    }
                }
            }
            catch (Exception ex)
            {
                if (_connected)
                    RaiseStatus("Связь с VoiceServer потеряна: " + ex.Message);
            }
            finally
            {
                if (_connected)
                    Disconnect();
            }
        }

        /// <summary>
        /// Unknown packet types are ignored. A parser or handler exception becomes a status message
        /// and the connection stays open.
        /// </summary>
        private void ProcessPacket(ControlPacket packet)
        {
            try
            {
                switch (packet.Type)
                {
                    case CtrlChannelList:
                        ParseChannelList(packet.Payload);
                        break;

                    case CtrlChannelState:
                        ParseChannelState(packet.Payload);
                        break;

                    case CtrlInviteEvent:
                        ParseInvite(packet.Payload);
                        break;

                    case CtrlAudioFallback:
                        ParseTcpAudio(packet.Payload);
                        break;

                    case CtrlCreateChannelResult:
                        ParseCreateResult(packet.Payload);
                        break;

                    case CtrlModerationState:
                        ParseModeration(packet.Payload);
                        break;

                    case CtrlError:
                        // The error text is read as UTF-8 up to the first zero byte, within at
                        // most 128 bytes.
                        RaiseStatus(ReadFixedUtf8(packet.Payload, 0, 128));
                        break;

                    case CtrlPing:
                        // A ping from the server gets an empty pong. The client's own pings come
                        // from PingTimer.
                        SendControl(CtrlPong, new byte[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                RaiseStatus("Ошибка пакета VoiceServer: " + ex.Message);
            }
        }

        /// <summary>
        /// After the 2-byte count, each entry is 107 bytes: id 4, owner id 4, name 64, owner
        /// nickname 32, then one byte each for member count, member limit and password flag. Three
        /// entries therefore need 2 + 3 × 107 = 323 bytes. The count is capped at 24, and a short
        /// payload stops the loop early.
        /// </summary>
        private void ParseChannelList(byte[] payload)
        {
            if (payload == null || payload.Length < 2)
                return;
            int count = BitConverter.ToUInt16(payload, 0);
            if (count > MaxPublicChannels)
                count = MaxPublicChannels;
            List<VoiceChannelInfo> list = new List<VoiceChannelInfo>();
            int offset = 2;
            for (int i = 0; i < count; i++)
            {
                if (offset + 4 + 4 + MaxChannelName + MaxNickname + 3 > payload.Length)
                    break;
                VoiceChannelInfo info = new VoiceChannelInfo();
                info.ChannelId = BitConverter.ToUInt32(payload, offset); offset += 4;
                info.OwnerPlayerId = BitConverter.ToUInt32(payload, offset); offset += 4;
                info.ChannelName = ReadFixedUtf8(payload, offset, MaxChannelName); offset += MaxChannelName;
                info.OwnerNickname = ReadFixedUtf8(payload, offset, MaxNickname); offset += MaxNickname;
                info.MemberCount = payload[offset++];
                info.MaxMembers = payload[offset++];
                info.PasswordRequired = payload[offset++] != 0;
                list.Add(info);
            }
            // The list is swapped as a whole under the lock, then listeners are told to take a new
            // snapshot.
            lock (_stateLock)
                _channels = list;
            RaiseChannelsChanged();
        }

        /// <summary>
        /// The header is 107 bytes: channel id, owner id, 64-byte name, 32-byte owner nickname,
        /// then access, mode and member-count bytes. Up to 16 member slots of 37 bytes follow (id
        /// 4, nickname 32, owner flag 1), so a full payload is 107 + 16 × 37 = 699 bytes. Channel
        /// id 0 means the client is no longer in a channel.
        /// </summary>
        private void ParseChannelState(byte[] payload)
        {
            if (payload == null || payload.Length < 4 + 4 + MaxChannelName + MaxNickname + 3)
                return;
            int offset = 0;
            uint channelId = BitConverter.ToUInt32(payload, offset); offset += 4;
            uint ownerId = BitConverter.ToUInt32(payload, offset); offset += 4;
            string channelName = ReadFixedUtf8(payload, offset, MaxChannelName); offset += MaxChannelName;
            string ownerNickname = ReadFixedUtf8(payload, offset, MaxNickname); offset += MaxNickname;
            byte access = payload[offset++];
            byte mode = payload[offset++];
            int count = payload[offset++];
            if (count > MaxChannelMembers)
                count = MaxChannelMembers;
            // В CtrlChannelState фиксированные слоты участников расположены после имени и
            // владельца канала.
            List<VoiceMemberInfo> members = new List<VoiceMemberInfo>();
            // Every slot is walked so the offset stays aligned. Slots past the member count, or
            // with id 0, are read but not added.
            for (int i = 0; i < MaxChannelMembers; i++)
            {
                if (offset + 4 + MaxNickname + 1 > payload.Length)
                    break;
                uint memberId = BitConverter.ToUInt32(payload, offset); offset += 4;
                string nick = ReadFixedUtf8(payload, offset, MaxNickname); offset += MaxNickname;
                bool isOwner = payload[offset++] != 0;
                if (i < count && memberId != 0)
                    members.Add(new VoiceMemberInfo { PlayerId = memberId, Nickname = nick, IsOwner = isOwner });
            }

            lock (_stateLock)
            {
                _channelId = channelId;
                _channelOwnerId = ownerId;
                _channelName = channelName;
                _members = members;
            }

            // When leaving a channel, buffered remote audio and speaking times are discarded so no
            // old speech plays or shows as active.
            if (channelId == 0)
            {
                lock (_remoteLock)
                {
                    _remoteFrames.Clear();
                    _lastSpeakingTick.Clear();
                }
            }
            RaiseStateChanged();
            RaiseMembersChanged();
            // Member counts in the channel list may have changed, so a fresh list is requested.
            RequestChannelList();
        }

        /// <summary>
        /// The payload is 101 bytes: channel id 4, channel name 64, owner nickname 32, access 1.
        /// The handler runs on the TCP receive thread with no try/catch of its own. A throwing
        /// handler therefore lands in ProcessPacket's catch as a status message.
        /// </summary>
        private void ParseInvite(byte[] payload)
        {
            if (payload == null || payload.Length < 4 + MaxChannelName + MaxNickname + 1)
                return;
            VoiceInviteInfo invite = new VoiceInviteInfo();
            invite.ChannelId = BitConverter.ToUInt32(payload, 0);
            invite.ChannelName = ReadFixedUtf8(payload, 4, MaxChannelName);
            invite.OwnerNickname = ReadFixedUtf8(payload, 4 + MaxChannelName, MaxNickname);
            invite.Access = payload[4 + MaxChannelName + MaxNickname];
            Action<VoiceInviteInfo> handler = InviteReceived;
            if (handler != null)
                handler(invite);
        }

        private void ParseTcpAudio(byte[] payload)
        {
            // Формат резервного TCP-пакета: первый байт — режим, затем фиксированный аудиопакет.
            if (payload == null || payload.Length < 1 + AudioPayloadSize)
                return;
            ParseAudioPayload(payload[0], payload, 1, AudioPayloadSize);
        }

        /// <summary>
        /// Reads source id, target channel id and the ADPCM length from the 218-byte layout
        /// described at BuildAudioPayload. Drops the local player's own audio and audio for any
        /// other channel. The frame is decoded into a pooled buffer and appended to that speaker's
        /// jitter queue.
        /// </summary>
        private void ParseAudioPayload(byte mode, byte[] payload, int offset, int length)
        {
            if (mode != ModeChannel || payload == null ||
                length < AudioPayloadSize || offset < 0 ||
                offset + AudioPayloadSize > payload.Length)
                return;

            int cursor = offset;
            uint sourceId = ReadUInt32Le(payload, cursor); cursor += 4;
            uint targetId = ReadUInt32Le(payload, cursor); cursor += 4;
            cursor += 4;
            cursor += 8;
            // The three skips above cover 4 + 8 + 32 bytes, so the ADPCM length is read at byte
            // 52, the same offset BuildAudioPayload writes it to.
            cursor += MaxNickname;
            ushort adpcmLength = ReadUInt16Le(payload, cursor); cursor += 2;
            // The declared ADPCM data must fit within both the 164-byte limit and the end of the
            // payload.
            if (adpcmLength == 0 || adpcmLength > AdpcmFrameSize ||
                cursor + adpcmLength > offset + AudioPayloadSize)
                return;

            if (sourceId == _localPlayerId || targetId == 0 || targetId != CurrentChannelId)
                return;

            short[] pcm;
            lock (_remoteLock)
                pcm = _rxFramePool.Count > 0 ? _rxFramePool.Pop() : new short[SamplesPerFrame];

            if (!DecodeAdpcmFrame(payload, cursor, adpcmLength, pcm))
            {
                lock (_remoteLock)
                    _rxFramePool.Push(pcm);
                return;
            }

            lock (_remoteLock)
            {
                Queue<short[]> queue;
                if (!_remoteFrames.TryGetValue(sourceId, out queue))
                {
                    queue = new Queue<short[]>();
                    _remoteFrames[sourceId] = queue;
                }
                // The cap of 10 frames is 200 ms per speaker. When audio arrives faster than it
                // plays, the oldest frames are dropped so latency stays bounded.
                while (queue.Count >= MaxJitterFrames)
                    _rxFramePool.Push(queue.Dequeue());
                queue.Enqueue(pcm);
                // GetMembersSnapshot compares this time against the 450 ms speaking window.
                _lastSpeakingTick[sourceId] = Environment.TickCount;
            }
        }

        /// <summary>
        /// The payload is at least 133 bytes: a success flag at byte 0, four bytes at 1-4 that are
        /// not read here, and a 128-byte message at 5. A blank message is replaced by a fixed
        /// success or failure text.
        /// </summary>
        private void ParseCreateResult(byte[] payload)
        {
            if (payload == null || payload.Length < 1 + 4 + 128)
                return;
            bool success = payload[0] != 0;
            string message = ReadFixedUtf8(payload, 5, 128);
            if (string.IsNullOrWhiteSpace(message))
                message = success ? "Канал создан" : "Канал создать не удалось";
            RaiseStatus(message);
        }

        /// <summary>
        /// The payload is at least 172 bytes: mute flag at 0, remaining seconds at 4-7, and a
        /// 160-byte reason at 12. Setting ServerMuted makes Audio_CapturedFrame stop transmitting.
        /// A status text is raised only when muting; unmuting raises just StateChanged.
        /// </summary>
        private void ParseModeration(byte[] payload)
        {
            if (payload == null || payload.Length < 1 + 3 + 4 + 4 + 160)
                return;
            _serverMuted = payload[0] != 0;
            uint seconds = BitConverter.ToUInt32(payload, 4);
            string reason = ReadFixedUtf8(payload, 12, 160);
            if (_serverMuted)
                RaiseStatus("Голос заблокирован" + (seconds > 0 ? " ещё " + seconds + " сек." : string.Empty) +
                            (string.IsNullOrWhiteSpace(reason) ? string.Empty : " Причина: " + reason));
            RaiseStateChanged();
        }

        /// <summary>
        /// Writes the 8-byte header of magic, type and length, then the payload. A null payload is
        /// sent as length 0. Nothing is sent once the stream is gone. Write exceptions propagate to
        /// the caller, including UI calls such as JoinChannel.
        /// </summary>
        private void SendControl(ushort type, byte[] payload)
        {
            NetworkStream stream = _stream;
            if (stream == null)
                return;
            int length = payload == null ? 0 : payload.Length;
            // The length field is 16 bits wide, so anything above 65535 cannot be framed and is
            // rejected before the lock is taken.
            if (length > 65535)
                throw new InvalidDataException("Слишком большой пакет VoiceServer.");

            // Заголовок пишется в переиспользуемый буфер, чтобы не создавать
            // новые массивы на каждый пакет.
            lock (_sendLock)
            {
                // The stream is read again inside the lock because Disconnect may have cleared it
                // since the first check.
                stream = _stream;
                if (stream == null)
                    return;
                WriteUInt32Le(_sendHeader, 0, Magic);
                WriteUInt16Le(_sendHeader, 4, type);
                WriteUInt16Le(_sendHeader, 6, length);
                stream.Write(_sendHeader, 0, _sendHeader.Length);
                if (length > 0)
                    stream.Write(payload, 0, length);
            }
        }

        /// <summary>
        /// Used only for the handshake, before ReceiveLoop starts. Like the receive loop, it
        /// rejects a wrong magic or a length above 4096.
        /// </summary>
        private static ControlPacket ReadControlPacket(Stream stream)
        {
            byte[] header = ReadExact(stream, 8);
            uint magic = BitConverter.ToUInt32(header, 0);
            ushort type = BitConverter.ToUInt16(header, 4);
            ushort length = BitConverter.ToUInt16(header, 6);
            if (magic != Magic || length > 4096)
                throw new InvalidDataException("Повреждён пакет VoiceServer.");
            return new ControlPacket { Type = type, Payload = length > 0 ? ReadExact(stream, length) : new byte[0] };
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so the loop continues until the range is
        /// full. A read of zero means the peer closed the stream and is raised as
        /// EndOfStreamException.
        /// </summary>
        private static void ReadExactInto(Stream stream, byte[] buffer, int offset, int size)
        {
            int total = 0;
            while (total < size)
            {
                int read = stream.Read(buffer, offset + total, size - total);
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
        }

        /// <summary>
        /// Same loop as ReadExactInto, but it allocates and returns a new array of the requested
        /// size.
        /// </summary>
        private static byte[] ReadExact(Stream stream, int size)
        {
            byte[] result = new byte[size];
            int total = 0;
            while (total < size)
            {
                int read = stream.Read(result, total, size - total);
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
            return result;
        }

        /// <summary>
        /// Writes the low 16 bits low byte first; 0x1234 becomes 34 12. Higher bits of value are
        /// dropped.
        /// </summary>
        private static void WriteUInt16Le(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        private static void WriteUInt32Le(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        private static ushort ReadUInt16Le(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        /// <summary>
        /// Inverse of WriteUInt32Le: bytes 49 96 02 D2 read back as 0xD2029649.
        /// </summary>
        private static uint ReadUInt32Le(byte[] buffer, int offset)
        {
            return (uint)buffer[offset] | ((uint)buffer[offset + 1] << 8) |
                   ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24);
        }

        /// <summary>
        /// Writes exactly size bytes: at most size - 1 bytes of UTF-8 followed by zero padding, so
        /// a terminator always remains. If the cut lands on a continuation byte, the length steps
        /// back so no character is split. Example with size 32: sixteen two-byte letters give 32
        /// bytes; length starts at 31, byte 31 is a continuation byte, so 30 bytes are written and
        /// two zero bytes follow.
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

        /// <summary>
        /// Decodes up to the first zero byte, the end of the field or the end of the array,
        /// whichever comes first. Out-of-range arguments give an empty string instead of throwing.
        /// </summary>
        private static string ReadFixedUtf8(byte[] data, int offset, int size)
        {
            if (data == null || offset < 0 || size <= 0 || offset >= data.Length)
                return string.Empty;
            int end = offset;
            int limit = Math.Min(data.Length, offset + size);
            while (end < limit && data[end] != 0)
                end++;
            return Encoding.UTF8.GetString(data, offset, end - offset);
        }

        private static uint BuildLauncherPlayerId(string account)
        {
            // Детерминированный идентификатор из имени аккаунта (FNV-1a)
            // с установленным старшим битом.
            byte[] bytes = Encoding.UTF8.GetBytes((account ?? string.Empty).Trim().ToLowerInvariant());
            uint hash = 2166136261u;
            for (int i = 0; i < bytes.Length; i++)
            {
                hash = hash ^ bytes[i];
                hash = hash * 16777619u;
            }
            // Dropping the top bit and replacing zero with one, then setting the top bit, keeps
            // the id in 0x80000001..0xFFFFFFFF. It is never zero. Case and surrounding spaces in
            // the account do not change it.
            hash = hash & 0x7FFFFFFFu;
            if (hash == 0)
                hash = 1;
            return hash | 0x80000000u;
        }

        /// <summary>
        /// Frame layout: the first sample raw as two little-endian bytes, the starting step index
        /// 0, one zero byte, then the other 319 samples as 4-bit codes. The first code of each pair
        /// goes into the low four bits. The 319 codes fill 160 bytes (the last one half used), so a
        /// full frame returns 4 + 160 = 164.
        /// </summary>
        private static int EncodeAdpcmFrame(short[] input, byte[] output, int offset)
        {
            if (input == null || input.Length < SamplesPerFrame ||
                output == null || offset < 0 || offset + AdpcmFrameSize > output.Length)
                return 0;

            int predictor = input[0];
            int index = 0;
            output[offset] = (byte)(predictor & 0xFF);
            output[offset + 1] = (byte)((predictor >> 8) & 0xFF);
            output[offset + 2] = (byte)index;
            output[offset + 3] = 0;

            int cursor = offset + 4;
            byte pending = 0;
            bool highHalf = true;
            for (int i = 1; i < SamplesPerFrame; i++)
            {
                byte nibble = EncodeNibble(input[i], ref predictor, ref index);
                if (highHalf)
                {
                    pending = nibble;
                    highHalf = false;
                }
                else
                {
                    pending = (byte)(pending | (nibble << 4));
                    output[cursor++] = pending;
                    pending = 0;
                    highHalf = true;
                }
            }
            if (!highHalf)
                output[cursor++] = pending;
            return cursor - offset;
        }

        /// <summary>
        /// Quantizes the difference between the sample and the running prediction, then updates
        /// both the prediction and the step index the same way DecodeNibble will. Example at index
        /// 0 (step 7), with a sample 20 above the prediction: code 7 (bits 4, 2 and 1 set), the
        /// prediction rises by 0 + 7 + 3 + 1 = 11, and the index moves up by 8.
        /// </summary>
        private static byte EncodeNibble(short sample, ref int predictor, ref int index)
        {
            int step = AdpcmStepTable[index];
            int diff = sample - predictor;
            int code = 0;
            if (diff < 0) { code = 8; diff = -diff; }

            int diffq = step >> 3;
            if (diff >= step) { code |= 4; diff -= step; diffq += step; }
            step >>= 1;
            if (diff >= step) { code |= 2; diff -= step; diffq += step; }
            step >>= 1;
            if (diff >= step) { code |= 1; diffq += step; }

            // The prediction is updated with the quantized amount, not the true difference, so
            // encoder and decoder stay in step.
            if ((code & 8) != 0) predictor = predictor - diffq;
            else predictor = predictor + diffq;
            predictor = Math.Max(-32768, Math.Min(32767, predictor));
            index = index + AdpcmIndexTable[code & 0x0F];
            index = Math.Max(0, Math.Min(88, index));
            return (byte)(code & 0x0F);
        }

        /// <summary>
        /// Reads the header written by EncodeAdpcmFrame, clamps a stored index above 88, then
        /// expands each byte low nibble first. For a 164-byte frame, the last byte's high nibble is
        /// not needed because sample 319 completes the frame. Returns false only on bad arguments;
        /// a frame shorter than 4 bytes is refused.
        /// </summary>
        private static bool DecodeAdpcmFrame(byte[] input, int offset, int length, short[] output)
        {
            if (input == null || output == null || output.Length < SamplesPerFrame ||
                length < 4 || offset < 0 || offset + length > input.Length)
                return false;

            int predictor = unchecked((short)(input[offset] | (input[offset + 1] << 8)));
            int index = input[offset + 2];
            if (index > 88)
                index = 88;

            output[0] = (short)predictor;
            int outputIndex = 1;
            int dataEnd = offset + length;
            for (int cursor = offset + 4; cursor < dataEnd && outputIndex < SamplesPerFrame; cursor++)
            {
                byte packed = input[cursor];
                output[outputIndex++] = (short)DecodeNibble((byte)(packed & 0x0F), ref predictor, ref index);
                if (outputIndex < SamplesPerFrame)
                    output[outputIndex++] = (short)DecodeNibble((byte)((packed >> 4) & 0x0F), ref predictor, ref index);
            }
            // Недостающие отсчёты заполняются последним значением, чтобы не
            // воспроизводить устаревшие данные буфера из пула.
            while (outputIndex < SamplesPerFrame)
                output[outputIndex++] = (short)predictor;
            return true;
        }

        /// <summary>
        /// Mirrors EncodeNibble. Code 7 at step 7 adds 0 + 7 + 3 + 1 = 11 to the prediction, and
        /// bit 8 would subtract instead. The index then moves by the table entry and is clamped to
        /// 0..88.
        /// </summary>
        private static int DecodeNibble(byte code, ref int predictor, ref int index)
        {
            int step = AdpcmStepTable[index];
            int diff = step >> 3;
            if ((code & 4) != 0) diff += step;
            if ((code & 2) != 0) diff += step >> 1;
            if ((code & 1) != 0) diff += step >> 2;
            if ((code & 8) != 0) predictor = predictor - diff;
            else predictor = predictor + diff;
            predictor = Math.Max(-32768, Math.Min(32767, predictor));
            index = index + AdpcmIndexTable[code & 0x0F];
            index = Math.Max(0, Math.Min(88, index));
            return predictor;
        }

        /// <summary>
        /// A field-by-field copy, so snapshot callers get objects they can hold without sharing
        /// them with the stored list.
        /// </summary>
        private static VoiceChannelInfo CloneChannel(VoiceChannelInfo item)
        {
            return new VoiceChannelInfo
            {
                ChannelId = item.ChannelId,
                OwnerPlayerId = item.OwnerPlayerId,
                ChannelName = item.ChannelName,
                OwnerNickname = item.OwnerNickname,
                MemberCount = item.MemberCount,
                MaxMembers = item.MaxMembers,
                PasswordRequired = item.PasswordRequired
            };
        }

        /// <summary>
        /// Copying the delegate first means a handler removed on another thread is not invoked as
        /// null in the middle of the call.
        /// </summary>
        private void RaiseStateChanged()
        {
            Action handler = StateChanged;
            if (handler != null) { try { handler(); } catch { } }
        }

        private void RaiseChannelsChanged()
        {
            Action handler = ChannelsChanged;
            if (handler != null) { try { handler(); } catch { } }
        }

        private void RaiseMembersChanged()
        {
            Action handler = MembersChanged;
            if (handler != null) { try { handler(); } catch { } }
        }

        private void RaiseStatus(string message)
        {
            Action<string> handler = StatusChanged;
            // A null message is replaced with an empty string before handlers see it.
            if (handler != null) { try { handler(message ?? string.Empty); } catch { } }
        }

        public void Dispose()
        {
            // Disposal is just a disconnect. The same instance can still be connected again
            // afterwards.
            Disconnect();
        }

        /// <summary>
        /// Every TCP and UDP header starts with this value. Packets carrying any other value are
        /// rejected.
        /// </summary>
        private const uint Magic = 826496585u;
        private const int MaxNickname = 32;
        private const int MaxChannelName = 64;
        private const int MaxChannelPassword = 32;
        private const int MaxChannelMembers = 16;
        private const int MaxPublicChannels = 24;
        private const int SampleRate = 16000;
        private const int FrameMs = 20;
        /// <summary>
        /// 16000 samples per second × 20 ms = 320 samples per frame.
        /// </summary>
        private const int SamplesPerFrame = 320;
        /// <summary>
        /// A 4-byte header plus 160 bytes of packed codes for the 319 samples after the first.
        /// </summary>
        private const int AdpcmFrameSize = 164;
        /// <summary>
        /// The cap on each remote speaker's jitter queue: 10 frames, or 200 ms.
        /// </summary>
        private const int MaxJitterFrames = 10;
        /// <summary>
        /// The cap on outgoing frames waiting for the send thread: 32 frames, or 640 ms.
        /// </summary>
        private const int MaxTxQueuedFrames = 32;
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
        private const ushort CtrlModerationState = 23;
        private const ushort CtrlError = 90;
        private const ushort CtrlPing = 91;
        private const ushort CtrlPong = 92;
        private const byte UdpHello = 1;
        private const byte UdpAudio = 3;
        private const byte UdpAck = 4;
        private const int UdpHeaderSize = 16;
        /// <summary>
        /// 54 bytes of fields ahead of the ADPCM data plus the 164-byte ADPCM frame.
        /// </summary>
        private const int AudioPayloadSize = 218;

        /// <summary>
        /// Indexed by the 4-bit code. The two halves are the same, so the sign bit does not affect
        /// how the step index moves.
        /// </summary>
        private static readonly int[] AdpcmIndexTable =
        {
            -1, -1, -1, -1, 2, 4, 6, 8,
            -1, -1, -1, -1, 2, 4, 6, 8
        };

        /// <summary>
        /// Has 89 entries, matching the 0..88 range that both the encoder and the decoder clamp the
        /// index to.
        /// </summary>
        private static readonly int[] AdpcmStepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
            19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
            130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
            876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
            5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
        };

        /// <summary>
        /// Guards _sendHeader and every write to the TCP stream, so that no two packets' bytes can
        /// interleave.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// _stateLock guards channel id, owner, name, members and the channel list. It may be held
        /// while taking _remoteLock, as GetMembersSnapshot does.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly object _remoteLock = new object();
        private readonly object _udpLock = new object();
        private readonly object _txLock = new object();
        /// <summary>
        /// Auto-reset: each Set releases a single wait, and the send loop drains several frames per
        /// wake anyway.
        /// </summary>
        private readonly AutoResetEvent _txSignal = new AutoResetEvent(false);
        /// <summary>
        /// Decoded frames waiting for playback, keyed by source player id. Guarded by _remoteLock
        /// together with the receive pool and speaking times.
        /// </summary>
        private readonly Dictionary<uint, Queue<short[]>> _remoteFrames = new Dictionary<uint, Queue<short[]>>();
        private readonly Queue<byte[]> _txAudioFrames = new Queue<byte[]>();
        private readonly Stack<byte[]> _txFramePool = new Stack<byte[]>();
        private readonly Stack<short[]> _rxFramePool = new Stack<short[]>();
        private readonly Dictionary<uint, int> _lastSpeakingTick = new Dictionary<uint, int>();
        private readonly int[] _mixBuffer = new int[SamplesPerFrame];
        /// <summary>
        /// The reused outgoing datagram: 16 + 218 = 234 bytes, touched only inside _udpLock.
        /// </summary>
        private readonly byte[] _udpAudioPacket = new byte[UdpHeaderSize + AudioPayloadSize];
        /// <summary>
        /// Used only by UdpReceiveLoop, and large enough for a 234-byte audio datagram.
        /// </summary>
        private readonly byte[] _udpReceiveBuffer = new byte[1024];
        private readonly byte[] _sendHeader = new byte[8];
        private readonly byte[] _tcpModeBuffer = new byte[1] { ModeChannel };
        private readonly byte[] _tcpReceiveHeader = new byte[8];
        /// <summary>
        /// This buffer and the header buffer above are used only by ReceiveLoop. The 219-byte size
        /// selects the allocation-free path for fallback audio.
        /// </summary>
        private readonly byte[] _tcpAudioBuffer = new byte[1 + AudioPayloadSize];
        private TcpClient _tcp;
        private NetworkStream _stream;
        private Thread _receiveThread;
        private Thread _udpReceiveThread;
        private Thread _audioSendThread;
        private UdpClient _udp;
        private Timer _pingTimer;
        private CancellationTokenSource _disconnectCts;
        private WinMmVoiceAudio _audio;
        /// <summary>
        /// These flags are volatile because audio, network, timer and UI threads read and write
        /// them without a lock.
        /// </summary>
        private volatile bool _connected;
        private volatile bool _pushToTalk;
        private volatile bool _voiceActivation;
        private volatile bool _serverMuted;
        private volatile bool _udpReady;
        /// <summary>
        /// Zero until the Welcome arrives, and reset by Disconnect. SendUdpHello does nothing while
        /// it is zero.
        /// </summary>
        private uint _sessionId;
        private uint _udpSequence;
        private int _lastUdpHelloTick;
        private uint _localPlayerId;
        private uint _channelId;
        private uint _channelOwnerId;
        private List<VoiceChannelInfo> _channels = new List<VoiceChannelInfo>();
        private List<VoiceMemberInfo> _members = new List<VoiceMemberInfo>();
        private double _micLevel;
        private double _voiceActivationThreshold = 0.015;
        private string _nickname = string.Empty;
        private string _channelName = string.Empty;
        private int _inputDeviceId = -1;
        private int _outputDeviceId = -1;
        private int _channelVolume = 100;

        /// <summary>
        /// One control packet as read from the TCP stream: its 16-bit type and a payload of exactly
        /// the declared length.
        /// </summary>
        private sealed class ControlPacket
        {
            public ushort Type;
            public byte[] Payload;
        }
    }
}
