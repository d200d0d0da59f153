/*
 * Declares the installer's main window as a partial WinForms Form: the controls it uses, grouped
 * by name prefix into welcome, language, selection, install, status, advanced and about pages,
 * plus the plain state fields the rest of the class shares. Because Form1 is partial, every field
 * here is visible to all other parts of the class. In this part, nothing sets these fields except
 * their own initializers and the constructor's call to InitializeComponent. Control fields stay
 * null until that call runs, so any code that reads them must come after it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Resources;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

namespace ILP4200_DriverInstaller

{
    public partial class Form1 : Form
    {
        #region Windows Form Designer generated code
        private System.Windows.Forms.TableLayoutPanel MainTabLayoutPanel;
        private System.Windows.Forms.TabControl MenuTabControl;
        private System.Windows.Forms.TabPage WelcomeTabPage;
        private System.Windows.Forms.TabPage LangTabPage;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel7;
        private System.Windows.Forms.PictureBox Lang_FlagPicBox;
        private System.Windows.Forms.ComboBox Lang_LanguageComboBox;
        private System.Windows.Forms.Panel panel24;
        private System.Windows.Forms.Label Lang_LanguageLabel;
        private System.Windows.Forms.Label Lang_CaptionLabel;
        private System.Windows.Forms.TabPage AdvancedTabPage;
        private System.Windows.Forms.Panel panel16;
        private System.Windows.Forms.Button Adv_BackButton;
        private System.Windows.Forms.Button Adv_RefreshButton;
        private System.Windows.Forms.Button Adv_CloseButton;
        private System.Windows.Forms.TableLayoutPanel Adv_TabLayoutPanel;
        private System.Windows.Forms.TabControl Adv_TabControl;
        private System.Windows.Forms.TabPage Adv_DummyFirstTabPage;
        private System.Windows.Forms.TabPage Adv_DriverTabPage;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel6;
        private System.Windows.Forms.Label Adv_DriverDeleteInfoLabel;
        private System.Windows.Forms.Button Adv_DriverDeleteButton;
        private System.Windows.Forms.TableLayoutPanel Adv_DriverLayoutTable;
        /// <summary>
        /// Driver, date and version live in three separate ListBoxes rather than one multi-column
        /// control, so each keeps its own items and its own SelectedIndex; keeping rows in step
        /// across the three is left to the code that fills and selects them.
        /// </summary>
        private System.Windows.Forms.ListBox Adv_DriverPageVersionListBox;
        private System.Windows.Forms.ListBox Adv_DriverPageDateListBox;
        private System.Windows.Forms.Label Adv_DriverListVersionLabel;
        private System.Windows.Forms.Label Adv_DriverListDateLabel;
        private System.Windows.Forms.Label Adv_DriverListDriverLabel;
        private System.Windows.Forms.ListBox Adv_DriverPageDriverListBox;
        private System.Windows.Forms.TabPage Adv_PrinterTabPage;
        private System.Windows.Forms.TableLayoutPanel Adv_PrinterPageCmdTabLayoutPanel;
        private System.Windows.Forms.Button Adv_PrinterNameChangeButton;
        private System.Windows.Forms.Label Adv_DeletePrinterInfoLabel;
        private System.Windows.Forms.Label Adv_PrinterConfigInfoLabel;
        private System.Windows.Forms.Button Adv_PrinterConfigButton;
        private System.Windows.Forms.Button Adv_DeletePrinterButton;
        private System.Windows.Forms.Panel panel17;
        private System.Windows.Forms.TextBox Adv_PrinterNameTextBox;
        private System.Windows.Forms.Label Adv_PrinterNameChangeInfoLabel;
        private System.Windows.Forms.TableLayoutPanel Adv_PrinterTabLayoutpanel;
        /// <summary>
        /// This follows the same three-list pattern as the driver lists: port, driver and printer
        /// each hold an independent item list and selection, so a change to one list does not move
        /// the others.
        /// </summary>
        private System.Windows.Forms.ListBox Adv_PrinterPagePortListBox;
        private System.Windows.Forms.ListBox Adv_PrinterPageDriverListBox;
        private System.Windows.Forms.Label Adv_PrinterListPortLabel;
        private System.Windows.Forms.Label Adv_PrinterListDriverLabel;
        private System.Windows.Forms.Label Adv_PrinterListPrinterLabel;
        private System.Windows.Forms.ListBox Adv_PrinterPagePrinterListBox;
        private System.Windows.Forms.Panel panel15;
        private System.Windows.Forms.ListBox Adv_MenuListBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label Adv_CaptionLabel;
        private System.Windows.Forms.TabPage AboutTabPage;
        private System.Windows.Forms.Panel panel18;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label ToolVersionNumberLabel;
        private System.Windows.Forms.Label ToolVersionTextLabel;
        private System.Windows.Forms.Label CopyRightLabel;
        private System.Windows.Forms.PictureBox LogoPicBox;
        private System.Windows.Forms.Label About_CaptionLabel;
        private System.Windows.Forms.TabPage InstallTabPage;
        private System.Windows.Forms.TabPage SelectionTabPage;       
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Button Welcome_CancelButton;
        private System.Windows.Forms.Button Welcome_NextButton;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Panel panel23;
        private System.Windows.Forms.Button Select_CancelButton;
        private System.Windows.Forms.Button Select_NextButton;
        private System.Windows.Forms.Panel Select_MainPanel;
        private System.Windows.Forms.Label Select_InfoLabel;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Panel Select_LeftPanel;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel19;
        private System.Windows.Forms.Label Select_DriverPackageLabel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TreeView InstalledDriverTreeView;
        private System.Windows.Forms.Label Select_LocalMachineLabel;
        private System.Windows.Forms.Label Select_PackageDetailsLabel;
        private System.Windows.Forms.Panel panel25;
        private System.Windows.Forms.Button Install_CancelButton;
        private System.Windows.Forms.Button Install_NextButton;
        
        private System.Windows.Forms.TabPage StatusTabPage;
        private System.Windows.Forms.Panel panel31;
        private System.Windows.Forms.Button Status_CancelButton;
        private System.Windows.Forms.Button Status_NextButton;

        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Panel panel29;
        private System.Windows.Forms.Label Welcome_Heading1Label;      
        private System.Windows.Forms.Label Welcome_DriverInfoLabel;
        private System.Windows.Forms.Label Welcome_Heading2Label;
        private System.Windows.Forms.Label Select_OptionsLabel;
        private System.Windows.Forms.Panel panel22;
        private System.Windows.Forms.Panel Select_ConnectionPanel;
        private System.Windows.Forms.Panel TCPConfigPanel;
        private System.Windows.Forms.TextBox PortNameTextBox;
        private System.Windows.Forms.Label Select_PortNameLabel;
        /// <summary>
        /// Both the IP address and the port name are free-text TextBoxes, so they accept any
        /// string; any address or name format has to be checked in code before the values are used.
        /// </summary>
        private System.Windows.Forms.TextBox IPAddrTextBox;
        private System.Windows.Forms.Label Select_IPLabel;
        private System.Windows.Forms.Label TCPConfigLabel;
        private System.Windows.Forms.RadioButton Select_NWRadioButton;
        
        private System.Windows.Forms.Label Select_USBWarningLabel;
        
        /// <summary>
        /// WinForms makes RadioButtons mutually exclusive only among siblings in the same parent
        /// container, so the network and PnP choices exclude each other only if they share a
        /// parent.
        /// </summary>
        private System.Windows.Forms.RadioButton Select_PnPRadioButton;
        private System.Windows.Forms.CheckBox Select_AddPrinterCheckBox;
        private System.Windows.Forms.CheckBox Select_DriverUpdateCheckBox;
        private System.Windows.Forms.Label Install_PnPInfoLabel;

        private System.Windows.Forms.Label Install_ProgessLabel;
        private System.Windows.Forms.TreeView InstallationTreeView;
        private System.Windows.Forms.Label Install_CaptionLabel;
        private System.Windows.Forms.Panel panel26;
        private System.Windows.Forms.Button Lang_ApplyButton;
        private System.Windows.Forms.Button About_BackButton;
        private System.Windows.Forms.Button TCPHelpButton;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.TreeView UpdatedDriverTreeView;
        private System.Windows.Forms.Label Status_LocalMachineLabel;       
        private System.Windows.Forms.Label Status_CaptionLabel;
        private System.Windows.Forms.Button Select_CertViewButton;
        private System.Windows.Forms.Label Select_InstallInfoLabel;
        /// <summary>
        /// A BackgroundWorker runs its DoWork handler on a thread-pool thread, so that handler must
        /// not touch these controls directly. ProgressChanged and RunWorkerCompleted are raised
        /// through the synchronization context captured when RunWorkerAsync is called, which is the
        /// UI thread when it is started from the form.
        /// </summary>
        private System.ComponentModel.BackgroundWorker InstallerBGWorker;
        private System.ComponentModel.BackgroundWorker UnInstallBGWorker;
        private System.Windows.Forms.Button PortCheckButton;
        private System.Windows.Forms.ImageList LangImageList;
        private System.Windows.Forms.Label Status_CompleteCaptionLabel;
        private System.Windows.Forms.Label Status_CompleteLabel;

        private System.Windows.Forms.Button Adv_AddPrinterButton;
        private System.Windows.Forms.Panel panel8;
        private System.Windows.Forms.TextBox Adv_AddPrinterNameTextBox;
        private System.Windows.Forms.Label Adv_AddPrinterInfoLabel;
        private System.Windows.Forms.TableLayoutPanel CaptionTabLayoutPanel;
        private System.Windows.Forms.Label AppWindowCaptionLabel;
        private System.Windows.Forms.PictureBox IconPicBox;
        private System.Windows.Forms.Button AboutMenuButton;
        private System.Windows.Forms.Button LanguageMenuButton;
        private System.Windows.Forms.Button AdminMenuButton;
        private System.Windows.Forms.Panel Welcome_WebPanel;
        private System.Windows.Forms.Label Welcome_SupportCenterLabel;
        /// <summary>
        /// A LinkLabel opens nothing by itself; a click only raises LinkClicked, so any navigation
        /// depends on a handler attached to that event.
        /// </summary>
        private System.Windows.Forms.LinkLabel Welcome_SupportLinkLabel;
        /// <summary>
        /// Starts null and stays null unless something assigns it, so code that disposes it has to
        /// check for null first.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// This starts as false, so the window moves only while the caption is held down.
        /// </summary>
        private bool FormMoveActivated = false;
        /// <summary>
        /// Point is a struct, so both fields hold copies and start at (0, 0) until assigned.
        /// Reading them before a drag begins gives the origin, not the form's real position.
        /// </summary>
        private Point FormLocation;
        private Point MouseStartLocation;
        /// <summary>
        /// TreeNodeCollection is a reference type, so this field shares the collection it is
        /// assigned from rather than copying it: adding or removing nodes through it changes that
        /// tree directly. It is null until assigned.
        /// </summary>
        private TreeNodeCollection g_ConnectionNodes;
        /// <summary>
        /// Held as an int starting at 0 rather than a bool, so it can carry a count as well as an
        /// on/off value; its meaning comes only from the code that changes it.
        /// </summary>
        private int g_IgnoreConnectionNodeEvent = 0;
        
        /// <summary>
        /// Null until assigned, so any reader must handle the case where no certificate information
        /// has been stored yet.
        /// </summary>
        private string g_CertificateInfo;

        /// <summary>
        /// The array is null until created, and UI_SelectedLanguage defaults to 0. Using that value
        /// as an index therefore needs an array with at least one element; an empty or unassigned
        /// array throws on the first lookup.
        /// </summary>
        private ResourceManager[] UI_ResourceManager;
        private int UI_SelectedLanguage;

        private System.Windows.Forms.ComboBox Select_PortComboBox;
        
        /// <summary>
        /// An int starting at 0, so callers can compare it against 0 or treat it as a count; the
        /// value only changes where other code assigns it.
        /// </summary>
        private int USBPnPDetected = 0;
        /// <summary>
        /// U+231B, U+2713 and U+2717 are the Unicode hourglass, check mark and ballot X characters.
        /// Showing them depends on the font of the control they are written to; a font without
        /// these glyphs shows a placeholder box.
        /// </summary>
        private char gHourGlassUnicodeChar = (char)0x231B;
        private char gCheckMarkUnicodeChar = (char)0x2713;
        private char gCrossMarkUnicodeChar = (char)0x2717;

        //Installation mode specific variables (virtual silent installation by applying option -i)
        private String SilentDriver_DriverNameStr;
        private String SilentDriver_PrinterPortNameStr;
        private String SilentDriver_EthIPAddressStr;
        private String SilentDriver_CertificateFullPath;
        /// <summary>
        /// The string settings start null and the two int settings start at 0 until assigned. Code
        /// that reads them has to treat null and 0 as "not supplied" unless something has set them
        /// first.
        /// </summary>
        private int SilentDriver_AutoCloseConsole;
        private int SilentDriver_AddPrinter;

        /// <summary>
        /// InitializeComponent must run before anything touches a control field; until it returns,
        /// every control declared above is still null.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        #endregion

        
    }
}
