/*
 * Exercises the printer half of the wizard: deriving the port name from the address, the help and
 * check buttons, refusals on leaving the Selection page, TCP and USB installs, and cancelling a
 * USB wait. Tests seed or read the ports, printers, drivers and devices files in the per-run
 * directory, and compare box texts with the form's own resource strings so they hold whatever the
 * wording.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ILP4200_DriverInstaller.Tests
{
    public class PrinterTests
    {
        static void DeviceChange(Installer ui)
        {
            // Builds a message on the form's handle with these values and invokes WndProc
            // directly, so the form reacts at once without a device event coming through the
            // queue.
            var message = Message.Create(ui.Form.Handle, 0x0219, new IntPtr(0x0007), IntPtr.Zero);
            object[] args = { message };
            typeof(Form1).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ui.Form, args);
            Application.DoEvents();
        }

        static void PlugIn(Installer ui, string hardwareId)
        {
            // One hardware id per line; the file is appended so earlier devices stay listed.
            File.AppendAllText(Path.Combine(ui.StandIn, "devices"), hardwareId + "\n");
            DeviceChange(ui);
        }

        [Fact]
        public void TypingTheAddressFillsThePortNameAndHelpSaysValidOrInvalid()
        {
            Installer.Run(ui =>
            {
                ui.Select(driver: false, printer: true, ip: "127.0.0.1", next: false);
                Assert.Equal("127_0_0_1", ui.Get<TextBox>("PortNameTextBox").Text);
                ui.Click("TCPHelpButton");
                ui.Get<TextBox>("IPAddrTextBox").Text = "127.0.0.256";
                ui.Click("TCPHelpButton");
                // Each Click waited on a modal box that the timer answered, so Messages holds one
                // text per help click, in order.
                Application.DoEvents();
                Assert.Contains("127.0.0.1" + ui.Res("StrRes_Select_TCPHelpValid"), ui.Messages[0]);
                Assert.Contains("127.0.0.256" + ui.Res("StrRes_Select_TCPHelpInvalid"), ui.Messages[1]);
            });
        }

        [Fact]
        public void IPv4AddressesAreFourNumbersUpTo255()
        {
            Installer.Run(ui =>
            {
                // The method returns 1 or 0, boxed by Call, so Equal compares it with an int.
                foreach (string good in new[] { "127.0.0.1", "0.0.0.0", "255.255.255.255" })
                    Assert.Equal(1, ui.Call("UI_IsValidIPAddress", good));
                // Rejects too few or too many parts, values over 255, empty or non-numeric parts,
                // signs and a four-digit part.
                foreach (string bad in new[] { "", "1.2.3", "1.2.3.4.5", "256.1.1.1", "1..2.3", "a.b.c.d", "1.2.3.-4", "0001.2.3.4" })
                    Assert.Equal(0, ui.Call("UI_IsValidIPAddress", bad));
            });
        }

        [Fact]
        public void CheckSaysEmptyFreeOrExistsWithTheListOfPorts()
        {
            Installer.Run(ui =>
            {
                // One port per line: name, address and port number, tab-separated; LPT1: has an
                // empty address and port 0.
                File.WriteAllText(Path.Combine(ui.StandIn, "ports"), "LPT1:\t\t0\nP1\t10.0.0.1\t9100\n");
                // The port name is still empty here, so the first check reports invalid.
                ui.Select(driver: false, printer: true, ip: "", next: false);
                ui.Click("PortCheckButton");
                ui.Get<TextBox>("PortNameTextBox").Text = "P2";
                ui.Click("PortCheckButton");
                // Lower-case p1 still matches P1, so the check reports the existing list with
                // every port name, one per line after a blank line.
                ui.Get<TextBox>("PortNameTextBox").Text = "p1";
                ui.Click("PortCheckButton");
                Application.DoEvents();
                Assert.Equal(ui.Res("StrRes_Select_PortcheckInvalid"), ui.Messages[0]);
                Assert.Equal(ui.Res("StrRes_Select_PortcheckOk"), ui.Messages[1]);
                Assert.Equal(ui.Res("StrRes_Select_PortcheckExists") + "\n\nLPT1:\nP1\n", ui.Messages[2]);
            });
        }

        [Fact]
        public void NextRefusesNoConnectionABadAddressAndAnExistingPort()
        {
            Installer.Run(ui =>
            {
                File.WriteAllText(Path.Combine(ui.StandIn, "ports"), "P1\t10.0.0.1\t9100\n");
                // Neither connection option is set yet, so this Next gives the first refusal; the
                // next two clicks give the bad-address and existing-port ones.
                ui.Select(driver: true, printer: true);
                ui.Get<RadioButton>("Select_NWRadioButton").Checked = true;
                ui.Get<TextBox>("IPAddrTextBox").Text = "1.2.3";
                ui.Click("Select_NextButton");
                ui.Get<TextBox>("IPAddrTextBox").Text = "1.2.3.4";
                ui.Get<TextBox>("PortNameTextBox").Text = "P1";
                ui.Click("Select_NextButton");
                Application.DoEvents();
                Assert.Equal(new[] { "StrRes_SelectConnectionPort", "StrRes_InvalidTCPConfig", "StrRes_InvlaidPortName" }
                             .Select(key => ui.Res(key)), ui.Messages);
                Assert.Same(ui.Get<TabPage>("SelectionTabPage"), ui.Page);
                // The driver box was checked, but no refusal lets installing start, so the drivers
                // file stays empty.
                Assert.Empty(ui.State("drivers"));
            });
        }

        [Fact]
        public void DriverAndTcpPrinterThenASecondPrinterAlone()
        {
            // Captured so the second Run reuses this run's directory and sees the installed
            // driver, printer and port.
            string standIn = null;
            Installer.Run(ui =>
            {
                standIn = ui.StandIn;
                ui.Select(driver: true, printer: true, ip: "127.0.0.1");
                foreach (string step in new[] { "Install", "AddPrinter", "AddPort", "AddDevice" })
                    Assert.EndsWith("\u2713", ui.Node(step));
                ui.Click("Install_NextButton");
                TreeNode driver = ui.Get<TreeView>("UpdatedDriverTreeView").Nodes[0];
                Assert.Equal("Zendanex ILP4200", driver.Nodes[0].Name);
                // Printer name, driver name and port name, tab-separated.
                Assert.Equal("Zendanex ILP4200\tZendanex ILP4200\t127_0_0_1", ui.State("printers").Single());
                // No port was given in Select, so the port number comes out as 9100.
                Assert.Equal("127_0_0_1\t127.0.0.1\t9100", ui.State("ports").Single());
            });
            Installer.Run(ui =>
            {
                // With the driver already present and only a printer chosen, the existing printer
                // name is taken, so the new one gets the Copy 1 suffix.
                ui.Select(driver: false, printer: true, ip: "127.0.0.2");
                Assert.EndsWith("\u2713", ui.Node("AddDevice"));
                Assert.True(ui.Get<Button>("Install_NextButton").Enabled);
                Assert.Equal(new[] { "Zendanex ILP4200", "Zendanex ILP4200 (Copy 1)" },
                             ui.State("printers").Select(line => line.Split('\t')[0]));
            }, standIn);
        }

        [Fact]
        public void UsbWaitsForTheDeviceWithThePackagesHardwareId()
        {
            Installer.Run(ui =>
            {
                ui.Select(driver: true, printer: true, usb: true);
                Assert.True(ui.Get<Label>("Install_PnPInfoLabel").Visible);
                Assert.False(ui.Get<Button>("Install_NextButton").Enabled);

                // A device whose product id differs from the package's leaves Next disabled; only
                // the matching id completes AddDevice.
                PlugIn(ui, "USB\\VID_2E6A&PID_9999");
                Assert.False(ui.Get<Button>("Install_NextButton").Enabled);
                PlugIn(ui, "USB\\VID_2E6A&PID_4200");
                Assert.EndsWith("\u2713", ui.Node("AddDevice"));
                Assert.True(ui.Get<Button>("Install_NextButton").Enabled);
            });
        }

        [Fact]
        public void CancelWhileWaitingForTheUsbDeviceGoesToTheStatusPage()
        {
            Installer.Run(ui =>
            {
                // Registered before Select because its Next enters the form's own wait, and the
                // body regains control only after the timer clicks Cancel.
                ui.When(() => ui.Get<Button>("Install_CancelButton").Visible, () => ui.Click("Install_CancelButton"));
                ui.Select(driver: false, printer: true, usb: true);
                Assert.Same(ui.Get<TabPage>("StatusTabPage"), ui.Page);
                Assert.False(ui.Get<Button>("Install_NextButton").Enabled);
            });
        }
    }
}
