using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ILP4200_DriverInstaller.Tests
{
    public class InstallTests
    {
        static readonly string[] Steps = { "Unpack", "Certificate", "Install", "InstallPrinterDriver", "InstallWinUSB", "InstallREST" };

        [Fact]
        public void SelectionPageShowsAnEmptyTreeThePackageAndItsSigner()
        {
            Installer.Run(ui =>
            {
                ui.Click("Welcome_NextButton");
                Assert.Same(ui.Get<TabPage>("SelectionTabPage"), ui.Page);
                Assert.Empty(ui.Get<TreeView>("InstalledDriverTreeView").Nodes);
                string details = ui.Get<Label>("Select_PackageDetailsLabel").Text;
                Assert.Contains("Zendanex ILP4200", details);
                Assert.Contains("1.2.3.4", details);
                Assert.Contains("11/20/2026", details);

                ui.Click("Select_CertViewButton");
                Application.DoEvents();
                Assert.Contains("Zendanex Driver Publisher", ui.Messages.Single());
            });
        }

        [Fact]
        public void InstallRunsEveryStepToACheckMarkAndTheStatusPageListsTheDriver()
        {
            Installer.Run(ui =>
            {
                ui.Select(driver: true);
                Assert.Same(ui.Get<TabPage>("InstallTabPage"), ui.Page);
                foreach (string step in Steps) Assert.EndsWith("\u2713", ui.Node(step));
                Assert.DoesNotContain("\u231B", ui.Node("Uninstall"));
                Assert.Contains(ui.State("drivers"), line => line.StartsWith("Zendanex ILP4200\t"));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(ui.StandIn, "store"), "*.inf").Length);

                ui.Click("Install_NextButton");
                Assert.Same(ui.Get<TabPage>("StatusTabPage"), ui.Page);
                Assert.Equal("Zendanex ILP4200", ui.Get<TreeView>("UpdatedDriverTreeView").Nodes[0].Name);
                ui.Click("Status_NextButton");
                Assert.True(ui.Form.IsDisposed);
            });
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "KD_DriverCab_Temp")));
        }

        [Fact]
        public void ReinstallDeletesThePrintersOfTheOldDriverThenTheDriver()
        {
            string standIn = null;
            Installer.Run(ui =>
            {
                standIn = ui.StandIn;
                ui.Select(driver: true, printer: true, ip: "127.0.0.1");
                Assert.Single(ui.State("printers"));
            });
            Installer.Run(ui =>
            {
                ui.Select(driver: true);
                foreach (string step in new[] { "Uninstall", "DeletePrinters", "RemoveDriver" }.Concat(Steps))
                    Assert.EndsWith("\u2713", ui.Node(step));
                Assert.Empty(ui.State("printers"));
                Assert.Single(ui.State("drivers"));
            }, standIn);
        }

        [Fact]
        public void APackageWithoutItsCatalogSaysNotFoundAndFailsTheCertificateStep()
        {
            Installer.WithPackageWithout("*.cat", () => Installer.Run(ui =>
            {
                ui.Select(driver: true);
                Assert.Contains(ui.Res("StrRes_Select_CertFileNotFound"), ui.Messages.First());
                Assert.EndsWith("\u2717", ui.Node("Certificate"));
                Assert.True(ui.Get<Button>("Install_NextButton").Enabled);
            }));
        }

        [Fact]
        public void APackageWithoutItsPrinterInfFailsTheUnpackStep()
        {
            Installer.WithPackageWithout("ILP4200.inf", () => Installer.Run(ui =>
            {
                ui.Select(driver: true);
                Assert.EndsWith("\u2717", ui.Node("Unpack"));
                Assert.Empty(ui.State("drivers"));
            }));
        }

        [Fact]
        public void TheUninstallWorkerRefusesADriverInUse()
        {
            Installer.Run(ui =>
            {
                ui.Select(driver: true, printer: true, ip: "127.0.0.1");
                var worker = ui.Get<System.ComponentModel.BackgroundWorker>("UnInstallBGWorker");
                Assert.Equal(0, ui.Call("UI_RunBackgroundWorker", worker, "Zendanex ILP4200"));
                Assert.Equal(3001, ui.Get<int>("g_BGWLastError"));
                Assert.Single(ui.State("drivers"));
            });
        }
    }
}
