/*
 * Shows a fixed-size, topmost prompt centred on the screen, built on the designer layout. The
 * four-argument constructor sets the title and text, picks the buttons and icon, and then grows or
 * shrinks the layout to fit the message. The choice is kept in a private field instead of the
 * form's DialogResult, and callers read it through getUserSelection after the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    public partial class PromptForm : Form
    {
        /// <summary>
        /// Starts as the answer for closing without pressing a button: OK for an OK prompt and
        /// Cancel for Now/Postpone. It stays None when the button type matches neither case.
        /// </summary>
        private DialogResult result;
        
        public PromptForm()
        {
            InitializeComponent();
        }

        public PromptForm(string message, string title, PromptButtonsType buttonsType, PromptIconType iconType)
        {
            InitializeComponent();
            initializeUIComponents(message, title, buttonsType, iconType);            
        }

        private void initializeUIComponents(string message, string title, PromptButtonsType buttonsType, PromptIconType iconType)
        {
            this.Text = title;
            msgBox.Text = message;

            addButtons(buttonsType);
            addIcon(iconType);
            // Runs after msgBox.Text is set, because resizeDisplay measures that text.
            resizeDisplay(message);

            // make dialog not resizable
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
        }

        private void resizeDisplay(string message)
        {
            SizeF measuredSize = new SizeF();
            System.Drawing.Font font = msgBox.Font;
            StringFormat stringFormat = new StringFormat(StringFormatFlags.NoClip);
            using (Graphics g = this.CreateGraphics())
            {
                // Measures with line wrapping at the current msgBox width, 379 pixels from the
                // designer, so longer text comes back taller rather than wider.
                measuredSize = g.MeasureString(msgBox.Text, font, msgBox.Width, stringFormat);

            }
            // adjust the display size of the text area
            int height = (int)Math.Round(measuredSize.Height);
            int width = (int)Math.Round(measuredSize.Width);

            // difference between the measured height and the current height of the msgbox
            int oldHeight = height - msgBox.Height;

            //adjust the sizes of the controls accordingly
            msgBox.Height = height;
            msgBox.Width = width;
            // oldHeight is the change in height, not the old height: a measured 120 against the
            // designer's 85 gives 35. The panel then becomes 120 plus the 12-pixel top offset,
            // which is 132, and the buttons panel moves to y 132. The flow panel and the form each
            // grow by 35, and shorter text makes the change negative so that they shrink.
            messagePanel.Height = height + msgBox.Location.Y;
            buttonsPanel.Location = new Point(0, messagePanel.Height);
            flowLayoutPanel1.Height += oldHeight;
            //adjust the form size based on the messagebox height
            this.Height += oldHeight;
        }



        private void addIcon(PromptIconType iconType)
        {
            switch (iconType)
            {
                case PromptIconType.INFORMATION:
                    messageIcon.Image = Properties.Resources.Information;
                    break;
                case PromptIconType.QUESTION:
                    messageIcon.Image = Properties.Resources.Question;
                    break;
                default:
                    return;
            }
        }

        private void addButtons(PromptButtonsType buttonsType)
        {
            switch (buttonsType)
            {
                case PromptButtonsType.OK:
                    result = DialogResult.OK;
                    // With one button, Now takes the right-hand Postpone spot and Postpone is
                    // hidden. Enter and Escape both press it.
                    nowBtn.Location = postponeBtn.Location;
                    nowBtn.Text = Res.getString("OK_BUTTON_TEXT");

                    postponeBtn.Enabled = false;
                    postponeBtn.Visible = false;
                    this.AcceptButton = nowBtn;
                    this.CancelButton = nowBtn;
                    break;
                case PromptButtonsType.NOW_POSTPONE:
                    nowBtn.Text = Res.getString("NOW_BUTTON_TEXT");
                    postponeBtn.Text = Res.getString("POSTPONE_BUTTON_TEXT");
                    result = DialogResult.Cancel;
                    // Enter and Escape both mean Postpone, so a stray key press never picks Now.
                    this.AcceptButton = postponeBtn;
                    this.CancelButton = postponeBtn;
                    break;
                default:
                    return;
            }
        }
        private void nowBtn_Click(object sender, EventArgs e)
        {
            result = DialogResult.OK;
            this.Close();
        }

        private void postponeBtn_Click(object sender, EventArgs e)
        {
            result = DialogResult.Cancel;
            this.Close();
        }

        public DialogResult getUserSelection()
        {
            return result;
        }
    }

}
