using System;
using System.Drawing;
using System.Windows.Forms;

namespace PCController;

/// <summary>
/// Small borderless topmost banner with the session countdown on one screen; takes no focus, as
/// BlockingScreenForm does.
/// </summary>
public sealed class SessionWarningForm : Form
{
    private readonly Label _countdownLabel;
    private bool _blinkOn;

    public SessionWarningForm(Screen screen)
    {
        Text = "ObneNia PC Agent — Session warning";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(380, 64);
        // Centred horizontally, 24 px below the screen's top edge; on a 1920-wide screen at Left
        // 0, x is (1920 - 380) / 2 = 770.
        Location = new Point(screen.Bounds.Left + (screen.Bounds.Width - Width) / 2, screen.Bounds.Top + 24);
        BackColor = BrandTheme.Card;
        ForeColor = BrandTheme.Text;

        _countdownLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            BackColor = Color.Transparent,
            ForeColor = BrandTheme.Text
        };
        Controls.Add(_countdownLabel);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // The tool-window style also keeps the banner out of Alt+Tab.
            cp.ExStyle |= 0x08000008 | 0x00000080; // WS_EX_NOACTIVATE | WS_EX_TOPMOST | WS_EX_TOOLWINDOW
            return cp;
        }
    }

    /// <summary>
    /// Showing the banner leaves focus where it was.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>Shows mm:ss; while blink is on, the colour alternates on each call.</summary>
    public void UpdateCountdown(int remainingSeconds, bool blink)
    {
        // Negative input shows as 00:00; for example, 125 seconds reads "02:05".
        var seconds = Math.Max(0, remainingSeconds);
        _countdownLabel.Text = $"Session ends in {seconds / 60:00}:{seconds % 60:00}";
        // With blink on, the colour flips on every call; with blink off, it resets so the next
        // blinking call starts in the error colour.
        _blinkOn = blink && !_blinkOn;
        BackColor = _blinkOn ? BrandTheme.Err : BrandTheme.Card;
    }

    public void KeepOnTop()
    {
        // Reshown if hidden and TopMost reasserted, because another topmost window can end up over
        // it.
        if (!Visible)
            Show();
        TopMost = true;
        BringToFront();
    }
}
