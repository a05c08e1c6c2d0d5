/*
 * Shows a borderless, always-on-top overlay that covers one monitor and tells the user their
 * session has ended, alongside a static palette and icon loader that other windows share. The
 * constructor builds the window, then the labelled layout, then a wallpaper bitmap composed to the
 * client size, and finally a one-second timer. That timer keeps re-asserting visibility and
 * topmost order unless the static suppression flag is set. Callers on any thread change the
 * headline, identity line, body and QR image through methods that first marshal onto the UI
 * thread. User-initiated closes are cancelled until AllowClosing is called, and Dispose releases
 * every image the form assigned.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PCController
{
    /// <summary>
    /// Full-screen blocking overlay using exact ObneNia purple theme.
    /// </summary>
    public class BlockingScreenForm : Form
    {
        /// <summary>
        /// Win32 SetWindowPos flags: keep the current position and size, show the window and do not
        /// activate it, so the call changes only the z-order.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// WM_MOUSEACTIVATE arrives when an inactive window is clicked; answering MA_NOACTIVATE
        /// leaves the window inactive while the click itself is still delivered.
        /// </summary>
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;
        
        /// <summary>When true, the keep-alive timer must not steal focus / TopMost (user may be authenticating).</summary>
        public static bool SuppressTopMostEnforcement { get; set; } = false;

        /// <summary>
        /// Headline label; the identity, body and QR caption labels below are filled through
        /// UpdateMessage and the QR methods rather than directly.
        /// </summary>
        private Label _messageLabel;
        private Label _tableInfoLabel;
        private Label _bodyLabel;
        private Label _qrCodeLabel;
        private PictureBox _logoPictureBox;
        private PictureBox _qrCodePictureBox;
        private PictureBox _poweredByIcon;
        private Panel _mainPanel;
        private Panel _poweredByFooter;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so its handler may touch the form directly; it
        /// is stopped and set to null once a close goes ahead, or on Dispose.
        /// </summary>
        private System.Windows.Forms.Timer _keepAliveTimer;
        /// <summary>
        /// Wallpaper as loaded, owned by this form; the composed bitmap below is derived from it
        /// and rebuilt whenever the client size changes.
        /// </summary>
        private Image _wallpaper;
        private Image _composedBackground;
        /// <summary>
        /// Client size the composed bitmap was built for; ApplyComposedBackground skips rebuilding
        /// while it still matches.
        /// </summary>
        private Size _composedSize;
        /// <summary>
        /// Set only by AllowClosing; until then OnFormClosing cancels closes reported as
        /// UserClosing.
        /// </summary>
        private bool _allowClosing = false;
        private string _tableName = "";
        private string _statusMessage = "";
        
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        /// <summary>
        /// An insert-after handle of -1 places the window in the topmost band, above all
        /// non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Order matters: InitializeForm sets Bounds and loads the wallpaper that
        /// ApplyComposedBackground reads, InitializeComponents creates the logo box that
        /// ReloadBranding later swaps, and the timer starts last so its first tick sees a finished
        /// form.
        /// </summary>
        public BlockingScreenForm(Screen targetScreen)
        {
            InitializeForm(targetScreen);
            InitializeComponents();
            ApplyComposedBackground();
            InitializeKeepAliveTimer();
        }
        
        private void InitializeKeepAliveTimer()
        {
            _keepAliveTimer = new System.Windows.Forms.Timer();
            _keepAliveTimer.Interval = 1000; // Check every second
            _keepAliveTimer.Tick += (sender, e) =>
            {
                try
                {
                    // The flag is static, so one setting pauses enforcement on every blocking form
                    // at once, for example one form per monitor.
                    if (SuppressTopMostEnforcement)
                        return; // user may be in login/lock UI — do not force topmost/focus
                    // Re-shows the form if anything hid it; together with the lines below this
                    // runs every second while suppression is off.
                    if (!this.Visible)
                        this.Visible = true;
                    if (!this.TopMost)
                        this.TopMost = true;
                    this.BringToFront();
                    
                    // Use Win32 API to ensure always on top
                    try
                    {
                        // Reading Handle creates the native window if it does not exist yet.
                        if (this.Handle != IntPtr.Zero)
                        {
                            // The zero position and size are ignored because of NOSIZE and NOMOVE;
                            // NOACTIVATE raises the window without moving keyboard focus to it.
                            SetWindowPos(this.Handle, HWND_TOPMOST, 0, 0, 0, 0,
                                SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW | SWP_NOACTIVATE);
                        }
                    }
                    catch
                    {
                        // If SetWindowPos fails, continue without it
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged and the timer keeps running, so the next tick tries
                    // again.
                    Logger.LogError("BlockingScreen", "Error in keep-alive timer", ex);
                }
            };
            _keepAliveTimer.Start();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000008; // WS_EX_NOACTIVATE | WS_EX_TOPMOST (do not steal focus when shown)
                return cp;
            }
        }
        
        /// <summary>
        /// Together with the no-activate extended style, Show puts the form on screen without
        /// taking keyboard focus.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private void InitializeForm(Screen targetScreen)
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            // Screen.Bounds spans the whole monitor including the taskbar area, unlike
            // WorkingArea, so the borderless window covers all of it.
            Bounds = targetScreen.Bounds;
            
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            
            BackColor = BrandTheme.Bg;
            ForeColor = BrandTheme.Text;
            BackgroundImageLayout = ImageLayout.None;
            
            // Hidden until the caller shows it; OnShown and the keep-alive timer make it visible
            // afterwards.
            Visible = false;
            Enabled = true;
            // All painting in WM_PAINT with double buffering lets the full-screen background be
            // redrawn off-screen in one step instead of in visible passes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so the form itself is not given focus as a control.
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserMouse, true);

            // Loaded before the first composition; a null result means the plain theme colour is
            // used instead.
            _wallpaper = LockBrandingStore.LoadWallpaper();
            // Every resize rebuilds the composed bitmap for the new client size; repeat events at
            // an unchanged size hit the size cache and return at once.
            Resize += (_, _) => ApplyComposedBackground();

            Logger.LogInfo("BlockingScreen", $"Initialized blocking screen for monitor: {targetScreen.DeviceName}");
        }
        
        /// <summary>
        /// Composes again in case the client size changed between construction and first display;
        /// at the same size the cache makes this a no-op.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                ApplyComposedBackground();
                Visible = true;
                TopMost = true;
                BringToFront();
                Update();
            }
            catch (Exception ex)
            {
                Logger.LogError("BlockingScreen", "Error ensuring form visibility", ex);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A composed bitmap is drawn by the base at the top-left without scaling; it was built
            // at the client size, so it covers the whole form.
            if (BackgroundImage != null)
            {
                base.OnPaintBackground(e);
                return;
            }

            // Without a composed bitmap the whole client area is filled with the theme background
            // colour.
            using (var brush = new SolidBrush(BrandTheme.Bg))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        /// <summary>
        /// Builds one bitmap at the client size: theme colour first, then the wallpaper scaled to
        /// cover it, then a dark translucent layer over the wallpaper beneath the labels.
        /// </summary>
        private void ApplyComposedBackground()
        {
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            // A zero or negative client size has nothing to compose; a later Resize calls this
            // again.
            if (width <= 0 || height <= 0)
                return;

            if (_wallpaper == null)
            {
                ClearComposedBackground();
                BackColor = BrandTheme.Bg;
                return;
            }

            // Cache hit: a bitmap built for exactly this size is already shown. ReloadBranding
            // clears the cache first so that a new wallpaper is not skipped here.
            if (_composedBackground != null && _composedSize.Width == width && _composedSize.Height == height)
                return;

            try
            {
                var composed = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(composed))
                {
                    g.Clear(BrandTheme.Bg);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    DrawCoverScaled(g, _wallpaper, new Rectangle(0, 0, width, height));
                    // The first FromArgb argument is alpha, so 150 of 255 makes each pixel about
                    // 59% this near-black purple, dimming the wallpaper.
                    using (var overlay = new SolidBrush(Color.FromArgb(150, 8, 4, 18)))
                        g.FillRectangle(overlay, 0, 0, width, height);
                }

                // The form owns its background image: the old bitmap, null on the first
                // composition, is disposed only after the new one is assigned, so painting never
                // meets a disposed image.
                Image previous = BackgroundImage;
                BackgroundImage = composed;
                BackgroundImageLayout = ImageLayout.None;
                _composedBackground = composed;
                _composedSize = new Size(width, height);

                if (previous != null && previous != composed)
                {
                    try { previous.Dispose(); } catch { }
                }
            }
            catch (Exception ex)
            {
                // On failure the cache is cleared and OnPaintBackground falls back to the plain
                // theme colour.
                Logger.LogWarning("BlockingScreen", "Compose wallpaper failed", ex.Message);
                ClearComposedBackground();
            }
        }

        /// <summary>
        /// Disposes whatever image is currently the background, so only images created here may be
        /// assigned to it; resetting the size forces the next ApplyComposedBackground to rebuild.
        /// </summary>
        private void ClearComposedBackground()
        {
            Image previous = BackgroundImage;
            BackgroundImage = null;
            _composedBackground = null;
            _composedSize = Size.Empty;
            if (previous != null)
            {
                try { previous.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Scales the image uniformly so that it covers bounds completely, centres it and lets the
        /// overflow fall outside. Example: bounds 1920×1080 and a 1280×960 image give scale
        /// max(1.5, 1.125) = 1.5, a 1920×1440 draw, x = 0 and y = (1080 − 1440) / 2 = −180, so 180
        /// px are cut off at the top and at the bottom.
        /// </summary>
        private static void DrawCoverScaled(Graphics g, Image image, Rectangle bounds)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            float scale = Math.Max(
                bounds.Width / (float)image.Width,
                bounds.Height / (float)image.Height);
            // Rounding up keeps the drawn size from ending a pixel short of the bounds after float
            // scaling.
            int drawW = (int)Math.Ceiling(image.Width * scale);
            int drawH = (int)Math.Ceiling(image.Height * scale);
            int x = bounds.X + (bounds.Width - drawW) / 2;
            int y = bounds.Y + (bounds.Height - drawH) / 2;
            g.DrawImage(image, new Rectangle(x, y, drawW, drawH));
        }

        /// <summary>
        /// Reload lock wallpaper and logo after an admin Save in Manage.
        /// </summary>
        public void ReloadBranding()
        {
            // Invoke blocks the calling thread until the UI thread has finished the reload.
            if (InvokeRequired)
            {
                Invoke(new Action(ReloadBranding));
                return;
            }

            try
            {
                // The new wallpaper is loaded before the old one is disposed, and the cache is
                // cleared so the composition below rebuilds even at an unchanged size.
                Image oldWallpaper = _wallpaper;
                _wallpaper = LockBrandingStore.LoadWallpaper();
                oldWallpaper?.Dispose();
                ClearComposedBackground();
                ApplyComposedBackground();

                // The logo image is swapped first and the old one disposed afterwards, because the
                // picture box should never hold a disposed image.
                Image oldLogo = _logoPictureBox.Image;
                _logoPictureBox.Image = LockBrandingStore.LoadLogoOrBundled();
                oldLogo?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("BlockingScreen", "ReloadBranding failed", ex.Message);
            }
        }
        
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Builds a single-column layout: a padded fill panel holding a seven-row table, plus a
        /// footer docked to the bottom.
        /// </summary>
        private void InitializeComponents()
        {
            _mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(40, 56, 40, 16)
            };

            // Fills its 140 px table row; Zoom keeps the logo's aspect ratio inside it.
            _logoPictureBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, 0, 8),
                BackColor = Color.Transparent,
                Image = LockBrandingStore.LoadLogoOrBundled()
            };

            _tableInfoLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 20f, FontStyle.Regular),
                ForeColor = BrandTheme.Muted,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                UseCompatibleTextRendering = false
            };

            // These default texts are replaced at once by the UpdateMessage call at the end of
            // this method.
            _messageLabel = new Label
            {
                Text = "Time's up",
                Font = new Font("Segoe UI", 36f, FontStyle.Bold),
                ForeColor = BrandTheme.Text,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                UseCompatibleTextRendering = false
            };

            _bodyLabel = new Label
            {
                Text = "Extend your session at the counter",
                Font = new Font("Segoe UI", 15f, FontStyle.Regular),
                ForeColor = BrandTheme.Muted,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                UseCompatibleTextRendering = false
            };

            // Hidden until UpdateQrCode loads an image; its text can be replaced through the
            // qrHint argument of UpdateMessage.
            _qrCodeLabel = new Label
            {
                Text = "Scan to Start Session",
                Font = new Font("Segoe UI", 16f, FontStyle.Regular),
                ForeColor = BrandTheme.Muted,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                UseCompatibleTextRendering = false,
                Visible = false
            };

            // Anchor None centres the 240 px box in its table cell; the white back colour and 8 px
            // padding frame the code.
            _qrCodePictureBox = new PictureBox
            {
                Size = new Size(240, 240),
                SizeMode = PictureBoxSizeMode.Zoom,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 12, 0, 0),
                BackColor = Color.White,
                Padding = new Padding(8),
                Visible = false
            };

            // FixedSize stops the table from adding rows or columns, so adding a control to a cell
            // outside the 1×7 grid throws instead of growing it.
            var contentTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                BackColor = Color.Transparent,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
            contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
            contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            contentTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            contentTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            contentTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Nested two-row table: a 40 px caption over a 260 px row that holds the 240 px QR box
            // and its 12 px top margin.
            var qrRow = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 12, 0, 0)
            };
            qrRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            qrRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            qrRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 260F));
            qrRow.Controls.Add(_qrCodeLabel, 0, 0);
            qrRow.Controls.Add(_qrCodePictureBox, 0, 1);

            contentTable.Controls.Add(_logoPictureBox, 0, 0);
            contentTable.Controls.Add(_tableInfoLabel, 0, 1);
            // Row 2 gets no control; it is the gap between the identity line and the headline.
            contentTable.Controls.Add(_messageLabel, 0, 3);
            contentTable.Controls.Add(_bodyLabel, 0, 4);
            contentTable.Controls.Add(qrRow, 0, 5);

            _mainPanel.Controls.Add(contentTable);

            _poweredByFooter = BuildPoweredByFooter();

            Controls.Add(_poweredByFooter);
            Controls.Add(_mainPanel);

            // The identity line defaults to this machine's name until a caller sends its own.
            string machineName = System.Environment.MachineName;
            UpdateMessage("Time's up", $"PC: {machineName}", "Extend your session at the counter");
        }

        /// <summary>
        /// A 48 px footer docked to the bottom; the auto-sized row holding the icon and caption is
        /// centred by hand in the Resize handler, since a plain Panel does not centre its children.
        /// </summary>
        private Panel BuildPoweredByFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 12)
            };

            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            Image iconImage = null;
            try
            {
                // A missing or unreadable icon is tolerated: the icon box is simply left empty.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icon.png");
                if (File.Exists(iconPath))
                    iconImage = LockBrandingStore.LoadImageUnlocked(iconPath);
            }
            catch
            {
            }

            _poweredByIcon = new PictureBox
            {
                Size = new Size(22, 22),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 2, 8, 0),
                Image = iconImage
            };

            var label = new Label
            {
                Text = "Powered By ObneNia.in",
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 200, 208),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 2, 0, 0),
                UseCompatibleTextRendering = false
            };

            row.Controls.Add(_poweredByIcon);
            row.Controls.Add(label);
            footer.Controls.Add(row);

            footer.Resize += (_, _) =>
            {
                // Example: a 1920 px wide footer and a 200 px row give Left = 860; Math.Max pins
                // the row at 0 when it is wider or taller than the footer.
                row.Left = Math.Max(0, (footer.ClientSize.Width - row.Width) / 2);
                row.Top = Math.Max(0, (footer.ClientSize.Height - row.Height) / 2);
            };

            return footer;
        }

        /// <summary>
        /// Null arguments become empty text, and the identity line is shown above the headline. A
        /// null or blank qrHint leaves the current QR caption unchanged; otherwise the hint is
        /// trimmed and used.
        /// </summary>
        public void UpdateMessage(string headline, string identityLine = "", string body = "", string qrHint = null)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateMessage(headline, identityLine, body, qrHint)));
                return;
            }

            _messageLabel.Text = headline ?? "";
            _tableInfoLabel.Text = identityLine ?? "";
            _bodyLabel.Text = body ?? "";
            _tableName = identityLine ?? "";
            _statusMessage = headline ?? "";

            if (!string.IsNullOrWhiteSpace(qrHint))
                _qrCodeLabel.Text = qrHint.Trim();

            Logger.LogInfo("BlockingScreen", $"Message updated: {headline}, Identity: {identityLine}, Body: {body}");
        }

        /// <summary>
        /// Disposes and detaches the QR image, then hides both the caption and the box; with no
        /// image present it only hides them.
        /// </summary>
        public void ClearQrCode()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ClearQrCode));
                return;
            }

            try
            {
                if (_qrCodePictureBox.Image != null)
                {
                    _qrCodePictureBox.Image.Dispose();
                    _qrCodePictureBox.Image = null;
                }
            }
            catch
            {
            }

            _qrCodePictureBox.Visible = false;
            _qrCodeLabel.Visible = false;
        }

        /// <summary>
        /// The previous QR image is disposed only after a new one has decoded. Any decode failure
        /// hides the QR block rather than leaving an old code on screen.
        /// </summary>
        public void UpdateQrCode(string base64Data)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateQrCode(base64Data)));
                return;
            }

            try
            {
                var image = LoadQrCodeFromBase64(base64Data);
                if (image != null)
                {
                    if (_qrCodePictureBox.Image != null)
                        _qrCodePictureBox.Image.Dispose();

                    _qrCodePictureBox.Image = image;
                    _qrCodePictureBox.Visible = true;
                    _qrCodeLabel.Visible = true;
                    Logger.LogInfo("BlockingScreen", "QR code updated successfully");
                }
                else
                {
                    Logger.LogWarning("BlockingScreen", "Failed to load QR code from base64");
                    _qrCodePictureBox.Visible = false;
                    _qrCodeLabel.Visible = false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("BlockingScreen", "Error updating QR code", ex);
                _qrCodePictureBox.Visible = false;
                _qrCodeLabel.Visible = false;
            }
        }

        /// <summary>
        /// Returns null on any failure: a null or invalid Base64 string makes
        /// Convert.FromBase64String throw, bytes that are not an image make Image.FromStream throw,
        /// and both are caught here.
        /// </summary>
        private Image LoadQrCodeFromBase64(string base64Data)
        {
            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64Data);
                using (var ms = new MemoryStream(imageBytes))
                {
                    using var image = Image.FromStream(ms);
                    // Image.FromStream needs its stream to stay open for the life of the image;
                    // copying into a new Bitmap makes it independent of the MemoryStream disposed
                    // at the end of the using block, and the decoded image is disposed there too.
                    var bitmap = new Bitmap(image);
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("BlockingScreen", "Error loading QR code from base64", ex);
                return null;
            }
        }
        
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_MOUSEACTIVATE)
            {
                // Prevent window from being activated when clicked
                m.Result = (IntPtr)MA_NOACTIVATE;
                return; // Don't process further
            }
            base.WndProc(ref m);
        }
        
        /// <summary>
        /// Must be called before Close, because a programmatic Close also reports
        /// CloseReason.UserClosing; without this flag the form cancels its own close.
        /// </summary>
        public void AllowClosing()
        {
            _allowClosing = true;
        }

        /// <summary>
        /// Only UserClosing is blocked; closes with other reasons, such as Windows shutdown or
        /// Application.Exit, always go ahead.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Prevent accidental closing
            if (!_allowClosing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);

            // The timer is stopped only when the close goes ahead, so a cancelled user close keeps
            // re-showing and topmost enforcement for this form.
            if (!e.Cancel)
            {
                _keepAliveTimer?.Stop();
                _keepAliveTimer?.Dispose();
                _keepAliveTimer = null;
            }
        }

        /// <summary>
        /// Releases the timer and every image this form assigned: logo, footer icon, QR code,
        /// composed background and source wallpaper.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _keepAliveTimer?.Stop();
                _keepAliveTimer?.Dispose();
                _keepAliveTimer = null;
                if (_logoPictureBox?.Image != null)
                {
                    _logoPictureBox.Image.Dispose();
                    _logoPictureBox.Image = null;
                }
                if (_poweredByIcon?.Image != null)
                {
                    _poweredByIcon.Image.Dispose();
                    _poweredByIcon.Image = null;
                }
                if (_qrCodePictureBox?.Image != null)
                {
                    _qrCodePictureBox.Image.Dispose();
                    _qrCodePictureBox.Image = null;
                }
                ClearComposedBackground();
                _wallpaper?.Dispose();
                _wallpaper = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Exact ObneNia brand theme matching Manage App and ObneNia-Admin design.
    /// </summary>
    public static class BrandTheme
    {
        // Backgrounds (exact match to Manage App)
        public static readonly Color Bg = Color.FromArgb(15, 10, 26);           // #0f0a1a
        public static readonly Color Card = Color.FromArgb(26, 18, 48);        // #1a1230
        public static readonly Color Accent = Color.FromArgb(124, 58, 237);    // #7c3aed
        public static readonly Color Text = Color.FromArgb(243, 232, 255);     // #f3e8ff
        public static readonly Color Muted = Color.FromArgb(196, 181, 253);    // #c4b5fd
        public static readonly Color Border = Color.FromArgb(76, 29, 149);     // #4c1d95
        public static readonly Color InputBorder = Color.FromArgb(91, 33, 182); // #5b21b6
        public static readonly Color GradientTop = Color.FromArgb(46, 16, 101); // #2e1065
        public static readonly Color Ok = Color.FromArgb(52, 211, 153);        // #34d399
        public static readonly Color Err = Color.FromArgb(248, 113, 113);      // #f87171

        /// <summary>
        /// Icon caches: each icon is built once and reused, and the bitmaps it was made from are
        /// kept in the fields beside it.
        /// </summary>
        private static Icon _appIcon;
        private static Icon _trayIcon;
        private static Bitmap _appBitmap;
        private static Bitmap _trayBitmap;

        /// <summary>
        /// Creates a new Font on each call; child controls inherit these colours and this font
        /// unless they set their own.
        /// </summary>
        public static void ApplyForm(Form form)
        {
            form.BackColor = Bg;
            form.ForeColor = Text;
            form.Font = new Font("Segoe UI", 9f);
        }

        public static void StyleLabel(Label label, bool secondary = false)
        {
            label.ForeColor = secondary ? Muted : Text;
            label.BackColor = Color.Transparent;
        }

        public static void StyleTextBox(TextBox textBox)
        {
            textBox.BackColor = Bg;
            textBox.ForeColor = Text;
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }

        public static void StylePrimaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Accent;
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
        }

        public static void StyleSecondaryButton(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Accent;
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = Color.Transparent;
            button.ForeColor = Text;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Fills bounds with a vertical gradient, the purple top colour at the top edge and the
        /// background colour at the bottom edge.
        /// </summary>
        public static void PaintGradientBackground(PaintEventArgs e, Rectangle bounds)
        {
            using var brush = new LinearGradientBrush(bounds, GradientTop, Bg, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(brush, bounds);
        }

        // Load bitmap from embedded resource, falling back to the assets folder
        private static Bitmap LoadBitmap(string logicalName, string fileName)
        {
            // Tries the embedded resource first, then the assets folder under the base directory,
            // then the base directory itself; an exception falls through to the next source, and
            // null means none was found.
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName))
                {
                    // A Bitmap read from a stream needs the stream for its life, so a copy is returned.
                    if (stream != null)
                    {
                        using var loaded = new Bitmap(stream);
                        return new Bitmap(loaded);
                    }
                }
            }
            catch { }

            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", fileName);
                if (!File.Exists(path))
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(path))
                    return new Bitmap(path);
            }
            catch { }

            return null;
        }

        public static Icon LoadAppIcon()
        {
            // Only a non-null icon is cached, so after a failed load every call tries again.
            if (_appIcon != null)
                return _appIcon;

            try
            {
                _appBitmap = LoadBitmap("SyteRa.assets.icon.png", "icon.png");
                if (_appBitmap == null)
                    return null;
                _appIcon = Icon.FromHandle(_appBitmap.GetHicon());
                return _appIcon;
            }
            catch { }
            return null;
        }

        public static Icon LoadTrayIcon()
        {
            if (_trayIcon != null)
                return _trayIcon;

            try
            {
                // The full-size source is disposed after scaling; only the 16×16 copy is kept, in
                // a field.
                using (var source = LoadBitmap("SyteRa.assets.tray.png", "tray.png"))
                {
                    // With no tray image, or on any failure, the application icon is returned
                    // instead, and that may itself be null.
                    if (source == null)
                        return LoadAppIcon();

                    _trayBitmap = new Bitmap(source, new Size(16, 16));
                    _trayIcon = Icon.FromHandle(_trayBitmap.GetHicon());
                    return _trayIcon;
                }
            }
            catch { }

            return LoadAppIcon();
        }
    }
}
