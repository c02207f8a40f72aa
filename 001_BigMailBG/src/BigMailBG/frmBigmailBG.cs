/*
 * Runs a single-instance tray form that starts, shows and keeps track of uploads and downloads
 * described by encrypted .bmc or .bma files, and lets the user list and delete files held on a
 * configured server. Command-line arguments, and arguments forwarded from a second instance over a
 * CopyData channel, reach ProcessArgs. ProcessArgs appends the path to a pending file and starts
 * an Uploader or Downloader through AddToUploads or AddToDownloads. A one-second timer calls
 * UpdateTables, which rebuilds both transfer lists from each worker's GetStatus and moves finished
 * entries into pipe-delimited history files. The Manage tab downloads the user's record file into
 * a grid, and deleting rows rewrites that record, removes the remote files and uploads the record
 * again. A user close only minimises to the tray, while the Exit menu saves the pending lists and
 * stops every transfer.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using vbAccelerator.Components.Win32;
using BigMailCmn;
using BigMailCmn.Ftp;
using BigMailCmn.Http;
using BigMail;
using MisaBex.Crypto;
using MisaBex.Logical;

namespace BigMailBG
{
	public class frmBigmailBG : System.Windows.Forms.Form
	{
		/// <summary>
		/// Win32 Shell_NotifyIcon flag, message and balloon-icon values for the native tray
		/// declarations below; NIIF_NONE, NIIF_INFO and NIIF_ERROR have the same numbers as the
		/// BalloonMessageType members.
		/// </summary>
		public const Int32 NIF_MESSAGE = 0x1;
        public const Int32 NIF_ICON = 0x2;
        public const Int32 NIF_STATE = 0x8;
        public const Int32 NIF_INFO = 0x10;
        public const Int32 NIF_TIP = 0x4;

        public const Int32 NIM_ADD = 0x0;
        public const Int32 NIM_MODIFY = 0x1;
        public const Int32 NIM_DELETE = 0x2;

        public const Int32 NIM_SETVERSION = 0x4;
        public const Int32 NOTIFYICON_VERSION = 0x5;

        public const Int32 NIIF_ERROR = 0x3;
        public const Int32 NIIF_INFO = 0x1;
        public const Int32 NIIF_NONE = 0x0;

        public const Int32 NIM_SETFOCUS = 0x3;

        /// <summary>
        /// LVM_SETITEM is the list-view message that updates one item or subitem from an LV_ITEM;
        /// the LVIF flags mark which fields of that struct are filled in, here the text and the
        /// image.
        /// </summary>
        private const int LVM_SETITEM = 0x1006;
        private const int LVIF_TEXT = 0x1;
        private const int LVIF_IMAGE = 0x2;

        /// <summary>
        /// ANSI entry point, matching NOTIFYICONDATA, whose ByValTStr strings marshal as fixed ANSI
        /// buffers under the struct's default character set.
        /// </summary>
        [DllImport("Shell32", EntryPoint = "Shell_NotifyIconA")]
        private static extern Int32 Shell_NotifyIconA(Int32 dwMessage, ref NOTIFYICONDATA pnid);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]  
		private static extern int SendMessage(IntPtr hWnd, int wMsg, int wParam,ref RECT lParam);

		/// <summary>
		/// Holds the hit-test span in GetListViewSubItem, where only left and right are set.
		/// </summary>
		private struct RECT 
		{ 
			public int left; 
			public int top; 
			public int right; 
			public int bottom; 
		}

        /// <summary>
        /// Mirrors the native NOTIFYICONDATA layout field by field; the SizeConst values fix the
        /// inline tip, balloon text and balloon title buffers at 128, 256 and 64 characters, so
        /// field order and sizes must stay as they are.
        /// </summary>
        public struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hwnd;
            public int uID;
            public int uFlags;
            public IntPtr uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeout;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
        }

        /// <summary>
        /// Numbered to equal ToolTipIcon members so NotifyBalloon can cast it directly; there is no
        /// member with value 2.
        /// </summary>
        private enum BalloonMessageType
        {
            None = 0,
            Info = 1,
            Error = 3
        }

        /// <summary>
        /// Created only after the settings are initialised; the catch blocks that log go through
        /// it.
        /// </summary>
        private Logger logger;

		/// <summary>
		/// Each entry is a three-element ArrayList: [0] the Uploader, [1] the string[] from
		/// GetBmcDetails, [2] the full path of the source .bmc or .bma file. Entry order matches
		/// the row order in listUploads, which the mouse handlers rely on.
		/// </summary>
		private ArrayList Uploads;

		/// <summary>
		/// Same three-element layout as Uploads, with a Downloader at [0]; entry order matches the
		/// rows of listDownloads.
		/// </summary>
		private ArrayList Downloads;

		private Globals gVar;

		/// <summary>
		/// Text file in TempDir listing pending upload paths, one per line; LoadTables reloads it
		/// at start and WriteUpFile rewrites it from Uploads.
		/// </summary>
		private string upfile;

		private string downfile;

		/// <summary>
		/// History file with one 'file|status|size|date' line per finished upload, appended by
		/// AddToUpHist and read by UpdateHistory.
		/// </summary>
		private string uphistfile;

		private string downhistfile;

		/// <summary>
		/// Bound to this form's handle in the constructor; it receives forwarded arguments and is
		/// passed by ref to every StartUpload and StartDownload call.
		/// </summary>
		private CopyData copyData;

		/// <summary>
		/// WindowState as of the last Resize, compared with the new state to decide whether to
		/// hide, show or refresh.
		/// </summary>
		private FormWindowState winstate;

		/// <summary>
		/// Set false by a mouse press on a transfer list so the next UpdateTables call skips one
		/// rebuild; UpdateTables then sets it back to true.
		/// </summary>
		private bool update = true;
		
		/// <summary>
		/// While true, a user close only minimises; the Exit menu and the unregistered path set it
		/// false so that Closing lets the form close.
		/// </summary>
		private bool CancelClose = true;

		/// <summary>
		/// True while btnDelete_Click runs; it blocks a second delete and makes Closing ask before
		/// ending the transfer.
		/// </summary>
		private bool Deleting;

		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.TabPage tabCurrent;
		private OAKControls.OAKListView listUploads;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader clmFile;
		private System.Windows.Forms.ColumnHeader clmStatus;
		private System.Windows.Forms.ColumnHeader clmPerc;
		private System.Windows.Forms.ColumnHeader clmTrans;
		private System.Windows.Forms.ColumnHeader clmSize;
		private System.Windows.Forms.ColumnHeader clmSpeed;
		private System.Windows.Forms.ColumnHeader clmPause;
		private System.Windows.Forms.ColumnHeader clmCancel;
		private OAKControls.OAKListView listDownloads;
		private System.Windows.Forms.ColumnHeader columnHeader8;
		private System.Windows.Forms.ColumnHeader clmFileD;
		private System.Windows.Forms.ColumnHeader clmStatusD;
		private System.Windows.Forms.ColumnHeader clmPercD;
		private System.Windows.Forms.ColumnHeader clmTransD;
		private System.Windows.Forms.ColumnHeader clmSizeD;
		private System.Windows.Forms.ColumnHeader clmSpeedD;
		private System.Windows.Forms.ColumnHeader clmPauseD;
		private System.Windows.Forms.ColumnHeader clmCancelD;
		private System.Windows.Forms.TabPage tabComplete;
		private OAKControls.OAKListView listDownHist;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader clmDHFile;
		private System.Windows.Forms.ColumnHeader clmDHStatus;
		private System.Windows.Forms.ColumnHeader clmDHSize;
		private System.Windows.Forms.ColumnHeader clmDHDate;
		private OAKControls.OAKListView listUpHist;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader clmUHFile;
		private System.Windows.Forms.ColumnHeader clmUHStatus;
		private System.Windows.Forms.ColumnHeader clmUHSize;
		private System.Windows.Forms.ColumnHeader clmUHDate;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.PictureBox picUp1;
		private System.Windows.Forms.PictureBox picUp2;
		private System.Windows.Forms.PictureBox picDn2;
		private System.Windows.Forms.PictureBox picDn;
		private System.Windows.Forms.TextBox txtUsedSpace;
		private System.Windows.Forms.TextBox txtStatus;
		private System.Windows.Forms.Label lblUsedSpace;
		private System.Windows.Forms.DataGrid gridManage;
		private System.Windows.Forms.Label label1;
        private Timer timer2;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.ComboBox cmbServer;
		private System.Windows.Forms.Button btnDelete;
		private System.Windows.Forms.Timer timer3;

		/// <summary>
		/// Seven columns in fixed order: 0 Select, 1 file name, 2 date, 3 expiry, 4 size, 5
		/// encryption, 6 remote file. updateGrid fills them by index and btnDelete_Click reads
		/// ItemArray[0] and [6].
		/// </summary>
		private System.Data.DataTable FileTable;
		private System.Data.DataView FileView;

		/// <summary>
		/// Latest FTP or HTTP wrapper created by the Manage tab; Closing calls EndTransfer on
		/// whichever one is non-null.
		/// </summary>
		private ftpSocketsWrap FW;

        private httpWrap HW;

		/// <summary>
		/// Counts timer3 ticks after LoadManage restarts it.
		/// </summary>
		private int ticks;
        
		private System.Windows.Forms.TabControl tab;
		private System.Windows.Forms.TabPage tabManage;
		private System.Windows.Forms.Button btnClearHist;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

        /// <summary>
        /// True only when Registered is "Freeware" or "Licensed"; both the constructor and Load
        /// check it.
        /// </summary>
        private bool regis = false;

        /// <summary>
        /// Builds the form and loads settings. An unregistered instance sees the registration
        /// dialog again until the status becomes Freeware or Licensed or the user cancels. A
        /// registered instance then prepares the four data files and the CopyData channel and
        /// handles its own arguments, while any other instance closes. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        public frmBigmailBG(string[] args)
		{
			
			try
			{

				InitializeComponent();

                // WinInit creates gVar, so it has to run before SettingsInit and the Logger, which
                // both take gVar.
                this.WinInit();

                SettingsInit si = new SettingsInit();

                si.Initialise(this.gVar);

                logger = new Logger(this.gVar);
                
                if ((this.gVar.Registered == "Freeware") || (this.gVar.Registered == "Licensed"))
                    this.regis = true;
                else
                {
                    using (new EnableThemingInScope(true))
                    {
                        // Each OK from the dialog rechecks gVar.Registered; any other result
                        // breaks out at once.
                        do
                        {
                            // pop up the registration window
                            frmRegistration freg = new BigMail.frmRegistration(this.gVar);

                            freg.CreateControl();

                            DialogResult fregdr = freg.ShowDialog();
                            if (fregdr != DialogResult.OK)
                            {
                                this.regis = false;
                                break;
                            }

                        }
                        while ((!(this.gVar.Registered == "Freeware")) && (!(this.gVar.Registered == "Licensed")));

                        // A cancelled dialog leaves the loop unregistered.
                        this.regis = (this.gVar.Registered == "Freeware") || (this.gVar.Registered == "Licensed");
                    }
                }

                if (this.regis)
                {
                    Uploads = new ArrayList();

                    Downloads = new ArrayList();

                    try
                    {
                        // TempDir is joined by plain concatenation, so these names land inside it
                        // only when it ends in a path separator.
                        upfile = gVar.TempDir + "uploads.dat";

                        downfile = gVar.TempDir + "downloads.dat";

                        uphistfile = gVar.TempDir + "uphistfile.dat";

                        downhistfile = gVar.TempDir + "downhistfile.dat";

                        // Creating empty files here lets LoadTables and the File.AppendText
                        // callers open them directly; AddToUpHist and AddToDownHist write nothing
                        // when their file is missing.
                        if (!File.Exists(upfile))
                        {
                            StreamWriter sw = File.CreateText(upfile);
                            sw.Close();
                        }

                        if (!File.Exists(downfile))
                        {
                            StreamWriter sw = File.CreateText(downfile);
                            sw.Close();
                        }

                        if (!File.Exists(uphistfile))
                        {
                            StreamWriter sw = File.CreateText(uphistfile);
                            sw.Close();
                        }

                        if (!File.Exists(downhistfile))
                        {
                            StreamWriter sw = File.CreateText(downhistfile);
                            sw.Close();
                        }

                        this.copyData = new CopyData();

					    // Reading Handle makes the window handle exist, so the channel can listen
					    // on it before any forwarded data arrives.
					    this.copyData.AssignHandle( this.Handle );
					    this.copyData.Channels.Add("BigMailChannel");
					    this.copyData.DataReceived +=new
						    vbAccelerator.Components.Win32.DataReceivedEventHandler(copyData_DataReceived);

                        // This process's own command line goes through the same path as arguments
                        // forwarded later from another instance.
                        this.ProcessArgs(args);
					}
					catch (Exception ex)
					{
						// Only the message is kept; the outer catch logs it.
						throw new Exception(ex.Message);
					}
                }
                else
                {
                    // CancelClose is cleared first so that Closing does not turn this close into a
                    // minimise.
                    this.CancelClose = false;
                    this.Close();
                }

            }
			catch (Exception exma)
			{
                this.logger.AddToLog("BigmailBG.exe;frmBigmailBG()", exma.Message);
			}
            
        }
        
        /// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmBigmailBG));
            System.Configuration.AppSettingsReader configurationAppSettings = new System.Configuration.AppSettingsReader();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.tab = new System.Windows.Forms.TabControl();
            this.tabCurrent = new System.Windows.Forms.TabPage();
            this.picDn = new System.Windows.Forms.PictureBox();
            this.picUp1 = new System.Windows.Forms.PictureBox();
            this.listUploads = new OAKControls.OAKListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.clmFile = new System.Windows.Forms.ColumnHeader();
            this.clmStatus = new System.Windows.Forms.ColumnHeader();
            this.clmPerc = new System.Windows.Forms.ColumnHeader();
            this.clmTrans = new System.Windows.Forms.ColumnHeader();
            this.clmSize = new System.Windows.Forms.ColumnHeader();
            this.clmSpeed = new System.Windows.Forms.ColumnHeader();
            this.clmPause = new System.Windows.Forms.ColumnHeader();
            this.clmCancel = new System.Windows.Forms.ColumnHeader();
            this.listDownloads = new OAKControls.OAKListView();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.clmFileD = new System.Windows.Forms.ColumnHeader();
            this.clmStatusD = new System.Windows.Forms.ColumnHeader();
            this.clmPercD = new System.Windows.Forms.ColumnHeader();
            this.clmTransD = new System.Windows.Forms.ColumnHeader();
            this.clmSizeD = new System.Windows.Forms.ColumnHeader();
            this.clmSpeedD = new System.Windows.Forms.ColumnHeader();
            this.clmPauseD = new System.Windows.Forms.ColumnHeader();
            this.clmCancelD = new System.Windows.Forms.ColumnHeader();
            this.tabComplete = new System.Windows.Forms.TabPage();
            this.btnClearHist = new System.Windows.Forms.Button();
            this.picDn2 = new System.Windows.Forms.PictureBox();
            this.picUp2 = new System.Windows.Forms.PictureBox();
            this.listUpHist = new OAKControls.OAKListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.clmUHFile = new System.Windows.Forms.ColumnHeader();
            this.clmUHStatus = new System.Windows.Forms.ColumnHeader();
            this.clmUHSize = new System.Windows.Forms.ColumnHeader();
            this.clmUHDate = new System.Windows.Forms.ColumnHeader();
            this.listDownHist = new OAKControls.OAKListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.clmDHFile = new System.Windows.Forms.ColumnHeader();
            this.clmDHStatus = new System.Windows.Forms.ColumnHeader();
            this.clmDHSize = new System.Windows.Forms.ColumnHeader();
            this.clmDHDate = new System.Windows.Forms.ColumnHeader();
            this.tabManage = new System.Windows.Forms.TabPage();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.lblUsedSpace = new System.Windows.Forms.Label();
            this.gridManage = new System.Windows.Forms.DataGrid();
            this.label1 = new System.Windows.Forms.Label();
            this.lblInfo = new System.Windows.Forms.Label();
            this.cmbServer = new System.Windows.Forms.ComboBox();
            this.btnDelete = new System.Windows.Forms.Button();
            this.txtUsedSpace = new System.Windows.Forms.TextBox();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.timer3 = new System.Windows.Forms.Timer(this.components);
            this.tab.SuspendLayout();
            this.tabCurrent.SuspendLayout();
            this.tabComplete.SuspendLayout();
            this.tabManage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridManage)).BeginInit();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageSize = new System.Drawing.Size(68, 23);
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem6,
            this.menuItem2});
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 0;
            this.menuItem1.Text = "Open";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // menuItem6
            // 
            this.menuItem6.Index = 1;
            this.menuItem6.Text = "Settings";
            this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 2;
            this.menuItem2.Text = "Exit";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenu = this.contextMenu1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "BIGMAIL";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.Click += new System.EventHandler(this.notifyIcon1_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // tab
            // 
            this.tab.Controls.Add(this.tabCurrent);
            this.tab.Controls.Add(this.tabComplete);
            this.tab.Controls.Add(this.tabManage);
            this.tab.Location = new System.Drawing.Point(8, 8);
            this.tab.Name = "tab";
            this.tab.SelectedIndex = 0;
            this.tab.Size = new System.Drawing.Size(710, 408);
            this.tab.TabIndex = 0;
            this.tab.SelectedIndexChanged += new System.EventHandler(this.tab_SelectedIndexChanged);
            // 
            // tabCurrent
            // 
            this.tabCurrent.Controls.Add(this.picDn);
            this.tabCurrent.Controls.Add(this.picUp1);
            this.tabCurrent.Controls.Add(this.listUploads);
            this.tabCurrent.Controls.Add(this.listDownloads);
            this.tabCurrent.Location = new System.Drawing.Point(4, 22);
            this.tabCurrent.Name = "tabCurrent";
            this.tabCurrent.Size = new System.Drawing.Size(702, 382);
            this.tabCurrent.TabIndex = 0;
            this.tabCurrent.Text = "Current transfers";
            // 
            // picDn
            // 
            this.picDn.Image = ((System.Drawing.Image)(resources.GetObject("picDn.Image")));
            this.picDn.Location = new System.Drawing.Point(8, 192);
            this.picDn.Name = "picDn";
            this.picDn.Size = new System.Drawing.Size(48, 176);
            this.picDn.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picDn.TabIndex = 10;
            this.picDn.TabStop = false;
            // 
            // picUp1
            // 
            this.picUp1.Image = ((System.Drawing.Image)(resources.GetObject("picUp1.Image")));
            this.picUp1.Location = new System.Drawing.Point(13, 16);
            this.picUp1.Name = "picUp1";
            this.picUp1.Size = new System.Drawing.Size(43, 158);
            this.picUp1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picUp1.TabIndex = 9;
            this.picUp1.TabStop = false;
            // 
            // listUploads
            // 
            this.listUploads.AutoArrange = false;
            this.listUploads.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.clmFile,
            this.clmStatus,
            this.clmPerc,
            this.clmTrans,
            this.clmSize,
            this.clmSpeed,
            this.clmPause,
            this.clmCancel});
            this.listUploads.FullRowSelect = true;
            this.listUploads.GridLines = true;
            this.listUploads.Location = new System.Drawing.Point(64, 8);
            this.listUploads.MultiSelect = false;
            this.listUploads.Name = "listUploads";
            this.listUploads.Size = new System.Drawing.Size(576, 176);
            this.listUploads.SmallImageList = this.imageList1;
            this.listUploads.TabIndex = 8;
            this.listUploads.View = System.Windows.Forms.View.Details;
            this.listUploads.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listUploads_MouseDown);
            this.listUploads.MouseUp += new System.Windows.Forms.MouseEventHandler(this.listUploads_MouseUp);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "";
            this.columnHeader1.Width = 0;
            // 
            // clmFile
            // 
            this.clmFile.Text = "File Name";
            // 
            // clmStatus
            // 
            this.clmStatus.Text = "Status";
            // 
            // clmPerc
            // 
            this.clmPerc.Text = "Completed";
            // 
            // clmTrans
            // 
            this.clmTrans.Text = "Transferred";
            // 
            // clmSize
            // 
            this.clmSize.Text = "Size";
            // 
            // clmSpeed
            // 
            this.clmSpeed.Text = "Speed";
            // 
            // clmPause
            // 
            this.clmPause.Text = "Pause";
            // 
            // clmCancel
            // 
            this.clmCancel.Text = "Cancel";
            // 
            // listDownloads
            // 
            this.listDownloads.AutoArrange = false;
            this.listDownloads.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader8,
            this.clmFileD,
            this.clmStatusD,
            this.clmPercD,
            this.clmTransD,
            this.clmSizeD,
            this.clmSpeedD,
            this.clmPauseD,
            this.clmCancelD});
            this.listDownloads.FullRowSelect = true;
            this.listDownloads.GridLines = true;
            this.listDownloads.Location = new System.Drawing.Point(64, 192);
            this.listDownloads.MultiSelect = false;
            this.listDownloads.Name = "listDownloads";
            this.listDownloads.Size = new System.Drawing.Size(576, 176);
            this.listDownloads.SmallImageList = this.imageList1;
            this.listDownloads.TabIndex = 7;
            this.listDownloads.View = System.Windows.Forms.View.Details;
            this.listDownloads.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listDownloads_MouseDown);
            this.listDownloads.MouseUp += new System.Windows.Forms.MouseEventHandler(this.listDownloads_MouseUp);
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "";
            this.columnHeader8.Width = 0;
            // 
            // clmFileD
            // 
            this.clmFileD.Text = "File Name";
            // 
            // clmStatusD
            // 
            this.clmStatusD.Text = "Status";
            // 
            // clmPercD
            // 
            this.clmPercD.Text = "Completed";
            // 
            // clmTransD
            // 
            this.clmTransD.Text = "Transferred";
            // 
            // clmSizeD
            // 
            this.clmSizeD.Text = "Size";
            // 
            // clmSpeedD
            // 
            this.clmSpeedD.Text = "Speed";
            // 
            // clmPauseD
            // 
            this.clmPauseD.Text = "Pause";
            // 
            // clmCancelD
            // 
            this.clmCancelD.Text = "Cancel";
            // 
            // tabComplete
            // 
            this.tabComplete.Controls.Add(this.btnClearHist);
            this.tabComplete.Controls.Add(this.picDn2);
            this.tabComplete.Controls.Add(this.picUp2);
            this.tabComplete.Controls.Add(this.listUpHist);
            this.tabComplete.Controls.Add(this.listDownHist);
            this.tabComplete.Location = new System.Drawing.Point(4, 22);
            this.tabComplete.Name = "tabComplete";
            this.tabComplete.Size = new System.Drawing.Size(702, 382);
            this.tabComplete.TabIndex = 1;
            this.tabComplete.Text = "Completed transfers";
            // 
            // btnClearHist
            // 
            this.btnClearHist.Location = new System.Drawing.Point(63, 348);
            this.btnClearHist.Name = "btnClearHist";
            this.btnClearHist.Size = new System.Drawing.Size(128, 27);
            this.btnClearHist.TabIndex = 12;
            this.btnClearHist.Text = "Clear all history";
            this.btnClearHist.Click += new System.EventHandler(this.btnClearHist_Click);
            // 
            // picDn2
            // 
            this.picDn2.Image = ((System.Drawing.Image)(resources.GetObject("picDn2.Image")));
            this.picDn2.Location = new System.Drawing.Point(8, 185);
            this.picDn2.Name = "picDn2";
            this.picDn2.Size = new System.Drawing.Size(48, 168);
            this.picDn2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picDn2.TabIndex = 11;
            this.picDn2.TabStop = false;
            // 
            // picUp2
            // 
            this.picUp2.Image = ((System.Drawing.Image)(resources.GetObject("picUp2.Image")));
            this.picUp2.Location = new System.Drawing.Point(13, 17);
            this.picUp2.Name = "picUp2";
            this.picUp2.Size = new System.Drawing.Size(43, 149);
            this.picUp2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picUp2.TabIndex = 10;
            this.picUp2.TabStop = false;
            // 
            // listUpHist
            // 
            this.listUpHist.AutoArrange = false;
            this.listUpHist.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.clmUHFile,
            this.clmUHStatus,
            this.clmUHSize,
            this.clmUHDate});
            this.listUpHist.GridLines = true;
            this.listUpHist.Location = new System.Drawing.Point(64, 8);
            this.listUpHist.MultiSelect = false;
            this.listUpHist.Name = "listUpHist";
            this.listUpHist.Size = new System.Drawing.Size(576, 160);
            this.listUpHist.SmallImageList = this.imageList1;
            this.listUpHist.TabIndex = 9;
            this.listUpHist.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "";
            this.columnHeader3.Width = 0;
            // 
            // clmUHFile
            // 
            this.clmUHFile.Text = "File Name";
            this.clmUHFile.Width = ((int)(configurationAppSettings.GetValue("clmUHFile.Width", typeof(int))));
            // 
            // clmUHStatus
            // 
            this.clmUHStatus.Text = "Status";
            this.clmUHStatus.Width = ((int)(configurationAppSettings.GetValue("clmUHStatus.Width", typeof(int))));
            // 
            // clmUHSize
            // 
            this.clmUHSize.Text = "Size";
            this.clmUHSize.Width = ((int)(configurationAppSettings.GetValue("clmUHSize.Width", typeof(int))));
            // 
            // clmUHDate
            // 
            this.clmUHDate.Text = "Date completed";
            this.clmUHDate.Width = ((int)(configurationAppSettings.GetValue("clmUHDate.Width", typeof(int))));
            // 
            // listDownHist
            // 
            this.listDownHist.AutoArrange = false;
            this.listDownHist.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader2,
            this.clmDHFile,
            this.clmDHStatus,
            this.clmDHSize,
            this.clmDHDate});
            this.listDownHist.GridLines = true;
            this.listDownHist.Location = new System.Drawing.Point(64, 183);
            this.listDownHist.MultiSelect = false;
            this.listDownHist.Name = "listDownHist";
            this.listDownHist.Size = new System.Drawing.Size(576, 159);
            this.listDownHist.SmallImageList = this.imageList1;
            this.listDownHist.TabIndex = 8;
            this.listDownHist.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "";
            this.columnHeader2.Width = 0;
            // 
            // clmDHFile
            // 
            this.clmDHFile.Text = "File Name";
            this.clmDHFile.Width = ((int)(configurationAppSettings.GetValue("clmDHFile.Width", typeof(int))));
            // 
            // clmDHStatus
            // 
            this.clmDHStatus.Text = "Status";
            this.clmDHStatus.Width = ((int)(configurationAppSettings.GetValue("clmDHStatus.Width", typeof(int))));
            // 
            // clmDHSize
            // 
            this.clmDHSize.Text = "Size";
            this.clmDHSize.Width = ((int)(configurationAppSettings.GetValue("clmDHSize.Width", typeof(int))));
            // 
            // clmDHDate
            // 
            this.clmDHDate.Text = "Date completed";
            this.clmDHDate.Width = ((int)(configurationAppSettings.GetValue("clmDHDate.Width", typeof(int))));
            // 
            // tabManage
            // 
            this.tabManage.Controls.Add(this.txtStatus);
            this.tabManage.Controls.Add(this.lblUsedSpace);
            this.tabManage.Controls.Add(this.gridManage);
            this.tabManage.Controls.Add(this.label1);
            this.tabManage.Controls.Add(this.lblInfo);
            this.tabManage.Controls.Add(this.cmbServer);
            this.tabManage.Controls.Add(this.btnDelete);
            this.tabManage.Controls.Add(this.txtUsedSpace);
            this.tabManage.Location = new System.Drawing.Point(4, 22);
            this.tabManage.Name = "tabManage";
            this.tabManage.Size = new System.Drawing.Size(702, 382);
            this.tabManage.TabIndex = 2;
            this.tabManage.Text = "Manage uploaded files";
            // 
            // txtStatus
            // 
            this.txtStatus.Enabled = false;
            this.txtStatus.Location = new System.Drawing.Point(290, 50);
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new System.Drawing.Size(144, 20);
            this.txtStatus.TabIndex = 14;
            this.txtStatus.Text = "";
            this.txtStatus.Visible = false;
            // 
            // lblUsedSpace
            // 
            this.lblUsedSpace.Location = new System.Drawing.Point(458, 50);
            this.lblUsedSpace.Name = "lblUsedSpace";
            this.lblUsedSpace.Size = new System.Drawing.Size(144, 16);
            this.lblUsedSpace.TabIndex = 17;
            this.lblUsedSpace.Text = "Space used on this server:";
            // 
            // gridManage
            // 
            this.gridManage.CaptionVisible = false;
            this.gridManage.DataMember = "";
            this.gridManage.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.gridManage.Location = new System.Drawing.Point(10, 90);
            this.gridManage.Name = "gridManage";
            this.gridManage.Size = new System.Drawing.Size(688, 246);
            this.gridManage.TabIndex = 16;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 50);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 16);
            this.label1.TabIndex = 19;
            this.label1.Text = "Servers:";
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new System.Drawing.Point(8, 18);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(392, 16);
            this.lblInfo.TabIndex = 15;
            this.lblInfo.Text = "Select a server from the combo box to view your attachments on that server.";
            // 
            // cmbServer
            // 
            this.cmbServer.Location = new System.Drawing.Point(66, 50);
            this.cmbServer.Name = "cmbServer";
            this.cmbServer.Size = new System.Drawing.Size(200, 21);
            this.cmbServer.TabIndex = 13;
            this.cmbServer.Text = "Servers";
            this.cmbServer.SelectedIndexChanged += new System.EventHandler(this.cmbServer_SelectedIndexChanged);
            // 
            // btnDelete
            // 
            this.btnDelete.Image = ((System.Drawing.Image)(resources.GetObject("btnDelete.Image")));
            this.btnDelete.Location = new System.Drawing.Point(10, 344);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(72, 32);
            this.btnDelete.TabIndex = 12;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // txtUsedSpace
            // 
            this.txtUsedSpace.Enabled = false;
            this.txtUsedSpace.Location = new System.Drawing.Point(602, 50);
            this.txtUsedSpace.Name = "txtUsedSpace";
            this.txtUsedSpace.Size = new System.Drawing.Size(96, 20);
            this.txtUsedSpace.TabIndex = 18;
            this.txtUsedSpace.Text = "";
            // 
            // timer2
            // 
            this.timer2.Interval = 10;
            // 
            // timer3
            // 
            this.timer3.Interval = 10;
            this.timer3.Tick += new System.EventHandler(this.timer3_Tick);
            // 
            // frmBigmailBG
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(723, 423);
            this.Controls.Add(this.tab);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(731, 450);
            this.Name = "frmBigmailBG";
            this.ShowInTaskbar = false;
            this.Text = "BIGMAIL";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Resize += new System.EventHandler(this.frmBigmailBG_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmBigmailBG_Closing);
            this.Load += new System.EventHandler(this.frmBigmailBG_Load);
            this.tab.ResumeLayout(false);
            this.tabCurrent.ResumeLayout(false);
            this.tabComplete.ResumeLayout(false);
            this.tabManage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridManage)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
        static void Main(string[] args)
		{
			try
			{               
				// The process list includes this process, so a count of 1 means no other instance
				// with this name is running.
				Process[] p = Process.GetProcessesByName( Process.GetCurrentProcess().ProcessName );

				int procnum = p.Length;

				// Under Mono every process is named after the runtime, so a running instance is
				// also found by the channel it listens on.
				if(procnum == 1 && CopyData.Listening("BigMailChannel"))
				{
					procnum = 2;
				}

				if(procnum == 1)
				{
					Application.Run(new frmBigmailBG(args));
				}
				else if(procnum > 1)
				{
					// A second instance sends its argument array on the shared channel, where the
					// running form's copyData_DataReceived hands it to ProcessArgs, and then exits
					// without a window.
					CopyData cd = new CopyData();
					cd.Channels.Add("BigMailChannel");
					cd.Channels["BigMailChannel"].Send(args);
					return;
				}
            }
			catch(Exception exx)
			{
                // Startup exceptions end the process without any message.
                string exs = exx.Message;
            }
		}

		#region Event handlers

		/// <summary>
		/// Same behaviour as menuItem2_Click.
		/// </summary>
		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			this.CancelClose = false;
			Close();
		}

		/// <summary>
		/// Exit: clearing CancelClose first makes Closing save the pending lists and stop the
		/// transfers instead of minimising.
		/// </summary>
		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			this.CancelClose = false;
			Close();
		}

		/// <summary>
		/// Changing WindowState raises Resize, and the Resize handler makes the window visible
		/// again.
		/// </summary>
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			WindowState = FormWindowState.Normal;
		}

		/// <summary>
		/// Only a registered instance loads the pending transfers, sizes the controls and starts
		/// the one-second refresh; any other closes with CancelClose cleared.
		/// </summary>
		private void frmBigmailBG_Load(object sender, System.EventArgs e)
		{
			try
			{
                if (regis)
                {
                    // Seeded with the designer's Minimized state, so the first restore takes the
                    // show-and-refresh branch in frmBigmailBG_Resize.
                    winstate = this.WindowState;

                    this.LoadListViews();

                    this.LoadTables();

                    this.SizeWindows();

                    this.timer1.Enabled = true;

                }
                else
                {
                    this.CancelClose = false;

                    this.Close();
                }
			}
			catch (Exception ex)
			{
                this.logger.AddToLog("BigmailBG.exe", ex.Message);
			}
		}

		private void LoadListViews()
		{
		}

		/// <summary>
		/// Restarts the transfers saved in the pending files. Reading stops at the first empty line
		/// or at end of file, so a blank line hides every path after it. Paths already held in
		/// entry [2] of a list entry are skipped, so calling this again starts nothing twice.
		/// </summary>
		private void LoadTables()
		{
			try
			{
				Application.DoEvents();

				//Uploads
				using(StreamReader sr = File.OpenText(upfile))
				{
					string conpath = sr.ReadLine();
					while(conpath != "" && conpath != null)
					{
						bool Exists=false;

						foreach (ArrayList ar in Uploads)
						{
							string flocation = (string) ar[2];

							if(flocation == conpath)
							{
								Exists = true;
								break;
							}
						}

						if(!Exists)
						{
							this.AddToUploads(conpath);
						}

						conpath = sr.ReadLine();
					}

					sr.Close();
				}

				//Downloads
				using(StreamReader sr = File.OpenText(downfile))
				{
					string conpath = sr.ReadLine();
					while(conpath != "" && conpath != null)
					{
						bool Exists=false;

						foreach (ArrayList ar in Downloads)
						{
							string flocation = (string) ar[2];
							if(flocation == conpath)
							{
								Exists = true;
								break;
							}
						}

						if(!Exists)
						{
							this.AddToDownloads(conpath);
						}

						conpath = sr.ReadLine();
					}
					sr.Close();
				}

			}
			catch(Exception exa)
			{
                this.logger.AddToLog("BigmailBG.exe;LoadTables", exa.Message);
			}
		}

		/// <summary>
		/// Rebuilds the Manage tab each time it is selected. It lays out the grid, fills the server
		/// combo from gVar.ServerArray, using element 0 of each entry as the name, recreates an
		/// empty FileTable with its grid styles, and restarts timer3 to pick the default server.
		/// </summary>
		private void LoadManage()
		{
			try
			{
				// The grid leaves 131 pixels of the tab's height for the controls above and the
				// button below; SizeWindows applies the same offsets.
				gridManage.Height = tabManage.Height-131;
				gridManage.Width = tabManage.Width - 24;

				btnDelete.Top = tabManage.Height - btnDelete.Height - 5;

				txtUsedSpace.Left = tabManage.Width - txtUsedSpace.Width - 16;

				lblUsedSpace.Left = tabManage.Width - lblUsedSpace.Width - 120;

				Deleting = false;

				ArrayList aServUp = gVar.ServerArray;

				cmbServer.Items.Clear();

				foreach(string[] servup in aServUp)
				{
					cmbServer.Items.Add(servup[0]);
				}

				//Load the grid here
				FileTable = new System.Data.DataTable("Files");

				System.Data.DataColumn FSelect = new System.Data.DataColumn("Select", typeof(bool));

				System.Data.DataColumn FName = new System.Data.DataColumn("File name");

				System.Data.DataColumn FDate = new System.Data.DataColumn("Date");

				System.Data.DataColumn FExpiry = new System.Data.DataColumn("Expiry");

				System.Data.DataColumn FSize = new System.Data.DataColumn("Size");

				System.Data.DataColumn FEncryption = new System.Data.DataColumn("Encryption");

				System.Data.DataColumn FServerLoc = new System.Data.DataColumn("Remote file");

				FileTable.Columns.Add(FSelect);
				FileTable.Columns.Add(FName);
				FileTable.Columns.Add(FDate);
				FileTable.Columns.Add(FExpiry);
				FileTable.Columns.Add(FSize);
				FileTable.Columns.Add(FEncryption);
				FileTable.Columns.Add(FServerLoc);

				System.Data.DataSet FSet = new System.Data.DataSet();

				FSet.Tables.Add(FileTable);

				this.gridManage.SetDataBinding(FSet, "Files");


				// The style's MappingName must equal the table name "Files", and each column
				// style's MappingName a column name, for the grid to apply them.
				System.Windows.Forms.DataGridTableStyle TS1 = new DataGridTableStyle();

				TS1.MappingName = "Files";


				System.Windows.Forms.DataGridBoolColumn TB2 = new DataGridBoolColumn();
				TB2.HeaderText = "Select";
				TB2.MappingName = "Select";
				// AllowNull false keeps the checkbox two-state, so btnDelete_Click can bool.Parse
				// every Select value.
				TB2.AllowNull = false;
				TB2.Width = 40;
				TB2.ReadOnly = false;

				TS1.GridColumnStyles.Add(TB2);


				System.Windows.Forms.DataGridTextBoxColumn TB = new DataGridTextBoxColumn();
				TB.MappingName = "File name";
				TB.HeaderText = "File name";
				TB.Width = 140;
				TB.ReadOnly = true;

				TS1.GridColumnStyles.Add(TB);

				TB = new DataGridTextBoxColumn();
				TB.MappingName = "Date";
				TB.HeaderText = "Date";
				TB.Width = 70;
				TB.ReadOnly = true;

				TS1.GridColumnStyles.Add(TB);

				TB = new DataGridTextBoxColumn();
				TB.MappingName = "Expiry";
				TB.HeaderText = "Expiry";
				TB.Width = 70;
				TB.ReadOnly = true;

				TS1.GridColumnStyles.Add(TB);

				TB = new DataGridTextBoxColumn();
				TB.MappingName = "Size";
				TB.HeaderText = "Size";
				TB.Width = 70;
				TB.ReadOnly = true;

				TS1.GridColumnStyles.Add(TB);

				TB = new DataGridTextBoxColumn();
				TB.MappingName = "Encryption";
				TB.HeaderText = "Encryption";
				TB.Width = 60;
				TB.ReadOnly = true;

				TS1.GridColumnStyles.Add(TB);

				TB = new DataGridTextBoxColumn();
				TB.MappingName = "Remote file";
				TB.HeaderText = "Remote file";
				TB.Width = 168;
				TB.ReadOnly = true;

				TS1.GridColumnStyles.Add(TB);

				this.gridManage.TableStyles.Clear();

				this.gridManage.TableStyles.Add(TS1);

				FileTable.NewRow();

				FileView = new System.Data.DataView(this.FileTable);
                // AllowNew false removes the grid's blank new-row line.
                FileView.AllowNew = false;
				this.gridManage.DataSource = FileView;

				// timer3 ticks every 10 ms, so resetting ticks gives about three ticks before the
				// server text is set.
				ticks = 0;
				timer3.Enabled = true;
			}
			catch(Exception exm)
			{
				string ex = exm.Message;
			}
		}

		/// <summary>
		/// Rebuilds both transfer lists from each worker's GetStatus array: 0 file name, 1 status
		/// text, 2 percent, 3 transferred kb, 4 size kb, 5 speed. The pause and cancel cells get
		/// images through LVM_SETITEM. The first entry found with status "Done" moves to history,
		/// and the pending file is rewritten.
		/// </summary>
		private void UpdateTables()
		{
			try
			{
				// A mouse press cleared update, so this tick leaves the rows alone and the clicked
				// row keeps its index until MouseUp; the next tick refreshes again.
				if(!update)
				{
					update = true;
					return;
				}

                listUploads.Items.Clear();

				foreach(ArrayList ar in Uploads)
				{
					Uploader upl = (Uploader)ar[0];

					string[] status = upl.GetStatus();

					// The item text stays empty in the zero-width first column, so SubItems[1]
					// onward hold the visible cells.
					ListViewItem lvi = new ListViewItem();

					lvi.SubItems.Add(status[0]); //filename

					lvi.SubItems.Add(status[1]); //status

					lvi.SubItems.Add(status[2] + "%"); //completed

					lvi.SubItems.Add(status[3] + "kb"); //transferred

					lvi.SubItems.Add(status[4] + "kb"); //size

					lvi.SubItems.Add(status[5] + "kb/s"); //speed

					lvi.SubItems.Add(""); //pause

					lvi.SubItems.Add(""); //cancel

					listUploads.Items.Add(lvi);

					OAKControls.OAKListView.LV_ITEM lvItem = new OAKControls.OAKListView.LV_ITEM();

					// The row just added is the last one, so its index is Count - 1.
					lvItem.iItem = listUploads.Items.Count - 1;
					lvItem.iSubItem = 7; //pause
					lvItem.pszText = "";
					lvItem.mask = LVIF_TEXT | LVIF_IMAGE;

					string subitem = status[1];

					// Only the first word of the status selects the image, so "Uploading x" and
					// "Uploading" both give image 0, while any status not listed, such as "Paused"
					// or "Error", gives image 1.
					string[] temp = subitem.Split(' ');

					string intitem = temp[0];

					switch(intitem)
					{
						case "Connecting":
						case "Uploading":
						case "Finalizing":
						case "Resuming...":
						case "Resume":
						case "Done":
						case "":
							lvItem.iImage = 0;
							break;
						default:
							lvItem.iImage = 1;
							break;
					
					}

					int pRes = (int) OAKControls.OAKListView.SendMessage(listUploads.Handle, LVM_SETITEM, 0, ref lvItem);

					lvItem = new OAKControls.OAKListView.LV_ITEM();

					lvItem.iItem = listUploads.Items.Count - 1;
					lvItem.iSubItem = 8; //cancel

					lvItem.pszText = "";

					lvItem.mask = LVIF_TEXT | LVIF_IMAGE;

					// The cancel cell always shows image 2.
					lvItem.iImage = 2;

					int cRes = (int) OAKControls.OAKListView.SendMessage(listUploads.Handle, LVM_SETITEM, 0, ref lvItem);

					// Removing from Uploads inside the foreach would make the enumerator throw on
					// its next step, so the loop breaks at once. Rows after this one are not
					// redrawn until the next tick, and at most one finished upload moves per tick.
					if(status[1] == "Done")
					{
						Uploads.Remove(ar);

						// status[4] is the size in kb as shown in the list; AddToUpHist adds the
						// current date and time.
						this.AddToUpHist(status[0], status[1], status[4]);

						this.WriteUpFile();

						break;
					}
				}


                // Same rebuild for downloads, except that "Finalizing" is not among the statuses
                // that show image 0.
                listDownloads.Items.Clear();

				foreach(ArrayList ar in Downloads)
				{
					Downloader dwnl = (Downloader)ar[0];

					string[] status = dwnl.GetStatus();

					ListViewItem lvi = new ListViewItem();

					lvi.SubItems.Add(status[0]); //filename

					lvi.SubItems.Add(status[1]); //status

					lvi.SubItems.Add(status[2] + "%"); //completed

					lvi.SubItems.Add(status[3] + "kb"); //transferred

					lvi.SubItems.Add(status[4] + "kb"); //size

					lvi.SubItems.Add(status[5] + "kb/s"); // speed

					lvi.SubItems.Add(""); //pause

					lvi.SubItems.Add(""); //cancel

					listDownloads.Items.Add(lvi);

					OAKControls.OAKListView.LV_ITEM lvItem = new OAKControls.OAKListView.LV_ITEM();

					lvItem.iItem = listDownloads.Items.Count - 1;
					lvItem.iSubItem = 7; //pause
					lvItem.pszText = "";
					lvItem.mask = LVIF_TEXT | LVIF_IMAGE;

					string subitem = status[1];
					string[] temp = subitem.Split(' ');
					string intitem = temp[0];

					switch(intitem)
					{
						case "Connecting":
						case "Downloading":
						case "Resuming...":
						case "Resume":
						case "Done":
                        case "":
							lvItem.iImage = 0;
							break;
						default:
							lvItem.iImage = 1;
							break;

					}

					int pRes = (int) OAKControls.OAKListView.SendMessage(listDownloads.Handle, LVM_SETITEM, 0, ref lvItem);

					lvItem = new OAKControls.OAKListView.LV_ITEM();

					lvItem.iItem = listDownloads.Items.Count - 1;
					lvItem.iSubItem = 8; //cancel
					lvItem.pszText = "";
					lvItem.mask = LVIF_TEXT | LVIF_IMAGE;
					lvItem.iImage = 2;

					OAKControls.OAKListView.SendMessage(listDownloads.Handle, LVM_SETITEM, 0, ref lvItem);

					if(status[1] == "Done")
					{
						this.Downloads.Remove(ar);
						this.AddToDownHist(status[0], status[1], status[4]);
						this.WriteDownFile();
						break;
					}
				}

			}
			catch(Exception ext)
			{
                this.logger.AddToLog("BigmailBG.exe;UpdateTables", ext.Message);
			}
		}

		/// <summary>
		/// Refills both history lists from their files each time the Completed tab is shown. A
		/// missing file is created empty, blank lines are skipped, and the size cell gets a "kb"
		/// suffix. A line with fewer than four '|' fields throws, and the catch then leaves the
		/// rest of the lists unfilled.
		/// </summary>
		private void UpdateHistory()
		{
			try
			{

                this.listUpHist.Items.Clear();

                this.listDownHist.Items.Clear();


				string ls;

                //upload history
				if(File.Exists(uphistfile))
				{
					using(System.IO.StreamReader sr = System.IO.File.OpenText(uphistfile))
					{
						ls = sr.ReadLine();

						while(ls != null)
						{
							if(ls != "")
							{
                                //file|status|size|date
								string[] details = ls.Split('|');

								ListViewItem lvi = new ListViewItem();

								lvi.SubItems.Add(details[0]);

                                lvi.SubItems.Add(details[1]);

                                lvi.SubItems.Add(details[2] + "kb");

								lvi.SubItems.Add( details[3] );

                                this.listUpHist.Items.Add(lvi);
							}

							ls = sr.ReadLine();
						}
						
						sr.Close();

					}
				}
				else
				{
					StreamWriter sw = File.CreateText(uphistfile);

					sw.Close();
				}

				
				string ds;

				//download history
				if(File.Exists(downhistfile))
				{
					using(System.IO.StreamReader sr = System.IO.File.OpenText(downhistfile))
					{
						ds = sr.ReadLine();

						while(ds != null)
						{
							if(ds != "")
							{
								string[] details = ds.Split('|');

								ListViewItem lvi = new ListViewItem();

								lvi.SubItems.Add(details[0]);

                                lvi.SubItems.Add(details[1]);

                                lvi.SubItems.Add(details[2] + "kb");

								lvi.SubItems.Add(details[3]);

                                this.listDownHist.Items.Add(lvi);
							}

							ds = sr.ReadLine();
						}
						
						sr.Close();

					}
				}
				else
				{
					StreamWriter sw = File.CreateText(downhistfile);

					sw.Close();
				}

			}
			catch(Exception exf)
			{
				this.logger.AddToLog("BigmailBG.exe;UpdateTables", exf.Message);
			}
		}

		/// <summary>
		/// Deletes both history files and reloads the lists, which recreates the files empty;
		/// errors are ignored.
		/// </summary>
		private void btnClearHist_Click(object sender, System.EventArgs e)
		{
			try
			{
				if(File.Exists(uphistfile))
				{
					File.Delete(uphistfile);
				}

				if(File.Exists(downhistfile))
				{
					File.Delete(downhistfile);
				}

				UpdateHistory();

			}
			catch{}
		}

		/// <summary>
		/// Holds off the refresh only when resuming is enabled, because only then does the pause
		/// cell act.
		/// </summary>
		private void listUploads_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(this.gVar.Resume)
			{
				update = false;
			}
		}

		/// <summary>
		/// Maps the click to a column through GetListViewSubItem: column 8 stops and removes the
		/// selected upload, and column 7 toggles pause and resume when gVar.Resume is on. The
		/// selected row index is used as the Uploads index, which holds because UpdateTables adds
		/// rows in list order and MouseDown held off a rebuild. With no selection,
		/// SelectedIndices[0] throws and the catch ignores it.
		/// </summary>
		private void listUploads_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			try
			{
				int item = this.GetListViewSubItem(this.listUploads, new System.Drawing.Point(e.X, e.Y));

				if(item == -1)
				{
					return;
				}


				int ind = listUploads.SelectedIndices[0];

				if(item == 8)//cancel
				{
					ArrayList ar = (ArrayList) Uploads[ind];

					Uploader upl = (Uploader) ar[0];
                    
					upl.StopUpload();

					Uploads.Remove(ar);
				}

				if(item == 7 && this.gVar.Resume) //pause/resume
				{
					ArrayList ar = (ArrayList) Uploads[ind];

					Uploader upl = (Uploader) ar[0];

					// SubItems[2] is the status cell, because SubItems[0] is the hidden first
					// column.
					string status = this.listUploads.Items[ind].SubItems[2].Text;

					string[] temp = status.Split(' ');

					switch(temp[0])
					{

						case "Connecting":
						case "Resuming...":
						case "Finalizing":
						case "Resume":
						case "Pausing":
						case "":
							//do nothing
							break;

						// A running upload is paused by stopping it, and its pause cell switches
						// to image 1 at once instead of waiting for the next refresh.
						case "Uploading":
							OAKControls.OAKListView.LV_ITEM lvItem = new OAKControls.OAKListView.LV_ITEM();

							lvItem.iItem = ind;
							lvItem.iSubItem = 7; //pause/resume
							lvItem.pszText = "";
							lvItem.mask = LVIF_TEXT | LVIF_IMAGE;
							lvItem.iImage = 1;

							OAKControls.OAKListView.SendMessage(listUploads.Handle, LVM_SETITEM, 0, ref lvItem);

							upl.StopUpload();

							break;
					
						// Any other first word, including Paused and Error, restarts the upload
						// from the stored details and the source file's folder (C:\mail\a.bma
						// gives C:\mail\), and the cell switches to image 0.
						case "Paused":
						case "Error":
						default:
							OAKControls.OAKListView.LV_ITEM lstItem = new OAKControls.OAKListView.LV_ITEM();

							lstItem.iItem = ind;
							lstItem.iSubItem = 7; //pause/resume
							lstItem.pszText = "";
							lstItem.mask = LVIF_TEXT | LVIF_IMAGE;
							lstItem.iImage = 0;

							OAKControls.OAKListView.SendMessage(listUploads.Handle, LVM_SETITEM, 0, ref lstItem);

							string[] args = (string[]) ar[1];

							string flocation = System.IO.Path.GetDirectoryName((string) ar[2])+ "\\";

							upl.StartUpload(args, flocation, ref copyData);

							break;
					}
					
				}


			}
			catch(Exception exv)
			{
				string ex = exv.Message;
			}
		}

		/// <summary>
		/// Same refresh hold-off as listUploads_MouseDown.
		/// </summary>
		private void listDownloads_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(this.gVar.Resume)
			{
				update = false;
			}
		}

		/// <summary>
		/// Same column mapping as listUploads_MouseUp, applied to Downloads; a restart passes only
		/// the stored details to StartDownload, with no folder.
		/// </summary>
		private void listDownloads_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			try
			{
				int item = this.GetListViewSubItem(this.listDownloads, new System.Drawing.Point(e.X, e.Y));

				if(item == -1)
				{
					return;
				}
                

				int ind = this.listDownloads.SelectedIndices[0];

				if(item == 8)//cancel
				{
					ArrayList ar = (ArrayList) Downloads[ind];

					Downloader dwnl = (Downloader) ar[0];
                    
					dwnl.StopDownload();

					Downloads.Remove(ar);
				}

				if(item == 7 && this.gVar.Resume) //pause/resume
				{
					ArrayList ar = (ArrayList) Downloads[ind];

					Downloader dwnl = (Downloader) ar[0];

					string status = this.listDownloads.Items[ind].SubItems[2].Text;

					string[] temp = status.Split(' ');

					switch(temp[0])
					{

						case "Connecting":
						case "Resuming...":
						case "Resume":
						case "Pausing":
						case "":
							//do nothing
							break;

						case "Downloading":
							OAKControls.OAKListView.LV_ITEM lvItem = new OAKControls.OAKListView.LV_ITEM();

							lvItem.iItem = ind;
							lvItem.iSubItem = 7; //pause/resume
							lvItem.pszText = "";
							lvItem.mask = LVIF_TEXT | LVIF_IMAGE;
							lvItem.iImage = 1;

							OAKControls.OAKListView.SendMessage(listDownloads.Handle, LVM_SETITEM, 0, ref lvItem);

							dwnl.StopDownload();

							break;					

						case "Paused":
						case "Error":
						default:
							OAKControls.OAKListView.LV_ITEM lptItem = new OAKControls.OAKListView.LV_ITEM();

							lptItem.iItem = ind;
							lptItem.iSubItem = 7; //pause/resume
							lptItem.pszText = "";
							lptItem.mask = LVIF_TEXT | LVIF_IMAGE;
							lptItem.iImage = 0;

							OAKControls.OAKListView.SendMessage(listDownloads.Handle, LVM_SETITEM, 0, ref lptItem);

							string[] args = (string[]) ar[1];

							string flocation = (string) ar[2];

							dwnl.StartDownload(args, ref copyData);

							break;
					}

				}


			}
			catch(Exception exc)
			{
				string ex = exc.Message;
			}
		}

		/// <summary>
		/// Runs every 1000 ms once Load has enabled it, and is the only periodic refresh of the
		/// transfer lists.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
            this.UpdateTables();
		}

		/// <summary>
		/// Raised when another instance sends its arguments; data on any other channel name is
		/// ignored.
		/// </summary>
		private void copyData_DataReceived(object sender, vbAccelerator.Components.Win32.DataReceivedEventArgs e)
		{
			try
			{
				if( e.ChannelName.Equals( "BigMailChannel" ) )
				{
					string[] args = (string[]) e.Data;

					this.ProcessArgs(args);

				}
            }
			catch(Exception exm)
			{
                this.logger.AddToLog("BigmailBG.exe;DataRx", exm.Message);
			}
		}

		/// <summary>
		/// With CancelClose set, a user close becomes a minimise. With it cleared, a running delete
		/// first asks for confirmation, then the pending lists are written and every transfer is
		/// stopped.
		/// </summary>
		private void frmBigmailBG_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
                e.Cancel = false;



				if(!CancelClose)
				{
					if(Deleting)
					{
						DialogResult result = MessageBox.Show("BIGMAIL is busy deleting files.\r\nDo you wish to close anyway?", "BIGMAIL", MessageBoxButtons.YesNo);

						if(result == DialogResult.Yes)
						{
							if(this.FW != null)
							{
								// Ends the delete wrapper's current transfer before the form
								// closes.
								this.FW.EndTransfer();
							}

							if(this.HW !=null)
							{
								this.HW.EndTransfer();
							}

							Application.DoEvents();
						}
						else
						{
							// Answering No keeps the form open and skips the save and stop below.
							e.Cancel = true;
						}
					}

					// The lists are null when the form never registered or a previous close
					// already ran, and then nothing is saved.
					if(!e.Cancel && this.Uploads != null && this.Downloads != null)
					{
						// The files are written before the loops below empty the lists, so
						// LoadTables can restart these paths on the next start.
						this.WriteUpFile();
						this.WriteDownFile();

						//cancel all tansfers
						while(this.Uploads.Count != 0)
						{
							ArrayList ar = (ArrayList) this.Uploads[0];

							Uploader upl = (Uploader) ar[0];
                    
							upl.StopUpload();

							Uploads.Remove(ar);
						}

						while(this.Downloads.Count != 0)
						{
							ArrayList ar = (ArrayList) this.Downloads[0];

							Downloader dwnl = (Downloader) ar[0];
                    
							dwnl.StopDownload();

							Downloads.Remove(ar);
						}

                        // Nulling the lists makes a repeated Closing skip this block.
                        this.Uploads = null;
						this.Downloads = null;
					}
				}
				else
				{
					// Only the user's close minimises (Mono gives no close reason); any other,
					// such as Windows ending the session, still closes.
					e.Cancel = !(e is FormClosingEventArgs) || ((FormClosingEventArgs) e).CloseReason == CloseReason.UserClosing;
					// Minimising also hides the window through the Resize handler, leaving only
					// the tray icon.
					this.WindowState = FormWindowState.Minimized;
                }
			}
			catch(Exception exn)
			{
                this.logger.AddToLog("BigmailBG.exe;Main", exn.Message);
			}
        }

		/// <summary>
		/// Replaces the upload pending file with element [2] of each Uploads entry, in list order;
		/// an empty list leaves an empty file.
		/// </summary>
		private void WriteUpFile()
		{
			if(File.Exists(this.upfile))
			{
				File.Delete(this.upfile);
			}

			using (System.IO.StreamWriter sw = System.IO.File.CreateText(this.upfile))
			{
				foreach(ArrayList ar in Uploads)
				{
					string flocation = (string) ar[2];

					sw.WriteLine(flocation);
				}

				sw.Close();
			}
		}

		/// <summary>
		/// Same rewrite for the downloads pending file from Downloads.
		/// </summary>
		private void WriteDownFile()
		{
			if(File.Exists(this.downfile))
			{
				File.Delete(this.downfile);
			}

			using (System.IO.StreamWriter sw = System.IO.File.CreateText(this.downfile))
			{
				foreach(ArrayList ar in Downloads)
				{
					string flocation = (string) ar[2];

					sw.WriteLine(flocation);
				}

				sw.Close();
			}
		}

		/// <summary>
		/// Lays out the controls, then handles state changes. Coming back from Minimized while the
		/// timer runs shows the window and refreshes at once. Going to Minimized hides it, and
		/// since ShowInTaskbar is false only the tray icon remains. Anything else keeps the window
		/// visible. Errors are ignored.
		/// </summary>
		private void frmBigmailBG_Resize(object sender, System.EventArgs e)
		{
			try
			{
				this.SizeWindows();

				if(this.winstate == System.Windows.Forms.FormWindowState.Minimized && timer1.Enabled)
				{
                    this.Visible = true;

					this.UpdateTables();
				}
				else if(this.winstate != System.Windows.Forms.FormWindowState.Minimized && this.WindowState == System.Windows.Forms.FormWindowState.Minimized)
				{
					this.Visible = false;
				}
				else
				{
					this.Visible = true;
				}



				// Stored last, so the next Resize compares against this state.
				this.winstate = this.WindowState;
            }
			catch{}
		}


		#endregion

		#region internal functions

		/// <summary>
		/// Accepts {"upload" or "download", path}. Only a path whose extension is exactly ".bmc" or
		/// ".bma", compared case-sensitively, is used. A new path is appended to the pending file
		/// and started, while a path already queued only shows a balloon. Any other first word is
		/// ignored.
		/// </summary>
		private void ProcessArgs(string[] args)
		{
			try
			{
				if(args != null && args.Length != 0)
				{
					switch(args[0])
					{
						case "upload":
							string ext = "";

							try
							{
								// A missing args[1] throws here and leaves ext empty, so the
								// request is ignored.
								ext = System.IO.Path.GetExtension(args[1]);
							}
							catch{}

							if(ext == ".bmc" || ext == ".bma")
							{
								bool Exists=false;

								foreach (ArrayList ar in this.Uploads)
								{
									string flocation = (string) ar[2];

									if(flocation == args[1])
									{
										Exists = true;
										break;
									}
								}

								if(!Exists)
								{
									// Appended before the upload starts, so LoadTables can restart
									// it when the program runs again.
									StreamWriter sw = File.AppendText(upfile);
									sw.WriteLine(args[1]);
									sw.Close();

									this.AddToUploads(args[1]);
								}
								else
								{
                                    this.NotifyBalloon("BIGMAIL", "The upload is running", BalloonMessageType.Info,  5000);
								}
							}
							break;
						case "download":
							string ext2 = "";

							try
							{
								ext2 = System.IO.Path.GetExtension(args[1]);
							}
							catch{}

							if(ext2 == ".bmc" || ext2 == ".bma")
							{
								bool Exists=false;

								foreach (ArrayList ar in this.Downloads)
								{
									string flocation = (string) ar[2];
									if(flocation == args[1])
									{
										Exists = true;
										break;
									}
								}

								if(!Exists)
								{
									StreamWriter sw = File.AppendText(downfile);
									sw.WriteLine(args[1]);
									sw.Close();

									this.AddToDownloads(args[1]);
								}
								else
								{
                                    this.NotifyBalloon("BIGMAIL", "The download is running", BalloonMessageType.Info, 5000);
								}
							}
							break;
					}
				}
            }
			catch(Exception exb)
			{
				this.logger.AddToLog("BigmailBG.exe;Main", exb.Message);
			}
		}

		/// <summary>
		/// Starts an upload only when isBmc returns decrypted details; otherwise no entry is added.
		/// The details are split by GetBmcDetails, and the worker gets the source file's folder
		/// with a trailing backslash, so C:\mail\a.bmc gives C:\mail\.
		/// </summary>
		private void AddToUploads(string Location)
		{
			string bmcString = this.isBmc(Location);

			if(bmcString != null) //is a bmc file
			{
				string[] args = this.GetBmcDetails(bmcString);

				string flocation =  System.IO.Path.GetDirectoryName(Location) + "\\";

				Uploader upl = new Uploader(this.gVar, this.logger);

				upl.StartUpload(args, flocation, ref copyData);

				// The [worker, details, path] layout is what every reader of Uploads indexes.
				ArrayList ar = new ArrayList(3);

				ar.Add(upl);

				ar.Add(args);

				ar.Add(Location);

				Uploads.Add(ar);

                this.NotifyBalloon("BIGMAIL", "An upload has started", BalloonMessageType.Info, 5000);
			}
		}

		/// <summary>
		/// Same as AddToUploads, except that the entry is listed before StartDownload and the
		/// pending file is rewritten from the list afterwards.
		/// </summary>
		private void AddToDownloads(string Location)
		{
			string bmcString = this.isBmc(Location);

			if(bmcString != null) //is a bmc file
			{
				string[] args = this.GetBmcDetails(bmcString);

				Downloader dwnl = new Downloader(this.gVar, this.logger);

				ArrayList ar = new ArrayList(3);

				ar.Add(dwnl);

				ar.Add(args);

				ar.Add(Location);

				Downloads.Add(ar);

                this.NotifyBalloon("BIGMAIL", "A download has started", BalloonMessageType.Info, 5000);

				dwnl.StartDownload(args, ref copyData);

				this.WriteDownFile();
			}
		}

		/// <summary>
		/// Appends one 'file|status|size|date' line, with the date as the current culture's short
		/// date and short time; nothing is written when the file is missing, and errors are
		/// ignored.
		/// </summary>
		private void AddToUpHist(string file, string status, string size)
		{
			try
			{
				if(File.Exists(uphistfile))
				{
					using (System.IO.StreamWriter sw = File.AppendText(uphistfile))
					{
						string date = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();

                        sw.WriteLine(file + "|" + status + "|" + size + "|" + date);

						sw.Close();
					}
				}


			}
			catch{}
		}

		private void AddToDownHist(string file, string status, string size)
		{
			try
			{
				if(File.Exists(downhistfile))
				{
					using (System.IO.StreamWriter sw = File.AppendText(downhistfile))
					{
						string date = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();

                        sw.WriteLine(file + "|" + status + "|" + size + "|" + date);

                        sw.Close();
					}
				}


			}
			catch{}
		}

		/// <summary>
		/// Returns the decrypted details text of a .bmc or .bma file, or null. A .bmc must be at
		/// most 1024 bytes and is decrypted whole, while a .bma carries the details in a trailer.
		/// The decrypted UTF-8 text must begin with "BigMail". Any other extension, a failed check
		/// or an exception gives null, and exceptions are also logged.
		/// </summary>
		private string isBmc(string Location)
		{
			try
			{
				UTF8Encoding utf8 = new UTF8Encoding();

				FileInfo fi = new FileInfo(Location);

				if(System.IO.Path.GetExtension(Location) == ".bmc")
				{
					//has to be no larger than 1k
					if(fi.Length > 1024)
					{
						return null;
					}

					byte[] encDetails;

					using (FileStream fs = File.OpenRead(Location))
					{
						encDetails = new byte[fs.Length];

						fs.Read(encDetails, 0, (int)fs.Length);

						fs.Close();
					}

					CryptoWrap cw = new CryptoWrap();

					byte[] decDetails = cw.Decrypt(encDetails, "Rijndael", "BMC_KEY_PLACEHOLDER");

					// The "BigMail" prefix test below is the only check that decryption produced
					// the expected content.
					string bmcString = utf8.GetString(decDetails);

					// Text shorter than seven characters makes Substring throw, which the catch
					// turns into null.
					string strCheck = bmcString.Substring(0, 7);

					if(strCheck == "BigMail") //file could still be encrypted differently
					{
						return bmcString;
					}
					else
					{
						return null;
					}
				}

				//see if file is bma
				if(System.IO.Path.GetExtension(Location) == ".bma") //bma
				{
					//the file ends with the marker "DetInBma" (8 bytes), preceded by the
					//length of the encrypted details (4 characters), preceded by the details

					using (FileStream fs = File.OpenRead(Location))
					{
						byte[] chkbyte = new byte[8];

						fs.Seek(fs.Length - 8 , System.IO.SeekOrigin.Begin);

						fs.Read(chkbyte, 0, 8);

						string dchkString = utf8.GetString(chkbyte);

						// A .bma without the marker is treated as carrying no details.
						if(dchkString == "DetInBma")
						{
							byte[] lenbyte = new byte[4];

							fs.Seek(fs.Length - 12 , System.IO.SeekOrigin.Begin);

							fs.Read(lenbyte, 0, 4);

							string lenString = utf8.GetString(lenbyte);

							// The length field is four characters parsed as decimal; a non-numeric
							// field makes Int32.Parse throw, which the catch turns into null.
							byte[] encDetails = new byte[Int32.Parse(lenString)];

							// For a 10,000-byte file with "0512" in the length field, the details
							// are the 512 bytes starting at 10,000 - 12 - 512 = 9,476.
							fs.Seek(fs.Length - 12 - Int32.Parse(lenString) , System.IO.SeekOrigin.Begin);

							fs.Read(encDetails, 0, Int32.Parse(lenString));

							fs.Close();

							CryptoWrap cw = new CryptoWrap();

							byte[] decDetails = cw.Decrypt(encDetails, "Rijndael", "BMC_KEY_PLACEHOLDER");

							string bmcString = utf8.GetString(decDetails);

							string strCheck = bmcString.Substring(0, 7);

							if(strCheck == "BigMail") //file could still be encrypted differently
							{
								return bmcString;
							}
							else
							{
								return null;
							}
						}
						else
						{
							fs.Close();
							return null;
						}




					}
				}
				else
				{
					return null;
				}



			}
			catch(Exception exz)
			{
				this.logger.AddToLog("BigmailBG.exe;Main", exz.Message);
                return null;
			}
			
		}

		/// <summary>
		/// Splits the details text into 17 fields, in order, by calling Logic.nextSubString with
		/// the remaining text passed by ref. Fields 4 and 5 end at ";-;" and the rest at ";". Any
		/// exception returns null.
		/// </summary>
		private string[] GetBmcDetails(string bmcString)
		{
			try
			{
				Logic lgc = new Logic();

				string currstring = bmcString;

				string[] res = new string[17];

				for(int i=0;i<17;i++)
				{
					string sub = ";";

					if(i == 4 || i == 5)
					{
						sub = ";-;";
					}

					res[i] = lgc.nextSubString(ref currstring, sub);
				}

				return res;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Setting Minimized before Normal makes the Resize handler see a change away from
		/// Minimized, so it shows the window and refreshes even when the form was already normal.
		/// </summary>
		private void notifyIcon1_Click(object sender, System.EventArgs e)
		{
            //show window
            this.Visible = true;
			WindowState = FormWindowState.Minimized;
			WindowState = FormWindowState.Normal;
		}

		/// <summary>
		/// Sizes everything from the form size. At the minimum 731x450 the tab is 707x402, and each
		/// transfer list is 627 wide and 402/2 - 25 = 176 high. Then 627 - 136 = 491 pixels are
		/// shared as status 137, percent 49, transferred 58, size 58 and speed 49, leaving 140 for
		/// the file name.
		/// </summary>
		private void SizeWindows()
		{
			try
			{
				int MainH = this.Height;
				int MainW = this.Width;

				int tabH = MainH - 48;

				int tabW = MainW - 24;

				int listUpH = (tabH/2)-25;

				int clmW = tabW-80;

				tab.Height = tabH;

				tab.Width = tabW;

				int clmW2 = clmW - 136;

				int UpSt = clmW2 * 28 / 100;
                
				int Uppc = clmW2 * 10 / 100;
                
				int Uptr = clmW2 * 12 / 100;

				int Upsi = clmW2 * 12 / 100;

				int UpSp = clmW2 * 10 / 100;
                
				// The file-name column takes the remainder, so truncation in the percentage shares
				// never makes the columns total more or less than clmW2.
				int UpF = clmW2 - UpSt - Uppc - Uptr - Upsi - UpSp;

				int DownSt = clmW2 * 28 / 100;

				int Downpc = clmW2 * 10 / 100;

				int Downtr = clmW2 * 12 / 100;

				int Downsi = clmW2 * 12 / 100;

				int DownSp = clmW2 * 10 / 100;

				int DownF = clmW2 - DownSt - Downpc - Downtr - Downsi - DownSp;

				listUploads.Width = clmW;

				listUploads.Height = listUpH;

				clmFile.Width = UpF;

				clmStatus.Width = UpSt;

				clmPerc.Width = Uppc;

				clmTrans.Width = Uptr;

				clmSize.Width = Upsi;

				clmSpeed.Width = UpSp;

				listDownloads.Width = clmW;

				listDownloads.Height = listUpH;

				listDownloads.Top = listUploads.Height + 16;

				picDn.Top = listUploads.Height + 16;

				clmFileD.Width = DownF;

				clmStatusD.Width = DownSt;

				clmPercD.Width = Downpc;

				clmTransD.Width = Downtr;

				clmSizeD.Width = Downsi;

				clmSpeedD.Width = DownSp;

				// History columns take 30, 20, 15 and 30 percent of the list width, 95 percent in
				// all.
				int hF = clmW * 30 /100;

				int hSt = clmW * 20 / 100;

				int hSi = clmW * 15 / 100;

				int hD = clmW * 30 / 100;

				listUpHist.Width = clmW;

				listUpHist.Height = listUpH-15;

				clmUHFile.Width = hF;

				clmUHStatus.Width = hSt;

				clmUHSize.Width = hSi;

				clmUHDate.Width = hD;

				listDownHist.Width = clmW;

				listDownHist.Height = listUpH-15;

				listDownHist.Top = listUpHist.Height + 16;

				picDn2.Top = listUpHist.Height + 16;

				clmDHFile.Width = hF;

				clmDHStatus.Width = hSt;

				clmDHSize.Width = hSi;

				clmDHDate.Width = hD;

				// Places the clear button below both history lists, each of which is listUpH - 15
				// high.
				btnClearHist.Top = (listUpHist.Height * 2) + 25;

				gridManage.Height = tabManage.Height - 131;

				gridManage.Width = tabManage.Width - 24;

				btnDelete.Top = tabManage.Height - btnDelete.Height - 5;

				txtUsedSpace.Left = tabManage.Width - txtUsedSpace.Width - 16;

				lblUsedSpace.Left = tabManage.Width - lblUsedSpace.Width - 120;

			}
			catch(Exception ex)
			{
				string e = ex.Message;
			}
		}

		/// <summary>
		/// Timeout is in milliseconds; the callers pass 5000.
		/// </summary>
		private void NotifyBalloon(string Title, string Info, BalloonMessageType Type, Int32 Timeout)
		{
			// BalloonMessageType's values are those of ToolTipIcon.
			this.notifyIcon1.ShowBalloonTip(Timeout, Title, Info, (ToolTipIcon)Type);
		}


		/// <summary>
		/// Returns the column under the point's X: 0 when X lies left of subitem 1, j for the
		/// subitem j whose span contains X, or -1 when no row is found or X is past the last
		/// column. Only X is compared, so a click below the last row counts against the selected
		/// row.
		/// </summary>
		public int GetListViewSubItem(System.Windows.Forms.ListView listView1, System.Drawing.Point pt) 
		{

			RECT lAreaRect;

			// GetItemAt finds a row only when the point is on one; otherwise the selected row, if
			// any, is used.
			ListViewItem ListItem = listView1.GetItemAt(pt.X, pt.Y);

			if(ListItem == null && listView1.SelectedItems.Count > 0)
			{
				ListItem = listView1.SelectedItems[0];
			}

			int iSubItem = -1;

			System.Windows.Forms.ListViewItem.ListViewSubItem lviSubItemHit = null;

			if(ListItem !=null )
			{
				// Columns are scanned left to right from subitem 1; the hidden first column is not
				// tested.
				for (int j = 1; j <= ListItem.SubItems.Count-1; j++) 
				{
					lviSubItemHit  = ListItem.SubItems[j];

					lAreaRect = new RECT();
					// The subitem's bounds give its left and right.
					lAreaRect.left = lviSubItemHit.Bounds.Left;
					lAreaRect.right = lviSubItemHit.Bounds.Right;

					// X left of this subitem means the point is in column 0, which the zero-width
					// first column leaves only at the list's far left.
					if(pt.X < lAreaRect.left)
					{
						lviSubItemHit = ListItem.SubItems[0];
						iSubItem = 0;
						break;
					}
                
					if(pt.X >= lAreaRect.left & pt.X <= lAreaRect.right)
					{
						iSubItem = j;
						break;
					}
					else
					{
						lviSubItemHit = null;
					}
				}
			}

			if(lviSubItemHit == null || ListItem == null)
			{
				iSubItem = -1;
			}

			return iSubItem;
		}

		/// <summary>
		/// Same behaviour as menuItem6_Click.
		/// </summary>
		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			if(!gVar.SettingsOpen)
			{
				using (new EnableThemingInScope(true))
				{
					// pop up the settings window
					BigMail.frmSettings fset = new BigMail.frmSettings(this.gVar);

					fset.CreateControl();

					fset.ShowDialog();
				}
			}
			else
			{
				MessageBox.Show("A settings window is already open.", "BIGMAIL");
			}

		}

		/// <summary>
		/// Creates gVar and fills in the version string, taken from the file version of Bigmail.dll
		/// in this executable's folder, and the registration code and e-mail from Settings, each of
		/// which becomes an empty string when unset. FileVersionInfo.GetVersionInfo throws when the
		/// DLL is absent, which ends the constructor's setup.
		/// </summary>
		private void WinInit()
		{
			//instantiate gVar

            this.gVar = new Globals();

			Settings st = new Settings();

            string temp;

            //get version number

            Assembly asm;
            asm = Assembly.GetExecutingAssembly();
            string path = System.IO.Path.GetDirectoryName(asm.Location);

            string dllpath = path + "\\Bigmail.dll";

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(dllpath);

            string version = fvi.FileVersion;

			this.gVar.BigmailVersion = version;

			temp = st.getSetting("Registration");

			if(temp != null)
			{
				this.gVar.RegistrationCode = temp;
			}
			else
			{
				this.gVar.RegistrationCode = "";
			}

			temp = st.getSetting("Email");

			if(temp!=null)
			{
				this.gVar.UsersEmail = temp;
			}
			else
			{
				this.gVar.UsersEmail = "";
			}

			SettingsInit si = new SettingsInit();

			si.Initialise(this.gVar);
		}

		/// <summary>
		/// Both other tabs reload on every selection: Completed rereads the history files, and
		/// Manage rebuilds its table and reselects the server.
		/// </summary>
		private void tab_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(((TabPage)tab.SelectedTab).Name == "tabComplete")
			{
				this.UpdateHistory();
			}
			else if(((TabPage)tab.SelectedTab).Name == "tabManage")
			{
				this.LoadManage();
			}
		}

		/// <summary>
		/// Opens the modal settings dialog only when gVar.SettingsOpen is false.
		/// </summary>
		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			if(!gVar.SettingsOpen)
			{
                using (new EnableThemingInScope(true))
                {
                    // pop up the settings window
                    BigMail.frmSettings fset = new BigMail.frmSettings(this.gVar);

                    fset.CreateControl();

                    fset.ShowDialog();
                }
			}
			else
			{
				MessageBox.Show("A settings window is already open.", "BIGMAIL");
			}

		}

		/// <summary>
		/// Waits for the third tick, about 30 ms after LoadManage, then stops itself and sets the
		/// combo text to gVar.Server.
		/// </summary>
		private void timer3_Tick(object sender, System.EventArgs e)
		{
			this.ticks++;

			if(ticks > 2)
			{
				this.timer3.Enabled = false;

				//Force the combo box to display the Server property that was sent
				//through the command line
				Application.DoEvents();

				cmbServer.Text = this.gVar.Server;
			}
		}

		/// <summary>
		/// Deletes the checked files from the selected server and from the user's record. The local
		/// record, TempDir + e-mail + ".txt", is rewritten line by line against FileTable. Each
		/// remote file and its .bmc companion are then deleted, and the new record is uploaded
		/// before the grid reloads. Errors show in a message box, and finally always clears
		/// Deleting.
		/// </summary>
		private void btnDelete_Click(object sender, System.EventArgs e)
		{
				// The DoEvents calls in the wait loops below let a second click reach this
				// handler, so a delete already running makes it return.
				if(Deleting)
				{
					return;
				}

				try
				{
					bool found = false;

					//first check to see if there are any checked
					object[] rowitems;

					foreach(System.Data.DataRow dr in FileTable.Rows)
					{
						rowitems = dr.ItemArray;

						// Select is never null (AllowNull is false and updateGrid sets false), so
						// bool.Parse only sees "True" or "False".
						if(bool.Parse(rowitems[0].ToString()))
						{
							found = true;
							break;
						}
					}					

					string[] serverdetails;

					if(found)
					{
						DialogResult res = MessageBox.Show("Are you sure you want to delete the selected files?", "BIGMAIL", MessageBoxButtons.YesNo);

						if(res == DialogResult.Yes)
						{

							this.Deleting = true;

							//the files have been selected so delete them

							string userfile = this.gVar.TempDir + this.gVar.UsersEmail + ".txt";

							string tempfile = gVar.TempDir + "temp.txt";

							ArrayList remfiles = new ArrayList();

							using(StreamReader sr = File.OpenText(userfile))
							{
								using (StreamWriter sw = File.CreateText(tempfile))
								{
									// The user file's lines end in "\r\n", which its readers split on.
									sw.NewLine = "\r\n";

									//Write the first line to the new file (files left on server, space used, last updated)
									sw.WriteLine(sr.ReadLine());

									// Rows and lines must match one to one, in the same order,
									// after the header line: a checked row drops the next line and
									// records its remote name, and an unchecked row copies it.
									// Lines after the last row are not copied.
									foreach(System.Data.DataRow dr in FileTable.Rows)
									{
										rowitems = dr.ItemArray;

										if(bool.Parse(rowitems[0].ToString()))
										{
											//finish reading this line off the file
											sr.ReadLine();
											//add the filename to a list
											remfiles.Add(rowitems[6]);
										}
										else
										{
											//write the line to the temp file
											sw.WriteLine(sr.ReadLine());
										}

									}

									sw.Close();
								}
								sr.Close();
							}

							//Show the status label
							txtStatus.Visible = true;

							txtStatus.Text = "Deleting files";

							//Get the server details
							serverdetails = this.getServerDetails(this.cmbServer.Text);


							//for each file delete the remote files and the bmc or bma files

							ArrayList failedfiles = new ArrayList();

							bool res2 = false;

							FW = null;
							
							HW = null;

							switch(this.gVar.ServerType)
							{

								case "ftp":

									FW = new ftpSocketsWrap();

									// The delegate runs FW.DeleteFile on a thread-pool thread. The
									// loop polls every millisecond and pumps messages so the form
									// keeps responding, and EndInvoke returns the result and the
									// out value.
									AsyncDelegateFtpDelete DelFile = new AsyncDelegateFtpDelete(FW.DeleteFile);

									foreach(string loc in remfiles)
									{
										int trans;

										// The remote path is serverdetails[3] followed by the
										// stored remote file name.
										IAsyncResult ar= DelFile.BeginInvoke(serverdetails[0], int.Parse(serverdetails[1]), serverdetails[6], serverdetails[5], bool.Parse(serverdetails[4]), serverdetails[3]+loc, out trans, null, null);

										while(!ar.IsCompleted)
										{
											System.Threading.Thread.Sleep(1);
                                            Application.DoEvents();
										}

										res2 = DelFile.EndInvoke(out trans, ar);

										if(res2 == false)
										{
											failedfiles.Add(loc);
										}

										//also delete a bmc or bma
										string bmc = loc.Substring(0, loc.Length - 3) + "bmc";

										// The companion name replaces the last three characters
										// with "bmc", so ab12.bma becomes ab12.bmc; a name shorter
										// than three characters throws.
										ar= DelFile.BeginInvoke(serverdetails[0], int.Parse(serverdetails[1]), serverdetails[6], serverdetails[5], bool.Parse(serverdetails[4]), serverdetails[3]+bmc, out trans, null, null);

										while(!ar.IsCompleted)
										{
											System.Threading.Thread.Sleep(1);
                                            Application.DoEvents();
										}

										res2 = DelFile.EndInvoke(out trans, ar);

										if(res2 == false)
										{
											failedfiles.Add(bmc);
										}
									}

									break;

								case "http":

									HW = new httpWrap();


									AsyncDelegateHttpDelete DelHttp = new AsyncDelegateHttpDelete(HW.DeleteFile);

									foreach(string loc in remfiles)
									{

										int trans;

										// HTTP deletes go to the server address plus
										// gVar.CUploadPage, with the bare file name.
										IAsyncResult ar= DelHttp.BeginInvoke(serverdetails[0]+ this.gVar.CUploadPage, loc, out trans, null, null);

										while(!ar.IsCompleted)
										{
											System.Threading.Thread.Sleep(1);
                                            Application.DoEvents();
										}

										res2 = DelHttp.EndInvoke(out trans, ar);

										if(res2 == false)
										{
											failedfiles.Add(loc);
										}

										//also delete a bmc or bma
										string bmc = loc.Substring(0, loc.Length - 3) + "bmc";

										ar= DelHttp.BeginInvoke(serverdetails[0]+ this.gVar.CUploadPage, bmc, out trans, null, null);

										while(!ar.IsCompleted)
										{
											System.Threading.Thread.Sleep(1);
                                            Application.DoEvents();
										}

										res2 = DelHttp.EndInvoke(out trans, ar);

										if(res2 == false)
										{
											failedfiles.Add(bmc);
										}
									}

									break;

							}

							//delete the old file and create the new one

							File.Delete(userfile);

							// File.Move needs the target gone, hence the Delete before it; the
							// later Delete of tempfile finds no file, which File.Delete does not
							// treat as an error.
							File.Move(tempfile, userfile);

							File.Delete(tempfile);

							//upload the new file to the server

							

							string uTextFile = userfile;

							this.txtStatus.Text = "Saving details";

							switch(this.gVar.ServerType)
							{

								case "ftp":

									FW = new ftpSocketsWrap();

									AsyncDelegateFtpUpload UpFile = new AsyncDelegateFtpUpload(FW.Upload);

									// The record goes back to serverdetails[3] + CDirUsers +
									// e-mail + ".txt".
									string sloc = serverdetails[3] + gVar.CDirUsers + gVar.UsersEmail + ".txt";

									int trans2;

									IAsyncResult ar2= UpFile.BeginInvoke(serverdetails[0], int.Parse(serverdetails[1]), serverdetails[6], serverdetails[5], bool.Parse(serverdetails[4]), uTextFile, sloc, false, "", out trans2, null, null);

									while(!ar2.IsCompleted)
									{
										System.Threading.Thread.Sleep(1);
                                        Application.DoEvents();
									}

									res2 = UpFile.EndInvoke(out trans2, ar2);

									break;

								case "http":

									HW = new httpWrap();

									AsyncDelegateHttpUpload UpHttp = new AsyncDelegateHttpUpload(HW.Upload);

									string userloc = gVar.CDirUsers + gVar.UsersEmail + ".txt";


									int trans;

									IAsyncResult ar= UpHttp.BeginInvoke(serverdetails[0]+ this.gVar.CUploadPage, uTextFile, userloc, false, false, "", out trans, null, null);

									while(!ar.IsCompleted)
									{
										System.Threading.Thread.Sleep(1);
                                        Application.DoEvents();
									}

									res2 = UpHttp.EndInvoke(out trans, ar);

									break;
							}

							// res2 now holds only the upload result; a failed upload is reported
							// through the catch below after the local record has already been
							// rewritten.
							if(res2 != true)
							{
								throw new Exception("Could not upload user file");
							}

							// Reloads the grid from the server, so the table shows the record just
							// uploaded.
							this.updateGrid();
						}
					}
					else
					{
						MessageBox.Show("No files are selected.", "BIGMAIL");
					}


				}
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message, "BIGMAIL");
				}
				finally
				{
					this.Deleting = false;
				}

		}

		/// <summary>
		/// Returns the first ServerArray entry whose element 0 equals the name exactly, or null
		/// when none does, for example when the combo text was typed rather than chosen.
		/// </summary>
		private string[] getServerDetails(string server)
		{
			//returns an array with the server details
			//works by comparing the server name with the server names in the Servers arraylist field

			ArrayList servers = this.gVar.ServerArray;

			foreach(string[] ar in servers)
			{
				if(ar[0] == server)
				{
					return ar;
				}
			}

			return null;
		}

		/// <summary>
		/// Errors from updateGrid, including a server name not found in ServerArray, appear in a
		/// message box.
		/// </summary>
		private void cmbServer_SelectedIndexChanged(object sender, System.EventArgs e)
		{

			try
			{
				Application.DoEvents();
				
                this.updateGrid();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Downloads the user's record file for the selected server into TempDir, over FTP or HTTP
		/// as entry [12] of the server details says, and loads it into FileTable. The first line is
		/// a header, and each later line is read as date;expiry;remote file;name;encryption;size in
		/// bytes. Any failure is rethrown to the caller with its message.
		/// </summary>
		private void updateGrid()
		{
			try
			{
				Application.DoEvents();

				FileTable.Clear();
                
				string[] currDetails = this.getServerDetails(cmbServer.Text);

				string uEmail = this.gVar.UsersEmail;

				string sFileName = uEmail + ".txt";

				string sLocation = gVar.CDirUsers + sFileName;

				string LFile = gVar.TempDir + sFileName;

				txtStatus.Visible = true;

				txtStatus.Text = "Retrieving details...";

				bool result = false;

				// A null entry from getServerDetails throws here; an unknown type leaves result
				// false and shows the no-record message.
				switch(currDetails[12])
				{

					case "ftp":

						FW = new ftpSocketsWrap();

						AsyncDelegateFtpDownload Down = new AsyncDelegateFtpDownload(FW.Download);

						sLocation = currDetails[7] + sLocation;

						int trans;

						// FTP uses entry [7] as the path prefix and entries [0], [1], [8], [9] and
						// [10] for the connection.
						IAsyncResult ar= Down.BeginInvoke(currDetails[0], int.Parse(currDetails[1]), currDetails[10], currDetails[9], bool.Parse(currDetails[8]), sLocation, LFile, false, "", out trans, null, null);

						while(!ar.IsCompleted)
						{
							System.Threading.Thread.Sleep(1);
                            Application.DoEvents();
						}

						result = Down.EndInvoke(out trans, ar);

						break;

					case "http":

						HW = new httpWrap();

						AsyncDelegateHttpDownload dlh = new AsyncDelegateHttpDownload(HW.Download);

						int trans2;

						// HTTP reads through the server address plus gVar.CDownloadPage.
						IAsyncResult ar2 = dlh.BeginInvoke(currDetails[0]+this.gVar.CDownloadPage, sLocation, LFile, false, false, "", out trans2, null, null);

						while(!ar2.IsCompleted)
						{
							System.Threading.Thread.Sleep(1);
                            Application.DoEvents();
						}

						result = dlh.EndInvoke(out trans2, ar2);

						break;

				}

				this.txtStatus.Visible = false;

				if(result)
				{
					string cFile = "";
					//read the downloaded file
					using(StreamReader sr = File.OpenText(LFile))
					{
						cFile = sr.ReadToEnd();
						sr.Close();
					}

					string download_file = cFile;

					Logic lgc = new Logic();

					// The header line is taken off first; its last ';' field is the text parsed as
					// a date below.
					string noncurrent = lgc.nextSubString(ref download_file, "\r\n");

                    string noncurrentsplit = noncurrent.Substring(noncurrent.LastIndexOf(";") + 1); 

					if(this.gVar.Registered == "Licensed")
					{
						try
						{
							DateTime LastUpdated = DateTime.Parse(noncurrentsplit);

							int daysPurchased = this.gVar.CPurchasedDays;

							DateTime NewExpiry = LastUpdated.AddDays(daysPurchased);

							string concv = System.Convert.ToString(NewExpiry.ToShortDateString());
						}
						catch
						{
							//if it fails - the user's system clock is to far out - skip the tampered check
						}

					}

					//Process the string into a structure for our grid display
					FileTable.Clear();

					long totsize = 0;

					if(download_file != "")
					{
						// The loop ends when only line breaks remain, so trailing blank lines add
						// no rows.
						do
						{
							try
							{
								System.Data.DataRow dr = FileTable.NewRow();

								dr[0] = false; //the checkbox

								dr[2] = lgc.nextSubString(ref download_file, ";");

								string expiry = lgc.nextSubString(ref download_file, ";");

								//get file
								dr[6] = lgc.nextSubString(ref download_file, ";");

								dr[1] = lgc.nextSubString(ref download_file, ";");
								
								dr[5] = lgc.nextSubString(ref download_file, ";");

								// Size is in bytes and is truncated to whole kilobytes, so 5000
								// bytes gives 4 kb; the used-space total adds these truncated
								// values.
								long size = long.Parse(lgc.nextSubString(ref download_file, ";"));

								//convert size to kbytes

								size = size/1024;

								totsize = totsize + size;

								dr[4] = System.Convert.ToString(size) + " kb";
							
								// A numeric expiry such as 30 shows as "30 days"; any other text
								// is shown as it is.
								try
								{
									int i = int.Parse(expiry);

									dr[3] = expiry + " days";
								}
								catch
								{
									dr[3] = expiry;
								}

								FileTable.Rows.Add(dr);

								//read through to the next line
								lgc.nextSubString(ref download_file, "\r\n");

							}
							catch
							{
								// A line whose fields fail to parse is dropped by skipping to the
								// next line break, and parsing continues.
								lgc.nextSubString(ref download_file, "\r\n");
							}

					
						}
						while(download_file.Replace("\r\n","") != "");

					}
					else
					{
						txtStatus.Visible = true;

						txtStatus.Text = "No files on this server.";
					}

					// Shown even when the total is zero.
					txtUsedSpace.Text = totsize.ToString() + " kb";

					// AcceptChanges marks the loaded rows as unchanged before they are bound.
					FileTable.AcceptChanges();

					//Bind the datagrid to the FileTable structure

					FileView = new System.Data.DataView(FileTable);
                    FileView.AllowNew = false;
					gridManage.DataSource = FileView;

				}
				else
				{
					// Only the HTTP wrapper's status is checked; every other failure is reported
					// as no record for the user's e-mail.
					if(HW != null && HW.Status == "Could not establish connection")
					{
						MessageBox.Show("Could not establish connection");
					}
					else
					{
						MessageBox.Show("This server has no record for " + uEmail);
					}
					FileTable.Clear();
					txtUsedSpace.Text = "";
				}

			}
			catch(Exception ex)
			{
				this.txtStatus.Text = "";

				// Only the message is kept; cmbServer_SelectedIndexChanged and btnDelete_Click
				// show it.
				throw new Exception(ex.Message);
			}
		}

		#endregion

    }
}
