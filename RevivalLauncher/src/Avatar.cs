/*
 * Two avatar views. Avatar.Draw paints a static blocky figure from six body colors. AvatarPreview
 * launches a hidden client process and waits for its render window through Win32 window
 * enumeration. A 33 ms timer then copies each new frame from a per-process memory-mapped buffer
 * into a bitmap, and OnPaint draws a zoomed slice of it. Mouse, wheel and key input change yaw,
 * pitch and distance, which are written to a text file the client reads. Stop is the single
 * teardown path, and start, the timer and disposal all go through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RevivalLauncher
{
    /// <summary>
    /// Stateless helper; each Draw call returns a new bitmap that the caller owns and must dispose.
    /// </summary>
    static class Avatar
    {
        /// <summary>
        /// Draws a blocky stick-figure avatar in the appearance's body colors,
        /// or in the default colors when the appearance is not valid.
        /// </summary>
        public static Bitmap Draw(int width, int height, Appearance appearance)
        {
            // At least six colors are needed, since indices 0 through 5 are read below; a shorter
            // sequence throws at the first missing index.
            var bodyColors = (appearance.IsValid ? appearance.BodyColors : Appearance.Default)
                .Select(BrickColors.ToColor).ToArray();

            // Only the Graphics is disposed at the end of the method; the canvas itself is handed
            // back to the caller.
            var canvas = new Bitmap(width, height);
            using var g = Graphics.FromImage(canvas);
            // Each Fill creates and disposes its own brush, so no brush outlives a single
            // rectangle.
            void Fill(Color color, float x, float y, float w, float h)
            {
                using var brush = new SolidBrush(color);
                g.FillRectangle(brush, x, y, w, h);
            }
            g.Clear(Color.FromArgb(230, 238, 247));

            // One unit is a twelfth of the shorter side, so the figure, which ends at 11.5 units,
            // always fits. For a 120x120 canvas, unit is 10, the head spans cx-15 to cx+15
            // horizontally and 8 to 34 vertically, and the legs end at 115 px.
            var unit = Math.Min(width, height) / 12f;
            var cx = width / 2f;
            Fill(bodyColors[0], cx - 1.5f * unit, 0.8f * unit, 3f * unit, 2.6f * unit);
            // Two dark square eyes, placed 0.4 units either side of the center line.
            Fill(Color.FromArgb(40, 40, 40), cx - 0.8f * unit, 1.7f * unit, 0.4f * unit, 0.4f * unit);
            Fill(Color.FromArgb(40, 40, 40), cx + 0.4f * unit, 1.7f * unit, 0.4f * unit, 0.4f * unit);
            // The torso spans cx-2 to cx+2 units. The side pieces leave a 0.1-unit gap on each
            // side, and the two lower pieces start 0.1 units below the torso with a 0.2-unit gap
            // between them.
            Fill(bodyColors[1], cx - 2f * unit, 3.6f * unit, 4f * unit, 4f * unit);
            Fill(bodyColors[2], cx - 3.1f * unit, 3.6f * unit, 1f * unit, 4f * unit);
            Fill(bodyColors[3], cx + 2.1f * unit, 3.6f * unit, 1f * unit, 4f * unit);
            Fill(bodyColors[4], cx - 2f * unit, 7.7f * unit, 1.9f * unit, 3.8f * unit);
            Fill(bodyColors[5], cx + 0.1f * unit, 7.7f * unit, 1.9f * unit, 3.8f * unit);

            return canvas;
        }
    }

    /// <summary>
    /// Live avatar preview: starts a hidden client that renders the avatar,
    /// shows the frames it publishes in shared memory, and lets the user
    /// orbit the camera, which is written to a file for the client.
    /// </summary>
    sealed class AvatarPreview : Control
    {
        /// <summary>
        /// Win32 calls used to locate the hidden client's top-level frame and its render child, and
        /// to size and inspect them.
        /// </summary>
        static class Native
        {
            delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool EnumWindows(EnumProc callback, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            static extern int GetClassName(IntPtr hwnd, System.Text.StringBuilder name, int max);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern IntPtr GetParent(IntPtr hwnd);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern int GetDlgCtrlID(IntPtr hwnd);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            static extern bool IsWindowVisible(IntPtr hwnd);

            /// <summary>
            /// The buffer holds 256 characters; longer class names come back truncated.
            /// </summary>
            static string ClassName(IntPtr hwnd) { var name = new System.Text.StringBuilder(256); GetClassName(hwnd, name, name.Capacity); return name.ToString(); }

            /// <summary>The client's MFC (“Afx:..”) top-level window.</summary>
            public static IntPtr FindMainFrame(int pid)
            {
                // Returning false from the callback stops EnumWindows at the first match.
                // IntPtr.Zero means no window of that process has the prefixed class yet.
                var found = IntPtr.Zero;
                EnumWindows((hwnd, _) => {
                    GetWindowThreadProcessId(hwnd, out var p);
                    if (p == pid && ClassName(hwnd).StartsWith("Afx:", StringComparison.Ordinal))
                    {
                        found = hwnd;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
                return found;
            }

            /// <summary>
            /// Returns the first child with control ID 1 that is visible, whose parent has exactly
            /// that class name and whose own class carries the prefix, or IntPtr.Zero.
            /// </summary>
            public static IntPtr FindRenderView(IntPtr frame)
            {
                var found = IntPtr.Zero;
                EnumChildWindows(frame, (hwnd, _) => {
                    if (GetDlgCtrlID(hwnd) == 1
                        && IsWindowVisible(hwnd)
                        && ClassName(GetParent(hwnd)) == "AfxFrameOrView90"
                        && ClassName(hwnd).StartsWith("Afx:", StringComparison.Ordinal))
                    {
                        found = hwnd;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
                return found;
            }

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
            /// <summary>
            /// Combined so SetWindowPos only resizes, leaving position, z-order and activation
            /// unchanged.
            /// </summary>
            public const uint SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
            public struct RECT { public int Left, Top, Right, Bottom; }
        }

        const int RenderWidth = 1000, RenderHeight = 760;
        /// <summary>
        /// Shows 1/1.6 of the frame's width; for a 1000-pixel-wide frame the source slice starts at
        /// 625 px wide.
        /// </summary>
        const float Zoom = 1.6f;

        /// <summary>
        /// Owned by this control: Stop kills and disposes it and clears the field.
        /// </summary>
        System.Diagnostics.Process client;
        IntPtr frame = IntPtr.Zero, view = IntPtr.Zero;
        /// <summary>
        /// A WinForms timer, so CaptureFrame runs on the UI thread about 30 times a second.
        /// </summary>
        readonly System.Windows.Forms.Timer frameTimer = new() { Interval = 33 };
        System.IO.MemoryMappedFiles.MemoryMappedFile frames;
        System.IO.MemoryMappedFiles.MemoryMappedViewAccessor frameView;
        /// <summary>
        /// Reused staging buffer that only grows, sized to the largest frame seen.
        /// </summary>
        byte[] pixels = new byte[0];
        /// <summary>
        /// -1 means no frame has been read since the last Stop; CaptureFrame uses it to detect a
        /// client that never produced one.
        /// </summary>
        int lastSeq = -1;
        Bitmap lastFrame;
        string statusText = "Starting preview...";
        Point lastMouse;
        bool dragging;
        MouseButtons dragButton = MouseButtons.None;
        DateTime startedAt;
        /// <summary>
        /// Limits automatic restarts to one for each StartAsync call.
        /// </summary>
        bool restarted;
        (ClientProfile, LauncherSettings, string)? startArgs;

        // The camera the user orbits with a drag, the keys or the wheel;
        // it is written to the camera file the client reads.
        int yaw;
        /// <summary>
        /// These defaults match ResetCamera.
        /// </summary>
        int pitch = 10, distance = 9;
        /// <summary>
        /// Time of the last file write, used to throttle camera writes during drags.
        /// </summary>
        DateTime lastCameraWrite;

        public AvatarPreview()
        {
            // Double-buffered, and it owns its whole surface: otherwise
            // WinForms repaints the background before OnPaint, which lands
            // as a flash of the window color.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(24, 28, 34);
            ForeColor = Color.Gainsboro;
            // Tab stop and focus let the control receive the arrow, plus, minus and R keys.
            TabStop = true;
            Cursor = Cursors.SizeAll;
            frameTimer.Tick += (_, _) => CaptureFrame();
        }

        /// <summary>
        /// Clears the restart flag so each public start gets one retry. CaptureFrame's automatic
        /// restart calls StartClientAsync directly, so the flag stays set for that attempt.
        /// </summary>
        public Task StartAsync(ClientProfile profile, LauncherSettings settings, string playerName)
        {
            restarted = false;
            return StartClientAsync(profile, settings, playerName);
        }

        async Task StartClientAsync(ClientProfile profile, LauncherSettings settings, string playerName)
        {
            // Stop tears down any previous client, mapping and timer first. The saved arguments
            // let CaptureFrame relaunch with the same inputs.
            Stop();
            startArgs = (profile, settings, playerName);
            // Writes the default camera to the file before launch, so the new client opens at the
            // reset view.
            ResetCamera();
            statusText = "Starting preview...";
            Invalidate();
            try
            {
                var name = SafeName(playerName);
                var script = Revival.Content.LuaScript.Render(
                    profile.Year, "preview",
                    new Dictionary<string, string>
                    {
                        ["AVATARURL"] = "http://localhost:53600/launcher/avatar.ashx",
                        ["CAMERAURL"] = "http://localhost:53600/launcher/camera.ashx",
                        ["USERNAME"] = name
                    });
                client = profile.Launch(
                    settings, "http://localhost:53600", script,
                    null, System.Diagnostics.ProcessWindowStyle.Hidden,
                    new Dictionary<string, string> { ["LEGACYBLOX_PREVIEW"] = "1" },
                    false, true, true, null);

                // Polls every 250 ms for up to 40 s, ending early once the render view appears or
                // the process exits. If no view is found, the throw is turned into a status
                // message by the catch below.
                var deadline = DateTime.UtcNow.AddSeconds(40);
                while (DateTime.UtcNow < deadline && client is { HasExited: false })
                {
                    frame = Native.FindMainFrame(client.Id);
                    view = frame == IntPtr.Zero ? IntPtr.Zero : Native.FindRenderView(frame);
                    if (view != IntPtr.Zero) break;
                    await Task.Delay(250);
                }
                if (view == IntPtr.Zero)
                    throw new InvalidOperationException("The preview client didn't start.");
                // The frame is resized to a fixed 1300x960 without being moved or activated.
                Native.SetWindowPos(frame, IntPtr.Zero, 0, 0, 1300, 960,
                    Native.SWP_NOMOVE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                statusText = "";

                // Marks the start of the 12-second window in which the first frame must arrive.
                startedAt = DateTime.UtcNow;
                frameTimer.Start();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or ArgumentException or System.ComponentModel.Win32Exception)
            {
                // Only these exception types become a status message; any other exception
                // propagates to whoever awaits the task.
                statusText = "Preview unavailable: " + ex.Message;
                Stop();
                Invalidate();
            }
        }

        /// <summary>
        /// The player's name as the script accepts it, or "Player" when it
        /// is not a valid username.
        /// </summary>
        static string SafeName(string playerName)
        {
            try { return Revival.Content.LuaScript.UserName(playerName); }
            catch (ArgumentException) { return "Player"; }
        }

        /// <summary>
        /// Safe to call repeatedly. It keeps lastFrame and statusText, so the last image or message
        /// stays on screen.
        /// </summary>
        public void Stop()
        {
            frameTimer.Stop();
            if (client != null)
            {
                // The process can exit between the check and Kill; that InvalidOperationException
                // is ignored.
                try { if (!client.HasExited) client.Kill(); } catch (InvalidOperationException) { }
                client.Dispose();
                client = null;
            }
            frame = view = IntPtr.Zero;
            frameView?.Dispose(); frames?.Dispose(); frameView = null; frames = null;
            // After the reset, the next client's first frame is accepted whatever sequence number
            // it carries.
            lastSeq = -1;
        }

        /// <summary>
        /// A one-line dump of process, window handles, their rectangles, status and last frame
        /// size.
        /// </summary>
        internal string Diagnostics()
        {
            Native.GetWindowRect(frame, out var fr);
            Native.GetWindowRect(view, out var vr);
            return $"client={(client is null ? "none" : client.HasExited ? "exited" : client.Id.ToString())} " +
                $"frame={frame} ({fr.Left},{fr.Top},{fr.Right},{fr.Bottom}) " +
                $"view={view} ({vr.Left},{vr.Top},{vr.Right},{vr.Bottom}) " +
                $"status='{statusText}' last={(lastFrame == null ? "null" : lastFrame.Width + "x" + lastFrame.Height)}";
        }

        /// <summary>
        /// Drives the mouse handlers synchronously in 8-pixel steps, sleeping 15 ms per step on the
        /// calling thread. With dx 40, moves land at offsets 0 through 40; the first is ignored as
        /// no movement, and yaw rises by 20. A negative dx skips the loop and only presses and
        /// releases.
        /// </summary>
        internal void SimulateDrag(int dx)
        {
            var start = new Point(Width / 2, Height / 2);
            OnMouseDown(new MouseEventArgs(MouseButtons.Right, 1, start.X, start.Y, 0));
            for (int step = 0; step <= dx; step += 8)
            {
                OnMouseMove(new MouseEventArgs(MouseButtons.Right, 0, start.X + step, start.Y, 0));
                System.Threading.Thread.Sleep(15);
            }
            OnMouseUp(new MouseEventArgs(MouseButtons.Right, 1, start.X + dx, start.Y, 0));
        }

        /// <summary>A copy of the last frame, for a screenshot.</summary>
        public Bitmap Snapshot() => lastFrame is null ? null : new(lastFrame);
        /// <summary>
        /// Becomes true with the first captured frame and stays true after Stop, because Stop keeps
        /// lastFrame.
        /// </summary>
        public bool HasFrame => lastFrame != null;

        /// <summary>Waits for the embedded client’s first frame.</summary>
        public async Task<bool> WaitForFrameAsync(TimeSpan timeout)
        {
            // Polls every 50 ms. It returns false on timeout, or when the control is disposed
            // before a frame arrives.
            var until = DateTime.UtcNow + timeout;
            while (!HasFrame && !IsDisposed && DateTime.UtcNow < until)
                await Task.Delay(50);
            return HasFrame;
        }

        void CaptureFrame()
        {
            // An exited or missing client ends the preview; Stop also halts this timer.
            if (client is null || client.HasExited)
            {
                statusText = "The preview client closed. Press Reload.";
                Stop();
                Invalidate();
                return;
            }
            // If no frame has arrived 12 s after startup, the client is relaunched once. The task
            // is not awaited, and StartClientAsync stops the current client first, so this tick
            // ends here.
            if (lastSeq == -1 && !restarted && startArgs.HasValue
                && DateTime.UtcNow - startedAt > TimeSpan.FromSeconds(12))
            {
                restarted = true;
                var args = startArgs.Value;
                _ = StartClientAsync(args.Item1, args.Item2, args.Item3);
                return;
            }
            // The preview client publishes its frames in a named
            // memory-mapped file.
            try
            {
                // The mapping name includes the process ID. FileNotFoundException means the client
                // hasn't created it yet, so the next tick tries again. Once opened, the mapping
                // and view are cached until Stop.
                frames ??= System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(
                    $"Local\\LegacyBLOX_Preview_{client.Id}",
                    System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
                // Offset 0 with size 0 maps the whole file.
                frameView ??= frames.CreateViewAccessor(0, 0, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
            }
            catch (System.IO.FileNotFoundException) { return; }
            if (frameView.ReadInt32(0) != 0x5650_424C) return; // "LBPV"
            // Header layout: int32 marker at 0, then width at 4, height at 8, stride at 12 and
            // sequence number at 16; pixel rows start at byte 32.
            var width = frameView.ReadInt32(4);
            var height = frameView.ReadInt32(8);
            var stride = frameView.ReadInt32(12);
            var seq = frameView.ReadInt32(16);
            // Frames with an unchanged sequence or an impossible header are skipped. Stride must
            // cover 4 bytes per pixel: width 1300 needs a stride of at least 5200.
            if (seq == lastSeq || width <= 0 || height <= 0 || stride < width * 4) return;
            // With stride 5200 and height 960, this is 4,992,000 bytes.
            var needed = stride * height;
            if (pixels.Length < needed) pixels = new byte[needed];
            frameView.ReadArray(32, pixels, 0, needed);
            // Copied row by row into a bitmap of its own: the buffer is
            // rewritten with the next frame.
            var next = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var data = next.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            // Each row copies only width*4 bytes, dropping the source padding, and writes at the
            // bitmap's own stride, which may differ.
            for (var row = 0; row < height; row++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, row * stride, data.Scan0 + row * data.Stride, width * 4);
            next.UnlockBits(data);
            lastSeq = seq;
            // The old bitmap is disposed only after its replacement is complete, so OnPaint always
            // has a whole frame.
            lastFrame?.Dispose();
            lastFrame = next;
            Invalidate();
        }

        /// <summary>
        /// The centered, zoomed slice of the frame that is shown, with the
        /// control's aspect ratio.
        /// </summary>
        RectangleF SourceRect()
        {
            // For a 1000x760 frame in a 300x600 control: width 625, height 1250, capped at
            // 760/1.6*1.4 = 665, then width 332.5 and y offset 47.5. A 500x500 control gets
            // 625x625, under the cap.
            if (lastFrame == null) return RectangleF.Empty;
            var width = lastFrame.Width / Zoom;
            // Math.Max keeps a zero-width control from dividing by zero.
            var height = width * Height / Math.Max(1, Width);
            // Cap vertical coverage for tall controls.
            if (height > lastFrame.Height / Zoom * 1.4f)
            {
                height = lastFrame.Height / Zoom * 1.4f;
                width = height * Width / Math.Max(1, Height);
            }
            return new((lastFrame.Width - width) / 2, (lastFrame.Height - height) / 2, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With AllPaintingInWmPaint set, the background is cleared here. Any status text is
            // drawn over the frame afterwards.
            e.Graphics.Clear(BackColor);
            if (lastFrame != null)
            {
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                e.Graphics.DrawImage(lastFrame, ClientRectangle, SourceRect(), GraphicsUnit.Pixel);
            }
            if (statusText.Length > 0)
            {
                TextRenderer.DrawText(e.Graphics, statusText, Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
        }

        /// <summary>
        /// Per-user roaming application data folder, under a fixed subfolder.
        /// </summary>
        static string CameraFile => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RobloxRevival", "preview-camera.txt");

        void WriteCamera(bool force = false)
        {
            // Drags fire on every mouse move, so unforced writes are
            // throttled to one every 40 ms.
            if (!force && DateTime.UtcNow - lastCameraWrite < TimeSpan.FromMilliseconds(40)) return;
            lastCameraWrite = DateTime.UtcNow;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CameraFile));
                // Three space-separated integers, yaw then pitch then distance, replacing the
                // file's contents.
                System.IO.File.WriteAllText(CameraFile, $"{yaw} {pitch} {distance}");
            }
            catch (System.IO.IOException) { /* The client keeps its last camera. */ }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left or right drags orbit the camera. Focus enables the keys, and capture keeps
            // moves arriving outside the control.
            if (e.Button is not (MouseButtons.Left or MouseButtons.Right)) return;
            Focus();
            dragging = true;
            dragButton = e.Button;
            lastMouse = e.Location;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moves only count while the button that started the drag is still held.
            if (!dragging || (e.Button & dragButton) == 0 || e.Location == lastMouse) return;
            // Two pixels per degree of yaw, wrapped into 0 to 359 with +360 for negatives: yaw 0
            // with dx -10 gives -5, then 355. Pitch takes three pixels per degree, kept between
            // -60 and 80. A 3-pixel move turns 1 degree and keeps 1 pixel for the next move.
            yaw = ((yaw + (e.X - lastMouse.X) / 2) % 360 + 360) % 360;
            pitch = MathEx.Clamp(pitch + (e.Y - lastMouse.Y) / 3, -60, 80);
            // Only the pixels used above are taken off, so the rest of a slow drag's one-pixel
            // moves adds up to a turn.
            lastMouse.Offset((e.X - lastMouse.X) / 2 * 2, (e.Y - lastMouse.Y) / 3 * 3);
            WriteCamera();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releasing any other button leaves the drag running.
            if (e.Button != dragButton) return;
            dragging = false;
            dragButton = MouseButtons.None;
            Capture = false;
            // Forced, so the final position is saved even if the last move fell inside the
            // throttle.
            WriteCamera(force: true);
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Capture can vanish out from under us (alt-tab, right-click menus);
            // never leave the preview in "user is dragging" limbo.
            if (!Capture) { dragging = false; dragButton = MouseButtons.None; }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A standard notch of 120 moves the camera 2 units closer: 9 becomes 7. Deltas under
            // 60 change nothing because of integer division.
            distance = MathEx.Clamp(distance - e.Delta / 60, 5, 40);
            WriteCamera(force: true);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            // Reporting the arrows as input keys sends them to OnKeyDown instead of moving focus.
            return key is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                // Adding 355 mod 360 is a 5-degree left turn that never goes negative.
                case Keys.Left: yaw = (yaw + 355) % 360; break;
                case Keys.Right: yaw = (yaw + 5) % 360; break;
                case Keys.Up: pitch = MathEx.Clamp(pitch - 4, -60, 80); break;
                case Keys.Down: pitch = MathEx.Clamp(pitch + 4, -60, 80); break;
                // Plus moves closer and minus moves away, within the same 5 to 40 range as the
                // wheel.
                case Keys.Oemplus or Keys.Add: distance = Math.Max(5, distance - 1); break;
                case Keys.OemMinus or Keys.Subtract: distance = Math.Min(40, distance + 1); break;
                // ResetCamera writes the file itself, so this case returns before the shared
                // write.
                case Keys.R: ResetCamera(); e.Handled = true; return;
                // Other keys leave the camera and the event untouched.
                default: return;
            }
            WriteCamera(force: true);
            e.Handled = true;
        }

        /// <summary>The camera the client opens at, and what R snaps back to.</summary>
        public void ResetCamera()
        {
            yaw = 0; pitch = 10; distance = 9;
            WriteCamera(force: true);
        }

        protected override void Dispose(bool disposing)
        {
            // Stop kills the client and releases the mapping before the timer and the last bitmap
            // are disposed.
            if (disposing) { Stop(); frameTimer.Dispose(); lastFrame?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
