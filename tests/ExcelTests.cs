using System;
using System.IO;
using System.Linq;
using System.Xml;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace EvbeVex.Databeam.Tests
{
    /// <summary>The Excel jobs through the class Excel, as a user calls it, on the Excel stand-in.</summary>
    public class ExcelTests : IDisposable
    {
        /// <summary>
        /// The assertions expect the first cell of every saved or published output to start with
        /// this text, in place of the fixture's "Name".
        /// </summary>
        private const string Trial = "Please visit site";
        /// <summary>
        /// A GUID folder for each instance keeps the files of tests that run in parallel apart.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly Excel excel = new Excel("");

        public void Dispose()
        {
            excel.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>Two sheets: Fruit, of text, numbers and a formula, and Note, of one cell.</summary>
        private string Workbook(string name)
        {
            // The format follows the extension: "in.xls" gives HSSF, and "in.xlsx", which does not
            // end in ".xls", gives XSSF.
            IWorkbook book = name.EndsWith(".xls") ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            ISheet fruit = book.CreateSheet("Fruit");
            IRow row = fruit.CreateRow(0);
            row.CreateCell(0).SetCellValue("Name");
            row.CreateCell(1).SetCellValue("Qty");
            row = fruit.CreateRow(1);
            row.CreateCell(0).SetCellValue("Apple");
            row.CreateCell(1).SetCellValue(3);
            row = fruit.CreateRow(2);
            row.CreateCell(0).SetCellValue("Pear");
            row.CreateCell(1).SetCellValue(4.5);
            row = fruit.CreateRow(3);
            row.CreateCell(0).SetCellValue("Total");
            // The expected total is 3 + 4.5 = 7.5, and the outputs must show it as a computed
            // value.
            row.CreateCell(1).SetCellFormula("SUM(B2:B3)");
            book.CreateSheet("Note").CreateRow(0).CreateCell(0).SetCellValue("one cell");
            string path = Path.Combine(folder, name);
            using (FileStream file = File.Create(path))
            {
                book.Write(file);
            }
            return path;
        }

        /// <summary>
        /// Converts the workbook opened from .xls with the .xls call and from .xlsx with the .xlsx
        /// call; both files must be the same. Returns the text of the one from .xls.
        /// </summary>
        private string Both(string extension, Func<string, int> fromXls, Func<string, int> fromXlsx)
        {
            // Both conversions go through the one excel object, so opening in.xlsx replaces the
            // workbook opened from in.xls. The two outputs get different names so that both can be
            // compared.
            string xls = Path.Combine(folder, "xls" + extension);
            string xlsx = Path.Combine(folder, "xlsx" + extension);
            Assert.Equal(0, excel.OpenXls(Workbook("in.xls")));
            Assert.Equal(0, fromXls(xls));
            Assert.Equal(0, excel.OpenXlsx(Workbook("in.xlsx")));
            Assert.Equal(0, fromXlsx(xlsx));
            Assert.Equal(File.ReadAllText(xls), File.ReadAllText(xlsx));
            return File.ReadAllText(xls);
        }

        /// <summary>
        /// WorkbookFactory tells the format from the content, which lets the IsType checks below
        /// prove what was written.
        /// </summary>
        private static IWorkbook Saved(string path)
        {
            using (FileStream file = File.OpenRead(path))
            {
                return WorkbookFactory.Create(file);
            }
        }

        private static void AssertFruitAndNote(IWorkbook book)
        {
            ISheet fruit = book.GetSheet("Fruit");
            Assert.StartsWith(Trial, fruit.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("Apple", fruit.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal(4.5, fruit.GetRow(2).GetCell(1).NumericCellValue);
            Assert.Equal("SUM(B2:B3)", fruit.GetRow(3).GetCell(1).CellFormula);
            // This cached result is only present when the save computed the formula before
            // writing.
            Assert.Equal(7.5, fruit.GetRow(3).GetCell(1).NumericCellValue);
            Assert.Equal("one cell", book.GetSheet("Note").GetRow(0).GetCell(0).StringCellValue);
        }

        [Fact]
        public void StartFindsExcelAndItsMajorVersion()
        {
            Assert.True(excel.IsExcelInstalled);
            Assert.Equal("16", excel.Version);
            Assert.Equal(0, excel.ReturnCode);
        }

        [Fact]
        public void WithoutExcelStartGivesOneThenEveryCall100()
        {
            // A domain whose folder holds no Excel: the library and this assembly alone.
            string bare = Directory.CreateDirectory(Path.Combine(folder, "bare")).FullName;
            foreach (Type type in new[] { typeof(Excel), typeof(ExcelTests) })
            {
                File.Copy(type.Assembly.Location, Path.Combine(bare, Path.GetFileName(type.Assembly.Location)));
            }
            AppDomain domain = AppDomain.CreateDomain("bare", null, new AppDomainSetup { ApplicationBase = bare });
            try
            {
                // DoCallBack runs a static method inside the domain, and the codes come back
                // through SetData and GetData as a serializable int array.
                domain.DoCallBack(StartWithoutExcel);
                // The constructor's ReturnCode is 1, and each later call gives 100.
                Assert.Equal(new[] { 1, 100, 100, 100 }, (int[])domain.GetData("codes"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void StartWithoutExcel()
        {
            Excel noExcel = new Excel("");
            AppDomain.CurrentDomain.SetData("codes", new[] {
                noExcel.ReturnCode, noExcel.NewXlsFile(2, 2), noExcel.OpenXls("in.xls"), noExcel.XlsToHtml("out.html") });
        }

        [Fact]
        public void NewXlsFileGivesOneSheetAndABlankGridOfAtMostTen()
        {
            // A size of 11 exceeds the limit of ten and gives 1. After (3, 2), dimension 0 has
            // length 2 and dimension 1 length 3, so the first argument sizes dimension 1.
            Assert.Equal(1, excel.NewXlsFile(11, 2));
            Assert.Equal(0, excel.NewXlsFile(3, 2));
            Assert.Equal(new[] { "Sheet1" }, excel.Sheets);
            Assert.Equal(new[] { 2, 3 }, new[] { excel.Cells[0].GetLength(0), excel.Cells[0].GetLength(1) });
            // Cast<object> walks every element of the two-dimensional grid.
            Assert.All(excel.Cells[0].Cast<object>(), cell => Assert.Equal("", cell));
        }

        [Fact]
        public void OpenGivesSheetNamesAndAGridOfEachSheetOfMoreThanOneCell()
        {
            Assert.Equal(0, excel.OpenXls(Workbook("in.xls")));
            Assert.Equal(new[] { "Fruit", "Note" }, excel.Sheets);
            Assert.Equal(new[] { 4, 2 }, new[] { excel.Cells[0].GetLength(0), excel.Cells[0].GetLength(1) });
            // Grid indices start at 1: (2, 1) is NPOI row 1, column 0. Numbers come back as text
            // ("4.5") and formulas as their text, not their value.
            Assert.Equal("Apple", excel.Cells[0].GetValue(2, 1));
            Assert.Equal("4.5", excel.Cells[0].GetValue(3, 2));
            Assert.Equal("=SUM(B2:B3)", excel.Cells[0].GetValue(4, 2));
            // Note has only one cell, so it has no grid.
            Assert.Null(excel.Cells[1]);
            Assert.Equal(0, excel.OpenXlsx(Workbook("in.xlsx")));
            Assert.Equal(new[] { "Fruit", "Note" }, excel.Sheets);
            Assert.Equal(1, excel.OpenXlsx(Path.Combine(folder, "missing.xlsx")));
        }

        [Fact]
        public void EditedCellsReachTheSavedFile()
        {
            string path = Path.Combine(folder, "new.xlsx");
            excel.NewXlsFile(3, 2);
            // Grid element (1, 1) lands in B2 as the number 3. The formula at (1, 2) lands in C2
            // and is saved with the value 3 * 2 = 6.
            excel.Cells[0].SetValue("3", 1, 1);
            excel.Cells[0].SetValue("=B2*2", 1, 2);
            Assert.Equal(0, excel.XlsToXlsx(path));
            ISheet sheet = Saved(path).GetSheet("Sheet1");
            // A new workbook also gets the trial text in A1.
            Assert.StartsWith(Trial, sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(3, sheet.GetRow(1).GetCell(1).NumericCellValue);
            Assert.Equal(6, sheet.GetRow(1).GetCell(2).NumericCellValue);
        }

        [Fact]
        public void WorkbookToHtmlPublishesEverySheetInTheDiv()
        {
            string html = Both(".html", f => excel.XlsToHtml(f), f => excel.XlsxToHtml(f));
            Assert.Contains("<div id=\"evbevex\">", html);
            Assert.Contains(Trial, html);
            Assert.Contains("<td>Apple</td><td>3</td>", html);
            Assert.Contains("<td>Total</td><td>7.5</td>", html);
            Assert.Contains("<td>one cell</td>", html);
        }

        [Fact]
        public void SheetToHtmlPublishesThatSheetWithTheTitle()
        {
            string html = Both(".html", f => excel.XlsToHtml(1, "Fruit list", f),
                f => excel.XlsxToHtml(1, "Fruit list", f));
            Assert.Contains("<title>Fruit list</title>", html);
            Assert.Contains("<div id=\"evbevex\">", html);
            Assert.Contains(Trial, html);
            Assert.Contains("<td>Total</td><td>7.5</td>", html);
            // Only sheet 1 is published, so Note's cell must be absent.
            Assert.DoesNotContain("one cell", html);
            // Note has one cell, so no grid: it is still published, under its own name and with the trial text.
            Assert.Equal(0, excel.XlsxToHtml(2, "Note", Path.Combine(folder, "note.html")));
            Assert.Contains("<caption>Note</caption>\r\n<tr><td>" + Trial, File.ReadAllText(Path.Combine(folder, "note.html")));
        }

        [Fact]
        public void SheetToTxtIsTabDelimited()
        {
            string text = Both(".txt", f => excel.XlsToTxt(1, f), f => excel.XlsxToTxt(1, f));
            Assert.StartsWith("\"" + Trial, text);
            // Rows end in CRLF, numbers use invariant text, and the total is the computed 7.5. The
            // first cell is quoted, and its closing quote comes just before the tab.
            Assert.EndsWith("\"\tQty\r\nApple\t3\r\nPear\t4.5\r\nTotal\t7.5\r\n", text);
            // Note, of one cell and so no grid, is saved itself, not the sheet saved before it.
            Assert.Equal(0, excel.XlsxToTxt(2, Path.Combine(folder, "note.txt")));
            Assert.DoesNotContain("Qty", File.ReadAllText(Path.Combine(folder, "note.txt")));
        }

        [Fact]
        public void SheetToCsvIsCommaDelimitedAndASaveErrorGivesTwo()
        {
            string text = Both(".csv", f => excel.XlsToCsv(1, f), f => excel.XlsxToCsv(1, f));
            Assert.StartsWith("\"" + Trial, text);
            Assert.EndsWith("\",Qty\r\nApple,3\r\nPear,4.5\r\nTotal,7.5\r\n", text);
            Assert.Equal(0, excel.XlsxToCsv(2, Path.Combine(folder, "note.csv")));
            Assert.DoesNotContain("Qty", File.ReadAllText(Path.Combine(folder, "note.csv")));
            // The folder does not exist, so the save fails and the call gives 2.
            Assert.Equal(2, excel.XlsxToCsv(1, Path.Combine(folder, "no folder", "out.csv")));
        }

        [Fact]
        public void ToXmlWritesEverySheetAsXmlSpreadsheet()
        {
            XmlDocument xml = new XmlDocument();
            // LoadXml rejects a leading byte order mark, so one is trimmed if present.
            xml.LoadXml(Both(".xml", f => excel.XlsToXml(1, f), f => excel.XlsxToXml(1, f)).TrimStart('\uFEFF'));
            XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
            Assert.Equal(new[] { "Fruit", "Note" }, xml.SelectNodes("/ss:Workbook/ss:Worksheet/@ss:Name", ns)
                .Cast<XmlNode>().Select(name => name.Value));
            Assert.StartsWith(Trial, xml.SelectSingleNode("//ss:Row[@ss:Index=1]/ss:Cell[@ss:Index=1]", ns).InnerText);
            XmlElement total = (XmlElement)xml.SelectSingleNode("//ss:Row[@ss:Index=4]/ss:Cell[@ss:Index=2]/ss:Data", ns);
            // Type sits in the ss namespace, so it is looked up by that namespace URI.
            Assert.Equal("Number", total.GetAttribute("Type", ns.LookupNamespace("ss")));
            Assert.Equal("7.5", total.InnerText);
        }

        [Fact]
        public void XlsToXlsxSavesTheWorkbookAsXlsx()
        {
            string path = Path.Combine(folder, "out.xlsx");
            excel.OpenXls(Workbook("in.xls"));
            Assert.Equal(0, excel.XlsToXlsx(path));
            IWorkbook book = Saved(path);
            Assert.IsType<XSSFWorkbook>(book);
            AssertFruitAndNote(book);
        }

        [Fact]
        public void XlsxToXlsSavesTheWorkbookAsXls()
        {
            string path = Path.Combine(folder, "out.xls");
            excel.OpenXlsx(Workbook("in.xlsx"));
            Assert.Equal(0, excel.XlsxToXls(path));
            IWorkbook book = Saved(path);
            Assert.IsType<HSSFWorkbook>(book);
            AssertFruitAndNote(book);
        }

        [Fact]
        public void DisposeLeavesNoExcelToCall()
        {
            excel.OpenXls(Workbook("in.xls"));
            // After Dispose, calls give 100 and write no file.
            excel.Dispose();
            Assert.Equal(100, excel.XlsToCsv(1, Path.Combine(folder, "out.csv")));
            Assert.False(File.Exists(Path.Combine(folder, "out.csv")));
        }
    }
}
