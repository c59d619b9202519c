/*
 * Runs a modal dialog that links the launcher to a site account. When the dialog is shown, it
 * requests a link code, displays it and opens the site's link page in the browser. It then polls
 * every two seconds until the site reports the link, the code expires, the dialog closes or the
 * deadline passes. A successful poll stores the token, user name and sync flag in the settings and
 * saves them before closing the dialog. The local linked flag is the only result shared between
 * the Shown handler and Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RevivalLauncher
{
    // ------------------------------------------------------------------
    // Link with VetraBLOX.
    //
    // Asks the site for a code, opens the site's page in the browser and
    // polls until the person presses Allow there, then keeps the token.
    // ------------------------------------------------------------------
    static class AppLink
    {
        /// <summary>
        /// Returns true only when a poll reported "linked" with a non-empty token; cancelling, a
        /// failed start and expiry all return false.
        /// </summary>
        public static bool Run(IWin32Window owner, LauncherSettings settings)
        {
            using (var form = new Form
            {
                Text = "Link with VetraBLOX",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                ClientSize = new Size(380, 190),
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9f),
            })
            {
                // Keeps the form's default icon when Ui.AppIcon returns null.
                form.Icon = Ui.AppIcon() ?? form.Icon;

                var title = Ui.At(new Label { Text = "Link VetraBLOX to your account", Font = new Font("Segoe UI", 12f, FontStyle.Bold) }, 16, 14, 350, 26);
                var info = Ui.At(new Label { Text = "Getting a code...", ForeColor = Color.DimGray }, 16, 44, 350, 54);
                var code = Ui.At(new Label { Font = new Font("Consolas", 20f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.Accent }, 16, 98, 348, 40);
                // The click handler here does nothing; the working handler is attached only after
                // a code arrives, and the button stays disabled until then.
                var again = Ui.At(Ui.Button("Open the website again", (s, e) => { }), 16, 148, 170, 28);
                var cancel = Ui.At(Ui.Button("Cancel", (s, e) => form.Close()), 284, 148, 80, 28);
                again.Enabled = false;

                form.Controls.AddRange(new Control[] { title, info, code, again, cancel });

                // ShowDialog blocks until the form closes, so the value Run returns is the one the
                // Shown handler left.
                var linked = false;
                form.Shown += async (s, e) =>
                {
                    SiteClient.LinkStart start;
                    try { start = await SiteClient.LinkStartAsync(settings); }
                    catch (SiteClient.SiteException ex)
                    {
                        // After a failed start the dialog stays open showing the error, and Cancel
                        // is the way out.
                        info.Text = ex.Message;
                        return;
                    }
                    // A dialog closed while the code was on its way opens no link page.
                    if (form.IsDisposed || !form.Visible) return;

                    // Inserts a dash after the fourth character, so ABCD1234 shows as ABCD-1234;
                    // this needs a code of at least four characters.
                    code.Text = start.Code.Substring(0, 4) + "-" + start.Code.Substring(4);
                    info.Text = "Your browser opens VetraBLOX. Log in there if you need to, check the code matches, and press Allow.";

                    Action open = delegate
                    {
                        // Leading slashes are removed before the path goes to OpenWebsite, and any
                        // note it reports replaces the info text.
                        string path = start.Url.TrimStart('/');
                        GamesView.OpenWebsite(settings, path, delegate(string note) { info.Text = note; });
                    };
                    again.Click += delegate { open(); };
                    again.Enabled = true;
                    open();

                    // Stop waiting after ten minutes.
                    var deadline = DateTime.UtcNow.AddMinutes(10);
                    while (!form.IsDisposed && form.Visible && DateTime.UtcNow < deadline)
                    {
                        await Task.Delay(2000);
                        // Checked again after the delay because the dialog may have been closed
                        // during it.
                        if (form.IsDisposed || !form.Visible) return;

                        SiteClient.LinkPoll poll;
                        try { poll = await SiteClient.LinkPollAsync(settings, start); }
                        catch (SiteClient.SiteException) { continue; }

                        // A "linked" status without a token keeps polling.
                        if (poll.Status == "linked" && !string.IsNullOrEmpty(poll.Token))
                        {
                            settings.SiteToken = poll.Token;
                            settings.SiteUserName = poll.Name ?? "";
                            settings.SyncSettings = true;
                            settings.Save();
                            linked = true;
                            form.Close();
                            return;
                        }
                        // An expired code ends the loop early; running out of time reaches the
                        // same message below.
                        if (poll.Status == "expired") break;
                    }
                    // This point is also reached after the dialog closes, and the check avoids
                    // touching labels on a disposed form.
                    if (!form.IsDisposed)
                    {
                        info.Text = "The code expired. Close this and press Link again.";
                        code.Text = "";
                    }
                };

                form.ShowDialog(owner);
                return linked;
            }
        }
    }
}
