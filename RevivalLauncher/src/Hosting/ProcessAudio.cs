/*
 * Captures what one process tree plays, through WASAPI's process-loopback activation, and raises
 * it as raw 16-bit stereo PCM byte arrays. StartAsync fills an activation-parameter blob and
 * starts the asynchronous activation, whose Completion callback hands back the IAudioClient
 * through a task. The constructor initializes that client in event-driven loopback mode and gets
 * the capture service, and StartAsync then starts the stream and a background thread. That thread
 * drains packets whenever the event fires and raises Captured with each packet, until Dispose sets
 * the stop flag, stops the client and releases the COM objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    // Captures the audio a process and its children render, through
    // WASAPI's process loopback, as 48 kHz stereo 16-bit PCM. Activation
    // completes asynchronously on a COM thread.
    internal sealed partial class ProcessAudio : IDisposable
    {
        public const int Rate = 48000, Channels = 2;
        /// <summary>
        /// Raised on the background capture thread, not the caller's. Packets that arrive before
        /// anyone subscribes are dropped, since the thread is already running when StartAsync
        /// returns.
        /// </summary>
        public event Action<byte[]> Captured;

        public static async Task<ProcessAudio> StartAsync(int processId)
        {
            // Type 1 is process-loopback activation; loopback mode 0 includes the target process's
            // tree, not just the process itself.
            var activation = new ActivationParams
            {
                ActivationType = 1, TargetProcessId = (uint)processId, LoopbackMode = 0
            };
            int parametersSize = Marshal.SizeOf(typeof(ActivationParams));
            IntPtr parameters = Marshal.AllocHGlobal(parametersSize);
            // The PROPVARIANT is 16 bytes on x86 and 24 on x64, where its pointer sits at 16.
            int blobSize = 8 + 2 * IntPtr.Size;
            // Zeroed in full below so that any padding between cbSize and the pointer is 0.
            IntPtr blob = Marshal.AllocHGlobal(blobSize);
            try
            {
                Marshal.StructureToPtr(activation, parameters, false);
                for (int i = 0; i < blobSize; i++) Marshal.WriteByte(blob, i, 0);
                // VT_BLOB, cbSize at offset 8, pBlobData at offset 12 on
                // x86 / 16 on x64 (pointer-aligned).
                Marshal.WriteInt16(blob, 0, 65);
                Marshal.WriteInt32(blob, 8, parametersSize);
                Marshal.WriteIntPtr(blob, 12 - (IntPtr.Size == 8 ? -4 : 0), parameters);

                // The await below keeps both unmanaged buffers alive until activation has
                // finished; the finally block frees them only afterwards.
                var completion = new Completion();
                ActivateAudioInterfaceAsync(
                    "VAD\\Process_Loopback", typeof(IAudioClient).GUID, blob, completion, out _);
                // A callback that never arrives becomes a TimeoutException after ten seconds,
                // which is turned into a null result below.
                IAudioClient client = await completion.Task.WaitAsync(TimeSpan.FromSeconds(10));

                // The event handle is set in the constructor, before client.Start, and the thread
                // is started last so that it only waits on a running stream.
                var audio = new ProcessAudio(client);
                audio.client.Start();
                audio.thread.Start();
                return audio;
            }
            catch (Exception ex) when (
                ex is COMException || ex is TimeoutException
                || ex is EntryPointNotFoundException || ex is DllNotFoundException
                || ex is InvalidCastException || ex is ArgumentException)
            { return null; }
            finally { Marshal.FreeHGlobal(blob); Marshal.FreeHGlobal(parameters); }
        }

        private readonly IAudioClient client;
        private readonly IAudioCaptureClient capture;
        private readonly AutoResetEvent ready = new AutoResetEvent(false);
        private readonly Thread thread;
        private volatile bool stopping;

        private ProcessAudio(IAudioClient client)
        {
            this.client = client;
            // Ask for 48 kHz stereo 16-bit PCM and let the audio engine
            // convert the stream to it.
            var format = new WaveFormatEx {
                wFormatTag = 1, nChannels = (ushort)Channels,
                nSamplesPerSec = Rate, wBitsPerSample = 16,
                nBlockAlign = 4, nAvgBytesPerSec = Rate * 4, cbSize = 0
            };
            // bufferDuration is in 100-ns units, so 200000 asks for a 20 ms buffer. The last flag
            // lets the engine resample to the format above.
            client.Initialize(0,
                0x00020000 /*LOOPBACK*/ | 0x00040000 /*EVENTCALLBACK*/ | 0x80000000 /*AUTOCONVERTPCM*/ | 0x08000000, //SRC_DEFAULT_QUALITY
                200000, 0, ref format, IntPtr.Zero);
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            Guid guid = typeof(IAudioCaptureClient).GUID;
            capture = (IAudioCaptureClient)client.GetService(ref guid);
            thread = new Thread(Run) { IsBackground = true, Name = "Process audio" };
        }

        private void Run()
        {
            while (!stopping)
            {
                // The 200 ms timeout only lets the loop recheck stopping; a timeout skips the
                // drain entirely.
                if (!ready.WaitOne(200)) continue;
                try
                {
                    // Drains every queued packet for one signal, because a single event may cover
                    // several packets.
                    while (!stopping)
                    {
                        capture.GetNextPacketSize(out uint next);
                        if (next == 0) break;
                        capture.GetBuffer(out IntPtr data, out uint frames, out uint flags,
                                          out _, out _);
                        // Four bytes per frame: 2 channels times 2 bytes. A 480-frame packet gives
                        // 480 * 2 * 2 = 1920 bytes, 10 ms at 48 kHz.
                        byte[] pcm = new byte[(int)frames * Channels * 2];
                        // AUDCLNT_BUFFERFLAGS_SILENT: the data pointer may
                        // be null with the flag set.
                        if ((flags & 2) == 0 && data != IntPtr.Zero)
                            Marshal.Copy(data, pcm, 0, pcm.Length);
                        // Each GetBuffer must be paired with ReleaseBuffer before the next
                        // GetBuffer, including for silent packets.
                        capture.ReleaseBuffer(frames);
                        // Silent packets are still delivered, as zero-filled arrays of full
                        // length, so the stream keeps its timing.
                        if (pcm.Length != 0) Captured?.Invoke(pcm);
                    }
                }
                catch (COMException) { return; }
            }
        }

        public void Dispose()
        {
            // Stop and Join come before the releases so the thread does not use the capture client
            // after it is released; the Join waits at most one second.
            stopping = true;
            try { client.Stop(); } catch (COMException) { }
            thread.Join(1000);
            Marshal.ReleaseComObject(capture);
            Marshal.ReleaseComObject(client);
            ready.Dispose();
        }

        [ComVisible(true)]
        private sealed class Completion : IActivateCompletion, IAgileObject
        {
            /// <summary>
            /// TrySet calls keep a second completion callback from throwing into the COM caller.
            /// </summary>
            private readonly TaskCompletionSource<IAudioClient> done =
                new TaskCompletionSource<IAudioClient>();
            public Task<IAudioClient> Task => done.Task;
            public void ActivateCompleted(IActivateOperation operation)
            {
                try
                {
                    operation.GetActivateResult(out int result, out object iface);
                    // A negative activation HRESULT is a failure code; it surfaces from the await
                    // in StartAsync as a COMException and leads to a null result.
                    if (result < 0) done.TrySetException(new COMException("Sound capture refused", result));
                    else done.TrySetResult((IAudioClient)iface);
                }
                catch (Exception failure) { done.TrySetException(failure); }
            }
        }

        /// <summary>
        /// With PreserveSig false, a failing HRESULT from the call itself is thrown as an exception
        /// instead of being returned.
        /// </summary>
        [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
        private static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            [MarshalAs(UnmanagedType.LPStruct)] Guid iid, IntPtr parameters,
            IActivateCompletion handler, out IActivateOperation operation);

        private struct ActivationParams
        {
            public int ActivationType;
            public uint TargetProcessId;
            public int LoopbackMode;
        }

        [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IActivateCompletion
        {
            void ActivateCompleted(IActivateOperation operation);
        }

        [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IActivateOperation
        {
            void GetActivateResult(out int result,
                [MarshalAs(UnmanagedType.IUnknown)] out object iface);
        }

        /// <summary>
        /// For ComImport interfaces the methods map to vtable slots in declaration order, so the
        /// unused methods must stay declared and in this order.
        /// </summary>
        [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioClient
        {
            void Initialize(int shareMode, uint flags, long bufferDuration,
                long periodicity, ref WaveFormatEx format, IntPtr session);
            void GetBufferSize(out uint frames);
            void GetStreamLatency(out long latency);
            void GetCurrentPadding(out uint padding);
            [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
            void GetMixFormat(out IntPtr format);
            void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
            void Start();
            void Stop();
            void Reset();
            void SetEventHandle(IntPtr handle);
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object GetService(ref Guid iid);
        }

        [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioCaptureClient
        {
            void GetBuffer(out IntPtr data, out uint frames, out uint flags,
                out ulong devicePosition, out ulong qpcPosition);
            void ReleaseBuffer(uint frames);
            void GetNextPacketSize(out uint frames);
        }

        // WAVEFORMATEX for PCM: 18 bytes, no extra data (cbSize = 0).
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }
    }
}
