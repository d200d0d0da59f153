using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ILP4200_DriverInstaller.Tests
{
    public class AdvancedTests
    {
        /* The sample driver with two printers on it, then the Advanced page's printer list. */
        static void OpenPrinters(Installer ui)
        {
            ui.Select(driver: true, printer: true, ip: "127.0.0.1");
            File.AppendAllText(Path.Combine(ui.StandIn, "printers"), "Second\tZendanex ILP4200\t127_0_0_1\n");
            ui.Click("Install_NextButton");
            ui.Click("AdminMenuButton");
            Assert.Same(ui.Get<TabPage>("AdvancedTabPage"), ui.Page);
            ui.Get<ListBox>("Adv_MenuListBox").SelectedIndex = 1;
        }

        static void Pick(Installer ui, string list, int index, string click = "Click")
        {
            ListBox box = ui.Get<ListBox>(list);
            box.SelectedIndex = index;
            typeof(Control).GetMethod("On" + click, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        static string[] Items(Installer ui, string list)
        {
            return ui.Get<ListBox>(list).Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        [Fact]
        public void DriverPageListsTheDriverWithTheDateAndVersionOfItsInf()
        {
            Installer.Run(ui =>
            {
                OpenPrinters(ui);
                ui.Get<ListBox>("Adv_MenuListBox").SelectedIndex = 0;
                Assert.Same(ui.Get<TabPage>("Adv_DriverTabPage"), ui.Get<TabControl>("Adv_TabControl").SelectedTab);
                Assert.Equal(new[] { "Zendanex ILP4200" }, Items(ui, "Adv_DriverPageDriverListBox"));
                Assert.Equal(new[] { "11/20/2026" }, Items(ui, "Adv_DriverPageDateListBox"));
                Assert.Equal(new[] { "1.2.3.4" }, Items(ui, "Adv_DriverPageVersionListBox"));
                Pick(ui, "Adv_DriverPageDriverListBox", 0);
                Assert.Equal(0, ui.Get<ListBox>("Adv_DriverPageVersionListBox").SelectedIndex);
            });
        }

        [Fact]
        public void PrinterPageListsBothPrintersAndKeepsTheSelectionInStep()
        {
            Installer.Run(ui =>
            {
                OpenPrinters(ui);
                Assert.Equal(new[] { "Zendanex ILP4200", "Second" }, Items(ui, "Adv_PrinterPagePrinterListBox"));
                Assert.Equal(new[] { "Zendanex ILP4200", "Zendanex ILP4200" }, Items(ui, "Adv_PrinterPageDriverListBox"));
                Assert.Equal(new[] { "127_0_0_1", "127_0_0_1" }, Items(ui, "Adv_PrinterPagePortListBox"));

                Pick(ui, "Adv_PrinterPagePrinterListBox", 1);
                Assert.Equal(1, ui.Get<ListBox>("Adv_PrinterPageDriverListBox").SelectedIndex);
                Assert.Equal(1, ui.Get<ListBox>("Adv_PrinterPagePortListBox").SelectedIndex);
                Pick(ui, "Adv_PrinterPagePrinterListBox", 1, "DoubleClick");
                Assert.Equal("Second", ui.Get<TextBox>("Adv_PrinterNameTextBox").Text);
                Assert.Equal("Second", ui.Get<TextBox>("Adv_AddPrinterNameTextBox").Text);
            });
        }

        [Fact]
        public void RenameAddConfigureAndDeleteShowInTheLists()
        {
            Installer.Run(ui =>
            {
                OpenPrinters(ui);
                Pick(ui, "Adv_PrinterPagePrinterListBox", 1);
                ui.Get<TextBox>("Adv_PrinterNameTextBox").Text = "Renamed";
                ui.Click("Adv_PrinterNameChangeButton");
                Assert.Equal(new[] { "Zendanex ILP4200", "Renamed" }, Items(ui, "Adv_PrinterPagePrinterListBox"));

                Pick(ui, "Adv_PrinterPagePrinterListBox", 1);
                ui.Get<TextBox>("Adv_AddPrinterNameTextBox").Text = "Copy";
                ui.Click("Adv_AddPrinterButton");
                Assert.Equal("Copy\tZendanex ILP4200\t127_0_0_1", ui.State("printers").Last());

                Pick(ui, "Adv_PrinterPagePrinterListBox", 2);
                ui.Click("Adv_PrinterConfigButton");
                Pick(ui, "Adv_PrinterPagePrinterListBox", 2);
                ui.Click("Adv_DeletePrinterButton");
                Assert.Equal(new[] { "Zendanex ILP4200", "Renamed" }, Items(ui, "Adv_PrinterPagePrinterListBox"));
                Assert.Empty(ui.Messages.Skip(1));
            });
        }

        [Fact]
        public void ANameThatExistsIsRefusedForRenameAndAdd()
        {
            Installer.Run(ui =>
            {
                OpenPrinters(ui);
                Pick(ui, "Adv_PrinterPagePrinterListBox", 1);
                ui.Get<TextBox>("Adv_PrinterNameTextBox").Text = "Zendanex ILP4200";
                ui.Click("Adv_PrinterNameChangeButton");
                Pick(ui, "Adv_PrinterPagePrinterListBox", 1);
                ui.Get<TextBox>("Adv_AddPrinterNameTextBox").Text = "second";
                ui.Click("Adv_AddPrinterButton");
                Application.DoEvents();
                Assert.Equal(new[] { "Printer already exists", "Printer already exists" }, ui.Messages.Skip(1));
                Assert.Equal(new[] { "Zendanex ILP4200", "Second" }, Items(ui, "Adv_PrinterPagePrinterListBox"));
            });
        }

        [Fact]
        public void ADriverInUseIsRefusedAndGoesOnceItsPrintersAreDeleted()
        {
            Installer.Run(ui =>
            {
                OpenPrinters(ui);
                ui.Get<ListBox>("Adv_MenuListBox").SelectedIndex = 0;
                Pick(ui, "Adv_DriverPageDriverListBox", 0);
                ui.Click("Adv_DriverDeleteButton");
                Application.DoEvents();
                Assert.Equal("Printer driver in use", ui.Messages.Last());
                Assert.Single(Items(ui, "Adv_DriverPageDriverListBox"));

                ui.Get<ListBox>("Adv_MenuListBox").SelectedIndex = 1;
                for (int i = 0; i < 2; i++)
                {
                    Pick(ui, "Adv_PrinterPagePrinterListBox", 0);
                    ui.Click("Adv_DeletePrinterButton");
                }
                ui.Get<ListBox>("Adv_MenuListBox").SelectedIndex = 0;
                Pick(ui, "Adv_DriverPageDriverListBox", 0);
                ui.Click("Adv_DriverDeleteButton");
                Assert.Empty(Items(ui, "Adv_DriverPageDriverListBox"));
                Assert.Empty(ui.State("drivers"));
            });
        }

        [Fact]
        public void RefreshBackAndClose()
        {
            Installer.Run(ui =>
            {
                OpenPrinters(ui);
                File.AppendAllText(Path.Combine(ui.StandIn, "printers"), "Third\tZendanex ILP4200\t127_0_0_1\n");
                ui.Click("Adv_RefreshButton");
                Assert.Equal("Third", Items(ui, "Adv_PrinterPagePrinterListBox").Last());
                ui.Click("Adv_BackButton");
                Assert.Same(ui.Get<TabPage>("WelcomeTabPage"), ui.Page);
                ui.Click("Welcome_NextButton");
                ui.Click("AdminMenuButton");
                ui.Click("Adv_CloseButton");
                Assert.True(ui.Form.IsDisposed);
            });
        }
    }
}
