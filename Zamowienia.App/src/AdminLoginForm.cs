/*
 * A fixed-size modal dialog that asks for the administrator password and closes with
 * DialogResult.OK only when the typed text equals AppConstants.MasterPassword. Enter in the text
 * box and the OK button both go through TryLogin. A wrong password leaves the dialog open and
 * reselects the text. Cancel or Escape closes it with DialogResult.Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zamowienia.App;

public sealed class AdminLoginForm : Form
{
    private readonly TextBox _password;

    public AdminLoginForm()
    {
        Text = "Panel administratora";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 140);
        AppUi.ApplyForm(this);

        var lbl = new Label { Text = "Hasło administratora:", AutoSize = true, Location = new Point(20, 24) };
        _password = new TextBox { Location = new Point(20, 52), Width = 320, UseSystemPasswordChar = true };
        AppUi.StyleTextBox(_password);
        // Enter is routed to TryLogin, and suppressing the key press keeps the Enter character
        // from reaching the text box.
        _password.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                TryLogin();
            }
        };

        // DialogResult.None keeps a click from closing the form by itself; only TryLogin sets OK,
        // and only after the password matches.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.None, Location = new Point(164, 96), Width = 85, Height = 28 };
        AppUi.StyleButton(ok, primary: true);
        ok.Click += (_, _) => TryLogin();

        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(255, 96), Width = 85, Height = 28 };
        AppUi.StyleButton(cancel);

        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { lbl, _password, ok, cancel });
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _password.Focus();
    }

    private void TryLogin()
    {
        if (_password.Text == AppConstants.MasterPassword)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            MessageBox.Show(this, "Nieprawidłowe hasło.", "Admin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _password.SelectAll();
            _password.Focus();
        }
    }
}
