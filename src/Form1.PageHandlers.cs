/*
 * Event-handler bodies for a wizard-style installer form. They move the window by mouse drag,
 * switch MenuTabControl pages and enable the menu buttons each page allows, check the printer
 * connection choices before a driver update or printer add, and show progress on
 * InstallationTreeView nodes and a text progress bar. Tree nodes are marked in two steps:
 * UI_InstallationTreeNodeSelect appends an hourglass, and UI_InstallationTreeNodeCheckState later
 * swaps it for a success or failure mark. Module1 globals carry state between these handlers and
 * other code, such as gCancelPrinterAdd, which the install Cancel button sets to end the PnP wait
 * loop in the Select Next handler. UI_GetCertificateInfo reads a catalog path from a native
 * structure, walks that file's signing chain and reports whether each certificate is in the
 * matching LocalMachine store.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace ILP4200_DriverInstaller
{
    public partial class Form1 : Form
    {
        /*** Local UI functions ***/
        private void UI_FormMouseDown_Handler(MouseEventArgs e)
        {
            // Arms dragging and records where the form was and where the pointer grabbed it.
            // UI_FormMouseMove_Handler moves the form only while FormMoveActivated is true.
            FormMoveActivated = true;
            FormLocation = Location;
            MouseStartLocation = e.Location;
        }

        private void UI_FormMouseMove_Handler(MouseEventArgs e)
        {
            // The pointer coordinates are relative to the grabbed control, which moves with the
            // form. So this delta is measured from the position after the previous move, not from
            // the press. Example: grabbed at (10,10) with the pointer now at (15,12), the form
            // shifts by (5,2).
            int MouseMovedX = e.X - MouseStartLocation.X;
            int MouseMovedY = e.Y - MouseStartLocation.Y;

            // Moves without a preceding press are ignored, so hovering never moves the window.
            if (FormMoveActivated == true)
            {
                Point NewLocation = new Point(FormLocation.X + MouseMovedX,
                FormLocation.Y + MouseMovedY);
                Location = NewLocation;
                // Storing the new location makes the next delta add onto it. After each move the
                // pointer sits at the grab point again relative to the form, so the form keeps
                // following the cursor.
                FormLocation = NewLocation;
                Application.DoEvents();
            }
        }

        private void UI_FormMouseUp_Handler()
        {
            // Ends the drag, so later moves leave the form in place until the next press.
            FormMoveActivated = false;
        }

        private void UI_MenuTabControl_Handler()
        {
            // About and Language are enabled only on the Welcome page, and Admin only on the
            // Selection and Status pages. On every other page all three are disabled.
            if (MenuTabControl.SelectedTab == WelcomeTabPage)
            {
                AboutMenuButton.Enabled = true;
                AdminMenuButton.Enabled = false;
                LanguageMenuButton.Enabled = true;
            }
            else if (MenuTabControl.SelectedTab == SelectionTabPage)
            {
                AboutMenuButton.Enabled = false;
                AdminMenuButton.Enabled = true;
                LanguageMenuButton.Enabled = false;
            }
            else if (MenuTabControl.SelectedTab == StatusTabPage)
            {
                AboutMenuButton.Enabled = false;
                AdminMenuButton.Enabled = true;
                LanguageMenuButton.Enabled = false;
            }
            else
            {
                AboutMenuButton.Enabled = false;
                AdminMenuButton.Enabled = false;
                LanguageMenuButton.Enabled = false;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Marks the result of a step on the first tree node, at any depth, whose Name key matches
        /// param_NodeName; if no node matches, nothing changes. If UI_InstallationTreeNodeSelect
        /// left an hourglass on the node, the hourglass is replaced by the check or cross mark.
        /// Otherwise a mark is appended after a space.
        /// </summary>
        private void UI_InstallationTreeNodeCheckState(string param_NodeName,
                                                       bool param_CheckState)
        {
            string nodetext;

            try
            {
                InstallationTreeView.BeginUpdate();
                // ExpandAll makes the marked node visible at whatever depth it sits.
                InstallationTreeView.ExpandAll();
                TreeNode[] foundnodes = InstallationTreeView.Nodes.Find(param_NodeName,
                                                                        true);

                if (foundnodes.Length > 0)
                {
                    nodetext = foundnodes[0].Text;

                    if (param_CheckState)
                    {
                        if (nodetext.IndexOf(gHourGlassUnicodeChar) != -1)
                        {
                            nodetext = nodetext.Replace(gHourGlassUnicodeChar, gCheckMarkUnicodeChar);
                        }
                        else
                        {
                            // The appended code point is the same one UI_GetCertificateInfo uses
                            // as its success mark outside silent mode.
                            nodetext = string.Concat(nodetext, " " + Char.ConvertFromUtf32(9745));
                        }
                    }
                    else
                    {
                        if (nodetext.IndexOf(gHourGlassUnicodeChar) != -1)
                        {
                            nodetext = nodetext.Replace(gHourGlassUnicodeChar, gCrossMarkUnicodeChar);
                        }
                        else
                        {
                            // The appended code point is the same one UI_GetCertificateInfo uses
                            // as its failure mark outside silent mode.
                            nodetext = string.Concat(nodetext, " " + Char.ConvertFromUtf32(10062));
                        }
                    }

                    foundnodes[0].Text = nodetext;
                }

                // EndUpdate pairs with BeginUpdate. The catch block repeats it so that an
                // exception does not leave the tree with updates suspended.
                InstallationTreeView.EndUpdate();

                Application.DoEvents();
            }
            catch (Exception ex)
            {
                InstallationTreeView.EndUpdate();
                MessageBox.Show(ex.Message,
                                AppWindowCaptionLabel.Text,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        private void UI_ProgressbarUpdate(int param_percent)
        {
            string progress = "";

            // Zero or negative values clear the label completely.
            if (param_percent <= 0)
            {
                Install_ProgessLabel.Text = "";

                Application.DoEvents();
            }
            else
            {
                // Draws one square per 4 percent, using integer division. Examples: 50 gives 12
                // squares and " 50%", 100 gives 25 squares, and 3 gives no squares, leaving just "
                // 3%".
                progress = progress.PadRight((param_percent / 4), '■');

                Install_ProgessLabel.Text = progress + " " + param_percent + "%";

                Application.DoEvents();
            }
        }

        /// <summary>
        /// Marks a node as in progress by appending an hourglass after a space, repaints, then
        /// pauses for param_WaitTimeMS so the mark is visible before the step runs. Call it before
        /// UI_InstallationTreeNodeCheckState for the same node, since that method looks for this
        /// hourglass.
        /// </summary>
        private void UI_InstallationTreeNodeSelect(string param_NodeName, int param_WaitTimeMS)
        {
            try
            {
                InstallationTreeView.BeginUpdate();
                InstallationTreeView.ExpandAll();
                TreeNode[] foundnodes = InstallationTreeView.Nodes.Find(param_NodeName,
                                                                        true);

                if (foundnodes.Length > 0)
                {
                    foundnodes[0].Text = string.Concat(foundnodes[0].Text,
                                                       " " + gHourGlassUnicodeChar);
                }

                InstallationTreeView.EndUpdate();
                Application.DoEvents();
                // The wait is cast to uint, so a negative value such as -1 becomes 4294967295.
                // Pass zero or more.
                Module1.Sleep((uint)param_WaitTimeMS);
            }
            catch (Exception ex)
            {
                InstallationTreeView.EndUpdate();
                MessageBox.Show(ex.Message,
                                AppWindowCaptionLabel.Text,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        private void UI_TCPHelpButton_Handler()
        {
            string strConfigHelp;
            string IP_Addr = IPAddrTextBox.Text.Trim();

            strConfigHelp = UI_ResourceManager[UI_SelectedLanguage].GetString(
                                "StrRes_Select_TCPHelpCaption") +
                                "\n\n";
            // A nonzero result from UI_IsValidIPAddress counts as valid. The message then reads:
            // caption, blank line, the entered text followed by the valid or invalid note, and
            // finally the general help text.
            if (UI_IsValidIPAddress(IP_Addr) != 0)
            {
                strConfigHelp = string.Concat(strConfigHelp,
                                 IP_Addr +
                                 (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                      "StrRes_Select_TCPHelpValid")) +
                                 "\n");
            }
            else
            {
                strConfigHelp = string.Concat(strConfigHelp,
                                 IP_Addr +
                                 (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                      "StrRes_Select_TCPHelpInvalid")) +
                                 "\n");
            }

            strConfigHelp = strConfigHelp +
                            (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                "StrRes_Select_TCPHelpMsg"));

            MessageBox.Show(strConfigHelp,
                            AppWindowCaptionLabel.Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UI_AboutMenuButton_Handler()
        {
            string ToolVersion = UI_ResourceManager[UI_SelectedLanguage].GetString(
                                 "StrRes_InstallerVersion");

            // Any "[xx" in the version text becomes "[64" or "[32". The choice depends on the
            // bitness of the running process, not of Windows.
            if (Environment.Is64BitProcess)
            {
                ToolVersion = ToolVersion.Replace("[xx", "[64");
            }
            else
            {
                ToolVersion = ToolVersion.Replace("[xx", "[32");
            }

            // The label is filled before the tab switch, so the About page shows current text when
            // it appears.
            ToolVersionNumberLabel.Text = ToolVersion;

            Application.DoEvents();

            MenuTabControl.SelectedTab = AboutTabPage;

            Application.DoEvents();
        }

        private void UI_AdminMenuButton_Handler()
        {
            MenuTabControl.SelectedTab = AdvancedTabPage;
            Application.DoEvents();
        }

        private void UI_LanguageMenuButton_Handler()
        {
            MenuTabControl.SelectedTab = LangTabPage;
            Application.DoEvents();
        }

        private void UI_Welcome_NextButton_Handler()
        {
            MenuTabControl.SelectedTab = SelectionTabPage;
            Application.DoEvents();
            // The Selection page contents are refreshed after the page is selected.
            UI_UpdateSelectionPage();
            Application.DoEvents();
        }

        private void UI_Welcome_CancelButton_Handler()
        {
            this.Close();
        }

        private void UI_Select_CancelButton_Handler()
        {
            this.Close();
        }

        private void UI_Select_NextButton_Handler()
        {
            int ret;

            // When adding a printer, a connection type must be chosen. For the network type, the
            // address must pass UI_IsValidIPAddress and the port name must be non-empty. Any
            // failure shows a message and returns with the Selection page still shown.
            if (Select_AddPrinterCheckBox.Checked)
            {
                if (!Select_PnPRadioButton.Checked &&
                    !Select_NWRadioButton.Checked)
                {
                    MessageBox.Show(UI_ResourceManager[UI_SelectedLanguage].GetString(
                                        "StrRes_SelectConnectionPort"),
                                    AppWindowCaptionLabel.Text,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    if (Select_NWRadioButton.Checked)
                    {
                        string IP_Addr = IPAddrTextBox.Text.Trim(),
                               PortName = PortNameTextBox.Text.Trim();

                        if ((UI_IsValidIPAddress(IP_Addr) != 0) &&
                            (!string.IsNullOrEmpty(PortName)))
                        {
                            // Only a zero result from UI_TCPPortNameExists lets the flow continue.
                            // Any other value shows the port name error.
                            if (UI_TCPPortNameExists(PortName) == 0)
                            {
                                // Continue
                            }
                            else
                            {
                                MessageBox.Show(UI_ResourceManager[UI_SelectedLanguage].GetString(
                                                    "StrRes_InvlaidPortName"),
                                                AppWindowCaptionLabel.Text,
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Error);
                                return;
                            }
                        }
                        else
                        {
                            MessageBox.Show(UI_ResourceManager[UI_SelectedLanguage].GetString(
                                                "StrRes_InvalidTCPConfig"),
                                            AppWindowCaptionLabel.Text,
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
                            return;
                        }
                    }
                }
            }

            // Driver update takes precedence. When both boxes are checked, only UI_UpdateDriver
            // runs here and the printer add branch is skipped.
            if (Select_DriverUpdateCheckBox.Checked)
            {
                MenuTabControl.SelectedTab = InstallTabPage;
                Application.DoEvents();

                // The result is kept in Module1.g_DrvInstallStatus for other code. A status of 3
                // leaves Next disabled, and any other value enables it.
                Module1.g_DrvInstallStatus = UI_UpdateDriver(1, 0);

                if (Module1.g_DrvInstallStatus != 3)
                {
                    Install_NextButton.Enabled = true;
                    Application.DoEvents();
                }
            }
            else if (Select_AddPrinterCheckBox.Checked)
            {
                MenuTabControl.SelectedTab = InstallTabPage;
                Application.DoEvents();
                // UI_AddNewPrinter runs for both connection types, but its result is used only on
                // the network path below.
                ret = UI_AddNewPrinter();

                if (Select_PnPRadioButton.Checked)
                {
                    UI_ProgressbarUpdate(10);

                    /*PnP printer connection process. Waiting till printer finds USB printer */
                    if (Install_NextButton.Enabled == false)
                    {
                        // Pumps messages until either other code enables Install_NextButton or
                        // UI_Install_CancelButton_Handler sets Module1.gCancelPrinterAdd to
                        // nonzero. The form stays responsive while it waits.
                        do
                        {
                            Application.DoEvents();
                            if (Module1.gCancelPrinterAdd != 0)
                            {
                                break;
                            }
                        }
                        while (Install_NextButton.Enabled == false);
                    }
                }
                else
                {
                    /*All processes completed*/
                    if (ret != 0)
                    {
                        // When ret is 0, Next stays disabled and the method ends without any
                        // further step.
                        Install_NextButton.Enabled = true;
                        return;
                    }
                }
            }
            else
            {
                // With neither box checked, the status page is refreshed and then shown directly.
                UI_UpdateStatusPage();
                MenuTabControl.SelectedTab = StatusTabPage;
                Application.DoEvents();
            }
        }

        private void UI_Select_AddPrinterCheckBox_Handler()
        {
            if (Select_AddPrinterCheckBox.Checked)
            {
                Select_ConnectionPanel.Visible = true;
            }
            else
            {
                Select_ConnectionPanel.Visible = false;
                // Unchecking also clears both connection radio buttons. A later check therefore
                // starts with no connection chosen, and the Next handler asks for one.
                Select_PnPRadioButton.Checked = false;
                Select_NWRadioButton.Checked = false;
            }

            Application.DoEvents();
        }

        private void UI_Select_PnPRadioButton_Handler()
        {
            // The text is rebuilt on every change so the warning follows the current language. It
            // starts with a fixed code point and two spaces.
            Select_USBWarningLabel.Text = Char.ConvertFromUtf32(9888) + "  " +
                                          UI_ResourceManager[UI_SelectedLanguage].GetString(
                                              "StrRes_Select_USBWarning");

            if (Select_PnPRadioButton.Checked)
            {
                Select_USBWarningLabel.Visible = true;
            }
            else
            {
                Select_USBWarningLabel.Visible = false;
            }

            Application.DoEvents();
        }

        private void UI_Select_NWRadioButton_Handler()
        {

            if (Select_NWRadioButton.Checked)
            {
                TCPConfigPanel.Visible = true;
            }
            else
            {
                TCPConfigPanel.Visible = false;
            }
        }

        private void UI_Install_CancelButton_Handler()
        {
            // Sets the flag that ends the PnP wait loop in UI_Select_NextButton_Handler. It is set
            // to 1 here and not reset.
            Module1.gCancelPrinterAdd = 1;
            UI_UpdateStatusPage();
            MenuTabControl.SelectedTab = StatusTabPage;
            Application.DoEvents();
        }

        private void UI_Install_NextButton_Handler()
        {
            // The status page is refreshed before it is shown.
            UI_UpdateStatusPage();
            MenuTabControl.SelectedTab = StatusTabPage;
            Application.DoEvents();
        }

        private void UI_Status_CancelButton_Handler()
        {
        }

        private void UI_Status_NextButton_Handler()
        {
            this.Close();
        }

        private void UI_About_BackButton_Handler()
        {
            MenuTabControl.SelectedTab = WelcomeTabPage;
            Application.DoEvents();
        }

        private void UI_Lang_ApplyButton_Handler()
        {
            // The new language is applied before returning to the Welcome page.
            UI_ChangeLanguage();
            MenuTabControl.SelectedTab = WelcomeTabPage;
            Application.DoEvents();
        }

        private void UI_Adv_MenuListBox_Handler()
        {
            // Index 0 shows the driver table and index 1 the printer table. Each table is rebuilt
            // before its page is selected; any other index leaves the page unchanged.
            if (Adv_MenuListBox.SelectedIndex == 0)
            {
                UI_UpdateAdvTabDriverPageTable();
                Application.DoEvents();
                Adv_TabControl.SelectedTab = Adv_DriverTabPage;
            }
            else if (Adv_MenuListBox.SelectedIndex == 1)
            {
                UI_UpdateAdvTabPrinterPageTable();
                Application.DoEvents();
                Adv_TabControl.SelectedTab = Adv_PrinterTabPage;
            }

            Application.DoEvents();
        }

        private void UI_Adv_BackButton_Handler()
        {
            MenuTabControl.SelectedTab = WelcomeTabPage;
            Application.DoEvents();
        }

        private void UI_Adv_RefreshButton_Handler()
        {
            // Both tables are rebuilt, whichever page is showing.
            UI_UpdateAdvTabDriverPageTable();
            UI_UpdateAdvTabPrinterPageTable();
        }

        private void UI_Adv_CloseButton_Handler()
        {
            this.Close();
        }

        private void UI_IPAddrTextBox_Handler()
        {
            // The port name is reset on every change and then derived from the address by
            // replacing each dot with an underscore, so "a.b.c.d" gives "a_b_c_d". Clearing the
            // address leaves it empty, and any hand edit to the port name is lost when the address
            // changes.
            PortNameTextBox.Text = "";
            Application.DoEvents();

            if (!string.IsNullOrEmpty(IPAddrTextBox.Text))
            {
                string portname = IPAddrTextBox.Text.Replace(".", "_");
                PortNameTextBox.Text = portname;
            }

            Application.DoEvents();
        }

        private void UI_CertViewButton_Handler()
        {
            string CertHelp;

            // g_CertificateInfo is appended as it stands, after a blank line below the localized
            // heading.
            CertHelp = UI_ResourceManager[UI_SelectedLanguage].GetString(
                           "StrRes_Select_Signature") +
                           "\n\n" + g_CertificateInfo;

            MessageBox.Show(this, CertHelp,
                            AppWindowCaptionLabel.Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns 1 only when the path is non-empty, contains "KD_DriverCab_Temp" and exists as a
        /// directory. Otherwise it returns 0.
        /// </summary>
        private int UI_DriverUnpackDirExists(string param_UnpackDirectoryPathStr)
        {
            int ret = 0;

            if ((!string.IsNullOrEmpty(param_UnpackDirectoryPathStr)) &&
                param_UnpackDirectoryPathStr.Contains("KD_DriverCab_Temp"))
            {
                if (Directory.Exists(param_UnpackDirectoryPathStr))
                {
                    ret = 1;
                }
            }

            return ret;
        }

        private int UI_DeleteDriverUnpackFolder(string param_UnpackDirectoryPathStr)
        {
            int ret = 0;

            try
            {
                // The name check limits the recursive delete to paths containing
                // "KD_DriverCab_Temp". Any other path is left alone.
                if ((!string.IsNullOrEmpty(param_UnpackDirectoryPathStr)) &&
                    (param_UnpackDirectoryPathStr.Contains("KD_DriverCab_Temp")) &&
                    (Directory.Exists(param_UnpackDirectoryPathStr)))
                {
                    Directory.Delete(param_UnpackDirectoryPathStr, true);
                }

                // Success means the directory is absent afterwards. A path that was already
                // missing, or one that is null or empty (Directory.Exists returns false for
                // those), also returns 1.
                if (!Directory.Exists(param_UnpackDirectoryPathStr))
                {
                    ret = 1;
                }

                return ret;
            }
            catch (Exception ex)
            {
                // A delete that throws, for example because a file in the tree is held open, shows
                // the error and returns 0.
                MessageBox.Show(ex.Message,
                                AppWindowCaptionLabel.Text,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

                return 0;
            }
        }

        /// <summary>
        /// Copies each UTF-16 char and then writes a terminating zero, so the buffer must hold at
        /// least Length + 1 chars. The method writes that many without checking the size, and a
        /// null string throws.
        /// </summary>
        private unsafe void UI_CopyManagedStringToWcharArray(string param_ManagedStr, char* param_WcharArray)
        {
            int index;
            int arraysize;

            arraysize = param_ManagedStr.Length;
            for (index = 0; index < arraysize; index++)
            {
                *(param_WcharArray + index) = param_ManagedStr[index];
            }
            *(param_WcharArray + index) = '\0';
        }

        /// <summary>
        /// Returns a text report of the signing chain of the catalog file named in the native
        /// structure. It has one "#"-prefixed entry per certificate that carries Basic Constraints,
        /// listed from the root end down to the signer, each with its kind, simple name and a mark
        /// for presence in the matching LocalMachine store. A missing path or file yields the
        /// localized not-found text with a leading space.
        /// </summary>
        private unsafe string UI_GetCertificateInfo(void* param_pDriverPackageInstallInfo)
        {
            string CertMessage, CertPublisherName, CertInstallStatus;
            int Count, ExtnCounter;

            int certStatus_Success, certStatus_Failed;
            // Silent installs use a different pair of code points for the marks than the
            // interactive UI.
            if (Module1.g_SilentInstall != 0)
            {
                certStatus_Success = 8730;
                certStatus_Failed = 88;
            }
            else
            {
                certStatus_Success = 9745;
                certStatus_Failed = 10062;
            }

            string CatFilePath;

            X509Store TrustedRootCACertStoreObj = null;
            X509Store IntermediateRootCACertStoreObj = null;
            X509Store TrustedPublisherCertStoreObj = null;
            X509Store TrustedAuthRootCertStoreObj = null;
            CertMessage = "";
            X509ChainElementCollection certificates;
            X509Certificate2 cert;
            X509ExtensionCollection extensions;
            X509BasicConstraintsExtension ext;
            X509Chain chain;

            try
            {
                // Pointer arithmetic on char* counts in chars, so +780 is 1560 bytes into the
                // structure, and the string is read up to its null terminator. The structure must
                // hold null-terminated strings at char offsets 520, 780 and 2080.
                CatFilePath = new string((char*)param_pDriverPackageInstallInfo + 780);
                if (string.IsNullOrEmpty(CatFilePath))
                {
                    CertMessage = " " + (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                            "StrRes_Select_CertFileNotFound"));
                    return CertMessage;
                }

                /* Workaround: For SysWow64 compatibility */
                CatFilePath = CatFilePath.Replace(new string((char*)param_pDriverPackageInstallInfo + 520),
                                                  new string((char*)param_pDriverPackageInstallInfo + 2080));
                /* Workaround: End */
                if (File.Exists(CatFilePath))
                {
                    // CreateFromSignedFile takes the certificate that signed the catalog file.
                    cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(CatFilePath));
                    // Passing true builds the chain in machine context.
                    chain = new X509Chain(true);
                    chain.Build(cert);

                    certificates = chain.ChainElements;

                    /* Cert Store*/
                    TrustedRootCACertStoreObj = new X509Store(StoreName.Root,
                                                              StoreLocation.LocalMachine);
                    // The stores are used only for membership tests with Contains. They are closed
                    // after the loop, or in the catch block on an exception.
                    TrustedRootCACertStoreObj.Open(OpenFlags.ReadWrite);

                    IntermediateRootCACertStoreObj = new X509Store(
                                                             StoreName.CertificateAuthority,
                                                             StoreLocation.LocalMachine);
                    IntermediateRootCACertStoreObj.Open(OpenFlags.ReadWrite);

                    TrustedAuthRootCertStoreObj = new X509Store(StoreName.AuthRoot,
                                                                StoreLocation.LocalMachine);
                    TrustedAuthRootCertStoreObj.Open(OpenFlags.ReadWrite);

                    TrustedPublisherCertStoreObj = new X509Store(StoreName.TrustedPublisher,
                                                                 StoreLocation.LocalMachine);
                    TrustedPublisherCertStoreObj.Open(OpenFlags.ReadWrite);

                    /* Cert Store*/
                    for (Count = certificates.Count - 1; Count >= 0; Count--)
                    {
                        CertPublisherName = CertInstallStatus = "";

                        extensions = certificates[Count].Certificate.Extensions;

                        for (ExtnCounter = 0; ExtnCounter < extensions.Count; ExtnCounter++)
                        {
                            // Looks for Basic Constraints by friendly name or by OID 2.5.29.19.
                            // The break leaves ExtnCounter on the match.
                            if (extensions[ExtnCounter].Oid.FriendlyName == "Basic Constraints" ||
                                extensions[ExtnCounter].Oid.Value == "2.5.29.19")
                            {
                                break;
                            }
                        }

                        // Reaching the end of the list means there is no Basic Constraints
                        // extension, so that certificate gets no entry.
                        if (ExtnCounter >= extensions.Count)
                        {
                            continue;
                        }

                        // Rebuilds the extension as a typed object to read the CA flag and the
                        // path length limit.
                        ext = new X509BasicConstraintsExtension(extensions[ExtnCounter], true);

                        if (ext.CertificateAuthority)
                        {
                            if (!ext.HasPathLengthConstraint)
                            {
                                // A CA without a path length limit whose subject equals its issuer
                                // is reported as root and checked in the Root store. Without that
                                // equality it is labelled third party and checked in the AuthRoot
                                // store.
                                if (String.Equals(certificates[Count].Certificate.SubjectName.Name,
                                    certificates[Count].Certificate.IssuerName.Name))
                                {
                                    CertPublisherName = certificates[Count].Certificate.GetNameInfo(
                                                            X509NameType.SimpleName, false);

                                    if (TrustedRootCACertStoreObj.Certificates.Contains(
                                        certificates[Count].Certificate))
                                    {
                                        CertInstallStatus = Char.ConvertFromUtf32(certStatus_Success);
                                    }
                                    else
                                    {
                                        CertInstallStatus = Char.ConvertFromUtf32(certStatus_Failed);
                                    }
                                    // Entry format: "#", the kind label, a newline, the simple
                                    // name, a space, the mark, and Environment.NewLine.
                                    CertMessage = string.Concat(CertMessage, "#" +
                                                  (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                                  "StrRes_Select_CertRoot")) + "\n" +
                                                  CertPublisherName + " " + CertInstallStatus + Environment.NewLine);
                                }
                                else
                                {
                                    CertPublisherName = certificates[Count].Certificate.GetNameInfo(
                                                            X509NameType.SimpleName, false);

                                    if (TrustedAuthRootCertStoreObj.Certificates.Contains(
                                        certificates[Count].Certificate))
                                    {
                                        CertInstallStatus = Char.ConvertFromUtf32(certStatus_Success);
                                    }
                                    else
                                    {
                                        CertInstallStatus = Char.ConvertFromUtf32(certStatus_Failed);
                                    }
                                    CertMessage = string.Concat(CertMessage, "#" +
                                                 (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                                 "StrRes_Select_Cert3rdParty")) + "\n" +
                                                 CertPublisherName + " " + CertInstallStatus + Environment.NewLine);
                                }
                            }
                            else
                            {
                                // A CA with a path length limit is reported as intermediate and
                                // checked in the CertificateAuthority store.
                                CertPublisherName = certificates[Count].Certificate.GetNameInfo(
                                                        X509NameType.SimpleName, false);

                                if (IntermediateRootCACertStoreObj.Certificates.Contains(
                                    certificates[Count].Certificate))
                                {
                                    CertInstallStatus = Char.ConvertFromUtf32(certStatus_Success);
                                }
                                else
                                {
                                    CertInstallStatus = Char.ConvertFromUtf32(certStatus_Failed);
                                }
                                CertMessage = string.Concat(CertMessage, "#" +
                                              (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                              "StrRes_Select_CertIntermediate")) + "\n" +
                                              CertPublisherName + " " + CertInstallStatus + Environment.NewLine);
                            }
                        }
                        else
                        {
                            // A certificate that is not a CA, such as the signer, is checked in
                            // the TrustedPublisher store.
                            CertPublisherName = certificates[Count].Certificate.GetNameInfo(
                                                    X509NameType.SimpleName, false);

                            if (TrustedPublisherCertStoreObj.Certificates.Contains(
                                certificates[Count].Certificate))
                            {
                                CertInstallStatus = Char.ConvertFromUtf32(certStatus_Success);
                            }
                            else
                            {
                                CertInstallStatus = Char.ConvertFromUtf32(certStatus_Failed);
                            }
                            CertMessage = string.Concat(CertMessage, "#" +
                                          (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                          "StrRes_Select_CertPublisher")) + "\n" +
                                          CertPublisherName + " " + CertInstallStatus + Environment.NewLine);
                        }
                    }

                    chain.Reset();
                    TrustedRootCACertStoreObj.Close();
                    TrustedPublisherCertStoreObj.Close();
                    TrustedAuthRootCertStoreObj.Close();
                    IntermediateRootCACertStoreObj.Close();

                    Application.DoEvents();
                }
                else
                {
                    CertMessage = " " + (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                            "StrRes_Select_CertFileNotFound"));
                }
                Application.DoEvents();
                return CertMessage;
            }
            catch (Exception ex)
            {
                // Null checks are needed because the exception may come before some stores were
                // created.
                if (TrustedRootCACertStoreObj != null) TrustedRootCACertStoreObj.Close();
                if (TrustedPublisherCertStoreObj != null) TrustedPublisherCertStoreObj.Close();
                if (TrustedAuthRootCertStoreObj != null) TrustedAuthRootCertStoreObj.Close();
                if (IntermediateRootCACertStoreObj != null) IntermediateRootCACertStoreObj.Close();

                MessageBox.Show(ex.Message,
                                AppWindowCaptionLabel.Text,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

                // Unlike the other not-found returns, this text has no leading space.
                return (UI_ResourceManager[UI_SelectedLanguage].GetString(
                                "StrRes_Select_CertFileNotFound"));
            }
        }

        private void UI_Adv_DriverPageDriverListBox_Handler(string param_Action)
        {
            // The driver, date and version list boxes are parallel. A click selects the same row
            // in the other two, so they must hold at least as many items as the driver list, or
            // SetSelected throws.
            if ((Adv_DriverPageDriverListBox.SelectedIndex != -1) &&
                (param_Action.Equals("Click")))
            {
                int index = Adv_DriverPageDriverListBox.SelectedIndex;

                Adv_DriverPageDateListBox.SetSelected(index, true);
                Adv_DriverPageVersionListBox.SetSelected(index, true);
                Application.DoEvents();
            }
        }

        private void UI_Adv_PrinterPagePrinterListBox_Handler(string param_Action)
        {
            if (Adv_PrinterPagePrinterListBox.SelectedIndex != -1)
            {
                // A double-click copies the printer name into both name boxes and selects it.
                // Focus ends in Adv_AddPrinterNameTextBox because it is focused last.
                if (param_Action.Equals("DoubleClick"))
                {
                    Adv_PrinterNameTextBox.Text = Adv_PrinterPagePrinterListBox.SelectedItem.ToString();
                    Application.DoEvents();
                    Adv_PrinterNameTextBox.SelectAll();
                    Adv_PrinterNameTextBox.Focus();
                    Adv_PrinterNameTextBox.ScrollToCaret();

                    Adv_AddPrinterNameTextBox.Text = Adv_PrinterPagePrinterListBox.SelectedItem.ToString();
                    Application.DoEvents();
                    Adv_AddPrinterNameTextBox.SelectAll();
                    Adv_AddPrinterNameTextBox.Focus();
                    Adv_AddPrinterNameTextBox.ScrollToCaret();
                }
                else if (param_Action.Equals("Click"))
                {
                    int index = Adv_PrinterPagePrinterListBox.SelectedIndex;

                    // The same parallel-list rule applies to the driver and port lists, which must
                    // have a row at the clicked index.
                    Adv_PrinterPageDriverListBox.SetSelected(index, true);
                    Adv_PrinterPagePortListBox.SetSelected(index, true);
                    Application.DoEvents();
                }
            }
        }

        private void UI_InstallerBGWorker_CompletedHandler(RunWorkerCompletedEventArgs e)
        {
            // e.Result is unboxed, so the worker must return a boxed int. If the worker threw,
            // reading Result rethrows that error wrapped in a TargetInvocationException.
            Module1.g_BGWInstallStatus = (int)e.Result;
        }

        private void UI_UnInstallBGWorker_CompletedHandler(RunWorkerCompletedEventArgs e)
        {
            // The same unboxing rule applies here. The uninstall worker's result must be a boxed
            // int, which is stored for other code to read.
            Module1.g_BGWUninstallStatus = (int)e.Result;
        }
    }
}
