/*
 * Drives the main window through the Ui helper to check its starting layout and its tab switching.
 * Each test hands a callback to Ui.Run and inspects controls found by type or by visible text.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class WindowTests
    {
        [Fact]
        public void OpensWithHeaderAndTabsOnTestAPath()
        {
            Ui.Run(form =>
            {
                Assert.True(form.Visible);
                // Single fails if the window holds no picture box or more than one, so the tile
                // must be the only one.
                PictureBox tile = Ui.All(form).OfType<PictureBox>().Single();
                Assert.Equal(34, tile.Image.Width);
                Assert.NotNull(Ui.Find<Label>(form, "TunnelCheck"));
                Assert.NotNull(Ui.Find<Label>(form, "What a path will carry, before you build a VPN on it"));
                Assert.NotNull(Ui.Find<Label>(form, "ElneRen"));
                Assert.NotNull(Ui.Find<Button>(form, "Test a path"));
                Assert.NotNull(Ui.Find<Button>(form, "Answer for the far end"));
                Assert.NotNull(Ui.Find<Button>(form, "Start the test"));
                // At start only the test page is shown, so the answering page's button must be
                // absent.
                Assert.Null(Ui.Find<Button>(form, "Start listening"));
            });
        }

        [Fact]
        public void TabsSwitchPagesAndRestyle()
        {
            Ui.Run(form =>
            {
                Button test = Ui.Find<Button>(form, "Test a path");
                Button answer = Ui.Find<Button>(form, "Answer for the far end");

                // After this click the answering page replaces the test page and the two tab
                // buttons swap their Accent and Panel2 colours; clicking back restores both.
                answer.PerformClick();
                Assert.NotNull(Ui.Find<Button>(form, "Start listening"));
                Assert.Null(Ui.Find<Button>(form, "Start the test"));
                Assert.Equal(Theme.Accent, answer.BackColor);
                Assert.Equal(Theme.Panel2, test.BackColor);

                test.PerformClick();
                Assert.NotNull(Ui.Find<Button>(form, "Start the test"));
                Assert.Null(Ui.Find<Button>(form, "Start listening"));
                Assert.Equal(Theme.Accent, test.BackColor);
                Assert.Equal(Theme.Panel2, answer.BackColor);
            });
        }
    }
}
