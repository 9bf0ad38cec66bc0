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
        private MessageBoxIcon icon = MessageBoxIcon.None;
        private MessageBoxButtons buttons = MessageBoxButtons.OK;
        private string button1Text;
        private string button2Text;

        public MsgBox()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            iconBox.Size = new Size(32, 32);
            iconBox.Location = new Point(12, 12);
            dontShowAgainBox.AutoSize = true;
            dontShowAgainBox.Text = "Don't show this message again";
            Controls.AddRange(new Control[] { iconBox, messageLabel, dontShowAgainBox });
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
            // Visible reads false until the form shows, so the layout keeps its own flags.
            bool hasIcon = iconBox.Image != null, hasCheckBox = ShowAgainTag != null;
            iconBox.Visible = hasIcon;
            int left = hasIcon ? 56 : 12;
            Size textSize = messageLabel.GetPreferredSize(new Size(420, 0));
            messageLabel.Bounds = new Rectangle(left, hasIcon && textSize.Height < 32 ? 12 + (32 - textSize.Height) / 2 : 12, textSize.Width, textSize.Height);
            int y = Math.Max(messageLabel.Bottom, hasIcon ? iconBox.Bottom : 0) + 16;
            dontShowAgainBox.Visible = hasCheckBox;
            dontShowAgainBox.Location = new Point(left, y);
            if (hasCheckBox) y = dontShowAgainBox.Bottom + 12;

            List<Button> buttonList = new List<Button>();
            switch (buttons)
            {
                case MessageBoxButtons.YesNoCancel:
                    buttonList.Add(NewButton(button1Text ?? "Yes", DialogResult.Yes));
                    buttonList.Add(NewButton(button2Text ?? "No", DialogResult.No));
                    buttonList.Add(NewButton("Cancel", DialogResult.Cancel));
                    break;
                case MessageBoxButtons.YesNo:
                    buttonList.Add(NewButton(button1Text ?? "Yes", DialogResult.Yes));
                    buttonList.Add(NewButton(button2Text ?? "No", DialogResult.No));
                    break;
                case MessageBoxButtons.OKCancel:
                    buttonList.Add(NewButton(button1Text ?? "OK", DialogResult.OK));
                    buttonList.Add(NewButton(button2Text ?? "Cancel", DialogResult.Cancel));
                    break;
                default:
                    buttonList.Add(NewButton(button1Text ?? "OK", DialogResult.OK));
                    break;
            }
            int buttonsWidth = buttonList.Count * 81 - 6;
            int width = Math.Max(Math.Max(messageLabel.Right, hasCheckBox ? dontShowAgainBox.Right : 0), buttonsWidth + 12) + 12;
            int x = width - 12 - buttonsWidth;
            foreach (Button button in buttonList)
            {
                button.Location = new Point(x, y);
                x += 81;
            }
            AcceptButton = buttonList[0];
            CancelButton = buttonList[buttonList.Count - 1];
            ClientSize = new Size(width, y + 23 + 12);
        }

        private Button NewButton(string text, DialogResult result)
        {
            Button button = new Button { Text = text, DialogResult = result, Size = new Size(75, 23) };
            Controls.Add(button);
            return button;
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
