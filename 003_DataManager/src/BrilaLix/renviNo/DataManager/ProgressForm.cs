using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BrilaLix.renviNo.DataManager
{
    /// <summary>
    /// The data manager's progress window: "continuous" shows how much of a backup or restore is
    /// done, "marquee" only that work goes on. With -s (DataManagerUtils.hideUI) it stays hidden.
    /// </summary>
    public class ProgressForm : Form
    {
        private static ProgressForm sInstance;
        private static readonly ManualResetEvent sCreated = new ManualResetEvent(false);
        private readonly ProgressBar mProgressBar;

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
            mProgressBar = new ProgressBar();
            mProgressBar.Location = new Point(20, 25);
            mProgressBar.Size = new Size(360, 20);
            mProgressBar.Style = style == "marquee" ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            Controls.Add(mProgressBar);
            // The window exists from here on, also while -s keeps it hidden, so work can be sent to its thread.
            CreateHandle();
        }

        /// <summary>
        /// Shows percent (0 to 100) of the work as done.
        /// </summary>
        public void SetProgress(int percent)
        {
            if (mProgressBar.Style == ProgressBarStyle.Continuous)
            {
                mProgressBar.Value = percent;
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value && !DataManagerUtils.hideUI);
        }
    }
}
