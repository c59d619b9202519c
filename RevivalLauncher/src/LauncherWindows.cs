using System;
using System.Windows.Forms;

namespace RevivalLauncher
{
    internal sealed class LauncherWindows : ApplicationContext
    {
        private Form advanced;
        private bool switching;

        // Opens the app when a site account is linked and no other page or host was asked for; otherwise the classic shell.
        public LauncherWindows(string classicPage = null, ValueTuple<ClientProfile, string[]>? host = null)
        {
            // A host request always opens the classic shell, even when an account is linked.
            bool linked = LauncherSettings.Load().SiteToken.Length > 0 && host == null;
            if (linked && (classicPage == null || classicPage == "GAMES" || classicPage == "PLAY")) ShowApp();
            else ShowClassic(classicPage, host);
        }

        private void ShowClassic(string page = null, (ClientProfile Client, string[] Args)? host = null)
        {
            var form = new MainForm { LinkPage = page, LinkHost = host };
            form.SwitchToApp = () => Switch(form, ShowApp);
            Watch(form);
            form.Show();
        }

        private void ShowApp()
        {
            var app = new AppForm();
            // "Advanced" opens the classic shell on top of the app; switching back from it just closes it.
            app.OpenAdvanced = () =>
            {
                // Reuses the open advanced window rather than stacking another.
                if (advanced != null && !advanced.IsDisposed) { advanced.Activate(); return; }
                MainForm classic = null;
                // Declared first so the lambda can close this same window when switching back.
                classic = new MainForm { SwitchToApp = () => classic.Close() };
                advanced = classic;
                classic.Show(app);
            };
            app.Unlinked = () =>
            {
                Switch(app, () => ShowClassic());
            };
            Watch(app);
            app.Show();
        }

        private void Watch(Form form)
        {
            MainForm = form;
            form.FormClosed += delegate
            {
                // The window is being closed on purpose to switch to the other one
                if (switching) return;
                // Don't leave the advanced window behind when the main one is closed
                if (advanced != null) { advanced.Close(); }
                ExitThread();
            };
        }

        private void Switch(Form from, Action open)
        {
            // Set while closing so the FormClosed handler doesn't end the application. It is
            // cleared before the next window opens, so closing that one exits normally. The
            // context lets go of the closing form too, so closing it doesn't end the message loop;
            // the next window becomes the main form.
            switching = true;
            MainForm = null;
            if (advanced != null) { advanced.Close(); }
            from.Close();
            switching = false;
            open();
        }
    }
}
