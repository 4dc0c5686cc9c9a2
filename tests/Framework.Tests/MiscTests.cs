/*
 * Tests small framework helpers by calling their public API and checking the exact output: CSV
 * generation and saving, date formatting and interval text, the AskDate dialog, and ProgressForm
 * cancellation. The two UI tests create real WinForms forms, show them, and press their buttons
 * with PerformClick instead of user input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Common;
using DBMapper;
using Utils.UI;
using Xunit;

namespace Framework.Tests
{
    public class MiscTests
    {
        [Fact]
        public void Csv_HeaderRow_QuotesOnlyCellsThatNeedIt_SaveCreatesFolder()
        {
            // The row has a comma, a quote, a line break and a null. The expected text shows that
            // only cells holding the separator, a quote or a line break get wrapped, inner quotes
            // are doubled, and null becomes an empty cell.
            var rows = new List<List<string>> { new List<string> { "1", "a,b", "say \"hi\"", "two\nlines", null } };
            // The first header name is empty, which gives the header row its leading comma.
            var csv = CsvExport.Generate(rows, ",", new[] { "", "Name", "Q", "L", "N" });
            Assert.Equal(",Name,Q,L,N\r\n1,\"a,b\",\"say \"\"hi\"\"\",\"two\nlines\",\r\n", csv);

            // A fresh GUID-named folder does not exist yet, so Save itself must create it.
            var folder = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid());
            // The read below shows that the file name is the first argument plus ".csv".
            CsvExport.Save("task", csv, false, folder);
            Assert.Equal(csv, File.ReadAllText(Path.Combine(folder, "task.csv")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DTime_Formats_AndIntervals()
        {
            var d = new DateTime(2024, 3, 7, 15, 4, 5);
            Assert.Equal("03/07/2024", DTime.ToMMddyyyy(new DTime(d), "/"));
            Assert.Equal("2024-03-07", DTime.ToyyyyMMdd(new DTime(d), "-"));
            Assert.Equal("", DTime.ToMMddyyyy(null, "/"));
            Assert.Equal("", DTime.ToyyyyMMdd(null, "/"));
            Assert.Equal("03.07.2024", d.ToMMddyyyy("."));
            // An interval joins the two dates with " - ". With a null end (next line), only the
            // trailing "- " follows the start date.
            Assert.Equal("03/07/2024 - 04/01/2024", d.IntervalTextEx(new DateTime(2024, 4, 1)));
            Assert.Equal("03/07/2024 - ", DTime.IntervalText(d, null));
        }

        [Fact]
        public void AskDate_OpensOnGivenDate_ClearGivesNull()
        {
            var f = new Utils.Dialog.AskDate();
            f.Date = new DTime(new DateTime(2023, 5, 6));
            f.UseEmpty = true;
            // The date is checked after Show, so showing the form must keep the date it was given.
            f.Show();
            Assert.Equal(new DateTime(2023, 5, 6), f.Date.Date);
            // Clear closes with OK and leaves Date null; UseEmpty is set beforehand.
            f.Controls.OfType<Button>().Single(b => b.Text == "Clear").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Null(f.Date);
            f.Close();
        }

        [Fact]
        public void ProgressForm_CancelSetsNeedToStop_StopClearsItAndIsIdempotent()
        {
            var form = new ProgressForm();
            form.SetText("before show");
            form.Show();
            // The maximum is below the minimum and the progress of 5 is outside the range, yet
            // neither call may throw.
            form.SetRange(1, 0);
            form.SetProgress(5);
            Assert.False(form.NeedToStop);
            // The form has a single button, which is the cancel button.
            form.Controls.OfType<Button>().Single().PerformClick();
            Assert.True(form.NeedToStop);
            // Stop resets NeedToStop and disposes the form. The calls after it run on a disposed
            // form and must not throw.
            form.Stop();
            Assert.False(form.NeedToStop);
            Assert.True(form.IsDisposed);
            form.Stop();
            form.SetRange(1, 3);
            form.SetProgress(2);
        }
    }
}
