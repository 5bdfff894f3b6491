using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BrilaLix.renviNo.DataManager
{
    /// <summary>
    /// The data manager's progress window, its bar in the style "continuous" (backup, restore) or
    /// "marquee" (the other work). With -s (DataManagerUtils.hideUI) it stays hidden.
    /// </summary>
    public class ProgressForm : Form
    {
        private static ProgressForm sInstance;
        private static readonly ManualResetEvent sCreated = new ManualResetEvent(false);

        /// <summary>
        /// The window; a reader on another thread waits until it has been made.
        /// </summary>
        public static ProgressForm Instance
        {
            get
            {
                sCreated.WaitOne();
                return sInstance;
            }
            set
            {
                sInstance = value;
                sCreated.Set();
            }
        }

        public ProgressForm(string style)
        {
            Text = "BrilaLix Data Manager";
            ClientSize = new Size(400, 70);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ProgressBar progressBar = new ProgressBar();
            progressBar.Location = new Point(20, 25);
            progressBar.Size = new Size(360, 20);
            progressBar.Style = style == "marquee" ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            Controls.Add(progressBar);
            // The window exists from here on, also while -s keeps it hidden, so work can be sent to its thread.
            CreateHandle();
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value && !DataManagerUtils.hideUI);
        }
    }
}
