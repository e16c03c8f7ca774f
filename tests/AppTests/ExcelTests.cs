/*
 * Saves a workbook with MiniExcel and writes a CSV file by hand into a fresh temporary folder,
 * then checks that Excel.Open returns each as a header line followed by data lines, with cells
 * joined by tabs.
 */
using System.Collections.Generic;
using System.IO;
using MiniExcelLibs;
using Xunit;

namespace Ixterel.App
{
    public class ExcelTests
    {
        /// <summary>The address book's import reads Name and E-Mail lines from a workbook and from a CSV file alike.</summary>
        [Fact]
        public void ImportReadsWorkbookAndCsvAsTabbedLines()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string book = Path.Combine(dir, "Kontakte.xlsx"), csv = Path.Combine(dir, "Kontakte.csv");
                MiniExcel.SaveAs(book, new[] { new Dictionary<string, object> { { "Name", "Anna Müller" }, { "E-Mail", "anna@example.de" } }, new Dictionary<string, object> { { "Name", "Ivan Petrov" }, { "E-Mail", "" } } });
                File.WriteAllText(csv, "Name,E-Mail\nAnna Müller,anna@example.de\n");
                // The workbook's empty E-Mail cell still yields a line, ending in a bare tab.
                Assert.Equal(new[] { "Name\tE-Mail", "Anna Müller\tanna@example.de", "Ivan Petrov\t" }, Excel.Open(null, book));
                Assert.Equal(new[] { "Name\tE-Mail", "Anna Müller\tanna@example.de" }, Excel.Open(null, csv));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
