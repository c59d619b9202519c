/*
 * Keeps one hidden game client per year running as a warm avatar renderer, sends it jobs through a
 * small loopback HTTP server and reads the finished frames back from shared memory. RenderAsync
 * gets or creates the year's WorkerSession, waits on its gate, makes sure the client is launched
 * and its frame mapping shows the expected header, then publishes a WarmJob as CurrentJob. The
 * client polls /warm/job with its year, renders, and calls /warm/done with the job id; the frame
 * is then copied and keyed into a Bitmap that completes the job's TaskCompletionSource. Workers
 * and Server are static state guarded by GlobalLock, and Shutdown disposes all of it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace RevivalLauncher {
    internal static class WarmAvatarRenderer {
        /// <summary>
        /// Pairs a job id and the look's Lua text with the completion source, which either the done
        /// request or the caller's timeout completes.
        /// </summary>
        private sealed class WarmJob {
            public WarmJob(string id, string lookLua, TaskCompletionSource<Bitmap> tcs) { Id=id; LookLua=lookLua; Tcs=tcs; }
            public string Id { get; }
            public string LookLua { get; }
            public TaskCompletionSource<Bitmap> Tcs { get; }
        }
        /// <summary>
        /// One session per year; Gate admits one render at a time, and PixelBuffer is reused across
        /// captures.
        /// </summary>
        private sealed class WorkerSession : IDisposable {
            public WorkerSession(ClientProfile profile) { Profile = profile; Gate=new SemaphoreSlim(1,1); PixelBuffer=new byte[0]; }
            public ClientProfile Profile { get; }
            public Process ClientProcess { get; set; }
            public MemoryMappedFile Frames { get; set; }
            public MemoryMappedViewAccessor FrameView { get; set; }
            public SemaphoreSlim Gate { get; }
            public WarmJob CurrentJob { get; set; }
            public byte[] PixelBuffer { get; set; }
            public DateTime StartedAt { get; set; }
            /// <summary>
            /// Nulls every resource it releases, so it can run repeatedly; it leaves Gate and
            /// CurrentJob alone and keeps the session in Workers for a later relaunch.
            /// </summary>
            public void Dispose() {
                if (ClientProcess!=null) { try { if (!ClientProcess.HasExited) ClientProcess.Kill(); } catch {} ClientProcess.Dispose(); ClientProcess=null; }
                if (FrameView!=null) { FrameView.Dispose(); }
                if (Frames!=null) { Frames.Dispose(); }
                FrameView=null; Frames=null;
            }
        }
        private static readonly Dictionary<string, WorkerSession> Workers = new Dictionary<string, WorkerSession>(StringComparer.OrdinalIgnoreCase);
        private static readonly object GlobalLock = new object();
        private static WarmHttpServer Server;
        /// <summary>
        /// Hooks Shutdown to process exit so hidden clients are killed when the launcher quits.
        /// </summary>
        static WarmAvatarRenderer() { AppDomain.CurrentDomain.ProcessExit += delegate { Shutdown(); }; }
        public static void Shutdown() {
            lock (GlobalLock) {
                foreach (var w in Workers.Values) w.Dispose();
                Workers.Clear();
                if (Server!=null) { Server.Dispose(); Server=null; }
            }
        }
        private static void EnsureServer() {
            lock (GlobalLock) { if (Server==null) Server=new WarmHttpServer(HandleRequest); }
        }
        private static string HandleRequest(string path) {
            if (path.StartsWith("/warm/job")) {
                // The client polls this path with its year and receives a Lua chunk: only that
                // year's worker answers, so a client never gets another version's job.
                var at=path.IndexOf("year=",StringComparison.Ordinal); var year=at>=0 ? path.Substring(at+5) : "";
                lock (GlobalLock) {
                    // Id and look text are spliced straight into the Lua chunk, e.g. id "ab12"
                    // gives "return { id = 'ab12', look = ... }".
                    if (Workers.TryGetValue(year,out var w) && w.CurrentJob!=null) { var j=w.CurrentJob; return "return { id = '"+j.Id+"', look = "+j.LookLua+" }"; }
                }
                return "return nil";
            }
            if (path.StartsWith("/warm/done")) {
                // Takes the text between "id=" and the next '&', so "/warm/done?id=ab12&x=1"
                // yields "ab12"; a missing id leaves it empty.
                string id=""; var idx=path.IndexOf("id=",StringComparison.Ordinal); if (idx>=0) id=path.Substring(idx+3,path.Length-idx-3); var amp=id.IndexOf('&'); if (amp>=0) id=id.Substring(0,amp);
                WorkerSession found=null; WarmJob job=null;
                // Finds the owning worker under the lock, but the capture below runs outside it.
                lock (GlobalLock) { foreach (var w in Workers.Values) { if (w.CurrentJob!=null && w.CurrentJob.Id==id) { found=w; job=w.CurrentJob; break; } } }
                // TrySet calls let whichever of capture or timeout finishes first win; a thrown
                // capture error reaches the awaiting RenderAsync, whose catch disposes the
                // session.
                if (found!=null && job!=null) { try { var bmp=CaptureFrame(found); job.Tcs.TrySetResult(bmp); } catch (Exception ex) { job.Tcs.TrySetException(ex); } }
                // Answers true whether or not any job matched.
                return "return true";
            }
            return "return nil";
        }
        private static Bitmap CaptureFrame(WorkerSession worker) {
            // A null frame completes the job with null, which makes RenderAsync tear the client
            // down.
            if (worker.FrameView==null) return null;
            // Header layout: a check value at offset 0, then width, height and stride at 4, 8 and
            // 12; pixels start at 32.
            if (worker.FrameView.ReadInt32(0L)!=1448100428) return null;
            int w=worker.FrameView.ReadInt32(4L), h=worker.FrameView.ReadInt32(8L), stride=worker.FrameView.ReadInt32(12L);
            // Needs at least 4 bytes per pixel per row; e.g. w=420, h=420, stride=1680 gives
            // need=705600.
            if (w<=0 || h<=0 || stride < w*4) return null;
            // The buffer only grows, so later smaller frames reuse it.
            int need = stride*h; if (worker.PixelBuffer.Length<need) worker.PixelBuffer=new byte[need];
            worker.FrameView.ReadArray(32L,worker.PixelBuffer,0,need);
            return AvatarRenderer.KeyAndCrop(worker.PixelBuffer,w,h,stride);
        }
        private static WorkerSession GetWorker(ClientProfile client) {
            // Creates the session lazily; no process starts until EnsureWarmAsync.
            lock (GlobalLock) { WorkerSession ws; if (!Workers.TryGetValue(client.Year,out ws)) { ws=new WorkerSession(client); Workers[client.Year]=ws; } return ws; }
        }
        private static async Task<bool> EnsureWarmAsync(WorkerSession session,LauncherSettings settings) {
            // Reuses a running client whose frame view is already open.
            if (session.ClientProcess!=null && !session.ClientProcess.HasExited && session.FrameView!=null) return true;
            // Clears any dead process or stale mapping before relaunching.
            session.Dispose();
            WarmAvatarRenderer.EnsureServer();
            // The init script carries the server port so the client knows where to poll.
            string initScript = Revival.Content.LuaScript.Render(session.Profile.Year,"warm_render",new Dictionary<string,string>{{"WARMPORT",Server.Port.ToString()},{"YEAR",session.Profile.Year}});
            try {
                // Launched with a hidden window and WELMEVO_PREVIEW set to 1.
                session.ClientProcess = session.Profile.Launch(settings,"http://localhost:53600",initScript,null,ProcessWindowStyle.Hidden,new Dictionary<string,string>{{"WELMEVO_PREVIEW","1"}},false,true,true,null);
                session.StartedAt=DateTime.UtcNow;
                // Waits up to 15 seconds, checking every 100 ms, and stops early if the process
                // exits.
                var giveup=DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow<giveup) {
                    var proc=session.ClientProcess; if (proc==null||proc.HasExited) break;
                    try {
                        // The mapping name includes the client's process id; FileNotFoundException
                        // means it isn't created yet and is retried, while other errors reach the
                        // outer catch.
                        if (session.Frames==null) session.Frames=MemoryMappedFile.OpenExisting("Local\\WelmeVo_Preview_"+session.ClientProcess.Id, MemoryMappedFileRights.Read);
                        if (session.FrameView==null) session.FrameView=session.Frames.CreateViewAccessor(0,0,MemoryMappedFileAccess.Read);
                        // Ready only once the header check value appears.
                        if (session.FrameView.ReadInt32(0L)==1448100428) return true;
                    } catch (FileNotFoundException) {}
                    await Task.Delay(100);
                }
                session.Dispose(); return false;
            } catch { session.Dispose(); return false; }
        }
        public static async Task<Bitmap> RenderAsync(LauncherSettings settings,ClientProfile client,Appearance look,int timeoutMs=8000) {
            // Returns null at once for unavailable or unpatched clients and for year "2007".
            if (!client.Available || !client.IsPatched(settings) || client.Year=="2007") return null;
            var session=WarmAvatarRenderer.GetWorker(client);
            // Serializes renders per year; different years can render in parallel.
            await session.Gate.WaitAsync(CancellationToken.None);
            try {
                if (!await WarmAvatarRenderer.EnsureWarmAsync(session,settings)) return null;
                var tcs=new TaskCompletionSource<Bitmap>();
                var job=new WarmJob(Guid.NewGuid().ToString("N"),look.ToLua(),tcs);
                // Set without GlobalLock; HandleRequest reads it under the lock.
                session.CurrentJob=job;
                using (var cts=new CancellationTokenSource(timeoutMs))
                using (cts.Token.Register(delegate { tcs.TrySetResult(null); })) {
                    var bmp=await tcs.Task;
                    session.CurrentJob=null;
                    // A null result, from timeout or a bad frame, kills the client so the next
                    // render relaunches it.
                    if (bmp==null) session.Dispose();
                    return bmp;
                }
            } catch { session.Dispose(); return null; }
            finally { session.CurrentJob=null; session.Gate.Release(); }
        }
        /// <summary>
        /// Handles each connection with one read, routes the request path to the handler and closes
        /// after replying.
        /// </summary>
        internal sealed class WarmHttpServer : IDisposable {
            private readonly TcpListener listener;
            private readonly Func<string,string> handler;
            public int Port { get; }
            private readonly CancellationTokenSource cts=new CancellationTokenSource();
            public WarmHttpServer(Func<string,string> handler) {
                this.handler=handler;
                // Port 0 lets the OS choose a free loopback port, read back into Port.
                listener=new TcpListener(IPAddress.Loopback,0);
                listener.Start();
                Port=((IPEndPoint)listener.LocalEndpoint).Port;
                // Not awaited; the loop runs in the background until Dispose cancels it.
                AcceptLoopAsync(cts.Token);
            }
            /// <summary>
            /// Connections are handled without awaiting; errors other than cancellation are ignored
            /// and accepting continues.
            /// </summary>
            private async Task AcceptLoopAsync(CancellationToken token) { while (!token.IsCancellationRequested) { try { var client=await listener.AcceptTcpClientAsync(token); HandleClientAsync(client); } catch (OperationCanceledException) { break; } catch {} } }
            private async Task HandleClientAsync(TcpClient client) {
                using (client) using (var stream=client.GetStream()) {
                    var buffer=new byte[4096];
                    // A single read of at most 4096 bytes, so the request line must arrive in it.
                    int read=await stream.ReadAsync(buffer,CancellationToken.None);
                    if (read<=0) return;
                    string req=Encoding.ASCII.GetString(buffer,0,read);
                    // Without a CRLF the connection closes with no response.
                    int end=req.IndexOf("\r\n",StringComparison.Ordinal); if (end<0) return;
                    var parts=req.Substring(0,end).Split(' ');
                    // The second token keeps the query, e.g. "GET /warm/job?year=2012 HTTP/1.1"
                    // gives "/warm/job?year=2012".
                    string path=parts.Length>1?parts[1]:"/";
                    string body=handler(path);
                    var bytes=Encoding.UTF8.GetBytes(body);
                    // Content-Length counts UTF-8 bytes of the body, not characters.
                    string header=string.Format("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n",bytes.Length);
                    var hb=Encoding.ASCII.GetBytes(header);
                    await stream.WriteAsync(hb,CancellationToken.None); await stream.WriteAsync(bytes,CancellationToken.None);
                }
            }
            /// <summary>
            /// Cancelling ends the accept loop; stopping the listener frees the port.
            /// </summary>
            public void Dispose() { cts.Cancel(); try { listener.Stop(); } catch {} cts.Dispose(); }
        }
    }
}
