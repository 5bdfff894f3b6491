/*
 * Runs product uninstallation on a BackgroundWorker and, when the OEM setting allows UI and this
 * is not an upgrade, shows a DPI-scaled window with a progress bar. The constructor sets up the
 * worker first, then (UI case only) measures screen DPI, builds the layout, asks the user to
 * confirm and shows the window, and finally starts the worker. The worker hands itself to
 * ProductUninstall, whose progress reports are translated through the localized string table. The
 * completion handler exits with -1 on error or closes the window and ends the application on
 * success.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using BrilaLix.renviNo.Common;
using System.IO;
using BrilaLix.renviNo.InstallerUtils;
using System.Collections.Generic;


namespace BrilaLix.renviNo.Uninstaller
{
 
    public class UninstallationForm : Form
    {
        /// <summary>
        /// Passed into ProductUninstall so that the uninstall code can report progress back to this
        /// form.
        /// </summary>
        BackgroundWorker bwUninstallProduct = null;
        bool isUninstallDuringUpgrade;
        bool isToKeepAppData;
        /// <summary>
        /// Filled only on the UI path; the progress handler reads it only under that same
        /// condition.
        /// </summary>
        private static Dictionary<string, string> sLocalizedString;
        private ProgressBar uninstallationProgressBar;
        private Label lblUninstallationStage;
        private PictureBox pictureBox1;
        private Label lblUninstallationText;

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int which);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        public static extern int GetDeviceCaps(
            IntPtr hDC, // handle to DC
            int nIndex // index of capability
        );

        /// <summary>
        /// Equals dpi / 96, so it stays 1 at 96 dpi and becomes 1.5 at 144 dpi.
        /// </summary>
        float scaleMultiplier = 1f;

        /// <summary>
        /// The cast truncates, so at scale 1.5 a value of 15 becomes 22, and 500 becomes 750.
        /// </summary>
        private int RearrangePixel(int pixel)
        {
            return (int)(pixel * scaleMultiplier);
        }

        public enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        public UninstallationForm(bool isUninstallDuringUpgrade, bool isToKeepAppData)
        {
            // Must run before RunWorkerAsync at the end of the constructor, because the handlers
            // are attached here.
            InitializeBackgroundWorker();
            this.isUninstallDuringUpgrade = isUninstallDuringUpgrade;
            this.isToKeepAppData = isToKeepAppData;
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation && !isUninstallDuringUpgrade)
            {
                // Reads the horizontal DPI of the screen through a device context, which is
                // released before the layout code uses the value.
                Graphics g = Graphics.FromHwnd(IntPtr.Zero);
                IntPtr desktop = g.GetHdc();
                int dpi = GetDeviceCaps(desktop, (int)DeviceCap.LOGPIXELSX);
                g.ReleaseHdc(desktop);
                g.Dispose();
                InitializeComponent(dpi);
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                sLocalizedString = Locale.Strings.InitLocalization(null);
                // Any answer other than Yes ends the process with code 0 before the worker starts,
                // so nothing is removed.
                if (!ConfirmUninstallation())
                {
                    Logger.Info("the user cancelled uninstallation, aborting Uninstallation");
                    Environment.Exit(0);
                }
                lblUninstallationText.Text = Locale.Strings.UninstallationFormMsg.Replace("\\n", "\n"); ;
                Show();
            }
            // Runs in both the silent and the UI case; in the silent case no window is ever shown.
            bwUninstallProduct.RunWorkerAsync();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Every size derives from a 500x160 base times scaleMultiplier. At scale 1 the progress
        /// bar sits at top 160 - (20 + 20) = 120, and the stage label sits 25 pixels above it at
        /// 95.
        /// </summary>
        void InitializeComponent(int dpi)
        {
            scaleMultiplier = dpi / 96f;
            int windowWidth = RearrangePixel(500);
            int windowHeight = RearrangePixel(160);
            
            this.SuspendLayout();
            ClientSize = new Size(windowWidth, windowHeight);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = false;
            Name = "UninstallationForm";
            Text = "Brilalix App Player";

            pictureBox1 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(RearrangePixel(15), RearrangePixel(15));
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.Size = new System.Drawing.Size(RearrangePixel(50), RearrangePixel(50));
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            try
            {
                if (!File.Exists(Strings.ProductImageName))
                {
                    this.pictureBox1.Image = System.Drawing.Image.FromFile(Path.Combine(Path.GetTempPath(), Strings.ProductImageName));
                }
                else
                {
                    this.pictureBox1.Image = System.Drawing.Image.FromFile(Common.Strings.ProductImageName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("got execption in using {0} ex:{1}", Common.Strings.ProductImageName, ex.ToString());
            }
            
            // 
            // lblUninstallationText
            // 
            this.lblUninstallationText = new System.Windows.Forms.Label();
            this.lblUninstallationText.AutoSize = false;
            this.lblUninstallationText.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, RearrangePixel(16), System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.lblUninstallationText.Location = new System.Drawing.Point(this.pictureBox1.Right + RearrangePixel(15), RearrangePixel(20));
            this.lblUninstallationText.Name = "lblUninstallationText";
            this.lblUninstallationText.Size = new System.Drawing.Size(
                windowWidth - (this.pictureBox1.Right + RearrangePixel(30)),
                RearrangePixel(60));
            this.lblUninstallationText.TabIndex = 3;

            uninstallationProgressBar = new ProgressBar();
            uninstallationProgressBar.Name = "uninstallationProgressBar";
            uninstallationProgressBar.Size = new Size(
                windowWidth - RearrangePixel(30),
                RearrangePixel(20)
                );
            uninstallationProgressBar.Location = new Point(RearrangePixel(15), windowHeight - (uninstallationProgressBar.Height + RearrangePixel(20)));
            uninstallationProgressBar.TabIndex = 0;

            lblUninstallationStage = new Label();
            lblUninstallationStage.AutoSize = false;
            lblUninstallationStage.Text = "Removing BrilaLix";
            lblUninstallationStage.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, RearrangePixel(15), System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            lblUninstallationStage.Location = new Point(RearrangePixel(15), uninstallationProgressBar.Top - RearrangePixel(25));
            lblUninstallationStage.Name = "lblUninstallationStage";
            lblUninstallationStage.Size = new Size(
                windowWidth - RearrangePixel(30),
                RearrangePixel(20)
                );
            lblUninstallationStage.TabIndex = 1;

            Controls.Add(this.lblUninstallationText);
            Controls.Add(this.pictureBox1);
            Controls.Add(lblUninstallationStage);
            Controls.Add(uninstallationProgressBar);

            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// The default button is No, so pressing Enter does not start uninstalling.
        /// </summary>
        bool ConfirmUninstallation()
        {           
            Logger.Info("ConfirmUninstallation start");

            DialogResult promptResult = MessageBox.Show(Locale.Strings.UninstallProductConfirmation,
                "BrilaLix Uninstaller",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            
            if (promptResult == DialogResult.Yes)
            {
                Logger.Info("User clicked yes, Will Start uninstalling");
                Logger.Info("ConfirmUninstallation end");
                return true;
            }
            Logger.Info("User choose no or closed the dialog, will cancel uninstallation");
            Logger.Info("ConfirmUninstallation end");
            return false;
        }
        
        void InitializeBackgroundWorker()
        {
            bwUninstallProduct = new BackgroundWorker();
            bwUninstallProduct.DoWork += BWUninstallProductDoWork;
            // Without this flag, calling ReportProgress on the worker throws an
            // InvalidOperationException.
            bwUninstallProduct.WorkerReportsProgress = true;
            bwUninstallProduct.RunWorkerCompleted += BWUninstallProductRunWorkerCompleted;
            bwUninstallProduct.ProgressChanged += BWUninstallProductProgressChanged;
        }

        
        void BWUninstallProductRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown inside StartUninstallation arrives here as e.Error.
            if (null != e.Error)
            {
                Logger.Error("the error message we get on uninstall complete is {0}", e.Error.Message);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation && !isUninstallDuringUpgrade)
                {
                    MessageBox.Show(e.Error.Message);
                }
                // Ends the process immediately, so Application.Exit below is reached only on
                // success.
                Environment.Exit(-1);
            }
            else
            {
                Logger.Info("Uninstallation successful, returning 0");
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation && !isUninstallDuringUpgrade)
                {
                        lblUninstallationStage.Text = "Uninstall Complete";
                        uninstallationProgressBar.Value = 100;
                        Logger.Info("Uninstallation successful, exiting");                        
                        // The window closes before the optional success prompt, so that prompt
                        // appears on its own.
                        Close();
                }
                if (Oem.Instance.IsUninstallationPromptEnabled && !isUninstallDuringUpgrade )
                {
                    MessageBox.Show("The product has been successfully uninstalled.", "Uninstall Wizard",
                                                                    MessageBoxButtons.OK,
                                                                    MessageBoxIcon.Information,
                                                                    MessageBoxDefaultButton.Button1);
                }
                
            }
            Application.Exit();
        }

        void BWUninstallProductDoWork(object sender, DoWorkEventArgs e)
        {
            ProductUninstall productUninstall = new ProductUninstall(
                isUninstallDuringUpgrade,
                isToKeepAppData,
                bwUninstallProduct);
            productUninstall.StartUninstallation();
        }

        void BWUninstallProductProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if(Common.Oem.Instance.IsShowUIDuringInstallationUninstallation && !isUninstallDuringUpgrade)
            {
                Logger.Info("Updating the UI for progress changed");
                // UserState must be a string key present in sLocalizedString, or the indexer
                // throws KeyNotFoundException.
                lblUninstallationStage.Text = sLocalizedString[(string)e.UserState];
                uninstallationProgressBar.Value = e.ProgressPercentage;
            }
        }

    }
}
