/*
 * Builds a fixed-size dialog that collects up to 2000 characters of free text and hands it to the
 * DashboardComponent passed in, whose SubmitFeedbackAsync does the sending. The Send button and
 * Ctrl+Enter in the text box both go to OnSendClick. It trims the text, rejects blank input, and
 * uses _isSubmitting to ignore repeat triggers while a send is awaited. On success the form shows
 * a thank-you and closes after a short delay. On a false result or an exception it restores the
 * Send button and clears the flag so the user can retry.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GrasshopperAI.Components;

namespace GrasshopperAI.UI
{
    /// <summary>
    /// Minimal, beautiful feedback form
    /// </summary>
    public class FeedbackForm : Form
    {
        private TextBox _textBox;
        private Button _sendButton;
        private Button _cancelButton;
        private Label _statusLabel;
        private DashboardComponent _component;
        /// <summary>
        /// Set before the await and cleared only on the failure paths, so after a successful send
        /// the form stays locked until it closes.
        /// </summary>
        private bool _isSubmitting;

        public FeedbackForm(DashboardComponent component)
        {
            _component = component;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Send Feedback";
            this.Size = new Size(400, 280);
            this.MinimumSize = new Size(350, 250);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Font = new Font("Segoe UI", 9);
            this.BackColor = Color.White;

            // Header
            var headerLabel = new Label
            {
                Text = "Share your feedback",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                Location = new Point(20, 15),
                AutoSize = true
            };
            this.Controls.Add(headerLabel);

            // Subtitle
            var subtitleLabel = new Label
            {
                Text = "Help us improve Planaria with your suggestions, bug reports, or ideas.",
                ForeColor = Color.FromArgb(100, 100, 100),
                Location = new Point(20, 40),
                Size = new Size(340, 30)
            };
            this.Controls.Add(subtitleLabel);

            // Text box for feedback
            _textBox = new TextBox
            {
                Multiline = true,
                Location = new Point(20, 75),
                Size = new Size(345, 100),
                MaxLength = 2000,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 9.5f)
            };
            _textBox.KeyDown += OnTextBoxKeyDown;
            this.Controls.Add(_textBox);

            // Character count
            var charCountLabel = new Label
            {
                Text = "0 / 2000",
                ForeColor = Color.FromArgb(150, 150, 150),
                Location = new Point(20, 180),
                AutoSize = true
            };
            _textBox.TextChanged += (s, e) =>
            {
                charCountLabel.Text = $"{_textBox.TextLength} / 2000";
            };
            this.Controls.Add(charCountLabel);

            // Status label
            _statusLabel = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(34, 197, 94),
                Location = new Point(120, 180),
                AutoSize = true
            };
            this.Controls.Add(_statusLabel);

            // Cancel button
            _cancelButton = new Button
            {
                Text = "Cancel",
                Size = new Size(80, 32),
                Location = new Point(200, 205),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            _cancelButton.Click += (s, e) => this.Close();
            this.Controls.Add(_cancelButton);

            // Send button
            _sendButton = new Button
            {
                Text = "Send",
                Size = new Size(80, 32),
                Location = new Point(285, 205),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White
            };
            _sendButton.FlatAppearance.BorderSize = 0;
            _sendButton.Click += OnSendClick;
            this.Controls.Add(_sendButton);

            // Tab order
            _textBox.TabIndex = 0;
            _sendButton.TabIndex = 1;
            _cancelButton.TabIndex = 2;

            // Focus text box when shown
            this.Load += (s, e) => _textBox.Focus();
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter to send
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                // Calls the handler directly rather than going through the button, so the
                // _isSubmitting guard, not the disabled button, is what stops a second send from
                // the keyboard.
                OnSendClick(sender, e);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            // Escape to close
            else if (e.KeyCode == Keys.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private async void OnSendClick(object sender, EventArgs e)
        {
            if (_isSubmitting) return;

            // The trimmed value is what gets submitted. For example, "  bug \n" goes out as "bug",
            // and input of only spaces or newlines is rejected below.
            var feedback = _textBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(feedback))
            {
                _statusLabel.Text = "Please enter some feedback";
                _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
                return;
            }

            _isSubmitting = true;
            _sendButton.Enabled = false;
            _sendButton.Text = "...";
            _statusLabel.Text = "Sending...";
            _statusLabel.ForeColor = Color.FromArgb(100, 100, 100);

            try
            {
                var success = await _component.SubmitFeedbackAsync(feedback);
                if (success)
                {
                    _statusLabel.Text = "Thank you!";
                    _statusLabel.ForeColor = Color.FromArgb(34, 197, 94);
                    await Task.Delay(800);
                    this.Close();
                }
                else
                {
                    _statusLabel.Text = "Failed to send. Try again.";
                    _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
                    _sendButton.Enabled = true;
                    _sendButton.Text = "Send";
                    _isSubmitting = false;
                }
            }
            catch
            {
                _statusLabel.Text = "Network error. Try again.";
                _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
                _sendButton.Enabled = true;
                _sendButton.Text = "Send";
                _isSubmitting = false;
            }
        }
    }
}
