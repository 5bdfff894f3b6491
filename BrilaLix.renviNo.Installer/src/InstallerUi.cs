/*
 * Runs the BrilaLix installer as a Windows Forms wizard made of six full-size panels stacked at
 * the same spot. It changes screens by toggling each panel's Visible flag and by moving the shared
 * logo PictureBox from panel to panel. The constructor picks the mode: with the OEM UI flag set it
 * builds the controls and shows the form, otherwise it starts the background worker straight away.
 * The worker runs pre-install checks, backup, deployment and rollback, and stores its outcome in
 * the result field. The completion handler reads that field on the UI side to show the finished or
 * failed panel, or to exit the process. Every layout size passes through RearrangePixel, which
 * scales by the static sScaleMultiplier measured from the desktop.
 */
namespace BrilaLix.renviNo.Installer
{
    using InstallerUtils = BrilaLix.renviNo.InstallerUtils;
    using Strings = BrilaLix.renviNo.Locale.Strings;
    using Image = System.Drawing.Image;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Text;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using CodeTitans.JSon;
    using Microsoft.Win32;
    using BrilaLix.renviNo.Common;
    using BrilaLix.renviNo.Locale;
    using BrilaLix.renviNo.InstallerUtils;
    using System.ComponentModel;
    using System.Threading;
    using System.IO.Compression;

    /// <summary>
    /// The form stores itself in the static sThisForm, so the static exit helpers SleepAndExit and
    /// HideInstallerForm can hide it without holding an instance.
    /// </summary>
    public class InstallerUi : Form
    {
        public static object sSingleAction = new object();

        #region Panel1
        /// <summary>
        /// First screen: the logo, a welcome text, the terms link and a Next button. Next leads to
        /// directory selection on a fresh install, or straight to the market options on an upgrade.
        /// </summary>
        private Panel mEulaPanel;
        private Label mLblWelcome;
        private Label mTermsLbl;
        private LinkLabel mLinkLbl;
        private Button mBtnTermsNext;
        #endregion
        #region Panel2
        /// <summary>
        /// Directory screen, reached only when no existing install is found. It holds a read-only
        /// path box, a Browse button, a Next button and a permission error label that starts
        /// hidden.
        /// </summary>
        private Panel mInstallDirPanel;
        private Label mLblSelectLocation;
        private TextBox mTextBoxSelectedLocation;
        private Button mBtnBrowse;
        private Button mBtnBrowseNext;
        private Label mLblPermissionDenied;
        #endregion
        #region Panel3
        /// <summary>
        /// Market options screen: two picture boxes that act as check boxes, each with a label, the
        /// Install button that starts the worker, and a Go Back button.
        /// </summary>
        private Panel mMarketPanel;
        private Label mLblMarketDesc;
        private Label mLblAppStoreAccess;
        private Label mLblAppComm;

        private Button mBtnInstall;
        private PictureBox mPbChkAppStoreAccess;
        private PictureBox mPbChkAppComm;
        private Button mBtnGoBack;
        #endregion
        #region Panel4
        /// <summary>
        /// Progress screen shown while the worker runs. BWInstallProductProgressChanged updates its
        /// status label and its bar.
        /// </summary>
        private Panel mInstallPanel;
        private Label mLblInstalling;
        private PictureBox mPbMainImage;
        private Label mLblInstallProgress;
        private ProgressBar mProgressBar;
        #endregion
        #region Panel5
        /// <summary>
        /// Success screen with a launch toggle and the Finish button. The Finish button is moved to
        /// the failure panel if installation fails.
        /// </summary>
        private Panel mInstallCompletedPanel;
        private Label mLblInstalled;
        private PictureBox mPbMainImageInstalled;
        private PictureBox mPbChkLaunchBrilalix;
        private Label mLblLaunchBrilalix;
        private Button mBtnExit;
        #endregion
        #region Panel6
        /// <summary>
        /// Failure screen. It is empty until ShowInstallationFailedScreen adds the title, message,
        /// picture and the borrowed Finish button.
        /// </summary>
        private Panel mInstallFailedPanel;
        private Label mInstallFailedTitle;
        private Label mInstallFailedMessage;
        private PictureBox mInstallFailedPicture;
        #endregion
        /// <summary>
        /// A single logo control shared by the screens. It is moved with Controls.Remove and
        /// Controls.Add as screens change, because a control has only one parent at a time.
        /// </summary>
        private PictureBox mPbLogo;

        /// <summary>
        /// Mutex handle that HideInstallerForm and SleepAndExit close and then set to null. Both
        /// check for null first, so calling either one twice is harmless.
        /// </summary>
        public static Mutex sInstallerLock;
        public static string sSetupFilePath;

        /// <summary>
        /// The setup folders are rooted in the machine-wide application data folder: sSetupDir is
        /// its BrilaLixSetup subfolder, and sImageDir is the Images folder inside that.
        /// </summary>
        public static string sProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static string sSetupDir = System.IO.Path.Combine(sProgramData, "BrilaLixSetup");
        public static string sImageDir = System.IO.Path.Combine(sSetupDir, "Images");

        /// <summary>
        /// Font family loaded from Lato.ttf in InitializeComponents. If that load fails it stays
        /// null, the Font constructor in SetFont then throws, and SetFont falls back to the
        /// control's own font name.
        /// </summary>
        private static FontFamily sFontName;

        /// <summary>
        /// Outcome code shared across threads. BWInstallProductDoWork writes it on the worker
        /// thread, and BWInstallProductRunWorkerCompleted reads it afterwards. Zero means success.
        /// A nonzero value comes from the step that failed and may carry the MARK_ROLLBACK_FAILURE
        /// bit.
        /// </summary>
        private int result;
        /// <summary>
        /// Settings shared by the UI and the worker. The UI writes DataDir and AppComm into it. The
        /// worker reads them and writes back the backup paths and the pre-install check results.
        /// </summary>
        private InstallerProperties installerProperties;
        private BackgroundWorker bwInstallProduct;
        /// <summary>
        /// Key passed to the stats calls and the HTTP client. SetGenerateIDKey also uses it to
        /// index RegistryManager.Instance.mVmKeys.
        /// </summary>
        private string vmName = "Android";
        /// <summary>
        /// Parent folder currently shown as the data location. It starts as the machine-wide
        /// application data folder. It is replaced by the Browse choice, or by the registered data
        /// folder on upgrade. ShowMarketChecksScreen checks it for write access.
        /// </summary>
        private string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// States of the three image check boxes, all starting checked. Because they are static,
        /// their values stay the same for the life of the process rather than per form.
        /// </summary>
        private static bool sChkAppStoreStatus = true;
        private static bool sChkAppCommStatus = true;
        private static bool sChkLaunchBrilalix = true;
        /// <summary>
        /// With 96 DPI and a multiplier of 1, RearrangePixel returns sizes unchanged until
        /// InitializeComponents measures the real screen.
        /// </summary>
        public static int sDpi = 96;
        public static float sScaleMultiplier = 1;

        /// <summary>
        /// Set only in InitializeComponents, so in silent mode it stays null and the static exit
        /// helpers skip hiding the form.
        /// </summary>
        public static InstallerUi sThisForm = null;

        /// <summary>
        /// The worker is wired before either branch, because the silent branch calls RunWorkerAsync
        /// at once. In silent mode no controls exist. For that reason the progress and completion
        /// handlers test the same OEM flag before touching any control.
        /// </summary>
        public InstallerUi(InstallerProperties installerProperties)
        {
            Logger.Info("oem name : " + Oem.Instance.OEM);
            this.installerProperties = installerProperties;
            InitializeBackgroundWorker();
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                Logger.Info("Showing UI");
                InitializeComponents();
                Show();
            }
            else
            {
                Logger.Info("Not showing UI, starting installation");
                bwInstallProduct.RunWorkerAsync();
            }
        }
        // mainform
        void InitializeComponents()
        {
            // The effective DPI is the logical DPI (LOGPIXELSX) multiplied by the ratio of
            // reported to physical vertical resolution (VERTRES / DESKTOPVERTRES). For example,
            // 144 DPI with 1080 reported and 1080 physical lines gives sDpi 144 and a multiplier
            // of 144 / 96 = 1.5.
            var dpi = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktopDc = dpi.GetHdc();
            sDpi = GetDeviceCaps(desktopDc, (int)DeviceCap.LOGPIXELSX);
            int dpiValueY = GetDeviceCaps(desktopDc, (int)DeviceCap.VERTRES);
            int realValueY = GetDeviceCaps(desktopDc, (int)DeviceCap.DESKTOPVERTRES);
            // The device context has to be released back to the Graphics object that handed it out
            // before that object is disposed.
            dpi.ReleaseHdc(desktopDc);
            dpi.Dispose();

            float screenScalingFactorY = (float)dpiValueY / realValueY;
            sDpi = (int)(sDpi * screenScalingFactorY);
            sScaleMultiplier = sDpi / 96.0f;
            Logger.Info("sDpi: {0}", sDpi);

            try
            {
                PrivateFontCollection pfc = new PrivateFontCollection();
                // The font is loaded from a path relative to the working directory. Any failure is
                // logged and the installer goes on with default fonts.
                pfc.AddFontFile("Lato.ttf");
                sFontName = pfc.Families[0];
            }
            catch (Exception ex)
            {
                Logger.Info("got exception in loading custom font ex:{0}", ex.ToString());
            }

            // Must be set before any later step can throw, so that SleepAndExit and
            // HideInstallerForm can find the form.
            sThisForm = this;

            ShowIcon = false;
            // Any close request, including the title-bar X, goes to ClosingForm, which ends the
            // process with -2.
            FormClosing += new FormClosingEventHandler(ClosingForm);
            try
            {
                // The icon is optional. A failure to load it is ignored and the form keeps no
                // icon.
                this.Icon = Utils.GetApplicationIcon();
            }
            catch (Exception)
            {
            }
            this.Name = Strings.GetLocalizedString("INSTALLINGBRILALIX");
            this.Text = Strings.GetLocalizedString("INSTALLINGBRILALIX");
            // If the lookup returned the bare key instead of a translation, a fixed English title
            // is used.
            if ((this.Name == "INSTALLINGBRILALIX") || (this.Text == "INSTALLINGBRILALIX"))
            {
                this.Name = "Installing BrilaLix";
                this.Text = "Installing BrilaLix";
            }
            int formWidth = 800;
            int formHeight = 600;
            int screenHeight = Utils.GetSystemHeight();
            // This shrinks the scale so that the form plus a 150-pixel margin fits the screen
            // height. For example, at a multiplier of 1.5 the form is 900 tall. On a 900-pixel
            // screen, 900 + 150 > 900, so the multiplier becomes (900 - 150) / 600 = 1.25.
            if (screenHeight < RearrangePixel(formHeight) + 150)
            {
                sScaleMultiplier = (screenHeight - 150) / (formHeight * 1f);
            }

            // All sizes after this point use the final multiplier. At 1.25 the base 800 × 600
            // client area becomes 1000 × 750.
            formWidth = RearrangePixel(formWidth);
            formHeight = RearrangePixel(formHeight);
            Logger.Info("formWidth: {0}, formHeight: {0}", formWidth, formHeight);
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.ClientSize = new Size(formWidth, formHeight);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;

            #region Panel1
            // All six panels cover the client area at (0,0). This is the only one not created
            // hidden, so the wizard opens on it.
            mEulaPanel = new Panel();
            mEulaPanel.Location = new Point(0, 0);
            mEulaPanel.Size = new Size(formWidth, formHeight);
            mEulaPanel.BackColor = Color.White;

            // The logo is centred horizontally, with its vertical centre at 164 scaled pixels.
            // Several later labels are placed from its Bottom, so moving it shifts them too.
            mPbLogo = new PictureBox();
            mPbLogo.BackgroundImage = Image.FromFile("logo.png");
            mPbLogo.BackgroundImageLayout = ImageLayout.Stretch;
            mPbLogo.Size = new Size(RearrangePixel(61),
                                            RearrangePixel(54));
            mPbLogo.Location = new Point(formWidth / 2 - mPbLogo.Width / 2,
                                            RearrangePixel(164) - mPbLogo.Height / 2);

            mLblWelcome = new Label();
            mLblWelcome.Text = Strings.GetLocalizedString("WelcomeToBrilaLix");
            mLblWelcome.ForeColor = Color.FromArgb(80, 80, 94);
            mLblWelcome.AutoSize = false;
            mLblWelcome.Left = 0;
            mLblWelcome.Width = formWidth;
            mLblWelcome.Height = RearrangePixel(60);
            // Each label is placed from the Bottom of the control above it, so the gaps scale with
            // the form.
            mLblWelcome.Top = mPbLogo.Bottom + RearrangePixel(30);
            mLblWelcome.TextAlign = ContentAlignment.MiddleCenter;
            mLblWelcome.Dock = DockStyle.None;
            SetFont(mLblWelcome, 44);

            mTermsLbl = new Label();
            mTermsLbl.Text = Strings.GetLocalizedString("ContinueStatement");
            SetFont(mTermsLbl, 18);
            mTermsLbl.AutoSize = false;
            mTermsLbl.TextAlign = ContentAlignment.MiddleCenter;
            mTermsLbl.Dock = DockStyle.None;
            mTermsLbl.Left = 0;
            mTermsLbl.Width = formWidth;
            mTermsLbl.Height = RearrangePixel(30);
            mTermsLbl.Top = mLblWelcome.Bottom + RearrangePixel(15);

            mBtnTermsNext = new Button();
            mBtnTermsNext.Size = new Size(RearrangePixel(137),
                                            RearrangePixel(38));
            mBtnTermsNext.Location = new Point(formWidth / 2 - mBtnTermsNext.Width / 2,
                                            mTermsLbl.Bottom + RearrangePixel(70));
            // The leading ampersand turns the first character of the localized text into an
            // Alt-key mnemonic.
            mBtnTermsNext.Text = "&" + Strings.GetLocalizedString("Next");
            mBtnTermsNext.UseVisualStyleBackColor = true;
            SetFont(mBtnTermsNext, 18);
            mBtnTermsNext.ForeColor = Color.White;
            mBtnTermsNext.Click += new System.EventHandler(ShowDirectorySelectionScreen);
            mBtnTermsNext.AutoSize = false;
            mBtnTermsNext.BackgroundImage = Image.FromFile("button.png");
            mBtnTermsNext.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnTermsNext.FlatStyle = FlatStyle.Flat;
            mBtnTermsNext.FlatAppearance.BorderSize = 0;
            // The hover handlers swap the background image and the text colour. The leave handlers
            // put both back.
            mBtnTermsNext.MouseEnter += new EventHandler(TermsNextBtnMouseEnter);
            mBtnTermsNext.MouseLeave += new EventHandler(TermsNextBtnMouseLeave);
            // The cursor comes from Cursor.cur in the working directory, loaded through user32 by
            // ActuallyLoadCursor.
            mBtnTermsNext.Cursor = ActuallyLoadCursor("Cursor.cur");

            mLinkLbl = new LinkLabel();
            mLinkLbl.Text = string.Format("Terms of Use/Privacy Policy");
            mLinkLbl.DisabledLinkColor = Color.Red;
            mLinkLbl.VisitedLinkColor = Color.Blue;
            mLinkLbl.LinkBehavior = LinkBehavior.HoverUnderline;
            mLinkLbl.LinkColor = Color.FromArgb(156, 157, 169);
            mLinkLbl.ForeColor = Color.Blue;
            mLinkLbl.LinkClicked += new LinkLabelLinkClickedEventHandler(HandleLinkClick);
            // The whole label text is one link. Its LinkData holds the target that HandleLinkClick
            // hands to Process.Start.
            mLinkLbl.Links.Add(0, mLinkLbl.Text.Length, "http://terms.example");
            SetFont(mLinkLbl, 18);
            mLinkLbl.AutoSize = false;
            mLinkLbl.TextAlign = ContentAlignment.MiddleLeft;
            mLinkLbl.Dock = DockStyle.None;
            mLinkLbl.Width = formWidth;
            // This Size replaces the Width set two lines above, leaving a 10-pixel scaled inset on
            // each side.
            mLinkLbl.Size = new Size(formWidth - RearrangePixel(20),
                                    RearrangePixel(30));
            mLinkLbl.Location = new Point(RearrangePixel(10),
                                    formHeight - RearrangePixel(35));

            // The logo starts on the first panel. The screen-switching methods then move it to
            // whichever panel they show.
            mEulaPanel.Controls.Add(mPbLogo);
            mEulaPanel.Controls.Add(mLblWelcome);
            mEulaPanel.Controls.Add(mTermsLbl);
            mEulaPanel.Controls.Add(mBtnTermsNext);
            mEulaPanel.Controls.Add(mLinkLbl);
            #endregion

            #region Panel2
            mInstallDirPanel = new Panel();
            mInstallDirPanel.Location = new Point(0, 0);
            mInstallDirPanel.Size = new Size(formWidth, formHeight);
            mInstallDirPanel.BackColor = Color.White;
            mInstallDirPanel.Visible = false;

            mLblSelectLocation = new Label();
            mLblSelectLocation.Text = Strings.GetLocalizedString("DataFolderLocation");
            mLblSelectLocation.ForeColor = Color.FromArgb(80, 80, 94);
            mLblSelectLocation.AutoSize = false;
            mLblSelectLocation.Left = RearrangePixel(70);
            mLblSelectLocation.Width = formWidth - RearrangePixel(70);
            mLblSelectLocation.Height = RearrangePixel(40);
            mLblSelectLocation.Top = mPbLogo.Bottom + RearrangePixel(50);
            mLblSelectLocation.Dock = DockStyle.None;
            SetFont(mLblSelectLocation, 22);

            mTextBoxSelectedLocation = new TextBox();
            mTextBoxSelectedLocation.Location = new Point(mLblSelectLocation.Left,
                                                        mLblSelectLocation.Bottom + RearrangePixel(5));
            // The default shown here is the machine-wide application data folder, matching the
            // starting value of commonAppData. ReadOnly means the path can change only through the
            // Browse dialog.
            mTextBoxSelectedLocation.Text = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            SetFont(mTextBoxSelectedLocation, 18);
            mTextBoxSelectedLocation.ForeColor = Color.FromArgb(138, 160, 174);
            mTextBoxSelectedLocation.Size = new Size(this.Width - RearrangePixel(145),
                                                    RearrangePixel(80));
            mTextBoxSelectedLocation.AutoSize = true;
            mTextBoxSelectedLocation.ReadOnly = true;

            mLblPermissionDenied = new Label();
            mLblPermissionDenied.Text = Strings.GetLocalizedString("PermissionDenied");
            mLblPermissionDenied.ForeColor = Color.Red;
            mLblPermissionDenied.AutoSize = false;
            mLblPermissionDenied.Width = formWidth;
            mLblPermissionDenied.Height = RearrangePixel(40);
            mLblPermissionDenied.Dock = DockStyle.None;
            SetFont(mLblPermissionDenied, 18);
            mLblPermissionDenied.TextAlign = ContentAlignment.MiddleCenter;
            // This label stays hidden until ShowMarketChecksScreen finds commonAppData not
            // writable. SetDataDirectory hides it again after each new choice.
            mLblPermissionDenied.Visible = false;

            mBtnBrowse = new Button();

            mBtnBrowse.Size = new Size(RearrangePixel(100),
                                        RearrangePixel(40));
            // The Browse button is right-aligned under the path box, 2 scaled pixels below it.
            mBtnBrowse.Location = new Point(mTextBoxSelectedLocation.Right - mBtnBrowse.Width,
                                            mTextBoxSelectedLocation.Bottom + RearrangePixel(2));
            mBtnBrowse.Text = "&" + Strings.GetLocalizedString("Browse");
            mBtnBrowse.UseVisualStyleBackColor = true;
            SetFont(mBtnBrowse, 18);
            mBtnBrowse.ForeColor = Color.FromArgb(132, 210, 228);
            mBtnBrowse.Click += new System.EventHandler(SetDataDirectory);
            mBtnBrowse.AutoSize = false;
            mBtnBrowse.BackColor = Color.White;
            mBtnBrowse.FlatStyle = FlatStyle.Flat;
            mBtnBrowse.TextAlign = ContentAlignment.MiddleRight;
            mBtnBrowse.FlatAppearance.BorderSize = 0;
            mBtnBrowse.FlatAppearance.MouseOverBackColor = Color.Transparent;
            mBtnBrowse.MouseEnter += new EventHandler(BrowseBtnMouseEnter);
            mBtnBrowse.MouseLeave += new EventHandler(BrowseBtnMouseLeave);
            mBtnBrowse.Cursor = ActuallyLoadCursor("Cursor.cur");

            mBtnBrowseNext = new Button();
            mBtnBrowseNext.Size = new Size(RearrangePixel(137),
                                            RearrangePixel(38));
            // It is placed from mTermsLbl.Bottom, a label on the first panel, so this button sits
            // where the first screen's Next button sits. Install is placed the same way.
            mBtnBrowseNext.Location = new Point(formWidth / 2 - mBtnBrowseNext.Width / 2,
                                            mTermsLbl.Bottom + RearrangePixel(70));
            mBtnBrowseNext.Text = "&" + Strings.GetLocalizedString("Next");
            mBtnBrowseNext.UseVisualStyleBackColor = true;
            SetFont(mBtnBrowseNext, 18);
            mBtnBrowseNext.ForeColor = Color.White;
            mBtnBrowseNext.Click += new System.EventHandler(ShowMarketChecksScreen);
            mBtnBrowseNext.AutoSize = false;
            mBtnBrowseNext.BackgroundImage = Image.FromFile("button.png");
            mBtnBrowseNext.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnBrowseNext.FlatStyle = FlatStyle.Flat;
            mBtnBrowseNext.FlatAppearance.BorderSize = 0;
            mBtnBrowseNext.MouseEnter += new EventHandler(BrowseNextBtnMouseEnter);
            mBtnBrowseNext.MouseLeave += new EventHandler(BrowseNextBtnMouseLeave);
            mBtnBrowseNext.Cursor = ActuallyLoadCursor("Cursor.cur");
            // Set here rather than with the label's other properties, because its position depends
            // on the Next button's Bottom.
            mLblPermissionDenied.Location = new Point(0, mBtnBrowseNext.Bottom + RearrangePixel(2));

            mInstallDirPanel.Controls.Add(mLblSelectLocation);
            mInstallDirPanel.Controls.Add(mTextBoxSelectedLocation);
            mInstallDirPanel.Controls.Add(mBtnBrowse);
            mInstallDirPanel.Controls.Add(mBtnBrowseNext);
            mInstallDirPanel.Controls.Add(mLblPermissionDenied);
            #endregion

            #region Panel3
            mMarketPanel = new Panel();
            mMarketPanel.Location = new Point(0, 0);
            mMarketPanel.Size = new Size(formWidth, formHeight);
            mMarketPanel.BackColor = Color.White;
            mMarketPanel.Visible = false;

            // Go Back reuses ShowDirectorySelectionScreen. It stays hidden until
            // ShowMarketChecksScreen shows it, and that happens only when no existing install is
            // found.
            mBtnGoBack = new Button();
            mBtnGoBack.Size = new Size(RearrangePixel(35),
                                        RearrangePixel(20));
            mBtnGoBack.Location = new Point(RearrangePixel(10),
                                            RearrangePixel(10));
            mBtnGoBack.UseVisualStyleBackColor = true;
            mBtnGoBack.Click += new System.EventHandler(ShowDirectorySelectionScreen);
            mBtnGoBack.AutoSize = false;
            mBtnGoBack.BackgroundImage = Image.FromFile("goback.png");
            mBtnGoBack.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnGoBack.FlatStyle = FlatStyle.Flat;
            mBtnGoBack.FlatAppearance.BorderSize = 0;
            mBtnGoBack.MouseEnter += new EventHandler(GoBackBtnMouseEnter);
            mBtnGoBack.MouseLeave += new EventHandler(GoBackBtnMouseLeave);
            mBtnGoBack.Cursor = ActuallyLoadCursor("Cursor.cur");
            mBtnGoBack.Visible = false;

            mLblMarketDesc = new Label();
            mLblMarketDesc.Text = Strings.GetLocalizedString("RunsBest");
            mLblMarketDesc.AutoSize = false;
            SetFont(mLblMarketDesc, 22);
            mLblMarketDesc.ForeColor = Color.FromArgb(80, 80, 94);
            mLblMarketDesc.AutoSize = false;
            mLblMarketDesc.Left = 0;
            mLblMarketDesc.Width = formWidth;
            mLblMarketDesc.Height = RearrangePixel(100);
            mLblMarketDesc.Top = mPbLogo.Bottom + RearrangePixel(12); ;
            mLblMarketDesc.TextAlign = ContentAlignment.MiddleCenter;
            mLblMarketDesc.Dock = DockStyle.None;

            // A picture box stands in for a check box. AppStoreAccessChkClicked flips the static
            // flag and swaps the checked or unchecked image.
            mPbChkAppStoreAccess = new PictureBox();
            mPbChkAppStoreAccess.BackgroundImage = Image.FromFile("checked.png");
            mPbChkAppStoreAccess.BackgroundImageLayout = ImageLayout.Stretch;
            mPbChkAppStoreAccess.Size = new System.Drawing.Size(RearrangePixel(26),
                                                        RearrangePixel(20));
            mPbChkAppStoreAccess.Location = new System.Drawing.Point(formWidth / 2 - RearrangePixel(150),
                                                            mLblMarketDesc.Bottom + RearrangePixel(1));
            mPbChkAppStoreAccess.Click += new System.EventHandler(AppStoreAccessChkClicked);

            mLblAppStoreAccess = new Label();
            mLblAppStoreAccess.Text = Strings.GetLocalizedString("AppStore");
            mLblAppStoreAccess.AutoSize = false;
            SetFont(mLblAppStoreAccess, 22);
            mLblAppStoreAccess.ForeColor = Color.FromArgb(80, 80, 94);
            mLblAppStoreAccess.AutoSize = true;
            // Each label sits 5 scaled pixels to the right of its check image and 2 pixels higher,
            // to line up with the image's centre.
            mLblAppStoreAccess.Left = mPbChkAppStoreAccess.Right + RearrangePixel(5);
            mLblAppStoreAccess.Top = mPbChkAppStoreAccess.Top - RearrangePixel(2);
            mLblAppStoreAccess.Width = formWidth - mLblAppStoreAccess.Left;
            mLblAppStoreAccess.Height = RearrangePixel(30);
            mLblAppStoreAccess.TextAlign = ContentAlignment.MiddleCenter;

            mPbChkAppComm = new PictureBox();
            mPbChkAppComm.BackgroundImage = Image.FromFile("checked.png");
            mPbChkAppComm.BackgroundImageLayout = ImageLayout.Stretch;
            mPbChkAppComm.Size = new System.Drawing.Size(RearrangePixel(26),
                                                        RearrangePixel(20));
            mPbChkAppComm.Location = new System.Drawing.Point(mPbChkAppStoreAccess.Left,
                                                            mPbChkAppStoreAccess.Bottom + RearrangePixel(10));
            // AppCommChkClicked also copies the choice into installerProperties.AppComm, so the
            // worker sees it.
            mPbChkAppComm.Click += new System.EventHandler(AppCommChkClicked);

            mLblAppComm = new Label();
            mLblAppComm.Text = Strings.GetLocalizedString("AppNotify");
            mLblAppComm.AutoSize = false;
            SetFont(mLblAppComm, 22);
            mLblAppComm.ForeColor = Color.FromArgb(80, 80, 94);
            mLblAppComm.AutoSize = true;
            mLblAppComm.Left = mPbChkAppComm.Right + RearrangePixel(5);
            mLblAppComm.Top = mPbChkAppComm.Top - RearrangePixel(2);
            mLblAppComm.Width = formWidth - mLblAppComm.Left;
            mLblAppComm.Height = RearrangePixel(30);
            mLblAppComm.TextAlign = ContentAlignment.MiddleCenter;

            

            mBtnInstall = new Button();
            mBtnInstall.Size = new Size(RearrangePixel(137),
                                            RearrangePixel(38));
            mBtnInstall.Location = new Point(formWidth / 2 - mBtnInstall.Width / 2,
                                            mTermsLbl.Bottom + RearrangePixel(70));
            mBtnInstall.Text = "&" + Strings.GetLocalizedString("Install");
            mBtnInstall.UseVisualStyleBackColor = true;
            SetFont(mBtnInstall, 18);
            mBtnInstall.ForeColor = Color.White;
            // Install leads to StartInstallation, which switches to the progress screen and starts
            // the worker.
            mBtnInstall.Click += new System.EventHandler(StartInstallation);
            mBtnInstall.AutoSize = false;
            mBtnInstall.BackgroundImage = Image.FromFile("button.png");
            mBtnInstall.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnInstall.FlatStyle = FlatStyle.Flat;
            mBtnInstall.FlatAppearance.BorderSize = 0;
            mBtnInstall.MouseEnter += new EventHandler(InstallBtnMouseEnter);
            mBtnInstall.MouseLeave += new EventHandler(InstallBtnMouseLeave);
            mBtnInstall.Cursor = ActuallyLoadCursor("Cursor.cur");

            mMarketPanel.Controls.Add(mLblMarketDesc);
            mMarketPanel.Controls.Add(mLblAppStoreAccess);
            mMarketPanel.Controls.Add(mPbChkAppStoreAccess);
            mMarketPanel.Controls.Add(mPbChkAppComm);
            mMarketPanel.Controls.Add(mLblAppComm);
            mMarketPanel.Controls.Add(mBtnInstall);
            mMarketPanel.Controls.Add(mBtnGoBack);
            #endregion

            #region Panel4
            mInstallPanel = new Panel();
            mInstallPanel.Location = new Point(0, 0);
            mInstallPanel.Size = new Size(formWidth, formHeight);
            mInstallPanel.BackColor = Color.White;
            mInstallPanel.Visible = false;

            mLblInstalling = new Label();
            string installingBS = Strings.GetLocalizedString("INSTALLINGBRILALIX");
            mLblInstalling.Text = installingBS;
            mLblInstalling.ForeColor = Color.FromArgb(80, 80, 94);
            mLblInstalling.AutoSize = false;
            mLblInstalling.Left = 0;
            mLblInstalling.Width = formWidth;
            mLblInstalling.Height = RearrangePixel(70);
            mLblInstalling.Top = mPbLogo.Bottom + RearrangePixel(10);
            mLblInstalling.TextAlign = ContentAlignment.MiddleCenter;
            mLblInstalling.Dock = DockStyle.None;
            SetFont(mLblInstalling, 40);

            mPbMainImage = new PictureBox();
            mPbMainImage.BackgroundImage = Image.FromFile("mainImage.png");
            mPbMainImage.BackgroundImageLayout = ImageLayout.Stretch;
            mPbMainImage.Size = new Size(RearrangePixel(324),
                                                RearrangePixel(182));
            mPbMainImage.Location = new Point(formWidth / 2 - mPbMainImage.Width / 2,
                                                mLblInstalling.Bottom + RearrangePixel(20));

            mProgressBar = new ProgressBar();
            // Value 0 is already within the default range, so setting it before Minimum and
            // Maximum does not throw. The 0–100 range is the range of ReportProgress percentages.
            mProgressBar.Value = 0;
            mProgressBar.Minimum = 0;
            mProgressBar.Maximum = 100;
            mProgressBar.Width = formWidth - RearrangePixel(60);
            mProgressBar.Height = RearrangePixel(20);
            mProgressBar.Visible = true;
            mProgressBar.Enabled = false;
            // The bar is centred with 30 scaled pixels of margin on each side and sits 60 scaled
            // pixels above the bottom. The status label sits 30 pixels above it.
            mProgressBar.Location = new Point((formWidth - mProgressBar.Width) / 2, formHeight - RearrangePixel(60));

            mLblInstallProgress = new Label();
            mLblInstallProgress.Location = new Point(mProgressBar.Left, mProgressBar.Top - RearrangePixel(30));
            // Initial status text. The first progress report replaces it with a localized stage
            // name.
            mLblInstallProgress.Text = Strings.GetLocalizedString("BrilaLixDownMan");
            mLblInstallProgress.AutoSize = true;
            mLblInstallProgress.Visible = true;
            SetFont(mLblInstallProgress, 14);

            mInstallPanel.Controls.Add(mLblInstalling);
            mInstallPanel.Controls.Add(mPbMainImage);
            mInstallPanel.Controls.Add(mLblInstallProgress);
            mInstallPanel.Controls.Add(mProgressBar);

            #endregion

            #region Panel5
            // The children of this panel are created further down, after the failure panel.
            mInstallCompletedPanel = new Panel();
            mInstallCompletedPanel.Location = new Point(0, 0);
            mInstallCompletedPanel.Size = new Size(formWidth, formHeight);
            mInstallCompletedPanel.BackColor = Color.White;
            mInstallCompletedPanel.Visible = false;
            #endregion
            #region Panel6
            mInstallFailedPanel = new Panel();
            mInstallFailedPanel.Location = new Point(0, 0);
            mInstallFailedPanel.Size = new Size(formWidth, formHeight);
            mInstallFailedPanel.BackColor = Color.White;
            mInstallFailedPanel.Visible = false;


            mInstallFailedPicture = new PictureBox();
            // The stock system error icon is used, so the failure screen does not depend on an
            // image file.
            mInstallFailedPicture.BackgroundImage = SystemIcons.Error.ToBitmap();
            mInstallFailedPicture.BackgroundImageLayout = ImageLayout.Stretch;
            mInstallFailedPicture.Size = new Size(RearrangePixel(61),
                                                   RearrangePixel(54));
            // Positioned against the panel's size, which equals the client size, with the icon
            // centred and 130 scaled pixels above the middle.
            mInstallFailedPicture.Location = new Point(mInstallFailedPanel.Width / 2 - mInstallFailedPicture.Width / 2,
                                        mInstallFailedPanel.Height / 2 - RearrangePixel(130));

            mInstallFailedTitle = new Label();
            mInstallFailedTitle.Text = Strings.GetLocalizedString("InstallFailed");
            mInstallFailedTitle.ForeColor = Color.FromArgb(80, 80, 94);
            mInstallFailedTitle.AutoSize = false;
            mInstallFailedTitle.Left = 0;
            mInstallFailedTitle.Width = formWidth;
            mInstallFailedTitle.Height = RearrangePixel(55);
            mInstallFailedTitle.Top = mInstallFailedPicture.Bottom + RearrangePixel(10);
            mInstallFailedTitle.TextAlign = ContentAlignment.MiddleCenter;
            mInstallFailedTitle.Dock = DockStyle.None;
            SetFont(mInstallFailedTitle, 40);

            mInstallFailedMessage = new Label();
            // Resource strings store line breaks as a backslash followed by n. Replace turns them
            // into real newlines, and then the installer log path is appended so the user can find
            // it.
            mInstallFailedMessage.Text = Strings.GetLocalizedString("INSTALL_FAILED_MESSAGE").Replace("\\n", "\n")
                                         + " " + installerProperties.LogFilePath;
            SetFont(mInstallFailedMessage, 14);
            mInstallFailedMessage.ForeColor = Color.FromArgb(80, 80, 94);
            mInstallFailedMessage.AutoSize = false;
            mInstallFailedMessage.Left = 0;
            mInstallFailedMessage.Top = mInstallFailedTitle.Bottom;
            mInstallFailedMessage.Width = formWidth;
            mInstallFailedMessage.Height = RearrangePixel(120);
            mInstallFailedMessage.Dock = DockStyle.None;
            mInstallFailedMessage.TextAlign = ContentAlignment.MiddleCenter;


            #endregion

            #region Panel5
            // Completion screen contents use the same layout as the progress screen, so the swap
            // looks like only the heading and controls changed.
            mLblInstalled = new Label();
            mLblInstalled.Text = Strings.GetLocalizedString("InstallCompleted");
            mLblInstalled.ForeColor = Color.FromArgb(80, 80, 94);
            mLblInstalled.AutoSize = false;
            mLblInstalled.Left = 0;
            mLblInstalled.Width = formWidth;
            mLblInstalled.Height = RearrangePixel(70);
            mLblInstalled.Top = mPbLogo.Bottom + RearrangePixel(10);
            mLblInstalled.TextAlign = ContentAlignment.MiddleCenter;
            mLblInstalled.Dock = DockStyle.None;
            SetFont(mLblInstalled, 40);

            mPbMainImageInstalled = new PictureBox();
            mPbMainImageInstalled.BackgroundImage = Image.FromFile("mainImage.png");
            mPbMainImageInstalled.BackgroundImageLayout = ImageLayout.Stretch;
            mPbMainImageInstalled.Size = new Size(RearrangePixel(324),
                                                RearrangePixel(182));
            mPbMainImageInstalled.Location = new Point(formWidth / 2 - mPbMainImage.Width / 2,
                                                mLblInstalled.Bottom + RearrangePixel(20));

            mPbChkLaunchBrilalix = new PictureBox();
            mPbChkLaunchBrilalix.BackgroundImage = Image.FromFile("checked.png");
            mPbChkLaunchBrilalix.BackgroundImageLayout = ImageLayout.Stretch;
            mPbChkLaunchBrilalix.Size = new Size(RearrangePixel(26),
                                                        RearrangePixel(20));
            // The launch toggle and its label sit at the bottom left, 70 scaled pixels above the
            // bottom edge.
            mPbChkLaunchBrilalix.Location = new Point(RearrangePixel(50),
                                                        formHeight - RearrangePixel(70));
            mPbChkLaunchBrilalix.Click += new System.EventHandler(LaunchBrilalixChkClicked);

            mLblLaunchBrilalix = new Label();
            mLblLaunchBrilalix.Location = new Point(mPbChkLaunchBrilalix.Right + RearrangePixel(5),
                                                    formHeight - RearrangePixel(70));
            mLblLaunchBrilalix.Text = Strings.GetLocalizedString("StartBrilaLix");
            mLblLaunchBrilalix.AutoSize = true;
            mLblLaunchBrilalix.Visible = true;
            SetFont(mLblLaunchBrilalix, 15);

            mBtnExit = new Button();
            mBtnExit.Size = new Size(RearrangePixel(137),
                                        RearrangePixel(38));
            // Finish sits at the bottom right. ShowInstallationFailedScreen moves this same button
            // onto the failure panel.
            mBtnExit.Location = new Point(formWidth - mBtnExit.Width - RearrangePixel(50),
                                            formHeight - RearrangePixel(80));
            mBtnExit.Text = "&" + Strings.GetLocalizedString("Finish");
            mBtnExit.UseVisualStyleBackColor = true;
            SetFont(mBtnExit, 16);
            mBtnExit.ForeColor = Color.White;
            mBtnExit.Click += new System.EventHandler(ExitInstaller);
            mBtnExit.AutoSize = false;
            mBtnExit.BackgroundImage = Image.FromFile("button.png");
            mBtnExit.BackgroundImageLayout = ImageLayout.Stretch;
            mBtnExit.FlatStyle = FlatStyle.Flat;
            mBtnExit.FlatAppearance.BorderSize = 0;
            mBtnExit.MouseEnter += new EventHandler(ExitBtnMouseEnter);
            mBtnExit.MouseLeave += new EventHandler(ExitBtnMouseLeave);
            mBtnExit.Cursor = ActuallyLoadCursor("Cursor.cur");

            mInstallCompletedPanel.Controls.Add(mLblInstalled);
            mInstallCompletedPanel.Controls.Add(mPbMainImageInstalled);
            mInstallCompletedPanel.Controls.Add(mPbChkLaunchBrilalix);
            mInstallCompletedPanel.Controls.Add(mLblLaunchBrilalix);
            mInstallCompletedPanel.Controls.Add(mBtnExit);
            #endregion

            // The order of adding sets the z-order: controls added earlier sit on top. So the
            // directory panel covers the market panel when both are visible.
            this.Controls.Add(mEulaPanel);
            this.Controls.Add(mInstallDirPanel);
            this.Controls.Add(mMarketPanel);
            this.Controls.Add(mInstallPanel);
            this.Controls.Add(mInstallCompletedPanel);
            this.Controls.Add(mInstallFailedPanel);
        }
        
        /// <summary>
        /// Hover look: the hover background and the accent text colour.
        /// </summary>
        private void TermsNextBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnTermsNext.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnTermsNext.ForeColor = Color.FromArgb(132, 210, 228);
        }

        /// <summary>
        /// Restores the normal background and white text, and resets the form cursor.
        /// </summary>
        private void TermsNextBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnTermsNext.BackgroundImage = Image.FromFile("button.png");
            this.Cursor = Cursors.Default;
            mBtnTermsNext.ForeColor = Color.White;
        }

        /// <summary>
        /// Same hover swap as on the first screen's Next button, applied to the directory screen's
        /// Next.
        /// </summary>
        private void BrowseNextBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnBrowseNext.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnBrowseNext.ForeColor = Color.FromArgb(132, 210, 228);
        }

        /// <summary>
        /// Restores the normal look of the directory screen's Next button.
        /// </summary>
        private void BrowseNextBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnBrowseNext.BackgroundImage = Image.FromFile("button.png");
            this.Cursor = Cursors.Default;
            mBtnBrowseNext.ForeColor = Color.White;
        }

        /// <summary>
        /// Hover look for Finish. It also applies when Finish is shown on the failure panel, since
        /// it is the same control.
        /// </summary>
        private void ExitBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnExit.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnExit.ForeColor = Color.FromArgb(132, 210, 228);
        }

        /// <summary>
        /// Restores the normal look of the Finish button.
        /// </summary>
        private void ExitBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnExit.BackgroundImage = Image.FromFile("button.png");
            this.Cursor = Cursors.Default;
            mBtnExit.ForeColor = Color.White;
        }

        /// <summary>
        /// Hover look for the Install button.
        /// </summary>
        private void InstallBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnInstall.BackgroundImage = Image.FromFile("buttonHover.png");
            mBtnInstall.ForeColor = Color.FromArgb(132, 210, 228);
        }

        /// <summary>
        /// Restores the normal look of the Install button.
        /// </summary>
        private void InstallBtnMouseLeave(object sender, EventArgs e)
        {
            mBtnInstall.BackgroundImage = Image.FromFile("button.png");
            this.Cursor = Cursors.Default;
            mBtnInstall.ForeColor = Color.White;
        }

        /// <summary>
        /// Flips the static flag and shows the matching image. Only the flag and the image change
        /// here; installerProperties is not touched.
        /// </summary>
        private void AppStoreAccessChkClicked(object sender, EventArgs e)
        {
            if (sChkAppStoreStatus)
            {
                sChkAppStoreStatus = false;
                mPbChkAppStoreAccess.BackgroundImage = Image.FromFile("unchecked.png");
            }
            else
            {
                sChkAppStoreStatus = true;
                mPbChkAppStoreAccess.BackgroundImage = Image.FromFile("checked.png");
            }
        }

        /// <summary>
        /// Flips the launch choice that ExitInstaller reads when Finish is pressed.
        /// </summary>
        private void LaunchBrilalixChkClicked(object sender, EventArgs e)
        {
            if (sChkLaunchBrilalix)
            {
                sChkLaunchBrilalix = false;
                mPbChkLaunchBrilalix.BackgroundImage = Image.FromFile("unchecked.png");
            }
            else
            {
                sChkLaunchBrilalix = true;
                mPbChkLaunchBrilalix.BackgroundImage = Image.FromFile("checked.png");
            }
        }

        /// <summary>
        /// Font sizes are in pixels and scaled by RearrangePixel: 18 at a multiplier of 1.5 gives a
        /// 27-pixel font. If the custom family is null or cannot build a font, the catch builds the
        /// same size from the control's current font name.
        /// </summary>
        private void SetFont(Control control, int pixelSize)
        {
            try
            {
                control.Font = new Font(sFontName, RearrangePixel(pixelSize), FontStyle.Regular,
                    GraphicsUnit.Pixel, 0);
            }
            catch
            {
                control.Font = new Font(control.Font.Name, RearrangePixel(pixelSize), FontStyle.Regular,
                    GraphicsUnit.Pixel, 0);
            }
        }

        /// <summary>
        /// Unlike the app store toggle, this one writes the choice into installerProperties.AppComm
        /// as well as into the static flag.
        /// </summary>
        private void AppCommChkClicked(object sender, EventArgs e)
        {
            if (sChkAppCommStatus)
            {
                sChkAppCommStatus = false;
                installerProperties.AppComm = false;
                mPbChkAppComm.BackgroundImage = Image.FromFile("unchecked.png");
            }
            else
            {
                sChkAppCommStatus = true;
                installerProperties.AppComm = true;
                mPbChkAppComm.BackgroundImage = Image.FromFile("checked.png");
            }
        }

        /// <summary>
        /// Browse has no background image, so hover only darkens the text colour.
        /// </summary>
        private void BrowseBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnBrowse.ForeColor = Color.FromArgb(102, 183, 216);
        }

        /// <summary>
        /// Restores Browse's normal text colour and the default cursor.
        /// </summary>
        private void BrowseBtnMouseLeave(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Default;
            mBtnBrowse.ForeColor = Color.FromArgb(132, 210, 228);
        }

        /// <summary>
        /// Closing does not finish normally: SleepAndExit hides the form and ends the process with
        /// -2. DisableCloseButton only greys out the X; it does not remove this handler.
        /// </summary>
        private void ClosingForm(object o, FormClosingEventArgs e)
        {
            SleepAndExit(-2);
        }

        /// <summary>
        /// The link's LinkData string is passed to Process.Start, which opens it with the shell's
        /// default handler.
        /// </summary>
        private void HandleLinkClick(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Logger.Info("HandleLinkClick");
            var target = e.Link.LinkData as string;
            Process.Start(target);
        }

        /// <summary>
        /// On OK, the chosen folder becomes commonAppData and the data folder becomes its Brilalix
        /// subfolder; for example, a chosen D:\Games gives D:\Games\Brilalix. If that equals
        /// InstallDir, ignoring case, a warning is shown and the default is restored. Cancel also
        /// restores the default, dropping any earlier choice.
        /// </summary>
        private void SetDataDirectory(object sender, EventArgs e)
        {
            Logger.Info("SetDataDirectory");
            FolderBrowserDialog folderDlg = new FolderBrowserDialog();
            folderDlg.ShowNewFolderButton = true;
            folderDlg.Description = "Select the Directory where you want to store data. (Minimum 1 GB)";
            folderDlg.RootFolder = Environment.SpecialFolder.MyComputer;
            DialogResult dr = folderDlg.ShowDialog();
            if (dr.Equals(System.Windows.Forms.DialogResult.OK))
            {
                commonAppData = folderDlg.SelectedPath;
                installerProperties.DataDir = System.IO.Path.Combine(commonAppData, "Brilalix");
                if (installerProperties.InstallDir.Equals(installerProperties.DataDir, StringComparison.InvariantCultureIgnoreCase))
                {
                    MessageBox.Show(Strings.GetLocalizedString("PermissionDeniedPrompt"),
                        Strings.GetLocalizedString("PermissionDeniedText"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    installerProperties.DataDir = System.IO.Path.Combine(commonAppData, "Brilalix");
                }
            }
            else
            {
                commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                installerProperties.DataDir = System.IO.Path.Combine(commonAppData, "Brilalix");
            }
            // The box shows the parent folder, not the Brilalix subfolder. The permission label is
            // hidden because the new folder has not been checked yet.
            mTextBoxSelectedLocation.Text = commonAppData;
            mLblPermissionDenied.Visible = false;
        }

        /// <summary>
        /// Starts BrilaLix.exe from the install folder and ends the installer with code 0.
        /// ShowInstallationFailedScreen clears sChkLaunchBrilalix, so a failed install does not
        /// come this way.
        /// </summary>
        private void LaunchBrilaLix()
        {
            Logger.Info("Launching BrilaLix");
            string exePath = System.IO.Path.Combine(installerProperties.InstallDir, "BrilaLix.exe");
            Logger.Info("BrilaLix path is {0}", exePath);
            Process.Start(exePath);
            Environment.Exit(0);
        }

        /// <summary>
        /// Finish either launches the product or exits with the stored result, which keeps the
        /// failure code as the process exit code.
        /// </summary>
        private void ExitInstaller(object sender, EventArgs e)
        {
            if (sChkLaunchBrilalix)
            {
                LaunchBrilaLix();
            }
            else
            {
                Logger.Info("Not starting brilalix");
                SleepAndExit(result);
            }
        }

        /// <summary>
        /// Serves both the first screen's Next button and Go Back. If BrilaLix is already
        /// installed, the directory screen is skipped: the data folder comes from the registry and
        /// the market panel opens, with Go Back hidden. Otherwise the logo moves to the directory
        /// panel, which covers the market panel because of the z-order.
        /// </summary>
        private void ShowDirectorySelectionScreen(object sender, EventArgs e)
        {
            Logger.Info("ShowDirectorySelectionScreen");
            mEulaPanel.Visible = false;
            mEulaPanel.Controls.Remove(mPbLogo);
            mLblPermissionDenied.Visible = false;
            if (Utils.IsBrilaLixInstalled())
            {
                // Upgrade scenario.
                commonAppData = RegistryManager.Instance.DataDir;
                mMarketPanel.Controls.Add(mPbLogo);
                mMarketPanel.Visible = true;
                mBtnGoBack.Visible = false;
            }
            else
            {
                mInstallDirPanel.Controls.Add(mPbLogo);
                mInstallDirPanel.Visible = true;
            }
        }

        private void ShowMarketChecksScreen(object sender, EventArgs e)
        {
            Logger.Info("ShowMarketChecksScreen");
            // The write check runs on the parent folder held in commonAppData, not on the Brilalix
            // subfolder beneath it. On failure the user stays on this screen and the error label
            // is shown.
            if (!Utils.CheckWritePermissionForFolder(commonAppData))
            {
                mLblPermissionDenied.Visible = true;
                return;
            }
            mInstallDirPanel.Visible = false;
            // The logo is taken off the directory panel before being added to the market panel,
            // keeping it on the visible screen.
            mInstallDirPanel.Controls.Remove(mPbLogo);
            mMarketPanel.Controls.Add(mPbLogo);
            mMarketPanel.Visible = true;
            if (!Utils.IsBrilaLixInstalled())
            {
                mBtnGoBack.Visible = true;
            }
        }

        /// <summary>
        /// Hands the logo to the progress panel and hides the market panel. StartInstallation calls
        /// this before hiding the other panels.
        /// </summary>
        private void ShowInstallationScreen()
        {
            mMarketPanel.Visible = false;
            mMarketPanel.Controls.Remove(mPbLogo);
            mInstallPanel.Controls.Add(mPbLogo);
            mInstallPanel.Visible = true;
        }

        /// <summary>
        /// Moves both the logo and the progress screen's main image onto the success panel before
        /// showing it.
        /// </summary>
        private void ShowInstallationCompletedScreen()
        {
            mInstallPanel.Visible = false;
            mInstallPanel.Controls.Remove(mPbMainImage);
            mInstallPanel.Controls.Remove(mPbLogo);
            mInstallCompletedPanel.Controls.Add(mPbMainImage);
            mInstallCompletedPanel.Controls.Add(mPbLogo);
            mInstallCompletedPanel.Visible = true;
        }

        /// <summary>
        /// Every earlier panel is hidden and disabled so no input reaches it, and the close button
        /// is greyed before the worker starts. The Install button is hidden, so RunWorkerAsync
        /// cannot be called a second time, which would throw while the worker is busy.
        /// </summary>
        private void StartInstallation(object sender, EventArgs e)
        {
            Logger.Info("Starting installation...");
            ShowInstallationScreen();
            mInstallDirPanel.Visible = false;
            mInstallDirPanel.Enabled = false;
            mMarketPanel.Visible = false;
            mMarketPanel.Enabled = false;
            mProgressBar.Visible = true;
            mProgressBar.Enabled = true;
            mLblInstallProgress.Visible = true;
            mLblInstallProgress.Enabled = true;
            mEulaPanel.Visible = false;
            mEulaPanel.Enabled = false;
            DisableCloseButton();
            bwInstallProduct.RunWorkerAsync();
        }

        #region Enable Disable Close Button
        /// <summary>
        /// Adds the CS_NOCLOSE class style (0x200) to the window class through SetClassLong at
        /// index GCL_STYLE, which greys out the title-bar close button. The new style is the form's
        /// own CreateParams class style plus that bit.
        /// </summary>
        private void DisableCloseButton()
        {
            Logger.Info("DisableCloseButton Start");
            HandleRef hWnd = new HandleRef(null, this.Handle);
            CreateParams p = this.CreateParams;
            p.ClassStyle = p.ClassStyle | CP_NOCLOSE_BUTTON;
            IntPtr ptr = new IntPtr(p.ClassStyle);
            SetClassLong(hWnd, GCL_STYLE, ptr);
        }

        /// <summary>
        /// Writes the CreateParams class style back without CS_NOCLOSE, restoring the close button.
        /// The completion handler calls this in UI mode.
        /// </summary>
        private void EnableCloseButton()
        {
            Logger.Info("EnableCloseButton Start");
            HandleRef hWnd = new HandleRef(null, this.Handle);
            CreateParams p = this.CreateParams;
            IntPtr ptr = new IntPtr(p.ClassStyle);
            SetClassLong(hWnd, GCL_STYLE, ptr);
        }
        /// <summary>
        /// Passes the value as 32 bits to the user32 SetClassLong entry point and wraps the
        /// returned previous value in an IntPtr.
        /// </summary>
        private IntPtr SetClassLong(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            return new IntPtr((long)SetClassLongPtr32(hWnd, nIndex, (uint)dwNewLong.ToInt32()));
        }
        #endregion

        #region Posting and Tracking Install Events
        /// <summary>
        /// WorkerReportsProgress must be true, or the ReportProgress calls in
        /// BWInstallProductDoWork throw. ProgressChanged and RunWorkerCompleted are raised through
        /// the synchronization context captured by RunWorkerAsync. In UI mode that is the form's
        /// thread, which lets those handlers touch controls.
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            bwInstallProduct = new BackgroundWorker();
            bwInstallProduct.DoWork += new DoWorkEventHandler(BWInstallProductDoWork);
            bwInstallProduct.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BWInstallProductRunWorkerCompleted);
            bwInstallProduct.ProgressChanged += new ProgressChangedEventHandler(BWInstallProductProgressChanged);
            bwInstallProduct.WorkerReportsProgress = true;
        }

        /// <summary>
        /// The stage enum value is the percentage and its name is the user state. The name doubles
        /// as the localization key for the status label, so the stage enum values must stay within
        /// the bar's 0–100 range.
        /// </summary>
        private void BWInstallProductProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                Logger.Info("Updating progress with data {0} and {1}", e.ProgressPercentage, e.UserState.ToString());
                mLblInstallProgress.Text = Strings.GetLocalizedString((string)e.UserState);
                mProgressBar.Value = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Copies the installer log into the registered log folder, overwriting an existing
        /// engineinstaller.log. A failed copy is only logged and does not affect the result.
        /// </summary>
        private void CopyLogFileToLogDir()
        {
            Logger.Info("CopyLogFileToLogDir start");
            try
            {
                string fileName = System.IO.Path.Combine(RegistryManager.Instance.LogDir, "engineinstaller.log");
                File.Copy(installerProperties.LogFilePath, fileName, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception when copying isntaller logs in log dir ex :{0}", ex.ToString());
            }
            Logger.Info("CopyLogFileToLogDir end");
        }

        /// <summary>
        /// e.Error is set when DoWork threw. That branch reports the failure, hides the form in UI
        /// mode and exits with BS_UNHANDLED_THREAD_EXCEPTION, so the code below runs only when the
        /// worker returned normally.
        /// </summary>
        private void BWInstallProductRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Logger.Error("Got exception in background worker:{0}", e.Error.ToString());
                InstallationalStats.ReportFailure((int)InstallerCodes.BS_UNHANDLED_THREAD_EXCEPTION, installerProperties, vmName);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    HideInstallerForm();
                    MessageBox.Show("Failed to install BrilaLix. error: " + e.Error.Message);
                }
                Environment.Exit((int)InstallerCodes.BS_UNHANDLED_THREAD_EXCEPTION);
            }
            if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
            {
                // The close button was greyed in StartInstallation. It is restored before either
                // result screen appears.
                EnableCloseButton();
            }
            if (result == 0)
            {
                // On success the log copy happens first, then the ID key. A failure in
                // SetGenerateIDKey is logged and does not turn the install into a failure.
                CopyLogFileToLogDir();
                try
                {
                    SetGenerateIDKey();
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception in SetGenerateIDKey: " + ex.ToString());
                }
                Logger.Info("Installation successfully completed");
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    ShowInstallationCompletedScreen();
                }
                else
                {
                    // In silent mode there is no success screen: the app player may be launched,
                    // and then the process exits with result, which is 0 here.
                    if (installerProperties.IsLaunchAppPlayerOnInstallation)
                    {
                        InstallerUtils.InstallerUtils.LaunchAppPlayer();
                        Logger.Info("Exiting installer with return code {0}", result);
                        Environment.Exit(result);
                    }
                    else
                    {
                        Logger.Info("Exiting installer with return code {0}", result);
                        Environment.Exit(result);
                    }
                }
            }
            else
            {
                // A pre-install failure exits at once, even in UI mode, skipping the failure
                // screen. In UI mode the worker has already shown that check's message box.
                if (installerProperties.PreInstallCheckResults != 0)
                {
                    Logger.Info("Pre-install checks failed");
                    Environment.Exit(result);
                }
                Logger.Error("Installation returned with error {0}", result);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    ShowInstallationFailedScreen(result);
                }
                else
                {
                    Environment.Exit(result);
                }
            }
        }

        /// <summary>
        /// Closes the mutex handle, then hides and disables the form without ending the process.
        /// The completion handler calls it before showing its error box.
        /// </summary>
        public static void HideInstallerForm()
        {
            Logger.Info("HideInstallationForm start");
            if (sInstallerLock != null)
            {
                sInstallerLock.Close();
                sInstallerLock = null;
            }

            if (null != sThisForm)
            {
                {
                    sThisForm.Visible = false;
                    sThisForm.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Maps the GenerateID flag to UpdatedVersion 1 or 0 for the vmName entry. The completion
        /// handler catches and logs anything this throws.
        /// </summary>
        private void SetGenerateIDKey()
        {
            if (installerProperties.GenerateID)
            {
                RegistryManager.Instance.mVmKeys[vmName].UpdatedVersion = 1;
            }
            else
            {
                RegistryManager.Instance.mVmKeys[vmName].UpdatedVersion = 0;
            }
        }

        /// <summary>
        /// Asks the cloud host's installerconfig endpoint, tagged with the installer exe name. When
        /// the JSON success field reads "true" (ignoring case), it stores the returned url with
        /// lang set to the current culture; for example, culture en-US gives url?lang=en-US. Any
        /// exception is logged and the registry is left as it was.
        /// </summary>
        private void SetWelcomePage()
        {
            try
            {
                string url = string.Format("{0}/api/installerconfig?tag={1}", installerProperties.CloudHost,
                    installerProperties.InstallerExeName);

                string response = BrilaLix.renviNo.Common.HTTP.Client.Get(url, null, false, vmName);
                Logger.Info("Response string from cloud : " + response);
                JSonReader reader = new JSonReader();
                IJSonObject responseObject = reader.ReadAsJSonObject(response);
                string successString = responseObject["success"].StringValue.Trim();
                if (String.Compare(successString, "true", true) == 0)
                {
                    string welcomeUrl = responseObject["url"].StringValue.Trim();
                    string cultureName = Thread.CurrentThread.CurrentCulture.Name;
                    welcomeUrl = string.Format("{0}?lang={1}", welcomeUrl, cultureName);
                    RegistryManager.Instance.WelcomePageUrl = welcomeUrl;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occured. Err " + ex.ToString());
            }
        }

        private void UpdateInstallationFailureTextIfNeeded(int result)
        {
            if (installerProperties.IsUpgradeScenario)
            {
                Logger.Info("Showing Upgrade failed message");
                mInstallFailedTitle.Text = Strings.GetLocalizedString("UPGRADE_FAILED");
                // The rollback-failure bit is tested on the magnitude, so the sign does not
                // matter. For example, -65541 gives abs 65541, and 65541 & 0x10000 is nonzero, so
                // the rollback-failed message is chosen. -5 gives 5 & 0x10000 = 0, which means the
                // rollback succeeded.
                bool isRollBackSuccess = (Math.Abs(result) & MARK_ROLLBACK_FAILURE) == 0 ? true : false;
                Logger.Info("isRollBackSuccess value: {0}", isRollBackSuccess);
                if (isRollBackSuccess)
                {
                    mInstallFailedMessage.Text = Strings.GetLocalizedString("UPGRADE_FAILED_MESSAGE")
                                         .Replace("\\n", "\n") + " " + installerProperties.LogFilePath;
                }
                else
                {
                    mInstallFailedMessage.Text = Strings.GetLocalizedString("ROLLBACK_FAILED_MESSAGE")
                                         .Replace("\\n", "\n") + " " + installerProperties.LogFilePath;
                }

            }
            // The numeric code is appended for fresh installs and upgrades alike.
            mInstallFailedMessage.Text += "\nError Code:" + result;
        }

        /// <summary>
        /// The Finish button moves from the success panel to the failure panel. Clearing
        /// sChkLaunchBrilalix makes Finish exit with result instead of launching the product.
        /// </summary>
        private void ShowInstallationFailedScreen(int result)
        {
            UpdateInstallationFailureTextIfNeeded(result);
            mInstallPanel.Visible = false;
            mInstallCompletedPanel.Visible = false;
            mInstallCompletedPanel.Controls.Remove(mBtnExit);
            sChkLaunchBrilalix = false;
            mInstallFailedPanel.Controls.Add(mInstallFailedTitle);
            mInstallFailedPanel.Controls.Add(mInstallFailedMessage);
            mInstallFailedPanel.Controls.Add(mInstallFailedPicture);
            mInstallFailedPanel.Controls.Add(mBtnExit);
            mInstallFailedPanel.Visible = true;
        }

        /// <summary>
        /// Runs on the worker thread and leaves its outcome in result. The steps run in order:
        /// start stats, pre-install checks, the service deletion check, system info stats, backup
        /// on upgrade, recover-mode uninstall, the dummy rollback override, deployment, backup
        /// cleanup, rollback and final stats. The early returns happen before anything is changed
        /// on disk.
        /// </summary>
        private void BWInstallProductDoWork(object sender, DoWorkEventArgs e)
        {
            if (Oem.Instance.IsSendInstallationStats)
            {
                string installType = InstallerUtils.InstallerUtils.GetInstallType(installerProperties);
                InstallationalStats.SendInstallEventAsync(installType,
                    InstallStatus.STARTED.ToString(), installerProperties, vmName);
            }
            // Pre-Install Checks
            bwInstallProduct.ReportProgress((int)InstallerStages.PRE_INSTALL_CHECKS, InstallerStages.PRE_INSTALL_CHECKS.ToString());
            // Checks run against the install and data folders chosen so far. A nonzero result is
            // an InstallerCodes value. Its enum name is the localization key for the message box
            // below, and it is stored so the completion handler can tell a pre-check failure
            // apart.
            PreInstallChecks preInstallChecks = new PreInstallChecks(installerProperties, 
                installerProperties.InstallDir, installerProperties.DataDir);
            int results = preInstallChecks.PerformPreInstallChecks();
            Logger.Info("The Pre-Install check results are {0}", results);
            installerProperties.PreInstallCheckResults = results;
            if (results != 0)
            {
                Logger.Info("PreInstall Checks Failed");
                InstallationalStats.ReportFailure(results, installerProperties, vmName);
                if (Oem.Instance.IsShowUIDuringInstallationUninstallation)
                {
                    string precheckErrorCode = Strings.GetLocalizedString(
                        Enum.GetName(typeof(InstallerCodes), results));
                    MessageBox.Show(precheckErrorCode,
                        "BrilaLix PreInstall Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                result = results;
                return;
            }
            // A nonzero value stops the install before backup or deployment. The failure is
            // reported with the fixed BS_SERVICE_MARKED_FOR_DELETION code, while result keeps the
            // returned value.
            result = InstallerUtils.BrilalixServices.CheckForBrilaLixServicesMarkForDeletion();
            if (result != 0)
            {
                InstallationalStats.ReportFailure((int)InstallerCodes.BS_SERVICE_MARKED_FOR_DELETION, installerProperties, vmName);
                return;
            }
            if (Oem.Instance.IsSendInstallationStats)
            {
                InstallerUtils.InstallerUtils.PrepareAndSendSystemInfoStats(installerProperties);
            }

            // Create Back-up
            if (installerProperties.IsUpgradeScenario)
            {
                Logger.Info("This is upgrade scenario, We will First try to back up data");
                // Trailing backslashes are trimmed, so ".old" is appended to the folder name
                // rather than added as a child. For example, C:\Program Files\BrilaLix\ becomes
                // C:\Program Files\BrilaLix.old.
                installerProperties.BackupInstallDir = string.Format("{0}.old", installerProperties.InstallDir.TrimEnd('\\'));
                installerProperties.BackupDataDir = string.Format("{0}.old", installerProperties.DataDir.TrimEnd('\\'));
                CreateBackup createBackUp = new CreateBackup(bwInstallProduct, installerProperties);
                // A nonzero backup result skips deployment and goes straight to rollback.
                result = createBackUp.CreateProductBackUp();
            }
            // The recover-mode uninstall does not change result. The log line prints whatever
            // value result already holds.
            if (installerProperties.IsRecoverMode)
            {
                Logger.Info("Start of recoverMode");
                InstallerUtils.InstallerUtils.UninstallPreviousVersion();
                Logger.Info("The result of recovermode uninstallation is {0}", result);
            }
            // Forces a nonzero code, so deployment is skipped and the rollback branch runs.
            if (installerProperties.IsDummyRollBackScenario)
            {
                result = (int)InstallerCodes.BS_DUMMY_ROLL_BACK;
            }

            // Actual Deployment
            if (result == 0)
            {
                // Deployment runs only while result is still 0 after backup and the overrides.
                // DeployProduct gets the worker so it can report its own progress.
                bwInstallProduct.ReportProgress((int)InstallerStages.COPY_BRILALIX_FILES_FOLDERS, InstallerStages.COPY_BRILALIX_FILES_FOLDERS.ToString());
                DeployProduct deployProduct = new DeployProduct(bwInstallProduct, installerProperties);
                result = deployProduct.StartDeployment();
            }
            else
            {
                Logger.Error("Create Back up for upgrade result is {0}, rolling back changes if any", result);
            }

            // The forced-rollback flag is read whatever the result, so it can undo a deployment
            // that succeeded.
            bool isForcedRollback = CheckForcedRollback();
            Logger.Info("Is Rollback Forced : " + isForcedRollback);
            // Backups are deleted only after a successful upgrade with no forced rollback, because
            // RollBackUpgrade needs them.
            if (installerProperties.IsUpgradeScenario && result == 0 && !isForcedRollback)
            {
                Logger.Info("Deleting backup directories");
                InstallerUtils.InstallerUtils.DeleteBackUpPostUpgrade(installerProperties.BackupInstallDir,
                    installerProperties.BackupDataDir, RegistryManager.Instance.BaseKeyPath);
            }
            // Rollback
            if ((result != 0) || isForcedRollback)
            {
                // Guest and host info is collected before rollback starts, so it reflects the
                // failed state.
                InstallationalStats.CollectGuestAndHostInfo(installerProperties, "error", false);
                RollBack rollBack = new RollBack(bwInstallProduct, installerProperties);
                if (installerProperties.IsUpgradeScenario)
                {
                    if (rollBack.RollBackUpgrade())
                    {
                        Logger.Info("rollback upgrade is successful");
                    }
                    else
                    {
                        Logger.Info("rollback upgrade failed, marking the result in exit code");
                        Logger.Info("take backup of data and do roll back fresh install");
                        BSData cda = new BSData();
                        // If the upgrade rollback fails, the user data is saved first, then a
                        // fresh-install rollback cleans the system. The second data-preserving
                        // step runs only after the first one succeeds.
                        if (cda.PreserveAndroidUserData(installerProperties.DataDir))
                        {
                            Logger.Info("data back up is successful");
                            cda.PreserveGadgerUserData(installerProperties.DataDir);
                        }
                        Logger.Info("running rollback fresh install also, to clean up the system");
                        rollBack.RollBackFreshInstall();
                        // Sets the rollback-failure bit on the magnitude and keeps the sign. For
                        // example, -5 becomes -(5 | 0x10000) = -65541, and 5 becomes 65541. A
                        // forced rollback with result 0 gives 65536, which the forced code
                        // replaces below.
                        result = (Math.Abs(result) | MARK_ROLLBACK_FAILURE) * ((result < 0) ? -1 : 1);
                        Logger.Info("the new rollback result is {0}", result);
                    }
                }
                else
                {
                    if (rollBack.RollBackFreshInstall())
                    {
                        Logger.Info("rollback fresh is  successful");
                    }
                    else
                    {
                        Logger.Info("rollback fresh failed, marking the result in exit code");
                        // Same sign-keeping marking as in the upgrade branch, applied when the
                        // fresh-install rollback fails.
                        result = (Math.Abs(result) | MARK_ROLLBACK_FAILURE) * ((result < 0) ? -1 : 1);
                        Logger.Info("the new rollback result is {0}", result);
                    }
                }
                if (isForcedRollback)
                {
                    // A forced rollback replaces whatever code the rollback produced, including
                    // its failure bit.
                    result = (int)InstallerCodes.BS_FORCED_ROLLBACK;
                }
            }
            if (result == 0)
            {
                // On success two COMPLETED events are sent: one for the detected install type and
                // one for TI_INSTALL.
                if (Oem.Instance.IsSendInstallationStats)
                {
                    string installType = InstallerUtils.InstallerUtils.GetInstallType(installerProperties);
                    Logger.Info("Sending install complete stats for installer type {0}", installType);
                    InstallationalStats.SendInstallEvent(installType,
                        InstallStatus.COMPLETED.ToString(), installerProperties, vmName);
                    Logger.Info("Sending ti -install complete stats");
                    InstallationalStats.SendInstallEvent(InstallType.TI_INSTALL.ToString(),
                        InstallStatus.COMPLETED.ToString(), installerProperties, vmName);
                }
            }
            else
            {
                Logger.Info("reporting installation Failure");
                // Every nonzero result that reaches this point is reported once, with its rollback
                // bit if one was set.
                InstallationalStats.ReportFailure(result, installerProperties, vmName);
            }
        }

        /// <summary>
        /// Reads the ForcedRollback value under HKCU\BrilaLix. A DWORD of 1 or the string "1"
        /// forces a rollback. A string value fails the int cast and is read again as a string. If
        /// the key is missing, regKey is null, both GetValue calls throw, and the outer catch
        /// returns false.
        /// </summary>
        private bool CheckForcedRollback()
        {
            Logger.Info("Checking for forced rollback");
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey("BrilaLix"))
                {
                    int ForcedRollback;
                    try
                    {
                        ForcedRollback = (int)regKey.GetValue("ForcedRollback", 0);
                        if (ForcedRollback == 1)
                        {
                            return true;
                        }

                    }
                    catch
                    {
                        Logger.Info("forced rollback is not a dword");
                        string forcedRollbackString = (string)regKey.GetValue("ForcedRollback", "0");
                        if (forcedRollbackString.Equals("1"))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for forced rollback registry registy... Err : " + ex.ToString());
                return false;
            }
        }

        #endregion

        #region HelperFunctions
        public delegate void MessageAction();

        /// <summary>
        /// GetDeviceCaps indexes: LOGPIXELSX and LOGPIXELSY give the logical DPI, VERTRES the
        /// vertical resolution reported to this process, and DESKTOPVERTRES the physical one.
        /// </summary>
        public enum DeviceCap : int
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        /// <summary>
        /// Marshal.SizeOf of this struct is passed as the buffer length. Adding, removing or
        /// reordering fields changes the size and offsets the native call fills in.
        /// </summary>
        public struct ParentProcessUtilities
        {
            // These members must match PROCESS_BASIC_INFORMATION
            internal IntPtr Reserved1;
            internal IntPtr PebBaseAddress;
            internal IntPtr Reserved2_0;
            internal IntPtr Reserved2_1;
            internal IntPtr UniqueProcessId;
            internal IntPtr InheritedFromUniqueProcessId;
        }
        [DllImport("user32.dll", EntryPoint="LoadCursorFromFile")]
        private static extern System.IntPtr LoadCursorFromFile(string fileName);
        /// <summary>
        /// Wraps the cursor handle from LoadCursorFromFile in a WinForms Cursor. A relative path
        /// resolves against the working directory.
        /// </summary>
        public static System.Windows.Forms.Cursor ActuallyLoadCursor(string path)
        {
            return new System.Windows.Forms.Cursor(LoadCursorFromFile(path));
        }
        
        [DllImport("user32.dll",EntryPoint="GetSystemMetrics")]
        private static extern int GetSystemMetrics(int which);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = true)]
        public static extern int GetDeviceCaps(IntPtr hDC, int nIndex);
        [DllImport("user32.dll", CharSet= CharSet.Auto)]
        public static extern bool AnimateWindow(IntPtr hwnd, int dwTime, int dwFlags);

        [DllImport("user32.dll", CharSet=CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// This bit is OR-ed into the magnitude of result when rollback fails, and
        /// UpdateInstallationFailureTextIfNeeded tests for it. Step codes at or above this bit
        /// would read as rollback failures.
        /// </summary>
        private const int MARK_ROLLBACK_FAILURE = 0x00010000;
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        #region NOCLOSE_BUTTON
        /// <summary>
        /// CS_NOCLOSE class style bit and the GCL_STYLE index, as used by the user32 class-style
        /// functions.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;
        private const int GCL_STYLE = (-26);
        #endregion

        #region AnimateWindow Flags

        private const int AW_HOR_POSITIVE = 0x00000001;
        private const int AW_HOR_NEGATIVE = 0x00000002;
        private const int AW_VER_POSITIVE = 0x00000004;
        private const int AW_CENTER = 0x00000010;
        private const int AW_HIDE = 0x00010000;
        private const int AW_ACTIVATE = 0x00020000;
        private const int AW_SLIDE = 0x00040000;
        private const int AW_BLEND = 0x00080000;
        #endregion

        [DllImport("user32.dll", EntryPoint = "SetClassLong")]
        public static extern uint SetClassLongPtr32(HandleRef hWnd, int nIndex, uint dwNewLong);

        private static Process GetParentProcess()
        {
            // Uses the handle of the running process, so this returns the process that started the
            // installer.
            return GetParentProcess(Process.GetCurrentProcess().Handle);
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Asks ProcessBasicInformation (class 0) for the parent's id. A nonzero status returns
        /// null, and so does a parent that has exited, since GetProcessById then throws
        /// ArgumentException.
        /// </summary>
        private static Process GetParentProcess(IntPtr handle)
        {
            ParentProcessUtilities pbi = new ParentProcessUtilities();
            int status;
            int returnLength;
            status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);
            if (status != 0)
                return null;
            try
            {
                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private const int campaignNameLength = 32;

        /// <summary>
        /// Closes the mutex, hides and disables the form if one was built, and then ends the
        /// process with errorCode. Code after a call to this method does not run.
        /// </summary>
        public static void SleepAndExit(int errorCode)
        {
            Logger.Info("In SleepAndExit with " + errorCode);
            if (null != sInstallerLock)
            {
                sInstallerLock.Close();
                sInstallerLock = null;
            }

            if (null != sThisForm)
            {
                {
                    sThisForm.Visible = false;
                    sThisForm.Enabled = false;
                }
            }
            Environment.Exit(errorCode);
        }
        /// <summary>
        /// Go Back has only a background image, so hover changes just the text colour.
        /// </summary>
        private void GoBackBtnMouseEnter(object sender, EventArgs e)
        {
            mBtnGoBack.ForeColor = Color.FromArgb(132, 210, 228);
        }

        /// <summary>
        /// Restores the default cursor and white text on Go Back.
        /// </summary>
        private void GoBackBtnMouseLeave(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Default;
            mBtnGoBack.ForeColor = Color.White;
        }

        /// <summary>
        /// The cast truncates toward zero: 137 at a multiplier of 1.25 is 171.25, which becomes
        /// 171. So scaled sizes can be up to one pixel smaller than exact.
        /// </summary>
        private static int RearrangePixel(int pixels)
        {
            return (int)(sScaleMultiplier * pixels);
        }
        #endregion
    }
}
