/*
 * A command-line demo of the Excel wrapper that exits with 1 and prints usage unless it gets a
 * workbook and an output folder. One Excel object serves the whole run. It prints the version and
 * return code, the open result, and each sheet's grid. It then writes each conversion into the
 * folder and prints the code each call returns. Three more arguments also send sheet1.html,
 * written earlier, through both mail calls.
 */
using System;
using System.IO;

namespace EvbeVex.Databeam.Example
{
    /// <summary>
    /// Example &lt;workbook&gt; &lt;output folder&gt; [&lt;smtp server&gt; &lt;from&gt; &lt;to&gt;]:
    /// opens the workbook, prints each sheet's grid and saves it as HTML, text, CSV, XML, .xlsx
    /// and .xls into the folder; with a server, mails sheet 1's page and shows it in Outlook.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <workbook> <output folder> [<smtp server> <from> <to>]");
                return 1;
            }
            // CreateDirectory also accepts an existing folder, and FullName keeps every output
            // path absolute even when args[1] is relative.
            string folder = Directory.CreateDirectory(args[1]).FullName;
            using (Excel excel = new Excel(""))
            {
                Console.WriteLine("Version {0}, ReturnCode {1}", excel.Version, excel.ReturnCode);
                Console.WriteLine("OpenXls: {0}", excel.OpenXls(Path.GetFullPath(args[0])));
                // Sheets is tested on every pass, so a workbook left without sheets prints none.
                for (int k = 0; excel.Sheets != null && k < excel.Sheets.Length; k++)
                {
                    Console.WriteLine("Sheet {0}: {1}", k + 1, excel.Sheets[k]);
                    // A sheet may have no grid (the tests show null for a sheet of one cell), and
                    // then only its name is printed.
                    Array grid = excel.Cells[k];
                    for (int r = 0; grid != null && r < grid.GetLength(0); r++)
                    {
                        string[] line = new string[grid.GetLength(1)];
                        for (int c = 0; c < line.Length; c++)
                        {
                            // The lower bounds are added so that grids not starting at 0 read
                            // correctly: with bounds 1 and 1, r = 0 and c = 0 read element (1, 1).
                            line[c] = Convert.ToString(grid.GetValue(
                                grid.GetLowerBound(0) + r, grid.GetLowerBound(1) + c));
                        }
                        Console.WriteLine("  " + string.Join("\t", line));
                    }
                }
                string page = Path.Combine(folder, "sheet1.html");
                Console.WriteLine("XlsToHtml: {0}", excel.XlsToHtml(Path.Combine(folder, "workbook.html")));
                Console.WriteLine("XlsToHtml sheet 1: {0}", excel.XlsToHtml(1, "Sheet 1", page));
                Console.WriteLine("XlsToTxt: {0}", excel.XlsToTxt(1, Path.Combine(folder, "sheet1.txt")));
                Console.WriteLine("XlsToCsv: {0}", excel.XlsToCsv(1, Path.Combine(folder, "sheet1.csv")));
                Console.WriteLine("XlsToXml: {0}", excel.XlsToXml(1, Path.Combine(folder, "workbook.xml")));
                Console.WriteLine("XlsToXlsx: {0}", excel.XlsToXlsx(Path.Combine(folder, "workbook.xlsx")));
                Console.WriteLine("XlsxToXls: {0}", excel.XlsxToXls(Path.Combine(folder, "workbook.xls")));
                if (args.Length >= 5)
                {
                    // args[2] is the server, args[3] the sender and args[4] the recipient.
                    Console.WriteLine("SendHTMLMail: {0}",
                        excel.SendHTMLMail(page, args[3], args[4], "Sheet 1", args[2], "", ""));
                    Console.WriteLine("OutlookMail: {0}", excel.OutlookMail(page, args[4], "Sheet 1"));
                }
            }
            // This is 0 even when a call printed a failing code.
            return 0;
        }
    }
}
