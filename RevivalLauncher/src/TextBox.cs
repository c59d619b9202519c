/*
 * Extends the standard text box so PlaceholderText is shown as the Windows cue banner while the
 * box is empty.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RevivalLauncher
{
    /// <summary>The text box used throughout the launcher. Adds an empty-state placeholder.</summary>
    internal class TextBox : System.Windows.Forms.TextBox
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

        private string placeholder = "";
        [DefaultValue("")]
        public string PlaceholderText
        {
            get { return placeholder; }
            set
            {
                // Null is stored as an empty string; without a handle yet, OnHandleCreated applies
                // it later.
                placeholder = value ?? "";
                if (IsHandleCreated) Apply();
            }
        }

        /// <summary>
        /// Reapplied whenever the handle is created, including when WinForms recreates it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Apply();
        }

        private void Apply()
        {
            // A nonzero wParam keeps the cue visible while the box has focus.
            SendMessage(Handle, EM_SETCUEBANNER, (IntPtr)1, placeholder);
        }
    }
}
