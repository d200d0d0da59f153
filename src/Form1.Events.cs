/*
 * Handles the installer window's events and the certificate step of the driver install.
 * UI_InstallCertificate reads a catalog path from an unmanaged info block and builds the chain of
 * the catalog's signer. It places each certificate in a local machine store, updates the progress
 * bar as it goes and returns 1 or 0. The language handlers set UI_SelectedLanguage, and
 * UI_ChangeLanguage and UI_InstallationTreeNodeReset then relabel controls from the
 * UI_ResourceManager entry at that index. WndProc and UI_USBPnPEvent_Handler share the
 * USBPnPDetected flag so that device-change messages are handled one at a time, while the
 * remaining handlers, including the background worker callbacks, forward to UI_ helper methods.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Resources;

namespace ILP4200_DriverInstaller
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Installs the certificates of the chain that signed the driver catalog and returns 1 when
        /// the chain ends up in the stores, else 0. param_pDriverPackageInstallInfo points to an
        /// unmanaged block of UTF-16 strings read at fixed byte offsets. A missing catalog file
        /// returns 0 without opening any store. Any exception closes whichever stores were opened,
        /// shows the message and returns 0.
        /// </summary>
        int UI_InstallCertificate(IntPtr param_pDriverPackageInstallInfo)
        {
            int _rtnValue, _index, _extIndex;
            X509ChainElementCollection _elem;
            int _cntOk;
            X509Store _trustedPublisherStore, _authRootStore, _trustedRootStore, _intermediateStore;
            int _publisherTrusted, _noError;
            X509ExtensionCollection _ext;
            int _extCount;
            int _certAdded;
            X509Chain _chain;
            X509BasicConstraintsExtension _constraints;


            // The stores start as null so that the catch block closes only those that were
            // actually opened before the failure.
            _intermediateStore = null;
            _trustedRootStore = null;
            _authRootStore = null;
            _trustedPublisherStore = null;
            // These are 0/1 flags. _publisherTrusted becomes 1 once the end certificate is found
            // in TrustedPublisher, and _noError becomes the return value on the normal path.
            _certAdded = 0;
            _publisherTrusted = 0;
            _noError = 0;

            try
            {
                UI_ProgressbarUpdate(10);
                // IntPtr addition here is in bytes, so this reads the NUL-terminated UTF-16 string
                // that starts 1560 bytes into the block.
                var _catalogFileNameAndPath = Marshal.PtrToStringUni(param_pDriverPackageInstallInfo + 1560); //CAT file path
                // Every occurrence of the string at offset 1040 in the path is replaced by the
                // string at offset 4160 before the file is checked.
                _catalogFileNameAndPath = _catalogFileNameAndPath.Replace(Marshal.PtrToStringUni(param_pDriverPackageInstallInfo + 1040), Marshal.PtrToStringUni(param_pDriverPackageInstallInfo + 4160)); //the native system folder (SysWOW64 workaround)

                if (File.Exists(_catalogFileNameAndPath)) //excute only if the Catalog file is present
                {
                    // CreateFromSignedFile takes the signer certificate from the file's
                    // Authenticode signature. An unsigned or unreadable file throws, which leads
                    // to the catch block and a return of 0.
                    var _signedFile = X509Certificate.CreateFromSignedFile(_catalogFileNameAndPath);
                    var _certificate = new X509Certificate2(_signedFile);
                    // The chain is built in the machine context. The Boolean result of Build is
                    // not read, so the loop works on whatever elements the build produced.
                    _chain = new X509Chain(true);
                    _chain.Build(_certificate);
                    _elem = _chain.ChainElements;
                    // In ChainElements, element 0 is the signing (end) certificate and the last
                    // element is the top of the chain, normally the root.
                    var _chainLength = _elem.Count;

                    // All four LocalMachine stores are opened ReadWrite. Opening them for writing
                    // needs administrative rights, and a failure here goes to the catch block.
                    _trustedRootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                    _trustedRootStore.Open(OpenFlags.ReadWrite);
                    _intermediateStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                    _intermediateStore.Open(OpenFlags.ReadWrite);
                    _authRootStore = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
                    _authRootStore.Open(OpenFlags.ReadWrite);
                    _trustedPublisherStore = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                    _trustedPublisherStore.Open(OpenFlags.ReadWrite);

                    // _cntOk counts the CA certificates that are present in the root or
                    // intermediate store after the add step. The end certificate is never counted
                    // here.
                    _cntOk = 0;

                    // The loop walks from the root down to the end certificate, so CA certificates
                    // are handled before the certificate they issued.
                    _index = _chainLength - 1;
                    while (_index >= 0)
                    {
                        _ext = _elem[_index].Certificate.Extensions;
                        _extCount = _ext.Count;

                        // The search matches the extension by friendly name or by the Basic
                        // Constraints OID 2.5.29.19. After a break, _extIndex holds its position;
                        // if nothing matches, it ends equal to _extCount.
                        for (_extIndex = 0; _extIndex < _extCount; _extIndex++)
                        {
                            if (_ext[_extIndex].Oid.FriendlyName == "Basic Constraints" || _ext[_extIndex].Oid.Value == "2.5.29.19")
                            {
                                break;
                            }
                        }
                        // A certificate without Basic Constraints is neither added nor counted. In
                        // a chain where a CA lacks the extension, _cntOk therefore falls short and
                        // the method returns 0.
                        if (_extIndex >= _extCount) //no Basic Constraints extension --> skip this certificate
                        {
                            _index--;
                            continue;
                        }
                        // This decodes the raw extension into a typed one. The second argument
                        // only marks it critical and does not change the decoded CA and
                        // path-length fields.
                        _constraints = new X509BasicConstraintsExtension(_ext[_extIndex], true);
                        if (_constraints.CertificateAuthority) //a CA certificate
                        {
                            // A CA certificate without a path-length limit is sorted by a simple
                            // test: if its subject equals its issuer it goes to Root, otherwise it
                            // goes to the intermediate store.
                            if (!_constraints.HasPathLengthConstraint)
                            {

                                // Only the distinguished-name strings are compared; no signature
                                // is checked.
                                if (string.Equals(_elem[_index].Certificate.SubjectName.Name, _elem[_index].Certificate.IssuerName.Name)) //self-signed: a root
                                {
                                    // The certificate is written only when gInstallCertificate or
                                    // g_SilentInstall is set. Otherwise only the presence check
                                    // below decides whether it counts.
                                    if ((Module1.gInstallCertificate != 0) || (Module1.g_SilentInstall != 0))
                                    { //move forward only if (install cert is true and Cert not already present in store)
                                        if (!_trustedRootStore.Certificates.Contains(_elem[_index].Certificate))
                                        {
                                            if (_certAdded == 0)
                                            {
                                                _certAdded = 1;
                                                // DoEvents pumps pending window messages so the form
                                                // stays responsive around the store write.
                                                Application.DoEvents();
                                            }
                                            Application.DoEvents();
                                            _trustedRootStore.Add(_elem[_index].Certificate);
                                            Module1.Sleep(1000);
                                            Application.DoEvents();
                                        }
                                    }

                                    // The store is re-read after the add, so the count reflects
                                    // what the store really holds. A root that was already present
                                    // counts even when installing is turned off.
                                    if (_trustedRootStore.Certificates.Contains(_elem[_index].Certificate))
                                    {
                                        _cntOk++;
                                        UI_ProgressbarUpdate(30);
                                        //Cert successfully added / already present //Install Printer driver
                                    }
                                }
                                else
                                {
                                    // A CA certificate that is not self-signed follows the same
                                    // add-then-verify pattern but targets the CertificateAuthority
                                    // (intermediate) store.
                                    if ((Module1.gInstallCertificate != 0) || (Module1.g_SilentInstall != 0))
                                    { //move forward only if (install cert is true and Cert not already present in store)
                                        if (!_intermediateStore.Certificates.Contains(_elem[_index].Certificate))
                                        {
                                            if (_certAdded == 0)
                                            {
                                                _certAdded = 1;
                                                Application.DoEvents();
                                            }

                                            Application.DoEvents();

                                            _intermediateStore.Add(_elem[_index].Certificate);

                                            Module1.Sleep(1000);

                                            Application.DoEvents();
                                        }
                                    }
                                    // A successful check moves the progress bar to 60. Because the
                                    // loop runs root-first, this normally comes after the root's
                                    // 30.
                                    if (_intermediateStore.Certificates.Contains(_elem[_index].Certificate))
                                    {
                                        _cntOk++;
                                        UI_ProgressbarUpdate(60);
                                        //Cert successfully added / already present //Install Printer driver
                                    }
                                }
                            }
                            else if (_constraints.HasPathLengthConstraint)
                            {
                                // A CA certificate with a path-length limit always goes to the
                                // intermediate store, even if its subject equals its issuer.
                                if ((Module1.gInstallCertificate != 0) || (Module1.g_SilentInstall != 0))
                                { //move forward only if (install cert is true and Cert not already present in store)
                                    if (!_intermediateStore.Certificates.Contains(_elem[_index].Certificate))
                                    {
                                        if (_certAdded == 0)
                                        {
                                            _certAdded = 1;
                                            Application.DoEvents();
                                        }

                                        Application.DoEvents();

                                        _intermediateStore.Add(_elem[_index].Certificate);

                                        Module1.Sleep(1000);

                                        Application.DoEvents();
                                    }
                                }

                                // A certificate found here counts toward _cntOk the same way as
                                // the other CA branches, and the progress bar moves to 80.
                                if (_intermediateStore.Certificates.Contains(_elem[_index].Certificate))
                                {
                                    _cntOk++;
                                    UI_ProgressbarUpdate(80);
                                    //Cert successfully added / already present //Install Printer driver
                                }
                            }

                        }
                        else //not a CA certificate
                        {
                            // The end certificate is added to TrustedPublisher only during a
                            // silent install. An interactive install only checks whether it is
                            // already there.
                            if (Module1.g_SilentInstall != 0) //Install Certificate only in silent install and if Cert not already present in store
                            {
                                if (!_trustedPublisherStore.Certificates.Contains(_elem[_index].Certificate))
                                {
                                    if (_certAdded == 0)
                                    {
                                        _certAdded = 1;
                                        Application.DoEvents();
                                    }

                                    Application.DoEvents();

                                    _trustedPublisherStore.Add(_elem[_index].Certificate);

                                    Module1.Sleep(1000);

                                    Application.DoEvents();
                                }
                            }

                            // Finding the certificate in TrustedPublisher sets _publisherTrusted.
                            // This flag affects the result only in silent mode.
                            if (_trustedPublisherStore.Certificates.Contains(_elem[_index].Certificate))
                            {
                                _publisherTrusted = 1; //an indication that the certificate was installed under "Trusted Publisher"
                                UI_ProgressbarUpdate(90);
                            }
                        }
                        // This is the single decrement on the normal path; the skip branch above
                        // decrements before its continue.
                        _index--; //--LOOP
                    }

                    // On the normal path the chain is reset and every store is closed here. The
                    // catch block does the same for the failure path.
                    _chain.Reset();
                    _trustedRootStore.Close();
                    _trustedPublisherStore.Close();
                    _authRootStore.Close();
                    _intermediateStore.Close();

                    //return value
                    if (Module1.g_SilentInstall != 0) //silent install --> there could be a situation when the certificate is present but the status is set to Not verified
                    {
                        // Example: a chain of end certificate, intermediate and root has
                        // _chainLength 3, so both CA certificates must be in their stores (_cntOk
                        // == 2). In silent mode the end certificate must also be in
                        // TrustedPublisher.
                        if ((_cntOk == (_chainLength - 1)) && (_publisherTrusted != 0))
                            _noError = 1;
                        else
                            _noError = 0;
                    }
                    else
                    {
                        // In interactive mode only the CA count decides the result. The progress
                        // bar reaches 100 only on this path.
                        if (_cntOk == (_chainLength - 1))
                        {
                            _noError = 1;
                            UI_ProgressbarUpdate(100);
                        }
                        else
                            _noError = 0;

                    }
                }

                // When the catalog file is missing, _noError keeps its initial 0.
                _rtnValue = _noError;
            }
            catch (Exception e1)
            {
                // Each store is closed only if it was created before the exception was thrown.
                if (_trustedRootStore != null)
                    _trustedRootStore.Close();
                if (_trustedPublisherStore != null)
                    _trustedPublisherStore.Close();
                if (_authRootStore != null)
                    _authRootStore.Close();
                if (_intermediateStore != null)
                    _intermediateStore.Close();


                // The caption label's current text is used as the message box title.
                MessageBox.Show(e1.Message, AppWindowCaptionLabel.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

                _rtnValue = 0;
            }
            return _rtnValue;
        }

        /*
         * Event handler
         * Description: InstallationTree reset, Uninstall methods involves this Tree object
         * Return: null
         */
        void UI_InstallationTreeNodeReset()
        {
            // Relabels the known installation-tree nodes in the selected language. Nodes are found
            // by key anywhere in the tree, only the first match is renamed, and a missing key is
            // skipped.
            try
            {
                // BeginUpdate suspends repainting while the nodes are renamed. Both the normal
                // path and the catch block call EndUpdate so the tree is not left frozen.
                InstallationTreeView.BeginUpdate();
                // All nodes are expanded first, so every step is visible once the texts change.
                InstallationTreeView.ExpandAll();


                TreeNode[] _treeNodeArray;

                // Find with searchAllChildren true also searches nested nodes, and it returns an
                // empty array when no node has this key.
                _treeNodeArray = InstallationTreeView.Nodes.Find("Unpack", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Unpack");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("Certificate", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_CertValid");
                }


                _treeNodeArray = InstallationTreeView.Nodes.Find("Uninstall", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Uninstall");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("DeletePrinters", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_DeletePrinter");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("RemoveDriver", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_DeleteDriver");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("Install", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Install");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("InstallPrinterDriver", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Driver");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("InstallWinUSB", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_WinUSB");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("InstallREST", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_REST");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("AddPrinter", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Printer");
                }

                _treeNodeArray = InstallationTreeView.Nodes.Find("AddPort", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Port");
                }


                _treeNodeArray = InstallationTreeView.Nodes.Find("AddDevice", true);
                if (_treeNodeArray.Length > 0)
                {
                    _treeNodeArray[0].Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallTree_Device");
                }

                InstallationTreeView.EndUpdate();
                // DoEvents lets the tree repaint right away with the new texts.
                Application.DoEvents();

            }
            catch (Exception e)
            {

                // EndUpdate is repeated here because the exception may have skipped the one in the
                // try block.
                InstallationTreeView.EndUpdate();

                MessageBox.Show(e.Message, AppWindowCaptionLabel.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /*
         * Description: check port name for existence
         *              1.Invalid - prompt user
         *              2.Exists - display the existing port names
         * Parameter: null
         * Return: Message box
         */
        void UI_PortCheckButton_Handler()
        {
            // Checks the typed TCP port name and reports the result in a message box.
            string _message, _portName;
            // Surrounding spaces are removed, so a name made only of spaces counts as empty.
            _portName = PortNameTextBox.Text.Trim();

            // An empty name shows an error and skips the existence check.
            if (string.IsNullOrEmpty(_portName))
            {                
                MessageBox.Show(UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_PortcheckInvalid"), AppWindowCaptionLabel.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // When UI_TCPPortNameExists returns nonzero, the message lists every entry of
                // Select_PortComboBox after the heading. Example: entries "A" and "B" give the
                // heading, a blank line, then "A\nB\n".
                if (UI_TCPPortNameExists(_portName) != 0)
                {
                    _message = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_PortcheckExists") + "\n\n";
                    var _cnt = 0;                    
                    // The guard before the do-while keeps an empty combo box from being indexed,
                    // so the message is just the heading.
                    if (_cnt < Select_PortComboBox.Items.Count)
                    {
                        do
                        {
                            _message += Select_PortComboBox.Items[_cnt].ToString()+"\n";
                           
                            _cnt++;

                        } while (_cnt < Select_PortComboBox.Items.Count);
                    }
                }
                else
                {
                    _message = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_PortcheckOk");
                }

                // Both the "exists" and "ok" outcomes use the Information icon; only the empty
                // name uses Error.
                MessageBox.Show(_message, AppWindowCaptionLabel.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

            }

        }

        /*
         * Description: USB Plug and Play event occurs when an device is attached by USB
         *              1.VID & PID should have valid value (not zero)
         *              2.USB Radio button should be enabled.
         * Parameter: null
         * Return: 1: Success, 0: Fail
         */
        int UI_USBPnPEvent_Handler()
        {

            // Returns 1 only when the install tab is showing, the USB option is selected and
            // UI_PnPDeviceAdded reports a device. In any other case it returns 0 and changes
            // nothing but the flag.
            int _rtn = 0;

            if ((MenuTabControl.SelectedTab == InstallTabPage) && (Select_PnPRadioButton.Checked == true))
            {
                // Module1.MessageBeep(0) plays a sound as soon as a device change is seen on the
                // install page, before it is known whether the printer was added.
                Module1.MessageBeep(0);

                if (UI_PnPDeviceAdded() != 0)
                {
                    // The Next button is enabled only after a device has been added, so the wizard
                    // cannot move on until then.
                    Install_NextButton.Enabled = true;

                    _rtn = 1;

                    UI_ProgressbarUpdate(100);
                }
            }
            // The flag is cleared at the end so that WndProc will dispatch the next device-change
            // message. Messages that arrive while it is set are ignored.
            USBPnPDetected = 0;

            return _rtn;
        }

        /*
         * Description: Event occurs when an new language is selected from Language ComboxBox
         * Parameter: null
         * Return: null
         */
        void UI_LanguageComboBox_Handler()
        {
            // SelectedIndex indexes the flag image list, UI_SelectedLanguage and the
            // resource-manager list, so all three must be in the same order. It assumes a valid
            // selection, since -1 would not index either list.
            Lang_FlagPicBox.Image = LangImageList.Images[Lang_LanguageComboBox.SelectedIndex];
            var _lang_id = Lang_LanguageComboBox.SelectedIndex;
            // Only UI_SelectedLanguage and the Apply button's text change here. The other controls
            // keep their texts until UI_ChangeLanguage runs.
            UI_SelectedLanguage = _lang_id;
            Lang_ApplyButton.Text = UI_ResourceManager[_lang_id].GetString("StrRes_Apply");
            Application.DoEvents();
        }
        
        /*
         * Description: Change All UI elements text based on the selected language
         * Parameter: null
         * Return: null
         */
        void UI_ChangeLanguage()
        {
            try
            {
                // Relabels every page from the UI_ResourceManager entry at UI_SelectedLanguage.
                // Any exception is shown in a message box, and the labels set before it keep their
                // new texts.
                LanguageMenuButton.ImageIndex = Lang_LanguageComboBox.SelectedIndex;

                //Top
                Text = AppWindowCaptionLabel.Text;

                //Welcome
                Welcome_Heading2Label.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Welcome_Heading2");
                Welcome_CancelButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Cancel");
                Welcome_NextButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Next");

                //Select
                Select_OptionsLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_Options");
                Select_DriverUpdateCheckBox.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_InstallDriver");
                Select_AddPrinterCheckBox.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_AddPrinter");
                Select_PnPRadioButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_USB");
                Select_USBWarningLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_USBWarning");

                Select_NWRadioButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_TCP");
                TCPConfigLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_TCPConfig");
                Select_IPLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_PortIP");
                Select_PortNameLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_PortName");
                PortCheckButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_Check");

                Select_InfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_Info");
                Select_LocalMachineLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_InstalledList");
                Select_DriverPackageLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Select_Package");

                Select_CancelButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Cancel");
                Select_NextButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Next");

                //Install
                Install_CaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Install_Status");
                Install_PnPInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Install_PnPInfo");

                Install_CancelButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Cancel");
                Install_NextButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Next");

                //Install Tree
                UI_InstallationTreeNodeReset();

                //Status
                Status_CaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Status_Caption");
                Status_LocalMachineLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Status_InstalledInfo");
                Status_CompleteLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Status_Complete");
                Status_CancelButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Cancel");
                Status_NextButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Close");

                //About
                ToolVersionTextLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_About_VersionText");
                About_BackButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Back");
                About_CaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_About_Caption");

                //Language
                Lang_CaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Lang_Caption");
                Lang_LanguageLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Lang_Language");    
                Lang_ApplyButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Apply");

                //Advanced
                Adv_DriverListDriverLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverName");
                Adv_DriverListDateLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverDate");
                Adv_DriverListVersionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverVer");
                Adv_DriverDeleteButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverDelete");
                Adv_DriverDeleteInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverDeleteInfo");

                // The list is rebuilt in a fixed order: index 0 is the driver page entry and index
                // 1 is the printer page entry.
                Adv_MenuListBox.Items.Clear();
                Adv_MenuListBox.Items.Add(UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_Driver"));
                Adv_MenuListBox.Items.Add(UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_Printer"));

                Adv_CaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_Caption");
                Adv_PrinterListPrinterLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_PrinterName");
                Adv_PrinterListDriverLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DriverName");
                Adv_PrinterListPortLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_PortName");
                Adv_AddPrinterButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_UI_Adv_AddPrinter");
                Adv_AddPrinterInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_UI_Adv_AddPrinterInfo");
                Adv_PrinterNameChangeButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_PrinterNameChange");
                Adv_PrinterConfigButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_PrinterConfig");
                Adv_DeletePrinterButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DeletePrinter");
                Adv_RefreshButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Refresh");
                Adv_CloseButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Close");
                Adv_PrinterNameChangeInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_PrinterNameChangeInfo");
                Adv_PrinterConfigInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_PrinterConfigInfo");
                Adv_DeletePrinterInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Adv_DeletePrinterInfo");
                Adv_BackButton.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Back");
                // DoEvents repaints the updated texts before the product-specific labels below are
                // set.
                Application.DoEvents();

                /*****************User Interface Specifics************************/ 
                CopyRightLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_About_CopyRight_Zendanex");
                AppWindowCaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_WindowCaption_Zendanex");
                Welcome_Heading1Label.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Welcome_Heading1_ILP4200");
                Welcome_DriverInfoLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Welcome_DriverInfoLabel_ILP4200");
                Status_CompleteCaptionLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Status_CompleteCaption_ILP4200");
                Welcome_SupportCenterLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Welcome_SupportCenter_Zendanex");
                // This label's text is also the target that UI_Welcome_SupportLinkLabel_Handler
                // opens, so the link changes with the language.
                Welcome_SupportLinkLabel.Text = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Welcome_Support_Link_Zendanex");

            }

            catch (Exception e)
            {
                
                // The title comes from the caption label, which may still hold its previous text
                // if the failure came before the label was relabeled.
                MessageBox.Show(e.Message, AppWindowCaptionLabel.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.DoEvents();
            }
        }

        /*
         * Description: Request for a terminal session to open a specified Web page i.e Customer care
         * Parameter: null
         * Return: null
         */
        void UI_Welcome_SupportLinkLabel_Handler()
        {
            // Opens the support page through the shell, using the label's localized text as the
            // address.
            Process.Start(Welcome_SupportLinkLabel.Text); 
        }

        /*
         * Description: Show Install & uninstall Helper options for silent driver usage
         * Parameter: null
         * Return: null
         */
        void SilentDriver_HelpMenu()
        {
            // Prints usage help to the console for silent driver installs, then blocks until a key
            // is pressed.
            Console.Beep(800, 200);
            /****************** Header message ******************/
            String _installerVersion = UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_InstallerVersion");

            // The "[xx" placeholder in the version string is filled with 64 or 32, depending on
            // whether the process itself runs 64-bit.
            if (Environment.Is64BitProcess)
            {
                _installerVersion = _installerVersion.Replace("[xx", "[64");

            }
            else
            {
                _installerVersion = _installerVersion.Replace("[xx", "[32");
               
            }
            Console.WriteLine("* " + UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_Silent_InstallerVer") + _installerVersion + " *");
            /****************** Help Options List ******************/
            Console.WriteLine(UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_SilentDriver_Help_Usage"));
            /****************** Printer Device Type ******************/
            Console.WriteLine("   " + UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_SilentDriver_PrinterModelNumber") + " (1=ILP4200)");
            /****************** To Exit ******************/
            Console.WriteLine("\n" + UI_ResourceManager[UI_SelectedLanguage].GetString("StrRes_SilentDriver_PressExitKey"));
            // ReadKey holds the console open until the user presses a key.
            Console.ReadKey();
        }

        /*
         * Description: Appln's form level message handler
         * Parameter: windows osMessage
         * Return: null
         */
        protected override void WndProc(ref Message m)
        {
            // On a device-node change, the USB handler runs only if no earlier change is still
            // being handled. USBPnPDetected is set before the call, and the handler clears it when
            // done.
            if ((m.Msg == 0x0219) && (((int)m.WParam == 0x0007))) //WM_DEVICECHANGE, DBT_DEVNODES_CHANGED
            {
                if (USBPnPDetected == 0)
                {
                    USBPnPDetected = 1;
                    UI_USBPnPEvent_Handler();
                }
            }
            // base.WndProc runs for every message, including the device-change ones handled above,
            // so default processing is kept.
            base.WndProc(ref m);
        }

        /********** To Move the form **********/
        private void AppWindowCaptionLabel_MouseDown(object sender, MouseEventArgs e)
        {
            // The caption label's mouse-down, move and up events all forward to the form's move
            // helpers.
            UI_FormMouseDown_Handler(e);
        }

        private void AppWindowCaptionLabel_MouseMove(object sender, MouseEventArgs e)
        {
            UI_FormMouseMove_Handler(e);
        }

        private void AppWindowCaptionLabel_MouseUp(object sender, MouseEventArgs e)
        {
            UI_FormMouseUp_Handler();
        }


        /********** Event fires when the form is loaded **********/
        private void Form1_Load(object sender, EventArgs e)
        {
            // All window setup happens in UI_InitMainWindow when the form loads.
            UI_InitMainWindow();

        }

        /*
         * Description: Show correct tab based on selected menu
         */
        private void MenuTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            UI_MenuTabControl_Handler();
        }

        /*
         * Description: Revert to about page
         * Parameter: null
         * Return: null
         */
        private void AboutMenuButton_Click(object sender, EventArgs e)
        {
            UI_AboutMenuButton_Handler();
        }

        /*
         * Description: To hide Advanced menu
         * Parameter: null
         * Return: null
         */
        private void AdminMenuButton_Click(object sender, EventArgs e)
        {
            UI_AdminMenuButton_Handler();
        }

        private void LanguageMenuButton_Click(object sender, EventArgs e)
        {
            UI_LanguageMenuButton_Handler();
        }

        private void Welcome_NextButton_Click(object sender, EventArgs e)
        {
            UI_Welcome_NextButton_Handler();
        }

        private void Welcome_CancelButton_Click(object sender, EventArgs e)
        {
            UI_Welcome_CancelButton_Handler();
        }

        private void Welcome_SupportLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            //link label click event
            UI_Welcome_SupportLinkLabel_Handler();
            
        }

        private void TCPHelpButton_Click(object sender, EventArgs e)
        {
            //Information - TCP port help
            UI_TCPHelpButton_Handler();
        }

        private void Select_CancelButton_Click(object sender, EventArgs e)
        {
            UI_Select_CancelButton_Handler();
        }

        private void Select_NextButton_Click(object sender, EventArgs e)
        {
            UI_Select_NextButton_Handler();
        }

        /*
         * Description: Check whether the Install Driver CheckBox status changes
         * Parameter: null
         * Return: null
         */
        private void Select_DriverUpdateCheckBox_CheckedChanged(object sender, EventArgs e)
        {
        }

        /*
         * Description: Check whether the Add Printer CheckBox status changes
         * Parameter: null
         * Return: null
         */
        private void Select_AddPrinterCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            UI_Select_AddPrinterCheckBox_Handler();
        }

        private void Select_PnPRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            UI_Select_PnPRadioButton_Handler();
        }

        private void Select_NWRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            UI_Select_NWRadioButton_Handler();            
        }

        private void Select_CertViewButton_Click(object sender, EventArgs e)
        {
            UI_CertViewButton_Handler();
        }

        /*
         * Description: IP Validate
         * Parameter: null
         * Return: null
         */
        private void IPAddrTextBox_TextChanged(object sender, EventArgs e)
        {
            UI_IPAddrTextBox_Handler();
        }

        private void PortCheckButton_Click(object sender, EventArgs e)
        {
            UI_PortCheckButton_Handler();
        }

        private void Install_CancelButton_Click(object sender, EventArgs e)
        {
            UI_Install_CancelButton_Handler();
        }

        private void Install_NextButton_Click(object sender, EventArgs e)
        {
            UI_Install_NextButton_Handler();
        }

        private void Status_CancelButton_Click(object sender, EventArgs e)
        {

        }

        private void Status_NextButton_Click(object sender, EventArgs e)
        {
            UI_Status_NextButton_Handler();
        }

        private void About_BackButton_Click(object sender, EventArgs e)
        {
            UI_About_BackButton_Handler();
        }

        private void Lang_ApplyButton_Click(object sender, EventArgs e)
        {
            UI_Lang_ApplyButton_Handler();
        }

        private void Lang_LanguageComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UI_LanguageComboBox_Handler();
        }

        //To Delete selected driver
        private void Adv_DriverDeleteButton_Click(object sender, EventArgs e)
        {
            UI_Adv_DriverDeleteButton_Handler();
        }

        /*
         * Init to change printer name dialog
         * Parameter: null
         * Return: null
         */
        private void Adv_PrinterNameChangeButton_Click(object sender, EventArgs e)
        {
            UI_Adv_PrinterNameChangeButton_Handler();
        }

        /*
         * Init to configure selected printer from list
         * Parameter: null
         * Return: null
         */
        private void Adv_PrinterConfigButton_Click(object sender, EventArgs e)
        {
            UI_Adv_PrinterConfigButton_Handler();
        }

        /*
         * Init to add printer
         * Parameter: null
         * Return: null
         */
        private void Adv_AddPrinterButton_Click(object sender, EventArgs e)
        {
            UI_Adv_AddPrinterButton_Handler();
        }

        /*
         * Description: Init to delete Printer
         * Return: null
         */
        private void Adv_DeletePrinterButton_Click(object sender, EventArgs e)
        {
            UI_Adv_DeletePrinterButton_Handler();
        }

        private void Adv_MenuListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UI_Adv_MenuListBox_Handler();
        }

        private void Adv_BackButton_Click(object sender, EventArgs e)
        {
            UI_Adv_BackButton_Handler();
        }

        private void Adv_RefreshButton_Click(object sender, EventArgs e)
        {
            UI_Adv_RefreshButton_Handler();
        }

        private void Adv_CloseButton_Click(object sender, EventArgs e)
        {
            UI_Adv_CloseButton_Handler();
        }

        private void Adv_PrinterPagePrinterListBox_Click(object sender, EventArgs e)
        {
            // The same list handler serves both click kinds and tells them apart by the string
            // argument.
            UI_Adv_PrinterPagePrinterListBox_Handler("Click");
        }

        private void Adv_PrinterPagePrinterListBox_DoubleClick(object sender, EventArgs e)
        {
            UI_Adv_PrinterPagePrinterListBox_Handler("DoubleClick");
        }

        private void Adv_DriverPageDriverListBox_Click(object sender, EventArgs e)
        {
            // The driver list reuses the string-argument pattern with "Click".
            UI_Adv_DriverPageDriverListBox_Handler("Click");
        }

        //--------------------------------Background Worker Thread-----------------------------------------

        private void InstallerBGWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // DoWork runs on a thread-pool thread, so the work handler must not touch controls
            // directly.
            UI_InstallerBGWorker_WorkHandler(e);
        }

        private void InstallerBGWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted is raised back on the thread that started the worker, normally
            // the UI thread.
            UI_InstallerBGWorker_CompletedHandler(e);
        }

        private void UnInstallBGWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The uninstall worker follows the same pattern: its work handler also runs off the UI
            // thread.
            UI_UnInstallBGWorker_WorkHandler(e);
        }

        private void UnInstallBGWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UI_UnInstallBGWorker_CompletedHandler(e);
        }


        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(Boolean disposing)
        {
            // When disposing is true, managed resources are released first.
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    // The finally block makes base.Dispose(true) run even if
                    // DisposeManagedResources throws, so the form's own cleanup is not skipped.
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
        }
    }
}
