/*
 * Checks the report window and its Save and Copy actions after an unanswered run, the quickest way
 * to get a report. Dialogs are answered by timers armed before the click that opens them.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class ReportWindowTests
    {
        [Fact]
        public void ShowTheFullReportOpensAWindowWithTheReport()
        {
            Ui.Run(form =>
            {
                Assert.False(Ui.Find<Button>(form, "Show the full report").Enabled);
                Ui.RunUnanswered(form, 47310);
                string shown = Ui.ShowReport(form);
                Assert.StartsWith("TunnelCheck report", shown);
                Assert.Contains("127.0.0.1 (127.0.0.1)", shown);
            });
        }

        // Types the path into the save dialog and presses Save.
        static void SaveAs(MainForm form, string path)
        {
            Ui.OnDialog("Save As", dialog =>
            {
                // The file name box is found by its default name, which also checks that default.
                Ui.All(dialog).OfType<ComboBox>().Single(c => c.Text == "tunnelcheck-report.txt").Text = path;
                Ui.Click(dialog, "Save");
            });
            Ui.Click(form, "Save report...");
        }

        [Fact]
        public void SaveReportWritesTheChosenFileOrSaysWhyNot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tunnelcheck-save-test");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "report.txt");
            // Deleting first means the text read back can only come from this save.
            File.Delete(file);
            Ui.Run(form =>
            {
                Ui.RunUnanswered(form, 47320);
                SaveAs(form, file);
                Assert.Equal("Report saved.", Ui.Phase(form));
                Assert.Equal(Ui.ShowReport(form), File.ReadAllText(file));

                // A 300-character file name is too long to save, so the failure message is
                // checked.
                SaveAs(form, Path.Combine(dir, new string('x', 300) + ".txt"));
                Assert.StartsWith("Could not save: ", Ui.Phase(form));
            });
        }

        [Fact]
        public void CopyPutsTheReportOnTheClipboard()
        {
            Ui.Run(form =>
            {
                Ui.RunUnanswered(form, 47330);
                // Seeding the clipboard makes the comparison fail if Copy does nothing. The button
                // then reads Copied.
                Clipboard.SetText("before");
                Ui.Click(form, "Copy");
                Assert.Equal(Ui.ShowReport(form), Clipboard.GetText());
                Assert.NotNull(Ui.Find<Button>(form, "Copied"));
            });
        }
    }
}
