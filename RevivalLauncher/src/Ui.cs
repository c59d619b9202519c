/*
 * Small WinForms helpers that build buttons, labels and separators with few lines and read
 * embedded resources from the running assembly. At returns the control it sizes, so it can be
 * chained onto the builders.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RevivalLauncher
{
    internal static class Ui
    {
        public static readonly Color Accent = Color.FromArgb(0, 102, 204);
        public static T At<T>(this T control, int x, int y, int width, int height)
            where T : Control { control.Location = new Point(x, y); control.Size = new Size(width, height); return control; }
        public static Button Button(string text, EventHandler onClick)
        { var button = new Button { Text = text, UseVisualStyleBackColor = true }; button.Click += onClick; return button; }
        /// <summary>
        /// A null Font leaves the control on its inherited font; bold uses an explicit 8.25pt bold
        /// Segoe UI.
        /// </summary>
        public static Label Label(string text, bool bold = false)
        { return new Label { Text = text, AutoSize = false, Font = bold ? new Font("Segoe UI", 8.25F, FontStyle.Bold) : null }; }
        public static Label Separator()
        { return new Label { BorderStyle = BorderStyle.Fixed3D, AutoSize = false, Height = 2 }; }
        /// <summary>
        /// Throws instead of returning null, so callers get a clear error naming the missing
        /// resource.
        /// </summary>
        public static Stream Resource(string name)
        { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Embedded resource " + name + " is missing."); }
        public static Icon AppIcon()
        {
            // A missing resource, which throws FileNotFoundException (an IOException), or a bad
            // icon gives null instead of an exception.
            try { using (var stream = Resource("icon.ico")) return new Icon(stream, 32, 32); }
            catch (Exception error) when (error is Win32Exception || error is ArgumentException || error is ExternalException || error is IOException) { return null; }
        }
        /// <summary>
        /// Disposing the reader also closes the resource stream.
        /// </summary>
        public static string ResourceText(string name)
        { using (var reader = new StreamReader(Resource(name))) return reader.ReadToEnd(); }
    }
}
