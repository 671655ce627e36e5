// Stand-in for the Excel application where there is no COM (Mono on Linux): the workbook and how
// it is saved. Every file is written from the workbook's cells, values as Excel shows them with
// formulas computed; .xls and .xlsx through NPOI, text, CSV, XML and HTML plainly here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using NPOI.HSSF.UserModel;
using NPOI.SS.Formula;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Excel
{
    public class Workbook
    {
        private const string Spreadsheet = "urn:schemas-microsoft-com:office:spreadsheet";
        private readonly Application app;
        internal readonly IWorkbook Book;
        internal Workbook(Application app, IWorkbook book)
        {
            this.app = app;
            Book = book;
            WebOptions = new WebOptions();
            PublishObjects = new PublishObjects(this);
        }
        public WebOptions WebOptions { get; private set; }
        public PublishObjects PublishObjects { get; private set; }
        /// <summary>No index: the sheets collection; one index from 1: that worksheet.</summary>
        [IndexerName("Sheets")]
        public object this[params object[] Index]
        {
            get
            {
                if (Index == null || Index.Length == 0)
                {
                    return new Sheets { Count = Book.NumberOfSheets };
                }
                // Only a number works as the index here: a sheet name makes Convert.ToInt32 throw,
                // while Excel also accepts names.
                return new Worksheet(app, Book, Convert.ToInt32(Index[0]) - 1);
            }
        }
        /// <summary>
        /// FileFormat 20 tab-delimited text and 6 CSV of the active sheet, 46 XML Spreadsheet 2003,
        /// 51 .xlsx and 56 .xls of every sheet; the other arguments are taken and not used.
        /// </summary>
        public void SaveAs(string Filename, object FileFormat = null, object Password = null,
            object WriteResPassword = null, object ReadOnlyRecommended = null,
            object CreateBackup = null, object AccessMode = null, object ConflictResolution = null,
            object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null,
            object Local = null)
        {
            // Any other format throws NotSupportedException here, while Excel's SaveAs writes many
            // more formats.
            switch (Convert.ToInt32(FileFormat))
            {
                case 20:
                    File.WriteAllText(Filename, Delimited('\t'));
                    break;
                case 6:
                    File.WriteAllText(Filename, Delimited(','));
                    break;
                case 46:
                    WriteXml(Filename);
                    break;
                case 51:
                    WriteCopy(Filename, new XSSFWorkbook());
                    break;
                case 56:
                    WriteCopy(Filename, new HSSFWorkbook());
                    break;
                default:
                    throw new NotSupportedException("FileFormat " + FileFormat);
            }
        }
        /// <summary>
        /// SaveChanges and Filename are ignored and nothing is saved, while Excel saves the
        /// workbook when SaveChanges is true.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (app.ActiveWorkbook == this)
            {
                app.ActiveWorkbook = null;
            }
        }
        /// <summary>
        /// A formula evaluator for one save that takes every cell as final, so that it records no
        /// dependencies: NPOI 2.4.1 files them in a hash set whose index goes negative with
        /// Mono's negative hash codes, and the evaluation then throws.
        /// </summary>
        private static IFormulaEvaluator Evaluator(IWorkbook book)
        {
            XSSFWorkbook xlsx = book as XSSFWorkbook;
            return xlsx != null ? (IFormulaEvaluator)XSSFFormulaEvaluator.Create(xlsx, new Final(), null)
                : HSSFFormulaEvaluator.Create((HSSFWorkbook)book, new Final(), null);
        }
        private class Final : IStabilityClassifier
        {
            public override bool IsCellFinal(int sheetIndex, int rowIndex, int columnIndex)
            {
                return true;
            }
        }
        /// <summary>A cell as Excel shows it, a formula by its computed value.</summary>
        private static string Shown(ICell cell, IFormulaEvaluator evaluator)
        {
            return cell == null ? "" : new DataFormatter(CultureInfo.InvariantCulture)
                .FormatCellValue(cell, evaluator);
        }
        private string Delimited(char separator)
        {
            IFormulaEvaluator evaluator = Evaluator(Book);
            Range used = Range.Used(app, Book.GetSheetAt(Book.ActiveSheetIndex));
            StringBuilder text = new StringBuilder();
            for (int r = used.Row; r < used.Row + used.Rows; r++)
            {
                for (int c = used.Column; c < used.Column + used.Columns; c++)
                {
                    string value = Shown(Range.Cell(used.Sheet, r, c), evaluator);
                    if (value.IndexOfAny(new char[] { separator, '"', '\r', '\n' }) >= 0)
                    {
                        value = "\"" + value.Replace("\"", "\"\"") + "\"";
                    }
                    text.Append(c > used.Column ? separator.ToString() : "").Append(value);
                }
                text.Append("\r\n");
            }
            return text.ToString();
        }
        private void WriteXml(string fileName)
        {
            IFormulaEvaluator evaluator = Evaluator(Book);
            using (XmlWriter xml = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                xml.WriteStartDocument();
                xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                xml.WriteStartElement("", "Workbook", Spreadsheet);
                xml.WriteAttributeString("xmlns", "ss", null, Spreadsheet);
                for (int i = 0; i < Book.NumberOfSheets; i++)
                {
                    Range used = Range.Used(app, Book.GetSheetAt(i));
                    xml.WriteStartElement("", "Worksheet", Spreadsheet);
                    xml.WriteAttributeString("ss", "Name", Spreadsheet, used.Sheet.SheetName);
                    xml.WriteStartElement("", "Table", Spreadsheet);
                    for (int r = used.Row; r < used.Row + used.Rows; r++)
                    {
                        xml.WriteStartElement("", "Row", Spreadsheet);
                        xml.WriteAttributeString("ss", "Index", Spreadsheet, (r + 1).ToString());
                        for (int c = used.Column; c < used.Column + used.Columns; c++)
                        {
                            ICell cell = Range.Cell(used.Sheet, r, c);
                            CellValue value = cell == null ? null : evaluator.Evaluate(cell);
                            if (value == null)
                            {
                                continue;
                            }
                            xml.WriteStartElement("", "Cell", Spreadsheet);
                            xml.WriteAttributeString("ss", "Index", Spreadsheet, (c + 1).ToString());
                            xml.WriteStartElement("", "Data", Spreadsheet);
                            if (value.CellType == CellType.Numeric)
                            {
                                xml.WriteAttributeString("ss", "Type", Spreadsheet, "Number");
                                xml.WriteString(value.NumberValue.ToString(CultureInfo.InvariantCulture));
                            }
                            else if (value.CellType == CellType.Boolean)
                            {
                                xml.WriteAttributeString("ss", "Type", Spreadsheet, "Boolean");
                                xml.WriteString(value.BooleanValue ? "1" : "0");
                            }
                            else
                            {
                                xml.WriteAttributeString("ss", "Type", Spreadsheet,
                                    value.CellType == CellType.Error ? "Error" : "String");
                                xml.WriteString(Shown(cell, evaluator));
                            }
                            xml.WriteEndElement();
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
        }
        /// <summary>Copies every sheet's cells into a workbook of the other format and writes it.</summary>
        private void WriteCopy(string fileName, IWorkbook copy)
        {
            // Only sheet names, values and formulas are copied, so styles, number formats, merged
            // cells and column widths are lost, while Excel's SaveAs keeps them.
            List<ICell> formulas = new List<ICell>();
            for (int i = 0; i < Book.NumberOfSheets; i++)
            {
                ISheet sheet = Book.GetSheetAt(i), to = copy.CreateSheet(sheet.SheetName);
                for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
                {
                    IRow line = sheet.GetRow(r);
                    if (line == null || line.PhysicalNumberOfCells == 0)
                    {
                        continue;
                    }
                    IRow row = to.CreateRow(r);
                    foreach (ICell cell in line.Cells)
                    {
                        ICell target = row.CreateCell(cell.ColumnIndex);
                        switch (cell.CellType)
                        {
                            case CellType.Formula:
                                target.SetCellFormula(cell.CellFormula);
                                formulas.Add(target);
                                break;
                            case CellType.Numeric:
                                target.SetCellValue(cell.NumericCellValue);
                                break;
                            case CellType.Boolean:
                                target.SetCellValue(cell.BooleanCellValue);
                                break;
                            case CellType.Error:
                                target.SetCellErrorValue(cell.ErrorCellValue);
                                break;
                            case CellType.String:
                                target.SetCellValue(cell.StringCellValue);
                                break;
                        }
                    }
                }
            }
            copy.SetActiveSheet(Book.ActiveSheetIndex);
            // The formulas' results are stored with them, as Excel stores them.
            IFormulaEvaluator evaluator = Evaluator(copy);
            foreach (ICell formula in formulas)
            {
                evaluator.EvaluateFormulaCell(formula);
            }
            using (FileStream file = File.Create(fileName))
            {
                copy.Write(file);
            }
        }
        /// <summary>Static HTML of every sheet, or of the one named, each as a table.</summary>
        internal void WriteHtml(string fileName, string sheetName, string divID, string title)
        {
            IFormulaEvaluator evaluator = Evaluator(Book);
            // The page holds only cell text in plain tables, while Excel's published HTML also
            // carries fonts, formats and column widths.
            StringBuilder html = new StringBuilder("<html>\r\n<head>\r\n")
                .Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">\r\n");
            if (title != null)
            {
                html.Append("<title>").Append(WebUtility.HtmlEncode(title)).Append("</title>\r\n");
            }
            html.Append("</head>\r\n<body>\r\n<div id=\"").Append(WebUtility.HtmlEncode(divID))
                .Append("\">\r\n");
            for (int i = 0; i < Book.NumberOfSheets; i++)
            {
                ISheet sheet = Book.GetSheetAt(i);
                if (sheetName != null && sheet.SheetName != sheetName)
                {
                    continue;
                }
                Range used = Range.Used(app, sheet);
                html.Append("<table border=\"1\">\r\n<caption>")
                    .Append(WebUtility.HtmlEncode(sheet.SheetName)).Append("</caption>\r\n");
                for (int r = used.Row; r < used.Row + used.Rows; r++)
                {
                    html.Append("<tr>");
                    for (int c = used.Column; c < used.Column + used.Columns; c++)
                    {
                        html.Append("<td>").Append(WebUtility.HtmlEncode(Shown(Range.Cell(sheet, r, c), evaluator)))
                            .Append("</td>");
                    }
                    html.Append("</tr>\r\n");
                }
                html.Append("</table>\r\n");
            }
            File.WriteAllText(fileName, html.Append("</div>\r\n</body>\r\n</html>\r\n").ToString());
        }
    }

    public class PublishObjects
    {
        private readonly Workbook book;
        internal PublishObjects(Workbook book)
        {
            this.book = book;
        }
        /// <summary>
        /// SourceType 0 the workbook, 1 the sheet named by Sheet, which must exist; HtmlType 0 static.
        /// </summary>
        public PublishObject Add(int SourceType, string Filename, string Sheet, object Source,
            int HtmlType, string DivID, string Title)
        {
            if (SourceType == 1 && book.Book.GetSheet(Sheet) == null)
            {
                throw new ArgumentException("No sheet named '" + Sheet + "'.", "Sheet");
            }
            // Any SourceType but 1, such as Excel's range or chart sources, publishes the whole
            // workbook here. Source and HtmlType are ignored, so an interactive type still gives
            // static HTML.
            return new PublishObject(book, Filename, SourceType == 1 ? Sheet : null, DivID, Title);
        }
    }

    public class PublishObject
    {
        private readonly Workbook book;
        private readonly string fileName, sheet, divID, title;
        internal PublishObject(Workbook book, string fileName, string sheet, string divID, string title)
        {
            this.book = book;
            this.fileName = fileName;
            this.sheet = sheet;
            this.divID = divID;
            this.title = title;
        }
        /// <summary>Writes the page; the file is always made anew.</summary>
        public void Publish(bool Create)
        {
            // Create is ignored, while in Excel false adds the item at the end of an existing
            // file.
            book.WriteHtml(fileName, sheet, divID, title);
        }
    }
}
