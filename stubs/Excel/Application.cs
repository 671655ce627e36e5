// Stand-in for the Excel application where there is no COM (Mono on Linux): not Excel, only the
// members that EvbeVex.Databeam.Excel calls through late binding, in the form it calls them,
// working on NPOI workbooks. The class of the ProgID Excel.Application.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Excel
{
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            DefaultWebOptions = new WebOptions();
            SheetsInNewWorkbook = 1;
        }
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public int SheetsInNewWorkbook { get; set; }
        public string Version
        {
            // This is fixed here whatever is installed, while real Excel reports its own version.
            get { return "16.0"; }
        }
        public Workbooks Workbooks { get; private set; }
        public WebOptions DefaultWebOptions { get; private set; }
        public Range ActiveCell { get; internal set; }
        internal Workbook ActiveWorkbook { get; set; }
        /// <summary>A cell of the active sheet by its address, such as "A1".</summary>
        [IndexerName("Range")]
        public Range this[string Cell1]
        {
            // Only a single-cell address works here: an area such as "A1:B2" leaves "1:B2" for
            // int.Parse, which throws, while Excel's Range accepts areas.
            get
            {
                int col = 0, i = 0;
                for (; i < Cell1.Length && char.IsLetter(Cell1[i]); i++)
                {
                    col = col * 26 + char.ToUpperInvariant(Cell1[i]) - 'A' + 1;
                }
                IWorkbook book = ActiveWorkbook.Book;
                return new Range(this, book.GetSheetAt(book.ActiveSheetIndex),
                    int.Parse(Cell1.Substring(i)) - 1, col - 1, 1, 1);
            }
        }
        /// <summary>
        /// This only forgets the active workbook and cell, while real Excel closes the application.
        /// </summary>
        public void Quit()
        {
            ActiveWorkbook = null;
            ActiveCell = null;
        }
    }

    public class WebOptions
    {
        public bool UpdateLinksOnSave { get; set; }
        public bool OrganizeInFolder { get; set; }
    }

    public class Workbooks
    {
        private readonly Application app;
        internal Workbooks(Application app)
        {
            this.app = app;
        }
        /// <summary>A new workbook of SheetsInNewWorkbook sheets.</summary>
        public Workbook Add()
        {
            IWorkbook book = new XSSFWorkbook();
            for (int i = 1; i <= app.SheetsInNewWorkbook; i++)
            {
                book.CreateSheet("Sheet" + i);
            }
            return app.ActiveWorkbook = new Workbook(app, book);
        }
        /// <summary>Opens an .xls or .xlsx file; the other arguments are taken and not used.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null,
            object Format = null, object Password = null, object WriteResPassword = null,
            object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
            object Editable = null, object Notify = null, object Converter = null,
            object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            using (FileStream file = File.OpenRead(Filename))
            {
                return app.ActiveWorkbook = new Workbook(app, WorkbookFactory.Create(file));
            }
        }
    }

    public class Sheets
    {
        public int Count { get; internal set; }
    }

    public class Worksheet
    {
        private readonly Application app;
        private readonly IWorkbook book;
        private readonly ISheet sheet;
        internal Worksheet(Application app, IWorkbook book, int index)
        {
            this.app = app;
            this.book = book;
            sheet = book.GetSheetAt(index);
        }
        /// <summary>
        /// The name is read-only here, while Excel lets it be set.
        /// </summary>
        public string Name
        {
            get { return sheet.SheetName; }
        }
        /// <summary>Makes this the active sheet.</summary>
        public object Select
        {
            get
            {
                book.SetActiveSheet(book.GetSheetIndex(sheet));
                return null;
            }
        }
        /// <summary>From the first to the last used row and column; A1 on an empty sheet.</summary>
        public Range UsedRange()
        {
            return Range.Used(app, sheet);
        }
    }

    public class Range
    {
        private readonly Application app;
        internal readonly ISheet Sheet;
        internal readonly int Row, Column, Rows, Columns;
        internal Range(Application app, ISheet sheet, int row, int column, int rows, int columns)
        {
            this.app = app;
            Sheet = sheet;
            Row = row;
            Column = column;
            Rows = rows;
            Columns = columns;
        }
        internal static Range Used(Application app, ISheet sheet)
        {
            int top = -1, bottom = 0, left = int.MaxValue, right = 0;
            for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
            {
                IRow line = sheet.GetRow(r);
                if (line == null || line.PhysicalNumberOfCells == 0)
                {
                    continue;
                }
                if (top < 0)
                {
                    top = r;
                }
                bottom = r;
                left = Math.Min(left, line.FirstCellNum);
                right = Math.Max(right, line.LastCellNum - 1);
            }
            return top < 0 ? new Range(app, sheet, 0, 0, 1, 1)
                : new Range(app, sheet, top, left, bottom - top + 1, right - left + 1);
        }
        /// <summary>Makes the top-left cell the active cell.</summary>
        public object Select
        {
            get
            {
                app.ActiveCell = new Range(app, Sheet, Row, Column, 1, 1);
                return null;
            }
        }
        [IndexerName("Resize")]
        public Range this[int RowSize, int ColumnSize]
        {
            get { return new Range(app, Sheet, Row, Column, RowSize, ColumnSize); }
        }
        /// <summary>
        /// The formula-bar text of each cell, [row, column] from 1, or of the one cell alone. Set
        /// from an array ([row, column]) or from one value for every cell.
        /// </summary>
        public object FormulaR1C1
        {
            // Formulas come back in A1 notation, such as "=SUM(B2:B3)", unlike Excel's
            // FormulaR1C1, which gives R1C1 notation.
            get
            {
                if (Rows == 1 && Columns == 1)
                {
                    return Text(Cell(Sheet, Row, Column));
                }
                Array grid = Array.CreateInstance(
                    typeof(object), new int[] { Rows, Columns }, new int[] { 1, 1 });
                for (int r = 0; r < Rows; r++)
                {
                    for (int c = 0; c < Columns; c++)
                    {
                        grid.SetValue(Text(Cell(Sheet, Row + r, Column + c)), r + 1, c + 1);
                    }
                }
                return grid;
            }
            // Formula text is stored as A1 notation, while Excel reads text set through
            // FormulaR1C1 as R1C1.
            set
            {
                Array grid = value as Array;
                for (int r = 0; r < Rows; r++)
                {
                    for (int c = 0; c < Columns; c++)
                    {
                        Put(Row + r, Column + c, grid == null ? value : grid.GetValue(
                            grid.GetLowerBound(0) + r, grid.GetLowerBound(1) + c));
                    }
                }
            }
        }
        internal static ICell Cell(ISheet sheet, int row, int column)
        {
            IRow line = sheet.GetRow(row);
            return line == null ? null : line.GetCell(column);
        }
        private static string Text(ICell cell)
        {
            if (cell == null)
            {
                return "";
            }
            switch (cell.CellType)
            {
                case CellType.Formula:
                    return "=" + cell.CellFormula;
                case CellType.Numeric:
                    return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                default:
                    return cell.ToString();
            }
        }
        /// <summary>"=..." a formula, a number a number, "" a blank, else text.</summary>
        private void Put(int row, int column, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            IRow line = Sheet.GetRow(row) ?? Sheet.CreateRow(row);
            ICell cell = line.GetCell(column);
            if (cell != null)
            {
                line.RemoveCell(cell);
            }
            if (text == "")
            {
                return;
            }
            cell = line.CreateCell(column);
            double number;
            if (text.StartsWith("="))
            {
                cell.SetCellFormula(text.Substring(1));
            }
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                cell.SetCellValue(number);
            }
            else
            {
                cell.SetCellValue(text);
            }
        }
    }
}
