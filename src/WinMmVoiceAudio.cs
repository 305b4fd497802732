using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalleVan
{
    /// <summary>
    /// One entry of a device list. The device combo boxes have no DisplayMemberPath, so ToString
    /// returns the name. The id is what the settings store and what Start takes back.
    /// </summary>
    internal sealed class VoiceDeviceInfo
    {
        public VoiceDeviceInfo(int id, string name)
        {
            Id = id;
            Name = name ?? string.Empty;
        }

        /// <summary>
        /// The waveform device index, or -1 for the system default device (WAVE_MAPPER).
        /// </summary>
        public int Id { get; }
        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Records from one waveform input device and plays to one waveform output device through the
    /// Windows waveform audio API, in 20 ms frames of 16 kHz, 16-bit mono PCM. Headers and samples
    /// live in unmanaged memory, because the driver writes to them after the call that queued them
    /// has returned and a managed array could be moved by the collector in the meantime. The driver
    /// callback only signals an event: the documented rules forbid calling waveIn or waveOut
    /// functions from it, so a thread of this class does all the work on completed buffers.
    /// </summary>
    internal sealed class WinMmVoiceAudio : IDisposable
    {
        public WinMmVoiceAudio()
        {
            // The driver holds only the function pointer. This field keeps the delegate alive for
            // as long as a device may call it.
            _callback = DeviceCallback;
        }

        /// <summary>
        /// Raised on the audio thread for every captured frame of 320 samples, with its RMS level
        /// from 0 to 1. The array is reused for the next frame, so a handler copies what it keeps
        /// before returning.
        /// </summary>
        public event Action<short[], double> CapturedFrame;

        /// <summary>
        /// Called on the audio thread to fill each 320-sample playback frame. Leaving it null, or
        /// returning false, plays silence.
        /// </summary>
        public Func<short[], bool> PlaybackFrameProvider
        {
            get { return _playbackFrameProvider; }
            set { _playbackFrameProvider = value; }
        }

        /// <summary>
        /// Playback gain from 0 to 150 percent. It is read again for every frame, so a change made
        /// while playing is heard once the frames already queued have played.
        /// </summary>
        public int OutputVolumePercent
        {
            get { return _outputVolumePercent; }
            set { _outputVolumePercent = Math.Max(0, Math.Min(MaxVolumePercent, value)); }
        }

        /// <summary>
        /// The default device comes first with id -1, so a saved -1 follows whatever the system
        /// default is at the time. The other ids are device indexes.
        /// </summary>
        public static List<VoiceDeviceInfo> EnumerateInputDevices()
        {
            List<VoiceDeviceInfo> devices = new List<VoiceDeviceInfo>();
            devices.Add(new VoiceDeviceInfo(WaveMapper, DefaultDeviceName));
            uint count = waveInGetNumDevs();
            for (uint i = 0; i < count; i++)
            {
                WaveInCaps caps;
                if (waveInGetDevCapsW(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WaveInCaps))) == NoError)
                    devices.Add(new VoiceDeviceInfo((int)i, caps.szPname));
            }
            return devices;
        }

        /// <summary>
        /// Same order as EnumerateInputDevices: the default device with id -1, then the devices by
        /// index.
        /// </summary>
        public static List<VoiceDeviceInfo> EnumerateOutputDevices()
        {
            List<VoiceDeviceInfo> devices = new List<VoiceDeviceInfo>();
            devices.Add(new VoiceDeviceInfo(WaveMapper, DefaultDeviceName));
            uint count = waveOutGetNumDevs();
            for (uint i = 0; i < count; i++)
            {
                WaveOutCaps caps;
                if (waveOutGetDevCapsW(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(WaveOutCaps))) == NoError)
                    devices.Add(new VoiceDeviceInfo((int)i, caps.szPname));
            }
            return devices;
        }

        /// <summary>
        /// Opens both devices, queues every buffer and starts the audio thread. An id of -1 opens
        /// the system default device. On any failure everything opened so far is released again
        /// and false is returned, so the caller only has to Dispose.
        /// </summary>
        public bool Start(int inputDeviceId, int outputDeviceId)
        {
            if (_disposed || _thread != null)
                return false;

            if (!OpenDevices(inputDeviceId, outputDeviceId))
            {
                ReleaseDevices();
                return false;
            }

            _thread = new Thread(AudioLoop);
            _thread.IsBackground = true;
            _thread.Priority = ThreadPriority.AboveNormal;
            _thread.Name = "LauncherVoiceAudio";
            _thread.Start();
            return true;
        }

        /// <summary>
        /// The thread is stopped first, so that from then on only this method touches the devices.
        /// Reset hands every queued buffer back, which the unprepare and close calls require.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            _stopping = true;
            _signal.Set();
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }

            ReleaseDevices();
            // No device is open any more, so nothing can call the callback or signal the event.
            _signal.Close();
        }

        private bool OpenDevices(int inputDeviceId, int outputDeviceId)
        {
            WaveFormatEx format = new WaveFormatEx();
            format.wFormatTag = WaveFormatPcm;
            format.nChannels = 1;
            format.nSamplesPerSec = SampleRate;
            format.nAvgBytesPerSec = SampleRate * BytesPerSample;
            format.nBlockAlign = BytesPerSample;
            format.wBitsPerSample = 16;
            format.cbSize = 0;

            IntPtr callback = Marshal.GetFunctionPointerForDelegate(_callback);
            IntPtr handle;
            // unchecked turns -1 into 0xFFFFFFFF, which is WAVE_MAPPER.
            if (waveInOpen(out handle, unchecked((uint)inputDeviceId), ref format, callback, IntPtr.Zero, CallbackFunction) != NoError)
                return false;
            _waveIn = handle;
            if (waveOutOpen(out handle, unchecked((uint)outputDeviceId), ref format, callback, IntPtr.Zero, CallbackFunction) != NoError)
                return false;
            _waveOut = handle;

            _nextInput = 0;
            _nextOutput = 0;
            for (int i = 0; i < BufferCount; i++)
            {
                _inputHeaders[i] = AllocateBuffer();
                if (waveInPrepareHeader(_waveIn, _inputHeaders[i], HeaderSize) != NoError)
                    return false;
                if (waveInAddBuffer(_waveIn, _inputHeaders[i], HeaderSize) != NoError)
                    return false;
            }

            // Playback starts with silence in every buffer. The provider is then asked for a frame
            // each time one of them has played, always on the audio thread.
            for (int i = 0; i < BufferCount; i++)
            {
                _outputHeaders[i] = AllocateBuffer();
                if (waveOutPrepareHeader(_waveOut, _outputHeaders[i], HeaderSize) != NoError)
                    return false;
                if (waveOutWrite(_waveOut, _outputHeaders[i], HeaderSize) != NoError)
                    return false;
            }

            return waveInStart(_waveIn) == NoError;
        }

        /// <summary>
        /// Safe after a partial open and when nothing was opened. Unpreparing a header that was
        /// never prepared has no effect, so every allocated header is simply unprepared.
        /// </summary>
        private void ReleaseDevices()
        {
            if (_waveIn != IntPtr.Zero)
                waveInReset(_waveIn);
            if (_waveOut != IntPtr.Zero)
                waveOutReset(_waveOut);

            for (int i = 0; i < BufferCount; i++)
            {
                if (_inputHeaders[i] != IntPtr.Zero)
                {
                    if (_waveIn != IntPtr.Zero)
                        waveInUnprepareHeader(_waveIn, _inputHeaders[i], HeaderSize);
                    Marshal.FreeHGlobal(_inputHeaders[i]);
                    _inputHeaders[i] = IntPtr.Zero;
                }

                if (_outputHeaders[i] != IntPtr.Zero)
                {
                    if (_waveOut != IntPtr.Zero)
                        waveOutUnprepareHeader(_waveOut, _outputHeaders[i], HeaderSize);
                    Marshal.FreeHGlobal(_outputHeaders[i]);
                    _outputHeaders[i] = IntPtr.Zero;
                }
            }

            if (_waveIn != IntPtr.Zero)
            {
                waveInClose(_waveIn);
                _waveIn = IntPtr.Zero;
            }

            if (_waveOut != IntPtr.Zero)
            {
                waveOutClose(_waveOut);
                _waveOut = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The header and its samples share one block: the header first, the 640 bytes of samples
        /// right after it. The samples start zeroed, which is silence for the first playback.
        /// </summary>
        private static IntPtr AllocateBuffer()
        {
            IntPtr block = Marshal.AllocHGlobal(HeaderSize + FrameBytes);
            WaveHeader header = new WaveHeader();
            header.lpData = IntPtr.Add(block, HeaderSize);
            header.dwBufferLength = FrameBytes;
            Marshal.StructureToPtr(header, block, false);
            Marshal.Copy(SilenceBytes, 0, header.lpData, FrameBytes);
            return block;
        }

        /// <summary>
        /// Buffers complete in the order they were queued, so each direction keeps a cursor on
        /// the oldest one and handles buffers from there while they are done. The timed wait only
        /// covers a signal that came before this thread started waiting.
        /// </summary>
        private void AudioLoop()
        {
            while (!_stopping)
            {
                _signal.WaitOne(IdleWaitMs);

                while (!_stopping && IsDone(_inputHeaders[_nextInput]))
                {
                    CaptureBuffer(_inputHeaders[_nextInput]);
                    _nextInput = (_nextInput + 1) % BufferCount;
                }

                while (!_stopping && IsDone(_outputHeaders[_nextOutput]))
                {
                    RefillBuffer(_outputHeaders[_nextOutput]);
                    _nextOutput = (_nextOutput + 1) % BufferCount;
                }
            }
        }

        private void CaptureBuffer(IntPtr header)
        {
            int samples = Math.Min(SamplesPerFrame, Marshal.ReadInt32(header, BytesRecordedOffset) / BytesPerSample);
            Marshal.Copy(IntPtr.Add(header, HeaderSize), _captureFrame, 0, samples);
            // A short buffer only happens when the device is being reset. The rest of the frame is
            // silence, so the handler always gets a whole frame.
            if (samples < SamplesPerFrame)
                Array.Clear(_captureFrame, samples, SamplesPerFrame - samples);

            double sum = 0;
            for (int i = 0; i < SamplesPerFrame; i++)
            {
                double sample = _captureFrame[i];
                sum += sample * sample;
            }
            double level = Math.Sqrt(sum / SamplesPerFrame) / 32768.0;

            Action<short[], double> handler = CapturedFrame;
            if (handler != null) { try { handler(_captureFrame, level); } catch { } }

            // WHDR_DONE is cleared here as well, so a buffer the driver refuses is not handled
            // again on every pass.
            ClearDone(header);
            waveInAddBuffer(_waveIn, header, HeaderSize);
        }

        private void RefillBuffer(IntPtr header)
        {
            bool hasAudio = false;
            Func<short[], bool> provider = _playbackFrameProvider;
            if (provider != null) { try { hasAudio = provider(_playbackFrame); } catch { hasAudio = false; } }

            if (!hasAudio)
                Array.Clear(_playbackFrame, 0, SamplesPerFrame);
            else
                ApplyVolume(_playbackFrame, _outputVolumePercent);

            Marshal.Copy(_playbackFrame, 0, IntPtr.Add(header, HeaderSize), SamplesPerFrame);
            ClearDone(header);
            waveOutWrite(_waveOut, header, HeaderSize);
        }

        /// <summary>
        /// Above 100 percent the samples are clipped to 16 bits instead of wrapping around. For
        /// example, 30000 at 150 percent becomes 32767.
        /// </summary>
        private static void ApplyVolume(short[] frame, int percent)
        {
            if (percent == 100)
                return;
            for (int i = 0; i < SamplesPerFrame; i++)
            {
                int scaled = frame[i] * percent / 100;
                if (scaled > short.MaxValue)
                    scaled = short.MaxValue;
                if (scaled < short.MinValue)
                    scaled = short.MinValue;
                frame[i] = (short)scaled;
            }
        }

        private static bool IsDone(IntPtr header)
        {
            return header != IntPtr.Zero && (Marshal.ReadInt32(header, FlagsOffset) & WhdrDone) != 0;
        }

        private static void ClearDone(IntPtr header)
        {
            Marshal.WriteInt32(header, FlagsOffset, Marshal.ReadInt32(header, FlagsOffset) & ~WhdrDone);
        }

        /// <summary>
        /// Runs on a driver thread for the open, data and close messages of both devices. Setting
        /// an event is one of the few things the documentation allows there.
        /// </summary>
        private void DeviceCallback(IntPtr device, uint message, IntPtr instance, IntPtr param1, IntPtr param2)
        {
            _signal.Set();
        }

        [DllImport(WinMm)]
        private static extern uint waveInGetNumDevs();

        [DllImport(WinMm, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint waveInGetDevCapsW(UIntPtr deviceId, out WaveInCaps caps, uint capsSize);

        [DllImport(WinMm)]
        private static extern uint waveInOpen(out IntPtr waveIn, uint deviceId, ref WaveFormatEx format, IntPtr callback, IntPtr instance, uint flags);

        [DllImport(WinMm)]
        private static extern uint waveInPrepareHeader(IntPtr waveIn, IntPtr header, int headerSize);

        [DllImport(WinMm)]
        private static extern uint waveInUnprepareHeader(IntPtr waveIn, IntPtr header, int headerSize);

        [DllImport(WinMm)]
        private static extern uint waveInAddBuffer(IntPtr waveIn, IntPtr header, int headerSize);

        [DllImport(WinMm)]
        private static extern uint waveInStart(IntPtr waveIn);

        [DllImport(WinMm)]
        private static extern uint waveInReset(IntPtr waveIn);

        [DllImport(WinMm)]
        private static extern uint waveInClose(IntPtr waveIn);

        [DllImport(WinMm)]
        private static extern uint waveOutGetNumDevs();

        [DllImport(WinMm, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint waveOutGetDevCapsW(UIntPtr deviceId, out WaveOutCaps caps, uint capsSize);

        [DllImport(WinMm)]
        private static extern uint waveOutOpen(out IntPtr waveOut, uint deviceId, ref WaveFormatEx format, IntPtr callback, IntPtr instance, uint flags);

        [DllImport(WinMm)]
        private static extern uint waveOutPrepareHeader(IntPtr waveOut, IntPtr header, int headerSize);

        [DllImport(WinMm)]
        private static extern uint waveOutUnprepareHeader(IntPtr waveOut, IntPtr header, int headerSize);

        [DllImport(WinMm)]
        private static extern uint waveOutWrite(IntPtr waveOut, IntPtr header, int headerSize);

        [DllImport(WinMm)]
        private static extern uint waveOutReset(IntPtr waveOut);

        [DllImport(WinMm)]
        private static extern uint waveOutClose(IntPtr waveOut);

        private const string WinMm = "winmm.dll";
        private const string DefaultDeviceName = "Устройство по умолчанию";
        private const int WaveMapper = -1;
        private const uint NoError = 0;
        private const uint CallbackFunction = 0x00030000;
        private const ushort WaveFormatPcm = 1;
        private const int WhdrDone = 0x00000001;
        private const int SampleRate = 16000;
        private const int BytesPerSample = 2;
        /// <summary>
        /// 320 samples are 20 ms at 16000 Hz, the frame size LauncherVoiceClient encodes and mixes.
        /// </summary>
        private const int SamplesPerFrame = 320;
        private const int FrameBytes = SamplesPerFrame * BytesPerSample;
        /// <summary>
        /// Four buffers of 20 ms each way: 80 ms queued, enough to ride out a late wake-up of the
        /// audio thread without adding much delay.
        /// </summary>
        private const int BufferCount = 4;
        private const int IdleWaitMs = 50;
        private const int MaxVolumePercent = 150;

        private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
        private static readonly int FlagsOffset = Marshal.OffsetOf(typeof(WaveHeader), "dwFlags").ToInt32();
        private static readonly int BytesRecordedOffset = Marshal.OffsetOf(typeof(WaveHeader), "dwBytesRecorded").ToInt32();
        private static readonly byte[] SilenceBytes = new byte[FrameBytes];

        private readonly WaveCallback _callback;
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly IntPtr[] _inputHeaders = new IntPtr[BufferCount];
        private readonly IntPtr[] _outputHeaders = new IntPtr[BufferCount];
        /// <summary>
        /// Only the audio thread uses these two frames, one for each direction.
        /// </summary>
        private readonly short[] _captureFrame = new short[SamplesPerFrame];
        private readonly short[] _playbackFrame = new short[SamplesPerFrame];
        private volatile Func<short[], bool> _playbackFrameProvider;
        private volatile int _outputVolumePercent = 100;
        private volatile bool _stopping;
        private bool _disposed;
        private Thread _thread;
        private IntPtr _waveIn;
        private IntPtr _waveOut;
        private int _nextInput;
        private int _nextOutput;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void WaveCallback(IntPtr device, uint message, IntPtr instance, IntPtr param1, IntPtr param2);

        /// <summary>
        /// mmsystem.h packs its structures to 1 byte. This is the only one it changes: 18 bytes
        /// instead of 20.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// WAVEHDR, 32 bytes in a 32-bit process and 48 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveOutCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
            public uint dwSupport;
        }
    }
}
