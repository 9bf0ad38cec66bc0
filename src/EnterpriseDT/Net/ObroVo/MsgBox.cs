using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// A message box with up to three buttons whose texts can be changed, and an optional
    /// "don't show this again" box remembered by tag in the ShowAgainTags setting.
    /// </summary>
    public class MsgBox : Form
    {
        private static ApplicationSettingsBase applicationSettings;

        private PictureBox iconBox = new PictureBox();
        private Label messageLabel = new Label();
        private CheckBox dontShowAgainBox = new CheckBox();
        private FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
        private MessageBoxIcon icon = MessageBoxIcon.None;
        private MessageBoxButtons buttons = MessageBoxButtons.OK;
        private string button1Text;
        private string button2Text;

        public MsgBox()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            iconBox.Size = new Size(32, 32);
            iconBox.Location = new Point(12, 12);
            messageLabel.AutoSize = true;
            messageLabel.MaximumSize = new Size(420, 0);
            messageLabel.Location = new Point(56, 12);
            dontShowAgainBox.AutoSize = true;
            dontShowAgainBox.Text = "Don't show this message again";
            dontShowAgainBox.Visible = false;
            buttonPanel.AutoSize = true;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            Controls.AddRange(new Control[] { iconBox, messageLabel, dontShowAgainBox, buttonPanel });
        }

        /// <summary>
        /// Where the tags of messages not to show again are kept (setting "ShowAgainTags").
        /// </summary>
        public static ApplicationSettingsBase ApplicationSettings
        {
            set { applicationSettings = value; }
        }

        public new MessageBoxIcon Icon
        {
            get { return icon; }
            set { icon = value; }
        }

        public string Title
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        /// <summary>
        /// The message.
        /// </summary>
        public new string Text
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        public MessageBoxButtons Buttons
        {
            get { return buttons; }
            set { buttons = value; }
        }

        /// <summary>
        /// Text of the first button (Yes or OK); null keeps the standard text.
        /// </summary>
        public string Button1Text
        {
            get { return button1Text; }
            set { button1Text = value; }
        }

        /// <summary>
        /// Text of the second button (No, or Cancel in OKCancel); null keeps the standard text.
        /// </summary>
        public string Button2Text
        {
            get { return button2Text; }
            set { button2Text = value; }
        }

        /// <summary>
        /// Tag under which "don't show again" is remembered; null hides the check box.
        /// </summary>
        public string ShowAgainTag { get; set; }

        /// <summary>
        /// Shows the box. The first button answers Yes (OK when it is the only one), the second
        /// No (Cancel in OKCancel), a third Cancel.
        /// </summary>
        public new DialogResult ShowDialog(IWin32Window owner)
        {
            ArrangeControls();
            if (owner == null) StartPosition = FormStartPosition.CenterScreen;
            DialogResult result = base.ShowDialog(owner);
            if (ShowAgainTag != null && dontShowAgainBox.Checked)
            {
                SetShowAgain(ShowAgainTag, false);
            }
            return result;
        }

        private void ArrangeControls()
        {
            iconBox.Image = GetIconImage(icon);
            iconBox.Visible = iconBox.Image != null;
            if (!iconBox.Visible) messageLabel.Left = 12;
            int y = Math.Max(messageLabel.Bottom, iconBox.Bottom) + 12;
            dontShowAgainBox.Visible = ShowAgainTag != null;
            dontShowAgainBox.Location = new Point(messageLabel.Left, y);
            if (dontShowAgainBox.Visible) y = dontShowAgainBox.Bottom + 8;

            buttonPanel.Controls.Clear();
            switch (buttons)
            {
                case MessageBoxButtons.YesNoCancel:
                    AddButton("Cancel", DialogResult.Cancel);
                    AddButton(button2Text ?? "No", DialogResult.No);
                    AddButton(button1Text ?? "Yes", DialogResult.Yes);
                    break;
                case MessageBoxButtons.YesNo:
                    AddButton(button2Text ?? "No", DialogResult.No);
                    AddButton(button1Text ?? "Yes", DialogResult.Yes);
                    break;
                case MessageBoxButtons.OKCancel:
                    AddButton(button2Text ?? "Cancel", DialogResult.Cancel);
                    AddButton(button1Text ?? "OK", DialogResult.OK);
                    break;
                default:
                    AddButton(button1Text ?? "OK", DialogResult.OK);
                    break;
            }
            buttonPanel.Location = new Point(Math.Max(messageLabel.Right - buttonPanel.PreferredSize.Width, 12), y);
            AcceptButton = (Button)buttonPanel.Controls[buttonPanel.Controls.Count - 1];
        }

        private void AddButton(string text, DialogResult result)
        {
            Button button = new Button { Text = text, DialogResult = result, AutoSize = true, MinimumSize = new Size(75, 23) };
            buttonPanel.Controls.Add(button);
            if (result == DialogResult.Cancel || buttons == MessageBoxButtons.OK) CancelButton = button;
        }

        private static Image GetIconImage(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error.ToBitmap();
                case MessageBoxIcon.Warning: return SystemIcons.Warning.ToBitmap();
                case MessageBoxIcon.Question: return SystemIcons.Question.ToBitmap();
                case MessageBoxIcon.Information: return SystemIcons.Information.ToBitmap();
            }
            return null;
        }

        /// <summary>
        /// Whether the message with this tag may be shown; false once the user ticked
        /// "don't show again".
        /// </summary>
        public static bool GetShowAgain(string tag)
        {
            return !GetShowAgainTags().Contains(tag);
        }

        /// <summary>
        /// Remembers (or forgets) that the message with this tag is not to be shown again.
        /// </summary>
        public static void SetShowAgain(string tag, bool showAgain)
        {
            List<string> tags = GetShowAgainTags();
            if (showAgain) tags.Remove(tag);
            else if (!tags.Contains(tag)) tags.Add(tag);
            if (applicationSettings != null)
            {
                applicationSettings["ShowAgainTags"] = string.Join(",", tags.ToArray());
                applicationSettings.Save();
            }
        }

        private static List<string> GetShowAgainTags()
        {
            string text = applicationSettings != null ? (string)applicationSettings["ShowAgainTags"] : null;
            return new List<string>(string.IsNullOrEmpty(text) ? new string[0] : text.Split(','));
        }

        public static void Show(IWin32Window owner, string text, string title, MessageBoxIcon icon)
        {
            Show(owner, text, title, icon, null);
        }

        /// <summary>
        /// Shows an OK box, unless the user asked before not to see the one with this tag again.
        /// </summary>
        public static void Show(IWin32Window owner, string text, string title, MessageBoxIcon icon, string showAgainTag)
        {
            if (showAgainTag != null && !GetShowAgain(showAgainTag)) return;
            using (MsgBox box = new MsgBox { Text = text, Title = title, Icon = icon, ShowAgainTag = showAgainTag })
            {
                box.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Logs the error, then shows it.
        /// </summary>
        public static void ShowAndLog(IWin32Window owner, string text, string title, Exception ex, Logger logger)
        {
            if (ex != null) logger.Error(title + ": " + text, ex);
            else logger.Error(title + ": " + text);
            Show(owner, text, title, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Asks a yes/no question; true for Yes.
        /// </summary>
        public static bool Ask(IWin32Window owner, string text, string title)
        {
            using (MsgBox box = new MsgBox { Text = text, Title = title, Icon = MessageBoxIcon.Question, Buttons = MessageBoxButtons.YesNo })
            {
                return box.ShowDialog(owner) == DialogResult.Yes;
            }
        }
    }
}
