/*
 * Builds the installer window by hand and sends every user action to the static InstallerEngine.
 * The constructor places controls at fixed coordinates, pre-fills the folder box from
 * DetectGameFolder and ends with RefreshState. RefreshState runs again whenever the path text
 * changes and after each action, so the buttons and the status line always match the folder on
 * screen. Install and uninstall share RunAction. It locks the buttons, runs the engine
 * synchronously while the progress callback writes into the log label, then handles success, a
 * permission failure with an offer to relaunch elevated, or any other error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Takeover2PersianInstaller
{
    // Simple dark-themed installer window with RTL (Persian) layout.
    internal class MainForm : Form
    {
        private TextBox _pathBox;
        private Button _browseBtn;
        private Label _statusLabel;
        /// <summary>
        /// Shows the engine's latest progress message; after a successful action its final text is
        /// reused as the completion dialog's message.
        /// </summary>
        private Label _logLabel;
        private Button _installBtn;
        private Button _uninstallBtn;
        private LinkLabel _channelLink;

        public MainForm()
        {
            Text = "نصب‌کننده فارسی‌ساز Takeover 2 - GarvaZo";
            Size = new Size(540, 355);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Text runs right to left, but RightToLeftLayout is off, so the absolute Location
            // values below still count from the left edge and are not mirrored.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            Font = new Font("Tahoma", 9.5f);

            BackColor = Color.FromArgb(24, 26, 32);
            ForeColor = Color.White;

            // The header is docked to the top at 68 px tall, which is why the first control below
            // it starts at y = 80.
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = Color.FromArgb(35, 39, 49)
            };
            var title = new Label
            {
                Text = "فارسی‌ساز و زیرنویس فارسی بازی Takeover 2",
                Font = new Font("Tahoma", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 200, 70),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(16, 8),
                Size = new Size(490, 28)
            };
            var notice = new Label
            {
                Text = "نسخه بازی: 1.0 (PC / Steam) | توجه: ترجمه دارای الفاظ رکیک خیابانی است",
                Font = new Font("Tahoma", 8.5f),
                ForeColor = Color.Silver,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(16, 38),
                Size = new Size(490, 20)
            };
            header.Controls.Add(title);
            header.Controls.Add(notice);
            Controls.Add(header);

            var pathLabel = new Label
            {
                Text = "مسیر نصب بازی (پوشه حاوی Takeover2.exe):",
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(16, 80),
                Size = new Size(490, 20)
            };
            Controls.Add(pathLabel);

            // Paths are Latin text, so this box alone turns off right-to-left reading.
            _pathBox = new TextBox
            {
                Location = new Point(120, 106),
                Size = new Size(386, 26),
                BackColor = Color.FromArgb(38, 42, 52),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RightToLeft = RightToLeft.No
            };
            // Fires on every keystroke and also when code assigns Text from detection or the
            // folder dialog, so the status follows each change.
            _pathBox.TextChanged += delegate { RefreshState(); };
            Controls.Add(_pathBox);

            _browseBtn = new Button
            {
                Text = "انتخاب پوشه...",
                Location = new Point(16, 105),
                Size = new Size(96, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(56, 62, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _browseBtn.FlatAppearance.BorderSize = 0;
            _browseBtn.Click += OnBrowse;
            Controls.Add(_browseBtn);

            _statusLabel = new Label
            {
                Location = new Point(16, 144),
                Size = new Size(490, 22),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.LightGray
            };
            Controls.Add(_statusLabel);

            _logLabel = new Label
            {
                Location = new Point(16, 172),
                Size = new Size(490, 32),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(170, 200, 255)
            };
            Controls.Add(_logLabel);

            _installBtn = new Button
            {
                Text = "نصب فارسی‌ساز",
                Location = new Point(268, 214),
                Size = new Size(238, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(46, 148, 86),
                ForeColor = Color.White,
                Font = new Font("Tahoma", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _installBtn.FlatAppearance.BorderSize = 0;
            _installBtn.Click += OnInstall;
            Controls.Add(_installBtn);

            _uninstallBtn = new Button
            {
                Text = "حذف فارسی‌ساز (بازگشت به انگلیسی)",
                Location = new Point(16, 214),
                Size = new Size(238, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(148, 54, 54),
                ForeColor = Color.White,
                Font = new Font("Tahoma", 9.5f),
                Cursor = Cursors.Hand
            };
            _uninstallBtn.FlatAppearance.BorderSize = 0;
            _uninstallBtn.Click += OnUninstall;
            Controls.Add(_uninstallBtn);

            // Footer: Telegram channel link.
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 38,
                BackColor = Color.FromArgb(30, 34, 43)
            };
            var channelLabel = new Label
            {
                Text = "کانال تلگرام ما:",
                Location = new Point(390, 9),
                Size = new Size(116, 20),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.LightGray,
                Font = new Font("Tahoma", 9f)
            };
            _channelLink = new LinkLabel
            {
                Text = "https://t.me/GarvaZo",
                Location = new Point(16, 9),
                Size = new Size(370, 20),
                TextAlign = ContentAlignment.MiddleLeft,
                RightToLeft = RightToLeft.No,
                LinkColor = Color.FromArgb(95, 195, 255),
                ActiveLinkColor = Color.FromArgb(255, 200, 70),
                VisitedLinkColor = Color.FromArgb(95, 195, 255),
                Font = new Font("Tahoma", 9.5f, FontStyle.Bold)
            };
            // Any failure to open the page through the shell is swallowed, so a click never brings
            // the installer down.
            _channelLink.LinkClicked += delegate
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://t.me/GarvaZo") { UseShellExecute = true });
                }
                catch { }
            };
            footer.Controls.Add(channelLabel);
            footer.Controls.Add(_channelLink);
            Controls.Add(footer);

            // Pre-fill the detected game folder.
            string detected = InstallerEngine.DetectGameFolder();
            if (!string.IsNullOrEmpty(detected))
                _pathBox.Text = detected;

            // This call is needed explicitly: when detection returns nothing, Text is never set
            // and TextChanged never fires. Without it the buttons would keep their default enabled
            // state and the status label would stay blank.
            RefreshState();
        }

        private void RefreshState()
        {
            // Trimmed so stray spaces around a pasted path don't fail validation; RunAction trims
            // the same way, so both see the same folder.
            string gameDir = _pathBox.Text.Trim();
            bool valid = InstallerEngine.IsValidGameFolder(gameDir);
            // The && short-circuits, so IsInstalled is only asked about a folder that already
            // passed validation.
            bool installed = valid && InstallerEngine.IsInstalled(gameDir);

            // Install stays enabled for any valid folder even when already installed, which allows
            // reinstalling; uninstall needs an installed folder.
            _installBtn.Enabled = valid;
            _uninstallBtn.Enabled = installed;

            // Three states, each with its own colour: invalid folder in red, installed in green,
            // ready to install in blue.
            if (!valid)
            {
                _statusLabel.Text = "وضعیت: پوشه بازی معتبر انتخاب نشده است.";
                _statusLabel.ForeColor = Color.FromArgb(255, 130, 130);
            }
            else if (installed)
            {
                _statusLabel.Text = "وضعیت: بازی شناسایی شد (فارسی‌ساز هم‌اکنون نصب است - امکان نصب مجدد یا حذف وجود دارد).";
                _statusLabel.ForeColor = Color.FromArgb(120, 235, 160);
            }
            else
            {
                _statusLabel.Text = "وضعیت: بازی شناسایی شد و آماده نصب فارسی‌ساز است.";
                _statusLabel.ForeColor = Color.FromArgb(130, 210, 255);
            }
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "پوشه اصلی بازی Takeover 2 (حاوی Takeover2.exe) را انتخاب کنید";
                // The dialog starts at the current path only if it names an existing directory;
                // otherwise it opens at its default location.
                if (Directory.Exists(_pathBox.Text))
                    dlg.SelectedPath = _pathBox.Text;
                // Cancelling leaves the box untouched; OK assigns the path, which runs
                // RefreshState through TextChanged.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _pathBox.Text = dlg.SelectedPath;
            }
        }

        private void OnInstall(object sender, EventArgs e)
        {
            RunAction(true);
        }

        private void OnUninstall(object sender, EventArgs e)
        {
            RunAction(false);
        }

        /// <summary>
        /// The install flag picks Install or Uninstall; both share the locking, the progress
        /// display and the error handling.
        /// </summary>
        private void RunAction(bool install)
        {
            string gameDir = _pathBox.Text.Trim();
            // All three buttons and the path box are locked first because the progress callback
            // calls Application.DoEvents, which processes queued clicks and keystrokes while the
            // engine is still working; otherwise a second action could start inside the first.
            _installBtn.Enabled = false;
            _uninstallBtn.Enabled = false;
            _browseBtn.Enabled = false;
            _pathBox.ReadOnly = true;
            try
            {
                if (install)
                    InstallerEngine.Install(gameDir, delegate (string msg)
                    {
                        _logLabel.Text = msg;
                        // Pumps the message loop so each new message is painted during the
                        // synchronous work instead of only at the end.
                        Application.DoEvents();
                    });
                else
                    InstallerEngine.Uninstall(gameDir, delegate (string msg)
                    {
                        _logLabel.Text = msg;
                        Application.DoEvents();
                    });

                // Reached only if the engine returned without throwing; it shows whatever progress
                // message came last.
                MessageBox.Show(this, _logLabel.Text, "تکمیل عملیات",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (UnauthorizedAccessException)
            {
                // This handler sits before the general Exception handler, so a permission failure
                // gets the elevation offer instead of a plain error box.
                var confirm = MessageBox.Show(this,
                    "برای نوشتن در این پوشه نیاز به دسترسی مدیر (Administrator) است. آیا برنامه با دسترسی مدیر دوباره اجرا شود؟",
                    "نیاز به دسترسی مدیر", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm == DialogResult.Yes)
                {
                    try
                    {
                        // The runas verb with shell execute asks Windows to start a new copy of
                        // this executable with administrator rights. No arguments are passed, so
                        // the new copy begins again with its own folder detection.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = Application.ExecutablePath,
                            Verb = "runas",
                            UseShellExecute = true
                        });
                        // Closing and returning hands over to the elevated copy; the finally block
                        // still runs on the closing form.
                        Close();
                        return;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // The error text also stays in the log label after the dialog closes.
                _logLabel.Text = "خطا: " + ex.Message;
                MessageBox.Show(this, ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path. Browse and the path box are unlocked directly, while install
                // and uninstall are worked out again by RefreshState, so uninstall becomes
                // available only if the folder now reports as installed.
                _browseBtn.Enabled = true;
                _pathBox.ReadOnly = false;
                RefreshState();
            }
        }
    }
}
