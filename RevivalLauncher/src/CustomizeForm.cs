/*
 * Lets the player edit a copy of the stored appearance for the client's year while a 3D preview
 * shows the result. Two copies are taken: original is never edited and is written back to the
 * clients if the dialog closes with anything but OK, while working receives every edit and is
 * returned as Result. Each edit goes through UpdateLook, which repaints the body-part panels and,
 * by default, calls WriteForClients and stamps lastLookWrite so Save can wait for the preview to
 * catch up. Item pages fill themselves on first display, and RESET reaches the built ones through
 * itemPageRefreshers. On OK, closing captures Portrait from the preview before stopping it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RevivalLauncher
{
    /// <summary>
    /// "Customize Character": live 3D avatar, body colours, and every installed
    /// item in per-kind pages with thumbnails.
    /// </summary>
    internal sealed class CustomizeForm : Form
    {
        private readonly LauncherSettings settings;
        private readonly ClientProfile client;
        private readonly string playerName;
        /// <summary>
        /// Restore point, written back to the clients when the dialog ends in anything but OK.
        /// </summary>
        private readonly Appearance original;
        /// <summary>
        /// The only copy the controls edit.
        /// </summary>
        private readonly Appearance working;

        /// <summary>Captured on OK: a snapshot of the live preview.</summary>
        public Bitmap Portrait { get; private set; }

        private readonly AvatarPreview preview = new AvatarPreview();
        /// <summary>
        /// One clickable panel per body part, indexed like Appearance.PartNames and
        /// working.BodyColors (0 to 5).
        /// </summary>
        private readonly Panel[] partButtons = new Panel[6];
        private readonly Label selectionLabel = new Label { AutoSize = false };
        private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        private readonly Dictionary<string, Button> sectionButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Index into BodyColors that the palette recolours; starting at 1 selects the second
        /// rectangle of the layout in BodyPage, the torso.
        /// </summary>
        private int selectedPart = 1;
        /// <summary>
        /// UTC time of the last WriteForClients made by UpdateLook; MinValue means nothing was
        /// written during editing, which lets Save close without waiting.
        /// </summary>
        private DateTime lastLookWrite = DateTime.MinValue;

        public CustomizeForm(LauncherSettings settings, ClientProfile client, string playerName)
        {
            this.settings = settings;
            this.client = client;
            this.playerName = playerName;
            // Two separate copies, so edits to working change neither the stored settings nor the
            // restore point.
            original = settings.AppearanceFor(client.Year).Copy();
            working = settings.AppearanceFor(client.Year).Copy();

            Text = "TalriVia - Customize Character";
            ClientSize = new Size(840, 470);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = SystemColors.ControlLightLight;
            Font = new Font("Segoe UI", 8.25f);
            Icon = Ui.AppIcon() ?? Icon;

            AddPage("BODY", BodyPage());
            AddPage("HATS", HatsPage());
            AddPage("FACES", ItemPage("faces", "FACES", () => working.Face, value => working.Face = value));
            AddPage("HEADS", ItemPage("heads", "HEADS", () => working.Head, value => working.Head = value));
            AddPage("T-SHIRTS", ItemPage("tshirts", "T-SHIRTS", () => working.TShirt, value => working.TShirt = value));
            // Shirt and pants pages exist only for non-2007 clients, matching the section names
            // BuildSections chooses for the same test.
            if (client.Year != "2007")
            {
                AddPage("SHIRTS", ItemPage("shirts", "SHIRTS", () => working.Shirt, value => working.Shirt = value));
                AddPage("PANTS", ItemPage("pants", "PANTS", () => working.Pants, value => working.Pants = value));
            }
            else
            {
                // The 2007 client has no shirts or pants.
                working.Shirt = null;
                working.Pants = null;
            }

            // Sections sit in a strip on the LEFT so the preview gets all the right side.
            BuildSections();

            // The live preview lives permanently in the upper right.
            BuildPreview();
            // All pages must exist before UpdateLook, because it paints partButtons created by
            // BodyPage.
            BuildButtons();
            // No write here: the preview has not started yet, so the first write happens in the
            // Shown handler.
            UpdateLook(false);
            // Every page starts hidden in AddPage, so one must be shown explicitly.
            ShowSection("BODY");

            // Start only once the window is up.
            Shown += async (_, _) =>
            {
                // The constructor's UpdateLook skipped the write, so the current look, including
                // the 2007 shirt and pants clearing, is written once before the preview starts.
                working.WriteForClients();
                await preview.StartAsync(client, settings, playerName);
            };
            FormClosing += (_, _) =>
            {
                // Any close that is not OK writes the untouched original back, undoing the live
                // writes made while editing.
                if (DialogResult != DialogResult.OK) original.WriteForClients();
                Portrait?.Dispose();
                // The snapshot is taken before Stop below; any earlier Portrait is disposed first,
                // and a non-OK close leaves it null.
                Portrait = DialogResult == DialogResult.OK ? preview.Snapshot() : null;
                preview.Stop();
            };
        }

        /// <summary>The chosen look (for the caller to persist).</summary>
        public Appearance Result
        {
            get { return working; }
        }

        /// <summary>Exposes the live preview.</summary>
        internal AvatarPreview PreviewControl { get { return preview; } }

        private void AddPage(string name, Control page)
        {
            // Every page occupies the same area between the section strip and the preview; only
            // visibility changes between them.
            Ui.At(page, 94, 4, 340, 420);
            page.Visible = false;
            pages[name] = page;
            Controls.Add(page);
        }

        internal void ShowSection(string name)
        {
            // Exactly the page whose key matches is visible; an unknown name hides them all.
            foreach (var page in pages) page.Value.Visible = page.Key == name;
            foreach (var button in sectionButtons)
            {
                var active = button.Key == name;
                button.Value.BackColor = active ? Ui.Accent : SystemColors.Control;
                button.Value.ForeColor = active ? Color.White : SystemColors.ControlText;
                // Visual styles are turned off on the active button so its accent BackColor is
                // actually drawn.
                button.Value.UseVisualStyleBackColor = !active;
            }
        }

        private void BuildSections()
        {
            var strip = Ui.At(new Panel(), 4, 4, 84, 420);
            // Must list the same names AddPage used, because ShowSection matches pages and buttons
            // by these strings.
            var names = client.Year == "2007"
                ? new[] { "BODY", "HATS", "FACES", "HEADS", "T-SHIRTS" }
                : new[] { "BODY", "HATS", "FACES", "HEADS", "T-SHIRTS", "SHIRTS", "PANTS" };
            for (int i = 0; i < names.Length; i++)
            {
                var name = names[i];
                // name is a per-iteration local, so each click handler shows its own section;
                // buttons are 25 high on a 27-pixel pitch.
                var button = Ui.At(Ui.Button(name, delegate { ShowSection(name); }), 0, i * 27, 80, 25);
                sectionButtons[name] = button;
                strip.Controls.Add(button);
            }

            // Actions anchored at the strip's bottom, so they stay visible and enabled
            // whatever page is showing.
            var bottom = names.Length * 27 + 6;
            // With seven sections bottom is 7 * 27 + 6 = 195, putting RANDOMIZE at 203 and RESET
            // at 230; with five sections bottom is 141.
            strip.Controls.Add(Ui.At(Ui.Separator(), 0, bottom, 80, 2));
            strip.Controls.Add(Ui.At(
                Ui.Button("RANDOMIZE", delegate { Randomize(); }), 0, bottom + 8, 80, 25));
            strip.Controls.Add(Ui.At(
                Ui.Button("RESET", delegate { ResetLook(); }), 0, bottom + 35, 80, 25));
            Controls.Add(strip);
        }

        private Control BodyPage()
        {
            var page = new Panel { BorderStyle = BorderStyle.FixedSingle };
            page.Controls.Add(Ui.At(Ui.Label("BODY COLORS", true), 8, 6, 200, 16));
            page.Controls.Add(Ui.At(Ui.Label("Click a body part, then a colour.", false), 8, 24, 320, 16));

            // Character layout: head, torso, two arms, two legs.
            var rects = new (int X, int Y, int W, int H)[6]
            {
                (135, 50, 56, 50), (113, 104, 100, 100),
                (63, 104, 46, 100), (217, 104, 46, 100),
                (113, 208, 48, 100), (165, 208, 48, 100)
            };
            for (int part = 0; part < 6; part++)
            {
                var button = new Panel { Cursor = Cursors.Hand, BorderStyle = BorderStyle.FixedSingle };
                // Copied into a local so each click handler captures its own part index rather
                // than the loop variable.
                int id = part;
                // Selecting a part changes no colour, so it only repaints and does not write to
                // the clients.
                button.Click += delegate { selectedPart = id; UpdateLook(false); };
                new ToolTip().SetToolTip(button, Appearance.PartNames[part]);
                partButtons[part] = Ui.At(
                    button, rects[part].X, rects[part].Y, rects[part].W, rects[part].H);
                page.Controls.Add(partButtons[part]);
            }

            page.Controls.Add(Ui.At(selectionLabel, 8, 316, 320, 16));

            var palette = Ui.At(new FlowLayoutPanel { WrapContents = true }, 8, 336, 326, 80);
            var tip = new ToolTip();
            // One flat swatch per palette entry; the flow panel wraps them into rows.
            foreach (var entry in BrickColors.Classic)
            {
                var swatch = new Button
                {
                    BackColor = entry.Color,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(22, 22),
                    Margin = new Padding(1),
                    Cursor = Cursors.Hand
                };
                swatch.FlatAppearance.BorderColor = Color.DimGray;
                // Recolours whichever part is selected at click time, then writes the look to the
                // clients.
                swatch.Click += delegate { working.BodyColors[selectedPart] = entry.Id; UpdateLook(); };
                tip.SetToolTip(swatch, entry.Name);
                palette.Controls.Add(swatch);
            }
            page.Controls.Add(palette);
            return page;
        }

        private void BuildPreview()
        {
            Controls.Add(Ui.At(Ui.Label("3D PREVIEW", true), 442, 4, 200, 16));
            // The preview control is owned by this form and stays in place whichever page is
            // shown.
            Controls.Add(Ui.At(preview, 442, 22, 392, 372));
            Controls.Add(Ui.At(Ui.Label("Drag to turn, mouse wheel to zoom.", false), 442, 398, 300, 16));
        }

        private void BuildButtons()
        {
            var save = Ui.At(Ui.Button("Save", async delegate(object sender, EventArgs _)
            {
                var button = (Button)sender;
                // Disabled at once so a second click cannot start a second wait.
                button.Enabled = false;
                button.Text = "Saving...";

                // Don't close until the preview has had a chance to re-render with the
                // last written look, so the captured portrait shows it.
                if (preview.HasFrame && lastLookWrite != DateTime.MinValue)
                {
                    // An edit written 300 ms ago leaves 450 ms to wait; one older than 750 ms
                    // skips the delay and goes straight to the frame wait.
                    var remaining = lastLookWrite.AddMilliseconds(750) - DateTime.UtcNow;
                    if (remaining > TimeSpan.Zero)
                        await Task.Delay(remaining);
                    // Waits for the preview's next frame, limited to two seconds.
                    await preview.WaitForFrameAsync(TimeSpan.FromSeconds(2));
                }
                // The form may have been closed and disposed during the awaits, so it is checked
                // before setting the result.
                if (!IsDisposed)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }), 662, 436, 84, 26);
            var cancel = Ui.At(Ui.Button("Cancel", delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }), 750, 436, 84, 26);
            Controls.Add(save);
            Controls.Add(cancel);
            // Enter triggers Save and Escape triggers Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        private void Randomize()
        {
            // Each of the six parts gets an independent pick from the classic palette, so repeated
            // colours are possible.
            for (int part = 0; part < 6; part++)
                working.BodyColors[part] = BrickColors.Classic[RandomEx.Shared.Next(BrickColors.Classic.Length)].Id;
            UpdateLook();
        }

        private void ResetLook()
        {
            // ToArray gives working its own array, so later palette clicks cannot alter
            // Appearance.Default.
            working.BodyColors = Appearance.Default.ToArray();
            working.Hats = new string[0];
            working.Face = working.Head = working.TShirt = working.Shirt = working.Pants = null;
            UpdateLook();
            // Needed after clearing the items so already built pages, and the hat slots, reselect
            // None instead of the old items.
            RefreshItemPages();
        }

        /// <summary>
        /// Callers that only change selection pass false to avoid a write to the clients.
        /// </summary>
        private void UpdateLook(bool sendToClients = true)
        {
            for (int part = 0; part < 6; part++)
            {
                partButtons[part].BackColor = BrickColors.ToColor(working.BodyColors[part]);
                partButtons[part].BorderStyle = part == selectedPart ? BorderStyle.Fixed3D : BorderStyle.FixedSingle;
            }
            // A colour id missing from the classic palette is shown as its number instead of a
            // name.
            var color = BrickColors.Classic.FirstOrDefault(c => c.Id == working.BodyColors[selectedPart]);
            selectionLabel.Text = "Selected: " + Appearance.PartNames[selectedPart] + "  -  "
                + (color != null ? color.Name : working.BodyColors[selectedPart].ToString());
            if (sendToClients)
            {
                working.WriteForClients();
                lastLookWrite = DateTime.UtcNow;
            }
        }

        // --- item pages ---------------------------------------------------------

        private readonly List<Action> itemPageRefreshers = new List<Action>();

        private void RefreshItemPages()
        {
            // Hat slots are re-seeded from working.Hats first, so the hats page reads the reset
            // state when its refresher runs.
            for (int i = 0; i < hatSlots.Length; i++)
                hatSlots[i] = i < working.Hats.Length ? working.Hats[i] : null;
            foreach (var refresh in itemPageRefreshers) refresh();
        }

        private Control HatsPage()
        {
            // Up to three hats. A slot picks a hat; "None" uses the list to clear it.
            for (int i = 0; i < hatSlots.Length; i++)
                hatSlots[i] = i < working.Hats.Length ? working.Hats[i] : null;
            tabButtons = new Button[hatSlots.Length];
            Control page = null;
            // Setting a slot rebuilds working.Hats from the non-null slots in order: slots [null,
            // B, C] give Hats [B, C]; the slots keep their positions until re-seeded.
            page = ItemPage("hats", "HATS", () => hatSlots[selectedHatSlot], value =>
            {
                hatSlots[selectedHatSlot] = value;
                working.Hats = hatSlots.Where(h => h != null).Select(h => h).ToArray();
            }, 30);
            for (int i = 0; i < tabButtons.Length; i++)
            {
                int slot = i;
                // Tabs are 78 wide on an 82-pixel pitch, at x = 8, 90 and 172.
                tabButtons[i] = Ui.At(Ui.Button(
                    "HAT #" + (i + 1), delegate
                    {
                        selectedHatSlot = slot;
                        RefreshTabs();
                        // Refreshes every built item page, so the hats list reselects whatever the
                        // newly chosen slot holds.
                        foreach (var refresh in itemPageRefreshers) refresh();
                    }), 8 + i * 82, 24, 78, 24);
                page.Controls.Add(tabButtons[i]);
            }
            RefreshTabs();
            return page;
        }

        /// <summary>
        /// Starts at 0, the HAT #1 tab.
        /// </summary>
        private int selectedHatSlot;
        private readonly string[] hatSlots = new string[3];
        private Button[] tabButtons;

        private void RefreshTabs()
        {
            for (int i = 0; i < tabButtons.Length; i++)
            {
                var active = i == selectedHatSlot;
                tabButtons[i].BackColor = active ? Ui.Accent : SystemColors.Control;
                tabButtons[i].ForeColor = active ? Color.White : SystemColors.ControlText;
                tabButtons[i].UseVisualStyleBackColor = !active;
            }
        }

        /// <summary>
        /// current reads the worn item's name and choose stores a new one, with null meaning None;
        /// top moves the search box and list down and shortens the list by the same amount.
        /// </summary>
        private Control ItemPage(string kind, string title, Func<string> current, Action<string> choose, int top = 0)
        {
            var page = new Panel { BorderStyle = BorderStyle.FixedSingle };
            page.Controls.Add(Ui.At(Ui.Label(title, true), 8, 6, 200, 16));

            // Find-as-you-type, so long lists need no scrolling.
            var search = Ui.At(new TextBox { PlaceholderText = "Search" }, 8, 26 + top, 322, 20);

            var images = new ImageList { ImageSize = new Size(56, 56), ColorDepth = ColorDepth.Depth32Bit };
            var list = Ui.At(new ListView
            {
                View = View.LargeIcon,
                LargeImageList = images,
                MultiSelect = false,
                HideSelection = false,
                BorderStyle = BorderStyle.FixedSingle
            }, 8, 52 + top, 322, 318 - top);
            var info = Ui.At(new Label { ForeColor = Color.DimGray, AutoEllipsis = true }, 8, 374, 322, 40);
            page.Controls.Add(search);
            page.Controls.Add(list);
            page.Controls.Add(info);

            // The catalog is listed when the page is built, but thumbnails are only loaded on
            // first populate.
            var items = ItemCatalog.List(settings, client, kind);
            bool loaded = false;
            bool updating = false;

            Action populate = delegate
            {
                if (!loaded)
                {
                    // Blank 56x56 image for None and for items without a thumbnail; images are
                    // added only once, guarded by loaded.
                    images.Images.Add("", new Bitmap(56, 56)); // placeholder for "None"
                    foreach (var item in items)
                        if (item.Thumbnail != null) images.Images.Add(item.Name, LoadThumbnail(item.Thumbnail));
                    loaded = true;
                }
                // updating makes SelectedIndexChanged ignore the clearing and reselection below,
                // so a rebuild never counts as the player choosing an item.
                updating = true;
                list.BeginUpdate();
                list.Items.Clear();
                var filter = search.Text.Trim();
                // "None" stays at the top so the list always has an obvious way to
                // remove what it sets.
                var none = list.Items.Add("None", "None", "");
                none.Tag = null;
                foreach (var item in items)
                {
                    // Case-insensitive match on the display name; a blank or whitespace-only
                    // filter keeps every item.
                    if (filter.Length > 0 && !item.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var entry = list.Items.Add(item.Name, item.DisplayName, item.Thumbnail != null ? item.Name : "");
                    entry.Tag = item;
                    entry.ToolTipText = item.Description;
                }
                list.ShowItemToolTips = true;
                var chosen = current();
                // If the worn item is filtered out or not in the catalog, None is selected
                // instead.
                var selected = list.Items.Cast<ListViewItem>().FirstOrDefault(r => (r.Tag as ItemCatalog.Item)?.Name == chosen)
                             ?? none;
                selected.Selected = true;
                selected.EnsureVisible();
                info.Text = selected.Tag is ItemCatalog.Item it
                    ? it.DisplayName + "\n" + it.Description : "Nothing worn.";
                list.EndUpdate();
                updating = false;
            };

            list.SelectedIndexChanged += delegate
            {
                // Also returns while nothing is selected, which happens briefly when the selection
                // moves between items.
                if (updating || list.SelectedItems.Count == 0) return;
                var choice = list.SelectedItems[0].Tag as ItemCatalog.Item;
                choose(choice != null ? choice.Name : null);
                info.Text = choice != null ? (choice.DisplayName + "\n" + choice.Description) : "Nothing worn.";
                // Every pick writes the new look to the clients.
                UpdateLook();
            };

            search.TextChanged += delegate { populate(); };

            // Building every kind's list up front loads every thumbnail and every
            // catalog entry, most of which are never looked at. Build a page when
            // someone opens it, and keep it in step with outside changes (RESET).
            page.VisibleChanged += delegate { if (page.Visible) populate(); };
            // Only pages that have already been shown are refreshed; the others pick up the state
            // when first shown.
            itemPageRefreshers.Add(delegate { if (loaded) populate(); });

            // Only the initial text; populate replaces it once the page is shown.
            if (items.Count == 0) info.Text = "No items installed for this client.";
            return page;
        }

        /// <summary>
        /// The file is read into memory first; the image is scaled to fit 56x56 keeping its aspect
        /// ratio and centred, so 112x56 becomes 56x28 drawn at (0, 14).
        /// </summary>
        private static Image LoadThumbnail(string path)
        {
            using (var full = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))))
            {
                var bmp = new Bitmap(56, 56);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    float scale = Math.Min(56f / full.Width, 56f / full.Height);
                    int w = (int)(full.Width * scale), h = (int)(full.Height * scale);
                    g.DrawImage(full, (56 - w) / 2, (56 - h) / 2, w, h);
                    return bmp;
                }
            }
        }
    }
}
