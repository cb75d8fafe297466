/*
 * Shows a modal sign-in dialog where a pasted plugin code is verified through
 * AuthService.Instance.LoginWithPluginCodeAsync. The input box shows fake placeholder text, marked
 * by its grey color. Focus clears it, and losing focus with blank text restores it, so submit
 * treats that exact string as empty. Enter or the Login button go through OnSubmitClick, which
 * starts OnSubmitClickAsync without awaiting it, and _isSubmitting blocks overlapping attempts. On
 * success the form sets LoginSuccess and closes with DialogResult.OK. On failure it shows
 * AuthService's last error or a fallback message and re-enables the button.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GrasshopperAI.Auth;

namespace GrasshopperAI.UI
{
    /// <summary>
    /// Modal dialog for entering a plugin code to sign in.
    /// </summary>
    public class PluginCodeForm : Form
    {
        private TextBox _codeTextBox;
        private Button _submitButton;
        private Button _cancelButton;
        private Label _statusLabel;
        private LinkLabel _helpLink;
        private bool _isSubmitting;

        /// <summary>
        /// Set to true only after a verified login, before the short delay and close. It stays
        /// false if the dialog is cancelled or closed with Escape.
        /// </summary>
        public bool LoginSuccess { get; private set; }

        public PluginCodeForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Login with Plugin Code";
            this.Size = new Size(420, 240);
            this.MinimumSize = new Size(400, 220);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Font = new Font("Segoe UI", 9);
            this.BackColor = Color.White;

            // Title
            var titleLabel = new Label
            {
                Text = "Login with Plugin Code",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                Location = new Point(20, 15),
                AutoSize = true
            };
            this.Controls.Add(titleLabel);

            // Description
            var descLabel = new Label
            {
                Text = "If Google login doesn't work, generate a code from the web dashboard\nand paste it below.",
                ForeColor = Color.FromArgb(100, 100, 100),
                Location = new Point(20, 42),
                Size = new Size(360, 35)
            };
            this.Controls.Add(descLabel);

            // Code input
            _codeTextBox = new TextBox
            {
                Location = new Point(20, 85),
                Size = new Size(360, 28),
                MaxLength = 70,
                Font = new Font("Consolas", 10),
                Text = "Paste your 64-character code here...",
                ForeColor = Color.FromArgb(150, 150, 150)
            };
            _codeTextBox.GotFocus += (s, ev) =>
            {
                if (_codeTextBox.ForeColor == Color.FromArgb(150, 150, 150))
                {
                    _codeTextBox.Text = "";
                    _codeTextBox.ForeColor = Color.Black;
                }
            };
            _codeTextBox.LostFocus += (s, ev) =>
            {
                if (string.IsNullOrWhiteSpace(_codeTextBox.Text))
                {
                    _codeTextBox.Text = "Paste your 64-character code here...";
                    _codeTextBox.ForeColor = Color.FromArgb(150, 150, 150);
                }
            };
            _codeTextBox.KeyDown += OnTextBoxKeyDown;
            this.Controls.Add(_codeTextBox);

            // Status label
            _statusLabel = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(239, 68, 68),
                Location = new Point(20, 118),
                Size = new Size(360, 20),
                AutoSize = false
            };
            this.Controls.Add(_statusLabel);

            // Help link
            _helpLink = new LinkLabel
            {
                Text = "Get a code from Dashboard > Settings",
                Location = new Point(20, 145),
                AutoSize = true,
                LinkColor = Color.FromArgb(59, 130, 246),
                ActiveLinkColor = Color.FromArgb(37, 99, 235)
            };
            _helpLink.LinkClicked += OnHelpLinkClicked;
            this.Controls.Add(_helpLink);

            // Cancel button
            _cancelButton = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 32),
                Location = new Point(215, 165),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            _cancelButton.Click += (s, e) => this.Close();
            this.Controls.Add(_cancelButton);

            // Submit button
            _submitButton = new Button
            {
                Text = "Login",
                Size = new Size(80, 32),
                Location = new Point(300, 165),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White
            };
            _submitButton.FlatAppearance.BorderSize = 0;
            _submitButton.Click += OnSubmitClick;
            this.Controls.Add(_submitButton);

            // Tab order
            _codeTextBox.TabIndex = 0;
            _submitButton.TabIndex = 1;
            _cancelButton.TabIndex = 2;

            // Focus text box when shown
            this.Load += (s, e) => _codeTextBox.Focus();
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                OnSubmitClick(sender, e);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private void OnHelpLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AuthService.OpenInBrowser(AuthService.ApiBaseUrl + "/dashboard/settings");
        }

        private void OnSubmitClick(object sender, EventArgs e)
        {
            // Discarding the task keeps the event handler synchronous. Exceptions from the login
            // call are caught inside OnSubmitClickAsync's own try block.
            _ = OnSubmitClickAsync();
        }

        private async Task OnSubmitClickAsync()
        {
            if (_isSubmitting) return;

            var code = _codeTextBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(code) || code == "Paste your 64-character code here...")
            {
                _statusLabel.Text = "Please enter a plugin code";
                _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
                return;
            }

            _isSubmitting = true;
            _submitButton.Enabled = false;
            _submitButton.Text = "...";
            _statusLabel.Text = "Verifying...";
            _statusLabel.ForeColor = Color.FromArgb(100, 100, 100);

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the label, button and form
                // updates after the await need.
                var success = await AuthService.Instance.LoginWithPluginCodeAsync(code).ConfigureAwait(true);

                if (success)
                {
                    LoginSuccess = true;
                    _statusLabel.Text = "Login successful!";
                    _statusLabel.ForeColor = Color.FromArgb(34, 197, 94);
                    await Task.Delay(500).ConfigureAwait(true);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    var errorMsg = AuthService.Instance.GetLastAuthError() ?? "Login failed. Please try again.";
                    _statusLabel.Text = errorMsg;
                    _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
                    _submitButton.Enabled = true;
                    _submitButton.Text = "Login";
                    _isSubmitting = false;
                }
            }
            catch (Exception)
            {
                _statusLabel.Text = "Network error. Please try again.";
                _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
                _submitButton.Enabled = true;
                _submitButton.Text = "Login";
                _isSubmitting = false;
            }
        }

    }
}
