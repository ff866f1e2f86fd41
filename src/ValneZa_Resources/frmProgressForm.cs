using System.Drawing;
using System.Windows.Forms;

namespace ValneZa_Resources
{
    // Non-modal progress window: shown on construction, closed when disposed.
    public class frmProgressForm : Form
    {
        private readonly ProgressBar bar;
        private readonly Label label;
        private readonly string messageFormat;
        private int done;

        public frmProgressForm(string title, string messageFormat, int count)
        {
            this.messageFormat = messageFormat;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 76);
            label = new Label { Location = new Point(12, 12), Size = new Size(336, 20), Text = string.Format(messageFormat, 0) };
            bar = new ProgressBar { Location = new Point(12, 40), Size = new Size(336, 22), Maximum = count };
            Controls.Add(label);
            Controls.Add(bar);
            Show();
            Application.DoEvents();
        }

        public void Increment()
        {
            done++;
            bar.Value = System.Math.Min(done, bar.Maximum);
            label.Text = string.Format(messageFormat, done);
            Application.DoEvents();
        }
    }
}
