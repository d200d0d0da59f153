/*
 * Installs and manages a printer driver package for a WinForms wizard, and also as a silent
 * console install driven by command-line options. The cab beside the program is unpacked with
 * expand.exe into a temp folder, and the printer INF is parsed. Its details go into one unmanaged
 * block, g_pDriverPackageInstallInfo, which later steps read back by field index. UI_UpdateDriver
 * runs the sequence: unpack, certificate, removal of an installed driver of the same name with its
 * printers, INF installs on a background worker, then a TCP/IP port and printer or a wait for a
 * USB device. Spooler lists come from one two-call enumeration helper reading fixed-size records
 * from an HGlobal buffer, and DisposeManagedResources releases both kept buffers and the unpack
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ILP4200_DriverInstaller
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /*
         * Driver package information handed to the certificate functions: nine strings of
         * 260 WCHARs each, in one unmanaged block (byte offsets 0, 520, 1040, ... 4160)
         */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private unsafe struct DriverPackageInstallInfo
        {
            /// <summary>
            /// Each field is 260 chars, or 520 bytes, so field n starts at byte n * 520.
            /// UI_GetPackageInfo depends on this order, so reordering or resizing any field shifts
            /// every index after it.
            /// </summary>
            public fixed char InfFilePath[260];
            public fixed char UnpackFolder[260];
            public fixed char SystemFolder[260];
            public fixed char CatalogFilePath[260];
            public fixed char DriverName[260];
            public fixed char DriverVersion[260];
            public fixed char DriverDate[260];
            public fixed char HardwareID[260];
            public fixed char NativeSystemFolder[260];
        }

        /// <summary>
        /// Field indexes into DriverPackageInstallInfo for UI_GetPackageInfo: 1 UnpackFolder, 4
        /// DriverName, 5 DriverVersion, 6 DriverDate, 7 HardwareID. For example, PKG_DRIVER_NAME
        /// reads the string at byte 4 * 520 = 2080.
        /// </summary>
        private const int PKG_UNPACK_FOLDER = 1, PKG_DRIVER_NAME = 4,
                          PKG_DRIVER_VERSION = 5, PKG_DRIVER_DATE = 6, PKG_HARDWARE_ID = 7;

        /// <summary>
        /// A common shape for the spooler enumeration calls, so UI_EnumToBuffer can run the size
        /// query and the fill call the same way for drivers, ports and printers.
        /// </summary>
        private delegate bool UI_EnumFunction(IntPtr param_Buffer, uint param_BufferSize,
                                              out uint param_Needed, out uint param_Returned);

        /// <summary>
        /// Allocated by the first unpack that finds a printer INF, then reused by later unpacks.
        /// Zero means no package info, which UI_GetPackageInfo answers with an empty string.
        /// DisposeManagedResources frees it.
        /// </summary>
        private IntPtr g_pDriverPackageInstallInfo = IntPtr.Zero;
        /// <summary>
        /// Printer records for the advanced page are kept alive between refreshes, so a list box
        /// selection index can be read back as the record at that index. Each refresh replaces this
        /// buffer.
        /// </summary>
        private IntPtr g_PrinterInfoDataList = IntPtr.Zero;
        private uint g_PrinterInfoDataCount;
        /// <summary>
        /// Set by the worker handlers, and shown by the caller after UI_RunBackgroundWorker reports
        /// 0.
        /// </summary>
        private int g_BGWLastError;
        /// <summary>
        /// Fixed folder under the user's temp path. Unpacking deletes it first if it exists, and
        /// disposal removes it.
        /// </summary>
        private string g_UnpackDirectoryPathStr = Path.Combine(Path.GetTempPath(), "KD_DriverCab_Temp");

        /* Language resources, first page and, with options, the silent installation */
        private void UI_InitMainWindow()
        {
            // The array index is the language number held in UI_SelectedLanguage: 0 English, 1
            // German.
            UI_ResourceManager = new ResourceManager[]
            {
                new ResourceManager("ILP4200_DriverInstaller.Lang_EN", typeof(Form1).Assembly),
                new ResourceManager("ILP4200_DriverInstaller.Lang_DE", typeof(Form1).Assembly)
            };
            // The stored language, the combo box and the loaded strings are set together, so the
            // first page opens in English.
            UI_SelectedLanguage = 0;
            Lang_LanguageComboBox.SelectedIndex = 0;
            UI_ChangeLanguage();
            MenuTabControl.SelectedTab = WelcomeTabPage;
            UI_MenuTabControl_Handler();

            // Any command-line argument switches to silent mode. Valid options run the install and
            // anything else prints the help. The form closes in both cases, so the wizard pages
            // are never used.
            if (Program.Arguments.Length > 0)
            {
                if (SilentDriver_ReadOptions(Program.Arguments) != 0)
                {
                    SilentDriver_Install();
                }
                else
                {
                    SilentDriver_HelpMenu();
                }
                Close();
            }
        }

        /*
         * Description: Read the silent install options: -i <model> [-p <port> -a <IP>] [-c <file>] [-x]
         * Parameter: command line options
         * Return: 1: valid, 0: invalid
         */
        private int SilentDriver_ReadOptions(string[] param_Args)
        {
            for (int index = 0; index < param_Args.Length; index++)
            {
                string option = param_Args[index];
                // -x takes no value, so it is handled before the value lookup and does not consume
                // the next argument.
                if (option == "-x")
                {
                    SilentDriver_AutoCloseConsole = 1;
                    continue;
                }
                // Every other option needs a following value. An option in last position makes the
                // whole command line invalid.
                if (index + 1 >= param_Args.Length)
                {
                    return 0;
                }
                // The pre-increment consumes the value, so the loop skips over it. For example,
                // "-i 1 -x" reads "-i" with value "1", then "-x".
                string value = param_Args[++index];
                switch (option)
                {
                    case "-i":
                        // Only model value 1 is accepted. Any other value rejects the command
                        // line.
                        if (value != "1") return 0;
                        Module1.g_SilentInstall = 1;
                        SilentDriver_DriverNameStr = "ILP4200";
                        break;
                    case "-p":
                        SilentDriver_PrinterPortNameStr = value;
                        break;
                    case "-a":
                        // An address that fails the IPv4 check rejects the command line before
                        // anything is stored.
                        if (UI_IsValidIPAddress(value) == 0) return 0;
                        SilentDriver_EthIPAddressStr = value;
                        break;
                    case "-c":
                        // Resolved against the current directory now, so a relative path names the
                        // same file when the certificate step runs later.
                        SilentDriver_CertificateFullPath = Path.GetFullPath(value);
                        break;
                    default:
                        return 0;
                }
            }

            // Port name and IP address must come together or not at all. "-p" without "-a", or the
            // reverse, returns 0.
            if ((SilentDriver_PrinterPortNameStr == null) != (SilentDriver_EthIPAddressStr == null))
            {
                return 0;
            }
            // A printer is added only when both the port and the address were given.
            SilentDriver_AddPrinter = (SilentDriver_PrinterPortNameStr != null) ? 1 : 0;

            // Returns g_SilentInstall, which this method sets to 1 only for "-i 1". Options
            // without "-i" therefore do not start an install.
            return Module1.g_SilentInstall;
        }

        /* Silent installation: the install steps with their results on the console */
        private void SilentDriver_Install()
        {
            string version = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallerVersion");

            // The same resource version text serves both builds. Its "[xx" marker is replaced by
            // the bitness of the running process.
            version = version.Replace("[xx", Environment.Is64BitProcess ? "[64" : "[32");
            Console.WriteLine("* " + UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Silent_InstallerVer") +
                              version + " * " + SilentDriver_DriverNameStr);

            // Runs a full driver install in silent mode: the certificate question is skipped, and
            // each step result is printed by UI_InstallationStepDone.
            UI_UpdateDriver(1, 1);

            // Without -x the console stays open until a key is pressed, so the printed results can
            // be read.
            if (SilentDriver_AutoCloseConsole == 0)
            {
                Console.WriteLine("\n" + UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_SilentDriver_PressExitKey"));
                Console.ReadKey();
            }
        }

        /*
         * Description: Unpack the driver package (cab beside the program) and read its printer INF
         * Return: 1: Success, 0: Fail
         */
        private unsafe int UI_UnpackDriverPackage()
        {
            // The cab is looked up in the folder of the running assembly, not the current
            // directory.
            string cabfile = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "ILP4200_Driver.cab");
            string infpath = null, catalog = "", drivername = "", hardwareid = "";
            string[] driverver = { "", "" };

            // A leftover folder is removed first, so INFs from an earlier package cannot be picked
            // up. If it exists and cannot be deleted, unpacking stops with 0.
            if ((UI_DriverUnpackDirExists(g_UnpackDirectoryPathStr) != 0) &&
                (UI_DeleteDriverUnpackFolder(g_UnpackDirectoryPathStr) == 0))
            {
                return 0;
            }

            // expand.exe extracts every file of the cab into the unpack folder. Its exit code is
            // not read; success is judged only by whether the folder exists afterwards.
            ProcessStartInfo expand = new ProcessStartInfo("expand.exe",
                                          "-F:* \"" + cabfile + "\" \"" + g_UnpackDirectoryPathStr + "\"");
            expand.UseShellExecute = false;
            expand.CreateNoWindow = true;
            using (Process process = Process.Start(expand))
            {
                process.WaitForExit();
            }

            if (UI_DriverUnpackDirExists(g_UnpackDirectoryPathStr) == 0)
            {
                return 0;
            }

            // Every INF of class Printer overwrites the values found before it, so when several
            // match, the last one in the directory listing wins.
            foreach (string inf in Directory.GetFiles(g_UnpackDirectoryPathStr, "*.inf"))
            {
                if (UI_GetInfValue(inf, "Class") == "Printer")
                {
                    infpath = inf;
                    // The catalog named in the INF is taken as a file inside the unpack folder.
                    catalog = Path.Combine(g_UnpackDirectoryPathStr, UI_GetInfValue(inf, "CatalogFile"));
                    // DriverVer has the form "date,version". The appended comma guarantees at
                    // least two parts: "D,V" splits into "D", "V" and "", and a value without a
                    // comma still gives an empty version.
                    driverver = (UI_GetInfValue(inf, "DriverVer") + ",").Split(',');
                    // The first line shaped like "quoted name = section, id" supplies the model:
                    // group 1 is the quoted name and group 2 the first token after the comma, used
                    // as the hardware ID. If no line matches, both are empty strings.
                    Match model = Regex.Match(File.ReadAllText(inf), "^\\s*\"([^\"]+)\"\\s*=\\s*[^,\\r\\n]+,\\s*(\\S+)",
                                              RegexOptions.Multiline);
                    drivername = model.Groups[1].Value;
                    hardwareid = model.Groups[2].Value;
                }
            }

            // Without a printer INF nothing is written to the package block, so earlier contents
            // stay in place.
            if (infpath == null)
            {
                return 0;
            }

            // A certificate file given with -c replaces the catalog named in the INF.
            if (!string.IsNullOrEmpty(SilentDriver_CertificateFullPath))
            {
                catalog = SilentDriver_CertificateFullPath;
            }

            // Allocated only once; later unpacks overwrite the same block in place.
            if (g_pDriverPackageInstallInfo == IntPtr.Zero)
            {
                g_pDriverPackageInstallInfo = Marshal.AllocHGlobal(sizeof(DriverPackageInstallInfo));
            }

            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string systemdir = Path.Combine(windir, "System32");
            DriverPackageInstallInfo* pInfo = (DriverPackageInstallInfo*)g_pDriverPackageInstallInfo;

            UI_CopyManagedStringToWcharArray(infpath, pInfo->InfFilePath);
            UI_CopyManagedStringToWcharArray(g_UnpackDirectoryPathStr, pInfo->UnpackFolder);
            UI_CopyManagedStringToWcharArray(systemdir, pInfo->SystemFolder);
            UI_CopyManagedStringToWcharArray(catalog, pInfo->CatalogFilePath);
            UI_CopyManagedStringToWcharArray(drivername, pInfo->DriverName);
            UI_CopyManagedStringToWcharArray(driverver[1].Trim(), pInfo->DriverVersion);
            UI_CopyManagedStringToWcharArray(driverver[0].Trim(), pInfo->DriverDate);
            UI_CopyManagedStringToWcharArray(hardwareid, pInfo->HardwareID);
            // A 32-bit process on 64-bit Windows is redirected away from System32, so Sysnative is
            // stored as the native system folder. In every other case System32 itself is stored.
            UI_CopyManagedStringToWcharArray((Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) ?
                                             Path.Combine(windir, "Sysnative") : systemdir,
                                             pInfo->NativeSystemFolder);

            // The certificate functions read the filled block. The returned text is what the
            // Certificate step shows in its question or prints in silent mode.
            g_CertificateInfo = UI_GetCertificateInfo((void*)g_pDriverPackageInstallInfo);

            return 1;
        }

        /*
         * Description: Value of the first "Key = Value" line of an INF file (comments stripped)
         * Parameter: INF file, key
         * Return: value, "" if absent
         */
        private string UI_GetInfValue(string param_InfFile, string param_Key)
        {
            foreach (string line in File.ReadAllLines(param_InfFile))
            {
                // Text after ";" is dropped, and the split keeps at most two parts, so a value
                // containing "=" stays whole. Sections are not tracked, so a matching key in any
                // section counts, and the key match ignores case.
                string[] pair = line.Split(';')[0].Split(new char[] { '=' }, 2);
                if ((pair.Length == 2) && pair[0].Trim().Equals(param_Key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair[1].Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Reads field param_Index of the package block as a null-terminated UTF-16 string. For
        /// example, index 6 (the date) starts at 6 * 520 = 3120 bytes.
        /// </summary>
        private string UI_GetPackageInfo(int param_Index)
        {
            if (g_pDriverPackageInstallInfo == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringUni(g_pDriverPackageInstallInfo + (param_Index * 520));
        }

        /* Selection page: installed drivers and printers, package details, ports */
        private void UI_UpdateSelectionPage()
        {
            // Clears any earlier cancel request before the page is used again.
            Module1.gCancelPrinterAdd = 0;
            UI_FillDriverTree(InstalledDriverTreeView);

            Select_PortComboBox.Items.Clear();
            foreach (Module1.PORT_INFO_1 port in UI_EnumPorts())
            {
                Select_PortComboBox.Items.Add(port.pName);
            }

            // Default text for when unpacking fails before the certificate functions run. A
            // successful unpack overwrites it.
            g_CertificateInfo = " " + UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_CertFileNotFound");
            Select_PackageDetailsLabel.Text = "";
            // The name, version and date lines are shown only after a successful unpack; otherwise
            // the label stays empty.
            if (UI_UnpackDriverPackage() != 0)
            {
                Select_PackageDetailsLabel.Text =
                    UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverName") + ": " + UI_GetPackageInfo(PKG_DRIVER_NAME) + "\n" +
                    UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverVer") + ": " + UI_GetPackageInfo(PKG_DRIVER_VERSION) + "\n" +
                    UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverDate") + ": " + UI_GetPackageInfo(PKG_DRIVER_DATE);
            }
            // Lets the page repaint before control returns, since the enumerations and the unpack
            // run on the UI thread.
            Application.DoEvents();
        }

        private void UI_UpdateStatusPage()
        {
            UI_FillDriverTree(UpdatedDriverTreeView);
            Application.DoEvents();
        }

        /*
         * Description: Tree of the installed ILP4200 drivers with the printers that use them
         * Parameter: tree view to fill
         */
        private void UI_FillDriverTree(TreeView param_TreeView)
        {
            // Printers are enumerated once, then matched to each driver by exact driver name.
            List<Module1.PRINTER_INFO_2> printers = UI_EnumPrinters();

            param_TreeView.BeginUpdate();
            param_TreeView.Nodes.Clear();
            foreach (Module1.DRIVER_INFO_6 driver in UI_EnumDrivers())
            {
                // Only drivers whose name contains the model string, in any case, are listed.
                if (driver.pName.IndexOf("ILP4200", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    continue;
                }
                // The node key is the driver name; the text adds the version as "a.b.c.d" in
                // parentheses.
                TreeNode node = param_TreeView.Nodes.Add(driver.pName, driver.pName + " (" +
                                                         UI_DriverVersionString(driver.dwlDriverVersion) + ")");
                foreach (Module1.PRINTER_INFO_2 printer in printers)
                {
                    if (printer.pDriverName == driver.pName)
                    {
                        node.Nodes.Add(printer.pPrinterName, printer.pPrinterName + " (" + printer.pPortName + ")");
                    }
                }
            }
            param_TreeView.ExpandAll();
            param_TreeView.EndUpdate();
        }

        /*** Spooler enumerations ***/
        private IntPtr UI_EnumToBuffer(UI_EnumFunction param_Enum, out uint param_Count)
        {
            uint needed, count;

            param_Count = 0;
            // The first call has no buffer and only asks for the needed size. A true result, or a
            // size of zero, is taken as nothing to enumerate, and zero is returned with a count of
            // 0.
            if (param_Enum(IntPtr.Zero, 0, out needed, out count) || (needed == 0))
            {
                return IntPtr.Zero;
            }

            // The sizing call reports bytes, which become one HGlobal block for the second call.
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            // The second call fills the buffer. On failure the error is shown and the buffer freed
            // before returning zero.
            if (!param_Enum(buffer, needed, out needed, out count))
            {
                UI_ShowWin32Error(Marshal.GetLastWin32Error());
                Marshal.FreeHGlobal(buffer);
                return IntPtr.Zero;
            }
            // The caller owns the returned buffer, must release it with FreeHGlobal, and can only
            // read records from it while it is still allocated.
            param_Count = count;
            return buffer;
        }

        private static T UI_ReadInfoData<T>(IntPtr param_Buffer, uint param_Index)
        {
            // Records lie back to back, so record i starts at i times the marshalled size of T. If
            // T marshals to 20 bytes, index 3 starts at byte 60.
            return (T)Marshal.PtrToStructure(param_Buffer + (int)param_Index * Marshal.SizeOf(typeof(T)), typeof(T));
        }

        private List<T> UI_EnumList<T>(UI_EnumFunction param_Enum)
        {
            uint count;
            List<T> list = new List<T>();
            // Each record is copied into a managed structure before the buffer is freed, so the
            // list remains usable afterwards.
            IntPtr buffer = UI_EnumToBuffer(param_Enum, out count);

            // When enumeration fails or finds nothing, count is 0 and no records are read.
            for (uint index = 0; index < count; index++)
            {
                list.Add(UI_ReadInfoData<T>(buffer, index));
            }
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
            return list;
        }

        private List<Module1.DRIVER_INFO_6> UI_EnumDrivers()
        {
            // Level 6 driver records with null server and environment, which addresses the local
            // machine and its current environment.
            return UI_EnumList<Module1.DRIVER_INFO_6>((IntPtr b, uint s, out uint n, out uint r) =>
                       Module1.EnumPrinterDriversW(null, null, 6, b, s, out n, out r));
        }

        private List<Module1.PORT_INFO_1> UI_EnumPorts()
        {
            // Level 1 port records give only the port names.
            return UI_EnumList<Module1.PORT_INFO_1>((IntPtr b, uint s, out uint n, out uint r) =>
                       Module1.EnumPortsW(null, 1, b, s, out n, out r));
        }

        private List<Module1.PRINTER_INFO_2> UI_EnumPrinters()
        {
            // A named method instead of a lambda, because the advanced page also passes it
            // straight to UI_EnumToBuffer.
            return UI_EnumList<Module1.PRINTER_INFO_2>(UI_EnumPrintersLevel2);
        }

        private bool UI_EnumPrintersLevel2(IntPtr param_Buffer, uint param_BufferSize,
                                           out uint param_Needed, out uint param_Returned)
        {
            // Level 2 records of the local printers, which include the name, driver name and port
            // of each printer.
            return Module1.EnumPrintersW(Module1.PRINTER_ENUM_LOCAL, null, 2, param_Buffer, param_BufferSize,
                                         out param_Needed, out param_Returned);
        }

        private string UI_DriverVersionString(ulong param_Version)
        {
            return (param_Version >> 48) + "." + ((param_Version >> 32) & 0xFFFF) + "." +
                   ((param_Version >> 16) & 0xFFFF) + "." + (param_Version & 0xFFFF);
        }

        private void UI_ShowWin32Error(int param_Error)
        {
            // Win32Exception turns the code into the system message text, shown under the window's
            // caption.
            MessageBox.Show(new Win32Exception(param_Error).Message,
                            AppWindowCaptionLabel.Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
        }

        /*
         * Description: Mark an installation step done or failed; the silent install prints it
         * Parameter: tree node name, result
         */
        private void UI_InstallationStepDone(string param_NodeName, bool param_Success)
        {
            // The tree node is checked or marked as failed first. Silent mode then also prints the
            // node's text.
            UI_InstallationTreeNodeCheckState(param_NodeName, param_Success);

            if (Module1.g_SilentInstall != 0)
            {
                // Find searches every level of the tree. The node named here must exist, or
                // indexing [0] throws.
                Console.WriteLine(InstallationTreeView.Nodes.Find(param_NodeName, true)[0].Text);
            }
        }

        /*
         * Description: Run one step on a background worker and wait for its result
         * Parameter: worker, its argument
         * Return: 1: Success, 0: Fail (error in g_BGWLastError)
         */
        private int UI_RunBackgroundWorker(BackgroundWorker param_Worker, object param_Argument)
        {
            // Both statuses are reset to -1, the value the wait loop treats as still running. The
            // matching status has to leave -1 when the worker finishes.
            Module1.g_BGWInstallStatus = Module1.g_BGWUninstallStatus = -1;
            param_Worker.RunWorkerAsync(param_Argument);

            // The UI thread keeps pumping messages in 10 ms sleeps while the step runs, so the
            // window stays responsive. The status watched depends on which worker was passed.
            while (((param_Worker == InstallerBGWorker) ? Module1.g_BGWInstallStatus : Module1.g_BGWUninstallStatus) == -1)
            {
                Application.DoEvents();
                Module1.Sleep(10);
            }
            return (param_Worker == InstallerBGWorker) ? Module1.g_BGWInstallStatus : Module1.g_BGWUninstallStatus;
        }

        /*
         * Description: Install or update the driver package: Unpack, Certificate, Uninstall, Install,
         *              then the printer when it is to be added
         * Parameter: 1: install the driver, 1: silent (no questions)
         * Return: 1: Success, 0: Fail, 3: waiting for the USB device
         */
        private int UI_UpdateDriver(int param_InstallDriver, int param_SilentMode)
        {
            // In silent mode the -p and -a options decide whether a printer is added; in the
            // wizard the check box decides.
            bool addprinter = (param_SilentMode != 0) ? (SilentDriver_AddPrinter != 0) : Select_AddPrinterCheckBox.Checked;

            Install_NextButton.Enabled = false;
            // Clears every step mark and the progress bar, so a rerun starts from a clean tree.
            UI_InstallationTreeNodeReset();
            UI_ProgressbarUpdate(0);

            if (param_InstallDriver != 0)
            {
                UI_InstallationTreeNodeSelect("Unpack", 100);
                // A failed unpack stops everything, because every later step reads the package
                // block.
                if (UI_UnpackDriverPackage() == 0)
                {
                    UI_InstallationStepDone("Unpack", false);
                    return 0;
                }
                UI_InstallationStepDone("Unpack", true);

                // Silent mode only prints the certificate information. The wizard asks whether to
                // install the certificate and stores the answer as 1 or 0.
                if (param_SilentMode != 0)
                {
                    Console.WriteLine(g_CertificateInfo);
                }
                else
                {
                    Module1.gInstallCertificate = (MessageBox.Show(this,
                        UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_Signature") + "\n\n" + g_CertificateInfo,
                        AppWindowCaptionLabel.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) ? 1 : 0;
                }
                UI_InstallationTreeNodeSelect("Certificate", 100);
                // A certificate failure is marked on its step but does not stop the update.
                UI_InstallationStepDone("Certificate", UI_InstallCertificate(g_pDriverPackageInstallInfo) != 0);

                string drivername = UI_GetPackageInfo(PKG_DRIVER_NAME);
                // An installed driver with exactly the package's driver name is removed first,
                // together with the printers that use it.
                if (UI_EnumDrivers().Exists(driver => driver.pName == drivername))
                {
                    UI_InstallationTreeNodeSelect("Uninstall", 0);
                    UI_InstallationTreeNodeSelect("DeletePrinters", 100);
                    bool deleted = true;
                    foreach (Module1.PRINTER_INFO_2 printer in UI_EnumPrinters())
                    {
                        // A failed printer delete is shown by UI_PrinterCall and marked on the
                        // step, but the driver removal is still tried.
                        if ((printer.pDriverName == drivername) && !UI_PrinterCall(printer.pPrinterName, Module1.DeletePrinter))
                        {
                            deleted = false;
                        }
                    }
                    UI_InstallationStepDone("DeletePrinters", deleted);

                    UI_InstallationTreeNodeSelect("RemoveDriver", 100);
                    // Driver deletion runs on the uninstall worker, while the UI thread waits in
                    // UI_RunBackgroundWorker.
                    int removed = UI_RunBackgroundWorker(UnInstallBGWorker, drivername);
                    UI_InstallationStepDone("RemoveDriver", removed != 0);
                    UI_InstallationStepDone("Uninstall", deleted && (removed != 0));
                    // Only a failed driver removal stops the update; printer deletion failures do
                    // not.
                    if (removed == 0)
                    {
                        UI_ShowWin32Error(g_BGWLastError);
                        return 0;
                    }
                }
                UI_ProgressbarUpdate(50);

                UI_InstallationTreeNodeSelect("Install", 0);
                // Three worker runs in fixed order, each installing one group of INFs: printer
                // class, then USBDevice class, then all others. The first failure marks the step
                // and its parent as failed, shows the error and stops.
                foreach (string step in new string[] { "InstallPrinterDriver", "InstallWinUSB", "InstallREST" })
                {
                    UI_InstallationTreeNodeSelect(step, 100);
                    if (UI_RunBackgroundWorker(InstallerBGWorker, step) == 0)
                    {
                        UI_InstallationStepDone(step, false);
                        UI_InstallationStepDone("Install", false);
                        UI_ShowWin32Error(g_BGWLastError);
                        return 0;
                    }
                    UI_InstallationStepDone(step, true);
                }
                UI_InstallationStepDone("Install", true);
                UI_ProgressbarUpdate(80);
            }

            // Runs even when no driver install was requested, so an existing driver can get a new
            // printer.
            if (addprinter)
            {
                int ret = UI_AddNewPrinter();
                // In the wizard with the USB option, 3 is returned whatever UI_AddNewPrinter gave.
                // The wizard then waits for the device, which UI_PnPDeviceAdded detects.
                if ((param_SilentMode == 0) && Select_PnPRadioButton.Checked)
                {
                    return 3;
                }
                if (ret == 0)
                {
                    return 0;
                }
            }

            // The bar is set to 100 only after every requested step has succeeded.
            UI_ProgressbarUpdate(100);
            return 1;
        }

        /*
         * Description: Installer worker: one Install step (printer driver, WinUSB, the rest of the package)
         * Parameter: step name as e.Argument
         * Return: e.Result 1: Success, 0: Fail
         */
        private void UI_InstallerBGWorker_WorkHandler(DoWorkEventArgs e)
        {
            string step = (string)e.Argument;
            int result = 1;
            bool reboot;

            // Runs on the worker thread and reads the unpack folder from the package block filled
            // by the last unpack.
            foreach (string inf in Directory.GetFiles(UI_GetPackageInfo(PKG_UNPACK_FOLDER), "*.inf"))
            {
                string infclass = UI_GetInfValue(inf, "Class");
                // Picks the INFs for this step: "InstallPrinterDriver" keeps class Printer,
                // "InstallWinUSB" keeps USBDevice, and any other step name keeps every INF that is
                // neither.
                if ((step == "InstallPrinterDriver") ? (infclass != "Printer") :
                    (step == "InstallWinUSB") ? (infclass != "USBDevice") :
                    ((infclass == "Printer") || (infclass == "USBDevice")))
                {
                    continue;
                }

                // A failed INF is recorded but the loop continues with the rest, so g_BGWLastError
                // holds the last error seen.
                if (!Module1.DiInstallDriverW(IntPtr.Zero, inf, 0, out reboot))
                {
                    g_BGWLastError = Marshal.GetLastWin32Error();
                    result = 0;
                }
                else if (infclass == "Printer")
                {
                    // A printer INF also has its driver installed from the package under the
                    // driver name read from the INF.
                    int hresult = Module1.InstallPrinterDriverFromPackageW(null, inf, UI_GetPackageInfo(PKG_DRIVER_NAME),
                                                                          null, 0);
                    if (hresult != 0)
                    {
                        // The low 16 bits of the HRESULT give the Win32 code for
                        // UI_ShowWin32Error. For example, 0x80070002 becomes 2.
                        g_BGWLastError = hresult & 0xFFFF;
                        result = 0;
                    }
                }
            }

            // If no INF matches the step, the result stays 1.
            e.Result = result;
        }

        /*
         * Description: Uninstaller worker: delete a printer driver
         * Parameter: driver name as e.Argument
         * Return: e.Result 1: Success, 0: Fail
         */
        private void UI_UnInstallBGWorker_WorkHandler(DoWorkEventArgs e)
        {
            // With a null server and environment the call acts on the local machine and its
            // current environment. Driver files no other driver uses are removed as well.
            if (Module1.DeletePrinterDriverExW(null, null, (string)e.Argument, Module1.DPD_DELETE_UNUSED_FILES, 0))
            {
                e.Result = 1;
            }
            else
            {
                g_BGWLastError = Marshal.GetLastWin32Error();
                e.Result = 0;
            }
        }

        /*** Printers and ports ***/
        private bool UI_OpenPrinter(string param_Name, out IntPtr param_Handle)
        {
            Module1.PRINTER_DEFAULTS defaults = new Module1.PRINTER_DEFAULTS();

            // A name starting with "," addresses the server's port monitor, as in ",XcvMonitor
            // ...", which needs administer access. Printer names get full printer access.
            defaults.DesiredAccess = param_Name.StartsWith(",") ? Module1.SERVER_ACCESS_ADMINISTER
                                                                : Module1.PRINTER_ALL_ACCESS;
            if (!Module1.OpenPrinterW(param_Name, out param_Handle, ref defaults))
            {
                UI_ShowWin32Error(Marshal.GetLastWin32Error());
                return false;
            }
            return true;
        }

        /* Open a printer, make one call on its handle and close it; a failed call shows its error */
        private bool UI_PrinterCall(string param_Name, Func<IntPtr, bool> param_Call)
        {
            IntPtr handle;
            bool ret = false;

            if (UI_OpenPrinter(param_Name, out handle))
            {
                ret = param_Call(handle);
                // The last error is read straight after the call, before ClosePrinter can replace
                // it.
                int error = Marshal.GetLastWin32Error();
                Module1.ClosePrinter(handle);
                if (!ret)
                {
                    UI_ShowWin32Error(error);
                }
            }
            return ret;
        }

        private bool UI_AddPrinter(string param_Name, string param_DriverName, string param_PortName)
        {
            Module1.PRINTER_INFO_2 info = new Module1.PRINTER_INFO_2();

            info.pPrinterName = param_Name;
            info.pDriverName = param_DriverName;
            info.pPortName = param_PortName;
            // Print processor and data type are set explicitly; every other PRINTER_INFO_2 field
            // keeps its default.
            info.pPrintProcessor = "winprint";
            info.pDatatype = "RAW";

            IntPtr handle = Module1.AddPrinterW(null, 2, ref info);
            if (handle == IntPtr.Zero)
            {
                UI_ShowWin32Error(Marshal.GetLastWin32Error());
                return false;
            }
            // The handle only confirms that the printer was created, so it is closed right away.
            Module1.ClosePrinter(handle);
            return true;
        }

        private bool UI_AddTCPPort(string param_PortName, string param_IPAddress)
        {
            IntPtr handle;
            uint needed, status = 0;
            bool ret = false;
            Module1.PORT_DATA_1 port = new Module1.PORT_DATA_1();

            port.sztPortName = param_PortName;
            port.sztHostAddress = param_IPAddress;
            port.dwVersion = 1;
            // A raw TCP port on 9100 at the given host address, with version 1 of the port data.
            port.dwProtocol = Module1.PROTOCOL_RAWTCP_TYPE;
            port.dwPortNumber = 9100;
            // cbSize is the marshalled size of the structure. It is stored inside the structure
            // and also passed as the input size to XcvData.
            port.cbSize = (uint)Marshal.SizeOf(port);
            port.Reserved = new byte[540];

            // The port is created with the Standard TCP/IP monitor's "AddPort" command on a
            // server-level handle.
            if (UI_OpenPrinter(",XcvMonitor Standard TCP/IP Port", out handle))
            {
                // Success needs both a true return and a zero status. On failure the status code
                // is shown if it is set, otherwise the last error.
                ret = Module1.XcvDataW(handle, "AddPort", ref port, port.cbSize, IntPtr.Zero, 0, out needed, out status) &&
                      (status == 0);
                int error = (status != 0) ? (int)status : Marshal.GetLastWin32Error();
                Module1.ClosePrinter(handle);
                if (!ret)
                {
                    UI_ShowWin32Error(error);
                }
            }
            return ret;
        }

        /*
         * Description: Valid IPv4 address: four decimal numbers 0..255
         * Parameter: address
         * Return: 1: valid, 0: invalid
         */
        private int UI_IsValidIPAddress(string param_IPAddress)
        {
            byte number;
            string[] parts = param_IPAddress.Split('.');

            if (parts.Length != 4)
            {
                return 0;
            }
            foreach (string part in parts)
            {
                // The regex allows one to three digits only, which rejects signs, spaces and hex.
                // byte.TryParse then rejects values above 255: "256" fails, while "010" passes as
                // 10.
                if (!Regex.IsMatch(part, "^[0-9]{1,3}$") || !byte.TryParse(part, out number))
                {
                    return 0;
                }
            }
            return 1;
        }

        /*
         * Description: Is the port name used by an existing port
         * Parameter: port name
         * Return: 1: exists, 0: free
         */
        private int UI_TCPPortNameExists(string param_PortName)
        {
            foreach (Module1.PORT_INFO_1 port in UI_EnumPorts())
            {
                // Compared case-insensitively with every port name the spooler lists, whatever the
                // port's type.
                if (string.Equals(port.pName, param_PortName, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
            }
            return 0;
        }

        /*
         * Description: Add the printer: TCP/IP port and printer, or wait for the USB device
         * Return: 1: Success, 0: Fail or waiting for the USB device
         */
        private int UI_AddNewPrinter()
        {
            bool silent = Module1.g_SilentInstall != 0;
            string drivername = UI_GetPackageInfo(PKG_DRIVER_NAME);
            // The printer is named after the driver unless that name is already taken.
            string printername = drivername;

            UI_InstallationTreeNodeSelect("AddPrinter", 0);

            // For USB in the wizard nothing is created here. The info label is shown and 0 is
            // returned, and UI_UpdateDriver turns that into 3.
            if (!silent && Select_PnPRadioButton.Checked)
            {
                Install_PnPInfoLabel.Visible = true;
                UI_InstallationTreeNodeSelect("AddDevice", 0);
                return 0;
            }

            // Silent mode takes the port and address from the options; the wizard takes the
            // trimmed text boxes.
            string portname = silent ? SilentDriver_PrinterPortNameStr : PortNameTextBox.Text.Trim();
            string ipaddress = silent ? SilentDriver_EthIPAddressStr : IPAddrTextBox.Text.Trim();

            UI_InstallationTreeNodeSelect("AddPort", 100);
            // The port must exist before the printer, because the printer is created on this port
            // name.
            bool ret = UI_AddTCPPort(portname, ipaddress);
            UI_InstallationStepDone("AddPort", ret);

            if (ret)
            {
                List<Module1.PRINTER_INFO_2> printers = UI_EnumPrinters();
                // Appends " (Copy n)", counting n up until the name is absent from the list read
                // before the loop. If "X" and "X (Copy 1)" exist, the new printer becomes "X (Copy
                // 2)".
                for (int copy = 1; printers.Exists(printer => printer.pPrinterName == printername); copy++)
                {
                    printername = drivername + " (Copy " + copy + ")";
                }
                UI_InstallationTreeNodeSelect("AddDevice", 100);
                ret = UI_AddPrinter(printername, drivername, portname);
                UI_InstallationStepDone("AddDevice", ret);
            }
            // The AddPrinter parent shows the port result when the port failed, otherwise the
            // printer result.
            UI_InstallationStepDone("AddPrinter", ret);
            UI_ProgressbarUpdate(ret ? 100 : 0);

            return ret ? 1 : 0;
        }

        /*
         * Description: Is a USB device with the package's VID and PID present
         * Return: 1: found, 0: not found
         */
        private int UI_PnPDeviceAdded()
        {
            int ret = 0;
            uint type, size;
            byte[] buffer = new byte[2048];
            // Takes "VID_xxxx&PID_xxxx" from the package's hardware ID. A missing match, or a VID
            // or PID equal to zero, counts as no device.
            Match package = Regex.Match(UI_GetPackageInfo(PKG_HARDWARE_ID), "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})",
                                        RegexOptions.IgnoreCase);

            if (!package.Success || (Convert.ToInt32(package.Groups[1].Value, 16) == 0) ||
                (Convert.ToInt32(package.Groups[2].Value, 16) == 0))
            {
                return 0;
            }

            // Present devices of every class under the USB enumerator.
            IntPtr devices = Module1.SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero,
                                                           Module1.DIGCF_PRESENT | Module1.DIGCF_ALLCLASSES);
            // -1 is INVALID_HANDLE_VALUE, returned when the device list cannot be built.
            if (devices == new IntPtr(-1))
            {
                return 0;
            }

            Module1.SP_DEVINFO_DATA device = new Module1.SP_DEVINFO_DATA();
            device.cbSize = (uint)Marshal.SizeOf(device);
            // The loop stops at the first match or when enumeration runs out of devices.
            for (uint index = 0; (ret == 0) && Module1.SetupDiEnumDeviceInfo(devices, index, ref device); index++)
            {
                // The hardware ID property is a UTF-16 multi-string, and the matched VID/PID text
                // is searched anywhere in it, ignoring case. A property larger than the 2048-byte
                // buffer makes the call fail, so that device counts as not matching.
                if (Module1.SetupDiGetDeviceRegistryPropertyW(devices, ref device, Module1.SPDRP_HARDWAREID, out type,
                                                              buffer, (uint)buffer.Length, out size) &&
                    (Encoding.Unicode.GetString(buffer, 0, (int)size).IndexOf(package.Value,
                                                 StringComparison.OrdinalIgnoreCase) != -1))
                {
                    ret = 1;
                }
            }
            // The device list is destroyed whether or not a match was found.
            Module1.SetupDiDestroyDeviceInfoList(devices);

            // Once the device is found, the USB steps that UI_AddNewPrinter left open are marked
            // done.
            if (ret != 0)
            {
                UI_InstallationStepDone("AddDevice", true);
                UI_InstallationStepDone("AddPrinter", true);
            }
            return ret;
        }

        /*** Advanced page ***/
        private void UI_UpdateAdvTabDriverPageTable()
        {
            Adv_DriverPageDriverListBox.Items.Clear();
            Adv_DriverPageDateListBox.Items.Clear();
            Adv_DriverPageVersionListBox.Items.Clear();

            foreach (Module1.DRIVER_INFO_6 driver in UI_EnumDrivers())
            {
                // The FILETIME halves are joined into one 64-bit count. The low half is cast to
                // uint first, so its top bit is not sign-extended over the high half.
                long filetime = ((long)driver.ftDriverDate.dwHighDateTime << 32) | (uint)driver.ftDriverDate.dwLowDateTime;

                Adv_DriverPageDriverListBox.Items.Add(driver.pName);
                // The three list boxes are parallel, with one row per driver at the same index.
                // The date uses a fixed format and the invariant culture.
                Adv_DriverPageDateListBox.Items.Add(DateTime.FromFileTimeUtc(filetime).ToString("MM/dd/yyyy",
                                                    CultureInfo.InvariantCulture));
                Adv_DriverPageVersionListBox.Items.Add(UI_DriverVersionString(driver.dwlDriverVersion));
            }
            Application.DoEvents();
        }

        private void UI_UpdateAdvTabPrinterPageTable()
        {
            // The old buffer is freed before the new one replaces it. Selection indexes then refer
            // to records in the new buffer.
            UI_ReleasePrinterInfoDataListMemory();
            g_PrinterInfoDataList = UI_EnumToBuffer(UI_EnumPrintersLevel2, out g_PrinterInfoDataCount);

            Adv_PrinterPagePrinterListBox.Items.Clear();
            Adv_PrinterPageDriverListBox.Items.Clear();
            Adv_PrinterPagePortListBox.Items.Clear();

            // Records are read from the kept buffer, which stays allocated for the rename and add
            // handlers.
            for (uint index = 0; index < g_PrinterInfoDataCount; index++)
            {
                Module1.PRINTER_INFO_2 printer = UI_ReadInfoData<Module1.PRINTER_INFO_2>(g_PrinterInfoDataList, index);

                Adv_PrinterPagePrinterListBox.Items.Add(printer.pPrinterName);
                Adv_PrinterPageDriverListBox.Items.Add(printer.pDriverName);
                Adv_PrinterPagePortListBox.Items.Add(printer.pPortName);
            }
            Application.DoEvents();
        }

        private void UI_ReleasePrinterInfoDataListMemory()
        {
            if (g_PrinterInfoDataList != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(g_PrinterInfoDataList);
                g_PrinterInfoDataList = IntPtr.Zero;
            }
            g_PrinterInfoDataCount = 0;
        }

        private void UI_Adv_DriverDeleteButton_Handler()
        {
            if (Adv_DriverPageDriverListBox.SelectedIndex == -1)
            {
                return;
            }

            // Deletes the selected driver on the uninstall worker, then relists the drivers
            // whether or not it succeeded.
            if (UI_RunBackgroundWorker(UnInstallBGWorker, Adv_DriverPageDriverListBox.SelectedItem.ToString()) == 0)
            {
                UI_ShowWin32Error(g_BGWLastError);
            }
            UI_UpdateAdvTabDriverPageTable();
        }

        private void UI_Adv_PrinterNameChangeButton_Handler()
        {
            int index = Adv_PrinterPagePrinterListBox.SelectedIndex;
            string name = Adv_PrinterNameTextBox.Text.Trim();

            if ((index == -1) || string.IsNullOrEmpty(name))
            {
                return;
            }

            // The record is read by list box index from the kept buffer, which matches the rows
            // filled by the last refresh.
            Module1.PRINTER_INFO_2 printer = UI_ReadInfoData<Module1.PRINTER_INFO_2>(g_PrinterInfoDataList, (uint)index);
            // Only the name is changed; the whole level-2 record is written back with SetPrinter
            // on the printer opened under its old name.
            UI_PrinterCall(printer.pPrinterName, handle =>
            {
                printer.pPrinterName = name;
                return Module1.SetPrinterW(handle, 2, ref printer, 0);
            });
            UI_UpdateAdvTabPrinterPageTable();
        }

        private void UI_Adv_PrinterConfigButton_Handler()
        {
            if (Adv_PrinterPagePrinterListBox.SelectedIndex == -1)
            {
                return;
            }

            UI_PrinterCall(Adv_PrinterPagePrinterListBox.SelectedItem.ToString(),
                           handle => Module1.PrinterProperties(Handle, handle));
            UI_UpdateAdvTabPrinterPageTable();
        }

        private void UI_Adv_AddPrinterButton_Handler()
        {
            int index = Adv_PrinterPagePrinterListBox.SelectedIndex;
            string name = Adv_AddPrinterNameTextBox.Text.Trim();

            if ((index == -1) || string.IsNullOrEmpty(name))
            {
                return;
            }

            // The new printer takes the driver and port of the selected printer.
            Module1.PRINTER_INFO_2 printer = UI_ReadInfoData<Module1.PRINTER_INFO_2>(g_PrinterInfoDataList, (uint)index);
            UI_AddPrinter(name, printer.pDriverName, printer.pPortName);
            UI_UpdateAdvTabPrinterPageTable();
        }

        private void UI_Adv_DeletePrinterButton_Handler()
        {
            if (Adv_PrinterPagePrinterListBox.SelectedIndex == -1)
            {
                return;
            }

            // Deletes the selected printer by name, then relists the printers.
            UI_PrinterCall(Adv_PrinterPagePrinterListBox.SelectedItem.ToString(), Module1.DeletePrinter);
            UI_UpdateAdvTabPrinterPageTable();
        }

        /* Release what the form holds besides its controls */
        private void DisposeManagedResources()
        {
            // The field starts as null and keeps that value unless InitializeComponent creates
            // the container, for example when the constructor throws before it gets that far.
            if (components != null)
            {
                components.Dispose();
            }

            // This runs only on explicit disposal, never from the finalizer path, and always
            // after the component container has been released.
            UI_ReleasePrinterInfoDataListMemory();

            // Removes the temp unpack folder. The package block is then freed and zeroed, so a
            // repeated call frees nothing twice.
            UI_DeleteDriverUnpackFolder(g_UnpackDirectoryPathStr);
            if (g_pDriverPackageInstallInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(g_pDriverPackageInstallInfo);
                g_pDriverPackageInstallInfo = IntPtr.Zero;
            }
        }
    }
}
