/*
 * Checks the form's chrome and navigation on a live Form1: the start page, dragging the borderless
 * window by its caption, switching between two languages, the About page, cancelling, and the
 * marks on install-tree nodes. Mouse input comes from invoking Control's protected OnMouse
 * handlers on the caption label, which raise the same events the form listens to without a real
 * pointer.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ILP4200_DriverInstaller.Tests
{
    public class UiTests
    {
        /// <summary>
        /// what is Down, Move or Up; x and y are relative to the caption label, with one click and
        /// no wheel delta.
        /// </summary>
        static void Mouse(Installer ui, string what, int x, int y, MouseButtons button)
        {
            Control caption = ui.Get<Control>("AppWindowCaptionLabel");
            typeof(Control).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(caption, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        [Fact]
        public void StartsBorderlessOnTheWelcomePageInEnglish()
        {
            Installer.Run(ui =>
            {
                Assert.Same(ui.Get<TabPage>("WelcomeTabPage"), ui.Page);
                Assert.Equal(FormBorderStyle.None, ui.Form.FormBorderStyle);
                Assert.Equal("Next", ui.Get<Button>("Welcome_NextButton").Text);
                Assert.Equal(ui.Res("StrRes_WindowCaption_Zendanex"), ui.Get<Label>("AppWindowCaptionLabel").Text);
                Assert.Equal(ui.Res("StrRes_Welcome_Heading1_ILP4200"), ui.Get<Label>("Welcome_Heading1Label").Text);
            });
        }

        [Fact]
        public void DraggingTheCaptionMovesTheWindowAndHoveringDoesNot()
        {
            Installer.Run(ui =>
            {
                Point start = ui.Form.Location;
                // A move with no button held must leave the window where it is.
                Mouse(ui, "Move", 200, 150, MouseButtons.None);
                Assert.Equal(start, ui.Form.Location);

                Mouse(ui, "Down", 10, 10, MouseButtons.Left);
                Mouse(ui, "Move", 40, 30, MouseButtons.Left);
                Mouse(ui, "Up", 40, 30, MouseButtons.Left);
                // Down at (10,10) and move to (40,30) shift the window by (30,20).
                Assert.Equal(new Point(start.X + 30, start.Y + 20), ui.Form.Location);

                // After Up, moves no longer drag.
                Mouse(ui, "Move", 90, 90, MouseButtons.None);
                Assert.Equal(new Point(start.X + 30, start.Y + 20), ui.Form.Location);
            });
        }

        [Fact]
        public void ApplyingGermanRelabelsEveryPageAndEnglishBringsItBack()
        {
            Installer.Run(ui =>
            {
                ui.Click("LanguageMenuButton");
                Assert.Same(ui.Get<TabPage>("LangTabPage"), ui.Page);
                ComboBox languages = ui.Get<ComboBox>("Lang_LanguageComboBox");
                // Each language has one flag image, so the two counts agree.
                Assert.Equal(2, languages.Items.Count);
                Assert.Equal(2, ui.Get<ImageList>("LangImageList").Images.Count);

                languages.SelectedIndex = 1;
                Assert.NotNull(ui.Get<PictureBox>("Lang_FlagPicBox").Image);
                ui.Click("Lang_ApplyButton");
                Assert.Same(ui.Get<TabPage>("WelcomeTabPage"), ui.Page);
                // The menu button's image follows the applied language.
                Assert.Equal(1, ui.Get<Button>("LanguageMenuButton").ImageIndex);
                foreach (var label in new[] { new[] { "Welcome_NextButton", "StrRes_Next" },
                                              new[] { "Select_DriverUpdateCheckBox", "StrRes_Select_InstallDriver" },
                                              new[] { "Install_CaptionLabel", "StrRes_Install_Status" },
                                              new[] { "Status_NextButton", "StrRes_Close" },
                                              new[] { "Adv_DriverDeleteButton", "StrRes_Adv_DriverDelete" },
                                              new[] { "About_CaptionLabel", "StrRes_About_Caption" },
                                              new[] { "Lang_CaptionLabel", "StrRes_Lang_Caption" } })
                {
                    Assert.Equal(ui.Res(label[1], 1), ui.Get<Control>(label[0]).Text);
                    // Each text must also differ between the two languages, or the first assertion
                    // would not show a relabel.
                    Assert.NotEqual(ui.Res(label[1], 0), ui.Res(label[1], 1));
                }
                Assert.Equal(ui.Res("StrRes_InstallTree_Unpack", 1), ui.Node("Unpack"));

                ui.Click("LanguageMenuButton");
                languages.SelectedIndex = 0;
                ui.Click("Lang_ApplyButton");
                Assert.Equal("Next", ui.Get<Button>("Welcome_NextButton").Text);
            });
        }

        [Fact]
        public void AboutShowsTheVersionForThisProcessAndBackReturns()
        {
            Installer.Run(ui =>
            {
                ui.Click("AboutMenuButton");
                Assert.Same(ui.Get<TabPage>("AboutTabPage"), ui.Page);
                string version = ui.Get<Label>("ToolVersionNumberLabel").Text;
                // The bitness shown must match this process; [xx must not remain.
                Assert.Contains(System.Environment.Is64BitProcess ? "[64" : "[32", version);
                Assert.DoesNotContain("[xx", version);
                ui.Click("About_BackButton");
                Assert.Same(ui.Get<TabPage>("WelcomeTabPage"), ui.Page);
            });
        }

        [Fact]
        public void CancelOnTheWelcomePageClosesTheProgram()
        {
            Installer.Run(ui =>
            {
                ui.Click("Welcome_CancelButton");
                // A disposed or hidden form both count as closed.
                Assert.True(ui.Form.IsDisposed || !ui.Form.Visible);
            });
        }

        [Fact]
        public void AFinishedStepTradesItsHourglassForItsMark()
        {
            Installer.Run(ui =>
            {
                string unpack = ui.Node("Unpack");
                ui.Call("UI_InstallationTreeNodeSelect", "Unpack", 0);
                // The hourglass is appended after the node's text.
                Assert.Equal(unpack + " \u231B", ui.Node("Unpack"));
                ui.Call("UI_InstallationTreeNodeCheckState", "Unpack", true);
                // The mark replaces the hourglass rather than being added after it.
                Assert.Equal(unpack + " \u2713", ui.Node("Unpack"));

                ui.Call("UI_InstallationTreeNodeSelect", "Certificate", 0);
                ui.Call("UI_InstallationTreeNodeCheckState", "Certificate", false);
                // false gives the cross instead of the check.
                Assert.EndsWith(" \u2717", ui.Node("Certificate"));
            });
        }
    }
}
