/*
 * Tests form startup: a reachable company sets the title, status bar and demonstration state,
 * while a missing company database yields an error message and a disposed form.
 */
using System.Windows.Forms;
using Xunit;

namespace TalneZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConnectsToTheCompanyAndShowsItInTheTitleAndStatusBar()
        {
            var form = Harness.Start();
            Assert.Contains("Please ensure you have created a backup", Harness.Messages[0]);
            Assert.EndsWith(" - 11.00.000", form.Text);
            // The doubled ampersand is how Windows Forms item text shows a single literal
            // ampersand.
            Assert.Equal("Demo Trading && Co", Harness.Get<ToolStripStatusLabel>(form, "toolStripCompany").Text);
            Assert.Equal("EvoCommon", Harness.Get<ToolStripStatusLabel>(form, "toolStripCommonDatabase").Text);
            Assert.EndsWith("\\EvoDemo", Harness.Get<ToolStripStatusLabel>(form, "toolStripServerDatabase").Text);
            Assert.True(Harness.Get<TextBox>(form, "txtDemonstration").Visible);
            Assert.False(Harness.Get<ToolStripItem>(form, "bbiScheduleImports").Enabled);
            form.Close();
        }

        [Fact]
        public void AMissingCompanyDatabaseEndsInConnectsMessageAndCloses()
        {
            // Only the common connection from a new company is kept, while the company source
            // points at a file path that does not exist.
            var (_, common) = Harness.NewCompany();
            var form = Harness.Start(company: ("Data Source=/nonexistent/NoSuchCompany.db", common));
            Assert.Contains("An error occurred while connecting to Pastel Evolution", Harness.Messages[0]);
            Assert.Contains("NoSuchCompany", Harness.Messages[0]);
            Assert.True(form.IsDisposed);
        }
    }
}
