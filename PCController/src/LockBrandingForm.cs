/*
 * A fixed-size dialog lets the user choose, clear or replace a lock screen logo and wallpaper, or
 * copy a bundled preset wallpaper in as the active one, with all file work done by
 * LockBrandingStore. The constructor stacks three heading-and-content pairs plus a footer in a
 * one-column table, and each Build*Row method sets up one preview box as it builds its row. A
 * successful action shows a status message, sets BrandingChanged and reloads all three previews
 * from disk, while a failure only shows the exception message. The form owns the preview images,
 * disposing each one when it is replaced and again when the form is disposed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PCController;

/// <summary>ObneNia lock screen branding — saved on this PC only.</summary>
public sealed class LockBrandingForm : Form
{
    /// <summary>
    /// The preview boxes are created once and kept for the form's life; the Build*Row methods place
    /// and style them, and RefreshPreviews swaps their images.
    /// </summary>
    private readonly PictureBox _logoPreview = new();
    private readonly PictureBox _wallpaperPreview = new();
    private readonly PictureBox _presetPreview = new();
    /// <summary>
    /// Shows the storage note at first; SetStatus later replaces its text and colour after each
    /// action.
    /// </summary>
    private readonly Label _statusLabel = new();

    public LockBrandingForm()
    {
        Text = "ObneNia PC Agent — Lock screen branding";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The height fits the fixed rows: 28+140+28+100+28+160 = 484 plus 40 of table padding is
        // 524, which leaves 116 of the 640 pixels for the footer row.
        ClientSize = new Size(500, 640);
        ShowInTaskbar = false;
        TopMost = true;

        BrandTheme.ApplyForm(this);
        // The panels below use a transparent BackColor, so this gradient shows through them rather
        // than being covered.
        Paint += (_, e) => BrandTheme.PaintGradientBackground(e, ClientRectangle);

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(20),
            BackColor = Color.Transparent,
        };
        // Row heights alternate between a 28-pixel heading and its content: logo (140), preset
        // (100), active wallpaper (160).
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
        // The footer row takes whatever height the fixed rows leave.
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var logoLabel = new Label
        {
            Text = "Logo",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };
        BrandTheme.StyleLabel(logoLabel);
        table.Controls.Add(logoLabel, 0, 0);

        // BuildLogoRow also configures _logoPreview, which must happen before RefreshPreviews
        // loads an image into it.
        table.Controls.Add(BuildLogoRow(), 0, 1);

        var wallpaperLabel = new Label
        {
            Text = "ObneNia wallpaper preset",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };
        BrandTheme.StyleLabel(wallpaperLabel);
        table.Controls.Add(wallpaperLabel, 0, 2);

        table.Controls.Add(BuildPresetRow(), 0, 3);

        var activeLabel = new Label
        {
            Text = "Active wallpaper",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };
        BrandTheme.StyleLabel(activeLabel);
        table.Controls.Add(activeLabel, 0, 4);

        table.Controls.Add(BuildWallpaperRow(), 0, 5);

        var footerPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent,
        };
        footerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The status text gets the footer's spare height and the Close button a fixed 40-pixel row
        // under it.
        footerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _statusLabel.Dock = DockStyle.Fill;
        // This note stays until the first SetStatus call replaces it.
        _statusLabel.Text = @"Files are saved on this PC only (%ProgramData%\CueFlowPCAgent). Lock footer always shows Powered By ObneNia.in.";
        BrandTheme.StyleLabel(_statusLabel, secondary: true);
        footerPanel.Controls.Add(_statusLabel, 0, 0);

        // DialogResult OK makes a click close the form when it is shown modally, with OK as the
        // result.
        var closeBtn = new Button
        {
            Text = "Close",
            Dock = DockStyle.Right,
            Width = 100,
            DialogResult = DialogResult.OK,
        };
        BrandTheme.StylePrimaryButton(closeBtn);
        footerPanel.Controls.Add(closeBtn, 0, 1);
        table.Controls.Add(footerPanel, 0, 6);

        Controls.Add(table);
        // Pressing Enter triggers the Close button.
        AcceptButton = closeBtn;

        // Runs last so that every preview box is already configured when the current files are
        // loaded into it.
        RefreshPreviews();
    }

    /// <summary>
    /// Builds a 140-pixel preview of the bundled preset with a button beside it that makes the
    /// preset the active wallpaper.
    /// </summary>
    private Control BuildPresetRow()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _presetPreview.Dock = DockStyle.Fill;
        _presetPreview.SizeMode = PictureBoxSizeMode.Zoom;
        _presetPreview.BackColor = BrandTheme.Card;
        _presetPreview.BorderStyle = BorderStyle.FixedSingle;
        row.Controls.Add(_presetPreview, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(12, 8, 0, 0),
        };

        // Enabled is decided once, when the form is built; UseObneNiaWallpaper checks again when
        // clicked.
        var useObneNia = new Button
        {
            Text = "Use ObneNia wallpaper",
            Width = 200,
            Height = 32,
            Margin = new Padding(0, 0, 0, 8),
            Enabled = LockBrandingStore.BundledWallpaperPresetExists(),
        };
        BrandTheme.StyleSecondaryButton(useObneNia);
        useObneNia.Click += (_, _) => UseObneNiaWallpaper();

        // A height of 0 in MaximumSize leaves the auto-sized label free to grow downward while it
        // wraps at 220 pixels.
        var presetHint = new Label
        {
            Text = "Optional — not applied until you select it.",
            AutoSize = true,
            MaximumSize = new Size(220, 0),
            Margin = new Padding(0),
        };
        BrandTheme.StyleLabel(presetHint, secondary: true);

        actions.Controls.Add(useObneNia);
        actions.Controls.Add(presetHint);
        row.Controls.Add(actions, 1, 0);
        return row;
    }

    /// <summary>
    /// Builds the logo preview and the choose and clear buttons; each button's action reports
    /// through SetStatus and refreshes the previews.
    /// </summary>
    private Control BuildLogoRow()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _logoPreview.Dock = DockStyle.Fill;
        _logoPreview.SizeMode = PictureBoxSizeMode.Zoom;
        _logoPreview.BackColor = BrandTheme.Card;
        _logoPreview.BorderStyle = BorderStyle.FixedSingle;
        row.Controls.Add(_logoPreview, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(12, 8, 0, 0),
        };
        var chooseLogo = new Button
        {
            Text = "Choose logo…",
            Width = 160,
            Height = 32,
            Margin = new Padding(0, 0, 0, 8),
        };
        BrandTheme.StyleSecondaryButton(chooseLogo);
        chooseLogo.Click += (_, _) => ChooseLogo();
        var clearLogo = new Button
        {
            Text = "Clear logo",
            Width = 160,
            Height = 32,
        };
        BrandTheme.StyleSecondaryButton(clearLogo);
        // ClearLogo wraps a delete failure in an InvalidOperationException, whose message reaches
        // the status label through the catch.
        clearLogo.Click += (_, _) =>
        {
            try
            {
                LockBrandingStore.ClearLogo();
                SetStatus("Logo cleared — using ObneNia default.", ok: true);
                // BrandingChanged is set only after ClearLogo returns; a failure leaves the flag
                // as it was. It is set before the previews reload, which can throw.
                BrandingChanged = true;
                RefreshPreviews();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, ok: false);
            }
        };
        actions.Controls.Add(chooseLogo);
        actions.Controls.Add(clearLogo);
        row.Controls.Add(actions, 1, 0);
        return row;
    }

    /// <summary>
    /// Same layout as the logo row, but with a 220-pixel preview column because the active
    /// wallpaper is shown larger.
    /// </summary>
    private Control BuildWallpaperRow()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _wallpaperPreview.Dock = DockStyle.Fill;
        _wallpaperPreview.SizeMode = PictureBoxSizeMode.Zoom;
        _wallpaperPreview.BackColor = BrandTheme.Card;
        _wallpaperPreview.BorderStyle = BorderStyle.FixedSingle;
        row.Controls.Add(_wallpaperPreview, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(12, 8, 0, 0),
        };
        var chooseWp = new Button
        {
            Text = "Choose wallpaper…",
            Width = 180,
            Height = 32,
            Margin = new Padding(0, 0, 0, 8),
        };
        BrandTheme.StyleSecondaryButton(chooseWp);
        chooseWp.Click += (_, _) => ChooseWallpaper();
        var clearWp = new Button
        {
            Text = "Clear wallpaper",
            Width = 180,
            Height = 32,
        };
        BrandTheme.StyleSecondaryButton(clearWp);
        // ClearWallpaper throws if either stored wallpaper file still exists afterwards, so a
        // failed delete is reported here instead of showing the cleared message.
        clearWp.Click += (_, _) =>
        {
            try
            {
                LockBrandingStore.ClearWallpaper();
                SetStatus("Wallpaper cleared — solid brand background.", ok: true);
                BrandingChanged = true;
                RefreshPreviews();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, ok: false);
            }
        };
        actions.Controls.Add(chooseWp);
        actions.Controls.Add(clearWp);
        row.Controls.Add(actions, 1, 0);
        return row;
    }

    /// <summary>
    /// It is only ever set to true inside the form, never reset, so after the dialog closes it
    /// tells the caller whether anything was saved or cleared during the session.
    /// </summary>
    public bool BrandingChanged { get; private set; }

    /// <summary>
    /// Cancelling the file dialog returns with no status change. Size, type and decode checks
    /// happen in the store, and their messages appear in the status label.
    /// </summary>
    private void ChooseLogo()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose lock screen logo",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            LockBrandingStore.SaveLogoFromFile(dialog.FileName);
            SetStatus("Logo saved for this PC.", ok: true);
            BrandingChanged = true;
            RefreshPreviews();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, ok: false);
        }
    }

    private void ChooseWallpaper()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose lock screen wallpaper",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|JPEG|*.jpg;*.jpeg|PNG|*.png",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            LockBrandingStore.SaveWallpaperFromFile(dialog.FileName);
            SetStatus("Wallpaper saved for this PC.", ok: true);
            BrandingChanged = true;
            RefreshPreviews();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, ok: false);
        }
    }

    /// <summary>
    /// Checks again for the preset file because the button's Enabled state was fixed when the form
    /// was built.
    /// </summary>
    private void UseObneNiaWallpaper()
    {
        try
        {
            if (!LockBrandingStore.BundledWallpaperPresetExists())
            {
                SetStatus("ObneNia wallpaper preset is missing from the install.", ok: false);
                return;
            }
            // The preset goes through the same validate-and-copy path as a file the user picks, so
            // it is stored as the active wallpaper.
            LockBrandingStore.SaveWallpaperFromFile(LockBrandingStore.BundledWallpaperPresetPath);
            SetStatus("ObneNia wallpaper applied for this PC.", ok: true);
            BrandingChanged = true;
            RefreshPreviews();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, ok: false);
        }
    }

    /// <summary>
    /// Reloads all three previews from disk. Each box gets a fresh image or null before its old
    /// image is disposed, so no box ever holds a disposed image.
    /// </summary>
    private void RefreshPreviews()
    {
        var oldLogo = _logoPreview.Image;
        _logoPreview.Image = LockBrandingStore.LoadLogoOrBundled();
        oldLogo?.Dispose();

        var oldWallpaper = _wallpaperPreview.Image;
        _wallpaperPreview.Image = LockBrandingStore.LoadWallpaper();
        oldWallpaper?.Dispose();

        var oldPreset = _presetPreview.Image;
        _presetPreview.Image = LockBrandingStore.LoadBundledWallpaperPreset();
        oldPreset?.Dispose();
    }

    /// <summary>
    /// ok picks between the theme's Ok and Err colours for the message.
    /// </summary>
    private void SetStatus(string message, bool ok)
    {
        _statusLabel.Text = message;
        _statusLabel.ForeColor = ok ? BrandTheme.Ok : BrandTheme.Err;
    }

    /// <summary>
    /// The preview images are owned by this form, so they are disposed and cleared here before the
    /// base class disposes the controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _logoPreview.Image?.Dispose();
            _logoPreview.Image = null;
            _wallpaperPreview.Image?.Dispose();
            _wallpaperPreview.Image = null;
            _presetPreview.Image?.Dispose();
            _presetPreview.Image = null;
        }
        base.Dispose(disposing);
    }
}
