/*
 * Tests the page order, the title and button events, the licence page's length check, the console
 * log format, and setting a form background from an embedded bitmap. Tests that open a Wizard
 * write the device list first and wait for the port search to end before finishing, because the
 * next test rewrites that list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Utility;
using Xunit;

namespace QFUtil.Tests
{
    public class WizardTests
    {
        [Fact]
        public void StartsOnTheStartPage_NextFollowsTheOrder_ExitEndsTheProgram()
        {
            Wizard.Devices(Wizard.UsbSerial("COM5"));
            using (var wizard = new Wizard())
            {
                Assert.Equal("frmSubStart", wizard.Page);
                Assert.Equal("ファームウェアアップデート", wizard.Title);
                // The start page's message must name the Next button.
                Assert.Contains("[次へ]ボタン", wizard.On(() => wizard.Find("frmSubStart").Controls["lblMessage"].Text));

                wizard.Next();
                Assert.Equal("frmSubInputLicense", wizard.Page);
                wizard.Next();
                Assert.Equal("frmSubPortSelect", wizard.Page);
                // Once the port search has ended, so that its end does not set the buttons again.
                Wizard.Until(() => wizard.NextEnabled, 20);

                // These run on the UI thread, where the label and buttons live, and each reaches
                // frmMain's handlers through QFUtilMain's events.
                wizard.On(() =>
                {
                    QFUtilMain.Instance.UpdateMainTitleMessage("title", Color.White, Color.Red);
                    QFUtilMain.Instance.UpdateMainButtonEnabled(false, false);
                    return 0;
                });
                Assert.Equal("title", wizard.Title);
                Assert.Equal(Color.Red, wizard.On(() => wizard.Find("lblTitle").BackColor));
                Assert.Equal(Color.White, wizard.On(() => wizard.Find("lblTitle").ForeColor));
                Assert.False(wizard.On(() => wizard.Find("btnExit").Enabled));
                // Exit is enabled again because a disabled button ignores PerformClick.
                wizard.On(() => { QFUtilMain.Instance.UpdateMainButtonEnabled(false, true); return 0; });

                wizard.Click("btnExit");
                Assert.True(wizard.Ended(10));
            }
        }

        /// <summary>
        /// Only the 19-character code moves on; the empty and 14-character codes keep the page and
        /// leave the stored code empty.
        /// </summary>
        [Theory]
        [InlineData("", false)]
        [InlineData("ABCD-EFGH-IJKL", false)]
        [InlineData("ABCD-EFGH-IJKL-MNOP", true)]
        public void LicencePage_KeepsOnlyA19CharacterCode(string code, bool moves_on)
        {
            // The singleton keeps the code between runs, so it is cleared first; otherwise a code
            // kept from an earlier case would pass the last assertion.
            QFUtilMain.Instance.AquestalkLicenseCode = string.Empty;
            Wizard.Devices(Wizard.UsbSerial("COM5"));
            using (var wizard = new Wizard())
            {
                wizard.Next();
                var box = wizard.Find("txtLicenseCode");
                Assert.Equal("Licence Code:", wizard.On(() => wizard.Find("lblTitleLicenseCode").Text));
                Assert.Equal("XXXX-XXXX-XXXX-XXXX", wizard.On(() => box.Text));

                wizard.On(() => box.Text = code);
                wizard.Next();

                Assert.Equal(moves_on ? "frmSubPortSelect" : "frmSubInputLicense", wizard.Page);
                Assert.Equal(moves_on ? code : string.Empty, QFUtilMain.Instance.AquestalkLicenseCode);
                // The port page's search reads the device list; the next test may not write it
                // until the search has ended.
                Wizard.Until(() => wizard.NextEnabled, 20);
            }
        }

        [Fact]
        public void Output_PrintsLogLinesToTheConsole()
        {
            string printed = Wizard.Printed(() =>
            {
                Output.InfoLog("Method", "{literal}");
                Output.ErrorLog("Method", "code {0}", 7);
                Output.ErrorLog("Method", "{literal}");
                Output.WarningLog("Method", "{literal}");
                Output.DebugLog("Method", "{literal}");
            });
            // Five calls must give five non-empty lines. The first must be a date, time and
            // millisecond stamp, then the quoted method name and then the message.
            var lines = printed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(5, lines.Length);
            Assert.Matches(@"^\d{4}/\d\d/\d\d,\d\d:\d\d:\d\d,\d{3},""Method"",\{literal\}$", lines[0]);
            // Arguments are applied when given, with 7 filling {0}. Without arguments, braces are
            // printed as they are, so a message containing braces does not throw.
            Assert.EndsWith(@",""Method"",code 7", lines[1]);
            Assert.All(lines.Skip(2), line => Assert.EndsWith(@",""Method"",{literal}", line));
        }

        [Fact]
        public void EmbeddedResources_SetsTheBitmapAsTheFormsBackground()
        {
            var resources = new EmbeddedResources();
            // This runs on the shared UI thread, where every form in these tests is made.
            Wizard.OnUiThread(() =>
            {
                using (var form = new Form())
                {
                    resources.SetFormBackground(form, "QFUtil.Tests.background.png");
                    // The client size of 160 by 100 and the red top-left pixel are expected to
                    // match the embedded test bitmap.
                    Assert.Equal(new Size(160, 100), form.ClientSize);
                    Assert.Equal(Color.FromArgb(255, 0, 0), ((Bitmap)form.BackgroundImage).GetPixel(0, 0));
                }
                return 0;
            });
            // A null form must throw ArgumentNullException; this check makes no form, so it runs
            // off the UI thread.
            Assert.Throws<ArgumentNullException>(() => resources.SetFormBackground(null, "QFUtil.Tests.background.png"));
        }
    }
}
