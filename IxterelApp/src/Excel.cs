/*
 * Reads a contact list that the address book imports: an .xlsx workbook or a .csv file, one person
 * a row, usually Name and E-Mail under a header row. MiniExcel reads both formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiniExcelLibs;

namespace Ixterel.App {
    static class Excel {
        /// <summary>
        /// Every row of the first sheet as one line of its cells joined by tabs, the header row
        /// included; for example, a row Anna Schmidt | anna@example.de gives "Anna Schmidt\tanna@example.de".
        /// </summary>
        public static string[] Open(Dictionary<string, object> settings, string path) {
            return MiniExcel.Query(path).Cast<IDictionary<string, object>>()
                .Select(row => string.Join("\t", row.Values.Select(v => Convert.ToString(v)))).ToArray();
        }
    }
}
