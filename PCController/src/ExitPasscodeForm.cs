using System;
using System.Drawing;
using System.Windows.Forms;

namespace PCController;

/// <summary>Passcode prompt in the brand look, topmost so it shows over the lock screen.</summary>
public sealed class ExitPasscodeForm : Form
{
    private readonly TextBox _passcodeBox;

    /// <param name="passcode">The text the box starts with.</param>
    public ExitPasscodeForm(string passcode, string title, string message)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The size is fixed and every control is placed at absolute coordinates inside 420x170.
        ClientSize = new Size(420, 170);
        TopMost = true;
        BrandTheme.ApplyForm(this);
        Paint += (_, e) => BrandTheme.PaintGradientBackground(e, ClientRectangle);

        var prompt = new Label
        {
            Text = message,
            AutoSize = false,
            Location = new Point(20, 18),
            Size = new Size(380, 40)
        };
        BrandTheme.StyleLabel(prompt);

        // The box is masked from the start, including any text passed in; if the user types
        // nothing, GetEnteredPasscode returns that starting text.
        _passcodeBox = new TextBox
        {
            Text = passcode,
            UseSystemPasswordChar = true,
            Location = new Point(20, 66),
            Size = new Size(380, 28)
        };
        BrandTheme.StyleTextBox(_passcodeBox);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(210, 118), Size = new Size(90, 32) };
        BrandTheme.StylePrimaryButton(ok);
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(310, 118), Size = new Size(90, 32) };
        BrandTheme.StyleSecondaryButton(cancel);

        Controls.Add(prompt);
        Controls.Add(_passcodeBox);
        Controls.Add(ok);
        Controls.Add(cancel);
        // Enter and Esc close the dialog with OK or Cancel through the buttons' DialogResult, with
        // no click handlers.
        AcceptButton = ok;
        CancelButton = cancel;
        // The form activates itself once shown and puts focus in the box, so keystrokes land there
        // and not in the window underneath.
        Shown += (_, _) => { Activate(); _passcodeBox.Focus(); };
    }

    public string GetEnteredPasscode() => _passcodeBox.Text;
}
