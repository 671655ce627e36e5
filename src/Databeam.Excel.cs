using System;

namespace EvbeVex.Databeam
{
    /// <summary>
    /// Databeam Excel.NET class.
    /// Converts excel files to html, txt, csv, xml, xls and xlsx
    /// through an installed Excel application.
    /// </summary>
    public class Excel : IDisposable
    {
        private const int filelength = 102400;
        /// <summary>
        /// Written into cell A1 of the active sheet by each conversion method after the grids are
        /// written back and before publishing or saving, so the text ends up in every file those
        /// methods produce and replaces whatever that cell held before.
        /// </summary>
        private const string trialtext = 
            "Please visit site http:\\\\www.evbevex.example \n"
        +   "to download the Databeam Excel .Net component";
        /// <summary>
        /// Major version as text: the part of Application.Version before the first dot, so "16.0"
        /// gives "16". OpenXls and the SaveAs branches compare it through Convert.ToInt32, so it
        /// must stay numeric. It stays null when the constructor finds no Excel type, because it is
        /// assigned only after that check.
        /// </summary>
        private string _Version;
        /// <summary>
        /// Result of the most recent operation. Each int-returning method resets it to 0 first, so
        /// an earlier failure is never carried into a later call.
        /// </summary>
        private int _ReturnCode;
        /// <summary>
        /// Most recent exception caught by any method. It is assigned only inside catch blocks, so
        /// a later successful call leaves an older exception in place.
        /// </summary>
        private Exception _Except;
        /// <summary>
        /// Sheet names in workbook order; index i holds the sheet Excel numbers i + 1, because the
        /// Sheets collection is 1-based. Its length drives the loops of the whole-workbook
        /// conversions, so it must not be longer than _Cells.
        /// </summary>
        private string[] _Sheets;
        /// <summary>
        /// One two-dimensional grid per sheet, at the same index as its name in _Sheets. Grids read
        /// by OpenXls come from FormulaR1C1 and so have bounds starting at 1, while NewXlsFile
        /// builds a 0-based grid. A slot is null where no grid could be read, and the conversion
        /// methods skip writing back null slots.
        /// </summary>
        private Array[] _Cells;
        private bool _IsExcelInstalled;
        private bool _CreateFilesFolder;
        private bool _SavePictureWithDocument;
        private bool _UpdateLinksOnSave;
        /// <summary>
        /// Holds Type.Missing, which Excel's COM interface treats as an omitted optional argument;
        /// it fills the positional slots of the Open and SaveAs argument arrays that are left to
        /// Excel's own defaults.
        /// </summary>
        private System.Object unknown;
        /// <summary>
        /// COM type resolved from the Excel.Application ProgID; null when nothing is registered
        /// under it. In that case no instance is created, and the open and conversion methods
        /// return 100 once past their own argument checks.
        /// </summary>
        private System.Type excelApp;
        /// <summary>
        /// The hidden application instance. The Workbooks, Range, ActiveCell and DefaultWebOptions
        /// calls all go through it, and Dispose quits it.
        /// </summary>
        private System.Object objExcelApp;
        /// <summary>
        /// Workbooks collection fetched once by the constructor; the Add in NewXlsFile and the Open
        /// in OpenXls both go through it to set objBook.
        /// </summary>
        private System.Object objWorkBooks;
        /// <summary>
        /// The workbook this object works on. It is null until NewXlsFile or OpenXls succeeds, and
        /// a successful Close in either of those methods, in Dispose or in a mail method sets it
        /// back to null.
        /// </summary>
        private System.Object objBook;
        /// <summary>
        /// Excel major version during run time.
        /// </summary>
        public string Version
        {
            get
            {
                return _Version;  // Run time version.
            }
        }
        /// <summary>
        /// Returns the error/return code.
        /// Return codes:<br/>
        /// 0-General OK,<br/>
        /// 1-Excel Loading error,<br/>
        /// 2-Version Error, Save error or Excel not installed,<br/>
        /// 3-Sheet Count Error,<br/>
        /// 4-Cells extraction Error,<br/>
        /// 100-Excel not available.<br/>
        /// </summary>
        public int ReturnCode
        {
            // Codes 3 and 4 set by NewXlsFile and OpenXls show up only here, because those methods
            // still return 0 in that case; callers must read this property to see a sheet-name or
            // cell-read failure.
            get
            {
                return _ReturnCode; // [0-ok],[1-Excel instantiation,2-version error or Excel not installed],[3-sheet count error],[4-cells extraction error].
            }
        }
        /// <summary>
        /// Sheet names array from excel file or your own sheet names.
        /// Useful for checking names of worksheets in an excel instance.
        /// </summary>
        public string[] Sheets
        {
            get
            {
                // Array of worksheet names.
                return _Sheets;
            }
            // Replacing the names changes how many sheets the whole-workbook conversions visit
            // and, where a sheet has no grid, the sheet name XlsToHtml(int, string, string)
            // publishes. The new array must not be longer than Cells, since those loops index
            // Cells with the same counter.
            set
            {
                _Sheets = value;
            }
        }
        /// <summary>
        /// A Databeam excel cubes array 1x1, 2x2 or 4x4 etc
        /// (_Cells[sheet][rows,columns]).
        /// </summary>
        public Array[] Cells
        {
            get // Array of cell worksheet values.
            {
                return _Cells;
            }
            // Each grid is written back over the sheet's used range resized to GetLength(0) rows
            // by GetLength(1) columns, so the first dimension must be rows. A null slot leaves
            // that sheet as Excel holds it. A Cells array shorter than Sheets makes the
            // whole-workbook loops index past its end.
            set
            {
                _Cells = value;
            }
        }
        /// <summary>
        /// Validates if Excel exists.
        /// Note! you need a licensed version of Excel installed on your local
        /// machine or server.
        /// </summary>
        public bool IsExcelInstalled
        {
            // Becomes true only after the application instance was created and its Workbooks
            // collection fetched; a ProgID that does not resolve leaves it false.
            get
            {
                return _IsExcelInstalled; // Excel establishment progId detection error.
            }
        }
        private bool SavePictureWithDocument
        {
            get
            {
                return _SavePictureWithDocument;
            }
            set
            {
                _SavePictureWithDocument = value;
            }
        }
        /// <summary>
        /// Run time Excel html file save option for supporting fils converted
        /// from an excel file.
        /// From the Web Options tab, dialog box:
        /// Files tab, use an organized folder structure,
        /// Check the box Organize supporting files in a folder.
        /// This option is checked when OpenXls runs.
        /// </summary>
        public bool CreateFilesFolder
        {
            // OpenXls copies this value into the opened workbook's WebOptions.OrganizeInFolder, so
            // it has to be set before OpenXls to affect that workbook; NewXlsFile does not apply
            // it. It defaults to false.
            get
            {
                return _CreateFilesFolder;
            }
            set
            {
                _CreateFilesFolder = value;
            }
        }
        /// <summary>
        /// Run time Excel html file save option for supporting links in a file.
        /// From the Web Options... Browsers tab, dialog box:
        /// Check the box Update links on save.
        /// This option is checked when OpenXls runs.
        /// </summary>
        public bool UpdateLinksOnSave
        {
            // OpenXls copies this value into the application's DefaultWebOptions rather than the
            // workbook's own options, so the setting remains on the Excel instance for every
            // workbook it handles later. It defaults to true.
            get
            {
                return _UpdateLinksOnSave;
            }
            set
            {
                _UpdateLinksOnSave = value;
            }
        }
        /// <summary>
        /// Instantiates a new Excel class.
        /// </summary>
        /// <param name="RegKey">Your Excel registration key.</param>
        public Excel(string RegKey)
        {
            // Initialize Excel for converting function
            // and sending documents using Outlook.
            OfficeApplicationsInit(RegKey);
        }
        /// <summary>
        /// Class Destructor.
        /// </summary>
        ~Excel()
        {
            // The finalizer repeats Dispose. Dispose does not suppress finalization, so an object
            // already disposed runs it again here; with objExcelApp and objWorkBooks already null,
            // the calls throw inside the try blocks and the exceptions are stored in _Except.
            Dispose();
        }
        /// <summary>
        /// Close Excel instance.
        /// </summary>
        public void Dispose()
        {
            // Either reference being set is enough to enter. If only excelApp is set, as after a
            // constructor that failed while starting Excel, the Quit call throws and the catch
            // stores the exception.
            if (objExcelApp != null || excelApp != null)
            {
                try
                {
                    if (objBook != null)
                    {
                        // The workbook is closed while the application is still running, and with
                        // DisplayAlerts off no save prompt can hold up the hidden instance; null
                        // is passed for each of Close's three arguments.
                        objBook.GetType().InvokeMember(
                            "Close",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            new Object[] { null, null, null });
                    }
                    // Quit ends the Excel application. It has to come before the wrappers are
                    // released below, because the call needs the live objExcelApp reference.
                    objExcelApp.GetType().InvokeMember(
                        "Quit",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objExcelApp,
                        null);
                }
                catch (Exception ex) { _Except = ex; }
                // A separate try block, so the wrappers are still released when Close or Quit
                // threw.
                try
                {
                    // Wrappers are released child before parent: the workbook, then the Workbooks
                    // collection, then the application. Each field is set to null so later calls
                    // see no instance and return 100.
                    if (objBook != null)
                    {
                        ReleaseComObject(
                            objBook);
                        objBook = null;
                    }
                    ReleaseComObject(
                           objWorkBooks);
                    objWorkBooks = null;
                    ReleaseComObject(
                           objExcelApp);
                    objExcelApp = null;
                    // After releasing you need to dispose objects. (see the
                    // following code):
                    GC.Collect();
                    // The first collection finds wrappers no longer referenced but never passed to
                    // ReleaseComObject, such as the Range and ActiveCell objects taken in the
                    // conversion methods. Waiting for finalizers lets those wrappers drop their
                    // COM references, and the second collection reclaims what the finalizers
                    // freed.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch (Exception ex) { _Except = ex; }
            }
        }
        /// <summary>
        /// Looks a ProgID up in the COM registry. Where the runtime has no COM (Mono), the class
        /// of the same full name in the assembly named by the ProgID's first part is taken, for
        /// example Excel.Application from Excel.dll; null where there is none.
        /// </summary>
        private static Type GetTypeFromProgID(string progID)
        {
            try
            {
                // Returns null rather than throwing when the ProgID is not registered, which is
                // the case the constructor tests for.
                return Type.GetTypeFromProgID(progID);
            }
            catch (NotImplementedException)
            {
                // Type.GetType with an assembly-qualified name returns null when the type or its
                // assembly is not found, so this path also gives the caller null to test.
                return Type.GetType(progID + ", " + progID.Split('.')[0]);
            }
        }
        /// <summary>
        /// Releases a COM wrapper. Objects that are not COM wrappers have nothing to release.
        /// </summary>
        private static void ReleaseComObject(Object o)
        {
            // IsComObject is false for an ordinary managed object, such as one created from the
            // fallback type, and Marshal.ReleaseComObject accepts only COM wrappers, so such
            // objects are skipped here.
            if (System.Runtime.InteropServices.Marshal.IsComObject(o))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            }
        }
        /// <summary>
        /// Sets the option defaults, then locates and starts Excel and records its major version.
        /// None of the COM calls here sit in a try block, so a failure to create the instance or to
        /// read one of its properties is thrown out of the constructor instead of becoming a return
        /// code.
        /// </summary>
        private void OfficeApplicationsInit(string RegistrationKey)
        {
            _ReturnCode = 0;    // Optimistic.
            _Sheets = null;
            _IsExcelInstalled = false;
            _SavePictureWithDocument = false;
            _CreateFilesFolder = false;
            // Of the three web and picture options, only UpdateLinksOnSave starts out true.
            _UpdateLinksOnSave = true;
            unknown = Type.Missing;
            // Check if Excel is installed progId check.
            excelApp = GetTypeFromProgID("Excel.Application");
            // Without the type nothing else can run: objExcelApp stays null, Version stays null
            // and IsExcelInstalled stays false, and return code 1 remains until another method
            // resets it.
            if (excelApp == null)
            {
                _ReturnCode = 1;        // Error.
                _IsExcelInstalled = false;
                return;
            }
            // Instance an excel application.
            objExcelApp = Activator.CreateInstance(excelApp);
            // The instance stays hidden for its whole life; no code here makes it visible.
            objExcelApp.GetType().InvokeMember(
                "Visible",
                System.Reflection.BindingFlags.SetProperty,
                null,
                objExcelApp,
                new Object[] { false });
            // With alerts off, prompts such as an overwrite confirmation during SaveAs or a save
            // prompt during Close take their default answer instead of waiting on a dialog nobody
            // can see in the hidden instance.
            objExcelApp.GetType().InvokeMember(
                "DisplayAlerts",
                System.Reflection.BindingFlags.SetProperty,
                null,
                objExcelApp,
                new Object[] { false });
            // Fetched once and kept for the life of this object; Dispose releases it after the
            // workbook and before the application.
            objWorkBooks = objExcelApp.GetType().InvokeMember(
                "Workbooks",
                System.Reflection.BindingFlags.GetProperty,
                null,
                objExcelApp,
                null);
            // No workbook is open yet, so the conversion methods return 100 until NewXlsFile or
            // OpenXls sets this.
            objBook = null;
            // Check the version of Excel running at the end user.
            _IsExcelInstalled = true;
            _Version = "";   // Supported version.
            if (_ReturnCode == 0)
            {
                string strVersionNumber = null;
                if (_IsExcelInstalled)
                {
                    // Application.Version comes back as text such as "16.0"; ToString turns the
                    // boxed result into the string split below.
                    strVersionNumber =
                        objExcelApp.GetType().InvokeMember(
                        "Version",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null).ToString();
                }
                // The major version is everything before the first dot: "16.0" gives "16" and
                // "9.0" gives "9". A string starting with a dot would leave an empty string and
                // return code 2.
                _Version = strVersionNumber.Split('.')[0];
                if (_Version == "")
                {
                    _ReturnCode = 2;
                }
            }
        }
        /// <summary>
        /// This method is used to instance a new spreadsheet document type
        /// during run time.
        /// </summary>
        /// <param name="Columns">The maximun number of columns in a file.</param>
        /// <param name="Rows">The maximun number of rows in a file.</param>
        /// <returns></returns>
        public int NewXlsFile(int Columns, int Rows) // Create a new session spreadsheet.
        {
            _ReturnCode = 0;    // Optimistic.
            // Either dimension above 10 is refused before Excel is touched: NewXlsFile(11, 5) or
            // NewXlsFile(5, 11) returns 1 and leaves the open workbook, Sheets and Cells
            // unchanged.
            if (Columns > 10 || Rows > 10)
            {
                _ReturnCode = 1;    // Maximum error.
                return (1);
            }
            // Both references are needed; without them the method returns 100 and leaves the
            // current state alone.
            if (objExcelApp != null && excelApp != null)
            {
                if (objBook != null)
                {
                    try
                    {
                        // The open workbook is closed with SaveChanges false, so edits made since
                        // it was last saved are discarded. If Close throws, objBook keeps the old
                        // reference, which the Add below then overwrites.
                        objBook.GetType().InvokeMember(
                            "Close",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            new Object[] { false, null, null });
                        objBook = null;
                    }
                    catch (Exception ex) { _Except = ex; }
                }
                try
                {
                    // Add creates a fresh workbook in the hidden instance and makes it the one
                    // this object works on.
                    objBook = objWorkBooks.GetType().InvokeMember(
                        "Add",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objWorkBooks,
                        null);
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    // A failed Add returns before Sheets and Cells are touched, so they still
                    // describe the previous workbook.
                    _ReturnCode = 1;    // Loading error.
                    return (1);
                }
                try
                {
                    string[] arr_sheets = null;
                    // SheetsInNewWorkbook is an application setting applied to workbooks created
                    // afterwards, so it sets the sheet count for later Add calls on this instance;
                    // the workbook just added keeps the count it was created with, and that is the
                    // count read below.
                    objExcelApp.GetType().InvokeMember(
                        "SheetsInNewWorkbook",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objExcelApp,
                        new Object[] { 1 });
                    Object objSheets = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        null);
                    // The sheet count of the new workbook sizes the name array, one entry per
                    // sheet.
                    int nSheets = (int)objSheets.GetType().InvokeMember(
                        "Count",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheets,
                        null);
                    arr_sheets = new string[nSheets];
                    // Sheets is 1-based, so index i reads sheet i + 1 and stores its name at i:
                    // with three sheets, Sheets(1) to Sheets(3) land in arr_sheets[0] to
                    // arr_sheets[2].
                    for (int i = 0; i < nSheets; i++)
                    {
                        Object objSheet = objBook.GetType().InvokeMember(
                            "Sheets",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objBook,
                            new Object[] { (i + 1) });
                        arr_sheets[i] = (string)objSheet.GetType().InvokeMember(
                            "Name",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null);
                        // Each sheet wrapper is released inside the loop, so COM references do not
                        // pile up one per sheet until Dispose.
                        ReleaseComObject(
                            objSheet);
                        objSheet = null;
                    }
                    ReleaseComObject(
                        objSheets);
                    objSheets = null;
                    // Names reach the field only after every sheet was read, so a failure part-way
                    // leaves the previous Sheets array instead of a partly filled one, and return
                    // code 3 reports it.
                    _Sheets = arr_sheets;
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 3;    // Sheets Error.
                }
                // One slot per sheet name, but only slot 0 receives a grid below; the
                // whole-workbook conversions therefore write back the first sheet and skip the
                // others, whose slots stay null.
                _Cells = new Array[_Sheets.Length];
                // Unlike grids read by OpenXls, this grid is 0-based; the write-back uses only
                // GetLength, so both kinds resize the target range the same way.
                try
                {
                    // The grid is indexed [row, column], as Excel reads it, and starts with every
                    // cell set to string.Empty.
                    _Cells[0] = Array.CreateInstance(
                        typeof(System.String),
                        Rows,
                        Columns); // Max 65536 by 256.
                    // For NewXlsFile(3, 2) the grid is a 2 by 3 string array, rows first; the
                    // nested loops visit all six cells, and visiting columns in the outer loop has
                    // no effect on the result.
                    for (int col = 0; col < Columns; col++)
                    {
                        for (int row = 0; row < Rows; row++)
                        {
                            // for all rows.
                            _Cells[0].SetValue(string.Empty, row, col);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 4;    // cells create error.
                }
                // 0 is returned even when return code 3 or 4 was recorded above.
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to open a xls excel file at runtime.
        /// </summary>
        /// <param name="fileXls">The path and filename of the excel xls file to open.</param>
        /// <returns></returns>
        public int OpenXls(string fileXls)
        {
            _ReturnCode = 0;    // Optimistic.
            if (objExcelApp != null && excelApp != null)
            {
                // A previous workbook is closed first; if that Close throws, the Open below still
                // replaces the reference.
                if (objBook != null)
                {
                    try
                    {
                        // SaveChanges false discards anything written into the previous workbook
                        // that no conversion saved.
                        objBook.GetType().InvokeMember(
                            "Close",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            new Object[] { false, null, null });
                        objBook = null;
                    }
                    catch (Exception ex) { _Except = ex; }
                }
                // Open and the web-option calls share one try block, so any failure among them
                // returns 1; when Open succeeded but a web-option call failed, objBook still
                // refers to the opened workbook although 1 is returned.
                try
                {
                    // The major version chooses the argument list: "9" or lower passes 13
                    // arguments, anything higher passes 15, adding Local and Corrupt. A version
                    // Convert.ToInt32 cannot parse throws here and ends as return code 1.
                    if (Convert.ToInt32(Version) <= 9)
                    {
                        object[] opt = {
                            fileXls,        // Filename.
                            unknown,        // UpdateLinks
                            false,          // ReadOnly
                            unknown,        // Format
                            unknown,        // Password
                            unknown,        // The write password
                            true,           // Ignore read-only recommended
                            unknown,        // Origin
                            unknown,        // Delimiter
                            unknown,        // Editable: read-only must be true, editable must be false
                            unknown,        // Notify: read-only must be true, notify must be true
                            unknown,        // Converter
                            unknown         // AddToMru
                            };
                        // InvokeMember passes the array positionally, so each value must sit in
                        // the slot of its parameter; the filename goes first and Type.Missing
                        // fills the slots left to Excel.
                        objBook = objWorkBooks.GetType().InvokeMember(
                            "Open",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objWorkBooks,
                            opt);
                    }
                    else
                    {
                        object[] opt = {
                            fileXls,        // Filename.
                            unknown,        // UpdateLinks
                            false,          // ReadOnly
                            unknown,        // Format
                            unknown,        // Password
                            unknown,        // The write password
                            true,           // Ignore read-only recommended
                            unknown,        // Origin
                            unknown,        // Delimiter
                            unknown,        // Editable: read-only must be so editable must be false
                            unknown,        // Notify: read-only must be true, notify must be true
                            unknown,        // Converter
                            unknown,        // AddToMru
                            unknown,        // Local
                            unknown         // Corrupt
                            };
                        // Same call with the longer list; apart from the two extra trailing slots
                        // the values match the shorter list slot for slot.
                        objBook = objWorkBooks.GetType().InvokeMember(
                            "Open",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objWorkBooks,
                            opt);
                    }
                    // OrganizeInFolder is set on this workbook's own WebOptions from
                    // CreateFilesFolder, and it governs where supporting files go when this
                    // workbook is later published as html.
                    Object objWebOptions = objBook.GetType().InvokeMember(
                        "WebOptions",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        null);
                    objWebOptions.GetType().InvokeMember(
                        "OrganizeInFolder",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objWebOptions,
                        new Object[] { _CreateFilesFolder });
                    // DefaultWebOptions belongs to the application, so UpdateLinksOnSave changes
                    // the instance's defaults rather than an option of this workbook.
                    Object objDefWebOptions =
                        objExcelApp.GetType().InvokeMember(
                        "DefaultWebOptions",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objDefWebOptions.GetType().InvokeMember(
                        "UpdateLinksOnSave",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objDefWebOptions,
                        new Object[] { _UpdateLinksOnSave });
                    // Both option wrappers are released once their property is set; nothing below
                    // uses them.
                    ReleaseComObject(
                        objDefWebOptions);
                    objDefWebOptions = null;
                    ReleaseComObject(
                        objWebOptions);
                    objWebOptions = null;
                }
                catch (Exception ex)
                {
                    // Sheets and Cells keep the values they had before this call when the open
                    // fails.
                    _Except = ex;
                    _ReturnCode = 1;    // Loading error.
                    return (1);
                }
                try
                {
                    string[] arr_sheets = null;
                    Object objSheets = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        null);
                    int nSheets = (int)objSheets.GetType().InvokeMember(
                        "Count",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheets,
                        null);
                    arr_sheets = new string[nSheets];
                    // Same 1-based name read as in NewXlsFile: sheet i + 1 lands at index i, and a
                    // failure keeps the previous Sheets array and sets return code 3.
                    for (int i = 0; i < nSheets; i++)
                    {
                        Object objSheet = objBook.GetType().InvokeMember(
                            "Sheets",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objBook,
                            new Object[] { (i + 1) });
                        arr_sheets[i] = (string)objSheet.GetType().InvokeMember(
                            "Name",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null);
                        ReleaseComObject(
                            objSheet);
                        objSheet = null;
                    }
                    ReleaseComObject(
                        objSheets);
                    objSheets = null;
                    _Sheets = arr_sheets;
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 3;    // Sheets Error.
                }
                // Sized from the current Sheets array, one slot per sheet, all null until the loop
                // fills them.
                _Cells = new Array[_Sheets.Length];
                try
                {
                    // k follows Excel's 1-based sheet numbering, while the slot it fills is k - 1:
                    // sheet 1 goes to _Cells[0].
                    for (int k = 1; k <= _Sheets.Length; k++)
                    {
                        Object objSheet = objBook.GetType().InvokeMember(
                            "Sheets",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objBook,
                            new Object[] { k });
                        // Select is invoked on each sheet before its used range is read.
                        objSheet.GetType().InvokeMember(
                            "Select",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null);
                        // UsedRange spans from the first to the last cell holding data or
                        // formatting; on a sheet with nothing in it, it is the single cell A1.
                        Object objUsedRange = objSheet.GetType().InvokeMember(
                            "UsedRange",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objSheet,
                            null);
                        try
                        {
                            // Reading FormulaR1C1 from a range of several cells returns a 1-based
                            // two-dimensional array of R1C1 formulas and constants; a used range
                            // B2:D5 gives bounds [1..4, 1..3]. A single-cell range returns one
                            // value instead of an array, so the cast throws and the catch leaves
                            // that slot null; an empty sheet therefore gets no grid.
                            _Cells[k - 1] = (Array)objUsedRange.GetType().InvokeMember(
                                "FormulaR1C1",
                                System.Reflection.BindingFlags.GetProperty,
                                null,
                                objUsedRange,
                                null);
                        }
                        catch { _Cells[k - 1] = null; }
                        // The range and sheet wrappers are released on every pass, whether or not
                        // the read succeeded.
                        ReleaseComObject(
                            objUsedRange);
                        objUsedRange = null;

                        ReleaseComObject(
                            objSheet);
                        objSheet = null;
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch stops at the first sheet whose COM calls fail, so that sheet
                    // and those after it keep null slots while earlier grids stay filled.
                    _Except = ex;
                    _ReturnCode = 4;    // cells create error.
                }
                // As in NewXlsFile, return codes 3 and 4 are visible only through ReturnCode.
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to open a xlsx excel file at runtime,
        /// encrypted excel files are supported with excel 2002+.
        /// </summary>
        /// <param name="fileXlsx">The path and filename of the excel xls file to open.</param>
        /// <returns></returns>
        public int OpenXlsx(string fileXlsx)
        {
            _ReturnCode = 0;    // Optimistic.
            // OpenXls repeats the reset and goes through the same Workbooks.Open call, where no
            // Format argument is given, so Excel determines the file type from the file itself.
            return OpenXls(fileXlsx);
        }
        /// <summary>
        /// This method is used to convert a xls excel file (opened with
        /// OpenXls()) to html.
        /// </summary>
        /// <param name="fileHtml">The path and filename of the html file to save to.</param>
        /// <returns></returns>
        public int XlsToHtml(string fileHtml)	// Convert excel xls file to html.
        {
            // Writes every sheet's grid back into the workbook, stamps trialtext into A1 of the
            // active sheet, then publishes the whole workbook as static html to fileHtml. Returns
            // 0 on success, 2 when the stamp or publish fails and 100 when no workbook is open.
            _ReturnCode = 0;    // Optimistic.
            // objBook is null before any open and after a mail method closed the workbook, so both
            // states return 100.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // The write-back loop runs outside the try block, so a COM failure here, or a
                // Sheets array longer than Cells, is thrown to the caller rather than turned into
                // return code 2.
                for (int m = 1; m <= _Sheets.Length; m++)
                {
                    if (_Cells[m - 1] != null)
                    {
                        Object objSheet = objBook.GetType().InvokeMember(
                            "Sheets",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objBook,
                            new Object[] { m });
                        objSheet.GetType().InvokeMember(
                            "Select",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null);
                        Object objUsedRange = objSheet.GetType().InvokeMember(
                            "UsedRange",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objSheet,
                            null);
                        // Resize keeps the used range's top-left cell and takes its size from the
                        // grid: a 4 by 3 grid covers four rows and three columns from there,
                        // growing or shrinking the block to the grid's shape even if the sheet
                        // changed since it was read.
                        Object objResize = objUsedRange.GetType().InvokeMember(
                            "Resize",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objUsedRange,
                            new Object[] {
                                _Cells[m-1].GetLength(0),
                                _Cells[m-1].GetLength(1) });
                        // Assigning the whole array writes every cell in one call; strings
                        // beginning with "=" are entered as R1C1 formulas and other values as
                        // constants. NewXlsFile's grid of empty strings clears its block.
                        objResize.GetType().InvokeMember(
                            "FormulaR1C1",
                            System.Reflection.BindingFlags.SetProperty,
                            null,
                            objResize,
                            new Object[] { _Cells[m-1] });
                        // The three wrappers are released innermost first, once per sheet written
                        // back.
                        ReleaseComObject(
                            objResize);
                        objResize = null;
                        ReleaseComObject(
                            objUsedRange);
                        objUsedRange = null;
                        ReleaseComObject(
                            objSheet);
                        objSheet = null;
                    }
                }
                try
                {
                    // Range is read from the application, so "A1" refers to the active sheet: the
                    // last sheet selected in the loop above, or the sheet already active if no
                    // grid was written back.
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    // The stamp follows the write-back so no grid can overwrite it; it replaces
                    // any earlier content of A1 on that sheet.
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });

                    // We need the html code for the DIV wrapper.
                    int sourceType = 0, htmlType = 0;
                    // The seven values follow PublishObjects.Add's parameter order, with Sheet,
                    // Source and the title left null; Add returns the publish object that Publish
                    // then writes out.
                    System.Object[] arg = {
                        sourceType, // SourceType.
                        fileHtml,   // Filename.
                        null,       // Sheet.
                        null,       // Source.
                        htmlType,   // htmlType = xlHtmlStatic.
                        "evbevex",    // DivID.
                        null        // HTML Title.
						};
                    Object objPublishObjs = objBook.GetType().InvokeMember(
                        "PublishObjects",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        null);
                    Object objPublish = objPublishObjs.GetType().InvokeMember(
                        "Add",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objPublishObjs,
                        arg);
                    // Publish(true) writes the html file, replacing an existing file of that name
                    // rather than adding to it.
                    objPublish.GetType().InvokeMember(
                        "Publish",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objPublish,
                        new Object[] { true });
                    // The publish object is released before the collection it came from.
                    ReleaseComObject(
                        objPublish);
                    objPublish = null;
                    ReleaseComObject(
                        objPublishObjs);
                    objPublishObjs = null;
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save to html file error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to convert a xls excel file (opened with
        /// OpenXls()) to html.
        /// </summary>
        /// <param name="SheetIndex">The worksheet number to save.</param>
        /// <param name="Title">The title of the file.</param>
        /// <param name="fileHtml">The path and filename of the html file to save to.</param>
        /// <returns></returns>
        public int XlsToHtml(int SheetIndex, string Title, string fileHtml)
        { // Convert CrtlSheet excel xls sheet to html.
            // Publishes the single sheet chosen by the 1-based SheetIndex as static html, with
            // Title as the page title; other sheets are neither written back nor published.
            _ReturnCode = 0;    // Optimistic.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // SheetIndex 1 reads _Sheets[0] and Excel's sheet 1. This lookup and the one on
                // Cells below sit outside the try block, so 0 or a value past the sheet count
                // throws IndexOutOfRangeException to the caller.
                string sheetTitle = _Sheets[SheetIndex - 1];
                if (_Cells[SheetIndex - 1] != null)
                {
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    // The live sheet name replaces the stored one, so the publish names the sheet
                    // as Excel knows it now; only the null-grid branch relies on the Sheets array
                    // for the name.
                    sheetTitle = objSheet.GetType().InvokeMember(
                            "Name",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null).ToString();
                    Object objUsedRange = objSheet.GetType().InvokeMember(
                        "UsedRange",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objSheet,
                        null);
                    // Same resize as in the whole-workbook overload: the grid's row and column
                    // counts set the block anchored at the used range's first cell.
                    Object objResize = objUsedRange.GetType().InvokeMember(
                        "Resize",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objUsedRange,
                        new Object[] {
							_Cells[ SheetIndex - 1 ].GetLength(0),
							_Cells[ SheetIndex - 1 ].GetLength(1) });
                    objResize.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objResize,
                        new Object[] { _Cells[ SheetIndex - 1 ] });

                    ReleaseComObject(
                        objResize);
                    objResize = null;
                    ReleaseComObject(
                        objUsedRange);
                    objUsedRange = null;
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                else
                {
                    // A sheet without a grid is still selected, so the text set in A1 below lands
                    // on it.
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                try
                {
                    // Both branches above selected the sheet at SheetIndex, so A1 here, and the
                    // stamp, are on the sheet being published.
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });

                    // We need the html code for the DIV wrapper.

                    int sourceType = 1;
                    int htmlType = 0;
                    // Unlike the whole-workbook overload, Sheet carries the name found above and
                    // the last slot carries the caller's Title.
                    System.Object[] arg = {
                        sourceType, // SourceType: xlSourceSheet.
                        fileHtml,   // Filename.
                        sheetTitle, // Sheet name.
                        null,       // Source.
                        htmlType,   // htmlType = xlHtmlStatic.
                        "evbevex",    // DivID.
                        Title       // HTML Title.
						};
                    Object objPublishObjs = objBook.GetType().InvokeMember(
                        "PublishObjects",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        null);
                    Object objPublish = objPublishObjs.GetType().InvokeMember(
                        "Add",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objPublishObjs,
                        arg);
                    // As above, true replaces an existing file of the same name.
                    objPublish.GetType().InvokeMember(
                        "Publish",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objPublish,
                        new Object[] { true });
                    ReleaseComObject(
                        objPublish);
                    objPublish = null;
                    ReleaseComObject(
                        objPublishObjs);
                    objPublishObjs = null;
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to convert an excel file to plain TEXT.
        /// </summary>
        /// <param name="SheetIndex">The worksheet index to convert.</param>
        /// <param name="fileTxt">The path and filename of the TEXT file to save to.</param>
        /// <returns></returns>
        public int XlsToTxt(int SheetIndex, string fileTxt)
        {
            // Writes one sheet's grid back, stamps A1 and saves the workbook in text format under
            // fileTxt, choosing the SaveAs argument list from the major version. Returns 0, 2 for
            // a stamp or save failure, or 100 when no workbook is open.
            _ReturnCode = 0;    // Optimistic.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // Same 1-based index as the html overload; this lookup sits outside the try block,
                // so an out-of-range SheetIndex throws to the caller.
                if (_Cells[SheetIndex - 1] != null)
                {
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    Object objUsedRange = objSheet.GetType().InvokeMember(
                        "UsedRange",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objSheet,
                        null);
                    // The grid's shape sets the block size, exactly as in the html methods.
                    Object objResize = objUsedRange.GetType().InvokeMember(
                        "Resize",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objUsedRange,
                        new Object[] {
							_Cells[ SheetIndex - 1 ].GetLength(0),
							_Cells[ SheetIndex - 1 ].GetLength(1) });
                    objResize.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objResize,
                        new Object[] { _Cells[ SheetIndex - 1 ] });

                    ReleaseComObject(
                        objResize);
                    objResize = null;
                    ReleaseComObject(
                        objUsedRange);
                    objUsedRange = null;
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                else
                {
                    // A sheet without a grid is still selected, as the save takes the active one.
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                // Everything from the stamp to the save shares one try block, so a failure there,
                // including a Version Convert.ToInt32 cannot parse, returns 2.
                try
                {
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });

                    // Version 9 and below gets eleven arguments; 10, 11 and 12 or later each pass
                    // twelve, with the same values in every slot. Version "10" takes the first
                    // inner branch, "11" the second and "16" the last.
                    if (Convert.ToInt32(Version) <= 9)
                    {
                        int xlTextWindows = 20,
                            xlNoChange = 1;
                        object[] arg = {
							fileTxt,
							xlTextWindows,
							unknown, unknown, unknown, unknown,
							xlNoChange,
							unknown, unknown, unknown, unknown
							};
                        // After SaveAs the open workbook is associated with fileTxt, so later
                        // conversions on this object start from that file.
                        objBook.GetType().InvokeMember(
                            "SaveAs",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            arg);
                    }
                    else
                    {
                        if (Convert.ToInt32(Version) <= 10)
                        {
                            object[] arg = {
							    fileTxt,        // fileName
							    20,             // XlFileFormat xlTextWindows
							    unknown,        // password
							    unknown,        // writeResPassword
							    unknown,        // readOnlyRecommended
							    unknown,        // createBackup
							    1,              // XlSaveAsAccessMode xlNoChange
							    unknown,        // conflictResolution
							    unknown,        // addToMru
							    unknown,        // textCodePage
							    unknown,        // textQualifier
							    unknown         // local
							    };
                            // Twelve positional values: the file name, the text format, four
                            // defaults, the unchanged access mode and five more defaults.
                            objBook.GetType().InvokeMember(
                                "SaveAs",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null,
                                objBook,
                                arg);
                        }
                        else
                        {
                            if (Convert.ToInt32(Version) <= 11)
							{
                                object[] arg = {
							        fileTxt,        // fileName
							        20,             // XlFileFormat xlTextWindows
							        unknown,        // password
							        unknown,        // writeResPassword
							        unknown,        // readOnlyRecommended
							        unknown,        // createBackup
							        1,              // XlSaveAsAccessMode xlNoChange
							        unknown,        // conflictResolution
							        unknown,        // addToMru
							        unknown,        // textCodePage
							        unknown,        // textQualifier
							        unknown         // local
							        };
                                objBook.GetType().InvokeMember(
                                    "SaveAs",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null,
                                    objBook,
                                    arg);
                            }
                            else   // v12+
                            {
                                int xlNoChange = 1;
                                int xlTextWindows = 20;
                                object[] arg = {
							    fileTxt,        // fileName
							    xlTextWindows,  // XlFileFormat xlTextWindows
							    unknown,        // password
							    unknown,        // writeResPassword
							    unknown,        // readOnlyRecommended
							    unknown,        // createBackup
							    xlNoChange,     // XlSaveAsAccessMode xlNoChange
							    unknown,        // conflictResolution
							    unknown,        // addToMru
							    unknown,        // textCodePage
							    unknown,        // textName
							    unknown         // localText
							    };
                                // Same twelve values as the two branches above, here held in named
                                // locals.
                                objBook.GetType().InvokeMember(
                                    "SaveAs",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null,
                                    objBook,
                                    arg);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to convert an excel file to csv.
        /// </summary>
        /// <param name="SheetIndex">The worksheet index to convert.</param>
        /// <param name="fileCsv">The path and filename of the csv file to save to.</param>
        /// <returns></returns>
        public int XlsToCsv(int SheetIndex, string fileCsv) // Convert excel xls file to csv.
        {
            // Same flow as XlsToTxt with the csv format: one sheet's grid is written back, A1
            // stamped and SaveAs called with an argument list picked by major version.
            _ReturnCode = 0;    // Optimistic.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // The 1-based index is used outside the try block, so a value outside 1 to the
                // sheet count throws to the caller.
                if (_Cells[SheetIndex - 1] != null)
                {
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    Object objUsedRange = objSheet.GetType().InvokeMember(
                        "UsedRange",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objSheet,
                        null);
                    // The grid's shape sets the block size, as in the other write-backs.
                    Object objResize = objUsedRange.GetType().InvokeMember(
                        "Resize",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objUsedRange,
                        new Object[] {
							_Cells[ SheetIndex - 1 ].GetLength(0),
							_Cells[ SheetIndex - 1 ].GetLength(1) });
                    objResize.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objResize,
                        new Object[] { _Cells[ SheetIndex - 1 ] });

                    ReleaseComObject(
                        objResize);
                    objResize = null;
                    ReleaseComObject(
                        objUsedRange);
                    objUsedRange = null;
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                else
                {
                    // A sheet without a grid is still selected, as the save takes the active one.
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                // The stamp and the save share this try block, so failures in either return 2.
                try
                {
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });

                    // Same version split as the text method: eleven arguments up to 9, twelve
                    // identical values for 10, 11 and 12 or later.
                    if (Convert.ToInt32(Version) <= 9)
                    {
                        int xlCSV = 6,
                            xlNoChange = 1;
                        object[] arg = {
							fileCsv,
							xlCSV,
							unknown, unknown, unknown, unknown,
							xlNoChange,
							unknown, unknown, unknown, unknown
							};
                        // After this SaveAs the open workbook refers to fileCsv, and later saves
                        // start from it.
                        objBook.GetType().InvokeMember(
                            "SaveAs",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            arg);
                    }
                    else
                    {
                        if (Convert.ToInt32(Version) <= 10)
                        {
							// v10
                            object[] arg = {
								fileCsv,	// fileName
								6,			// XlFileFormat xlCSV
								unknown,	// password
								unknown,	// writeResPassword
								unknown,	// readOnlyRecommended
								unknown,	// createBackup
								1,			// XlSaveAsAccessMode
								unknown,	// conflictResolution
								unknown,	// addToMru
								unknown,	// textCodePage
								unknown,	// textQualifier
								unknown		// local
								};
                            objBook.GetType().InvokeMember(
                                "SaveAs",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null,
                                objBook,
                                arg);
                        }
                        else
                        {
                            if (Convert.ToInt32(Version) <= 11)
							{
								// v11
                                object[] arg = {
									fileCsv,	// fileName
									6,			// XlFileFormat xlCSV
									unknown,	// password
									unknown,	// writeResPassword
									unknown,	// readOnlyRecommended
									unknown,	// createBackup
									1,			// XlSaveAsAccessMode
									unknown,	// conflictResolution
									unknown,	// addToMru
									unknown,	// textCodePage
									unknown,	// textQualifier
									unknown		// local
									};
                                objBook.GetType().InvokeMember(
                                    "SaveAs",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null,
                                    objBook,
                                    arg);
                            }
                            else
                            {
                                int xlNoChange = 1,
                                    xlCSV = 6;
                                object[] arg = {
									fileCsv,			// fileName.
									xlCSV,				// FileFormat XlFileFormat.
									unknown,			// Password.
									unknown,			// WriteResPassword.
									unknown,			// ReadOnlyRecommended.
									unknown,			// CreateBackup.
									xlNoChange,			// AccessMode.
									unknown,			// ConflictResolution.
									unknown,			// AddToMru.
									unknown,			// TextCodePage.
									unknown,			// TextVisualLayout.
									unknown				// Local.
									};
                                // Twelve values, the same as in the version 10 and 11 branches.
                                objBook.GetType().InvokeMember(
                                    "SaveAs",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null,
                                    objBook,
                                    arg);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to convert an excel file to xml.
        /// XML and Web form support from Excel 2002+.
        /// Reference: MSDN 2002+ feature.
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/odc_xltab01_ta/html/odc_xp_tabxp01.asp
        /// Extensible Markup Language(XML)--XML is a standardized way of defining the
        /// structure, content, and data of a document and applies rules to your documents
        /// to identify content that should be treated as text, as data, or as formatting.
        /// You can publish XML files on the Web (for example, for information that changes
        /// frequently), and you can apply rules to the XML data to preserve Excel cell
        /// formatting and calculations when you retrieve the data.
        /// Web form--Web-based version of a form where users enter information
        /// interactively using a browser.
        /// </summary>
        /// <param name="SheetIndex">The worksheet index to convert.</param>
        /// <param name="fileXml">The path and filename of the xml file to save to.</param>
        /// <returns></returns>
        public int XlsToXml(int SheetIndex, string fileXml)
        {
            // Writes one sheet's grid back, stamps A1 and saves the workbook as an xml
            // spreadsheet, using the same version-based argument lists as the text and csv
            // methods.
            _ReturnCode = 0;    // Optimistic.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // There is no else branch here: when the slot is null nothing is selected, so the
                // stamp below lands on whichever sheet was active before the call.
                if (_Cells[SheetIndex - 1] != null)
                {
                    Object objSheet = objBook.GetType().InvokeMember(
                        "Sheets",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objBook,
                        new Object[] { SheetIndex });
                    objSheet.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objSheet,
                        null);
                    Object objUsedRange = objSheet.GetType().InvokeMember(
                        "UsedRange",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objSheet,
                        null);
                    // Same resize to the grid's row and column counts as in the other methods.
                    Object objResize = objUsedRange.GetType().InvokeMember(
                        "Resize",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objUsedRange,
                        new Object[] {
							_Cells[ SheetIndex - 1 ].GetLength(0),
							_Cells[ SheetIndex - 1 ].GetLength(1) });
                    objResize.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objResize,
                        new Object[] { _Cells[ SheetIndex - 1 ] });

                    ReleaseComObject(
                        objResize);
                    objResize = null;
                    ReleaseComObject(
                        objUsedRange);
                    objUsedRange = null;
                    ReleaseComObject(
                        objSheet);
                    objSheet = null;
                }
                // The stamp and the save share this try block; any failure, including an
                // unparsable Version, returns 2.
                try
                {
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });

                    // Same split by major version; xlXMLSpreadsheet sits in the format slot in
                    // every branch.
                    if (Convert.ToInt32(Version) <= 9)
                    {
                        int xlNoChange = 1,
                            xlXMLSpreadsheet = 46;
                        object[] arg = {
							fileXml,
							xlXMLSpreadsheet,
							unknown, unknown, unknown, unknown,
							xlNoChange,
							unknown, unknown, unknown, unknown
							};
                        // After SaveAs the open workbook refers to fileXml.
                        objBook.GetType().InvokeMember(
                            "SaveAs",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            arg);
                    }
                    else
                    {
                        if (Convert.ToInt32(Version) <= 10)
                        {
							// v10
                            object[] arg = {
								fileXml,	// fileName
								46,			// XlFileFormat xlXMLSpreadsheet
								unknown,	// password
								unknown,	// writeResPassword
								unknown,	// readOnlyRecommended
								unknown,	// createBackup
								1,			// XlSaveAsAccessMode
								unknown,	// conflictResolution
								unknown,	// addToMru
								unknown,	// textCodePage
								unknown,	// textQualifier
								unknown		// local
								};
                            objBook.GetType().InvokeMember(
                                "SaveAs",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null,
                                objBook,
                                arg);
                        }
                        else
						{
							if (Convert.ToInt32(Version) <= 11)
							{
								// v11
                                object[] arg = {
									fileXml,	// fileName
									46,			// XlFileFormat xlXMLSpreadsheet
									unknown,	// password
									unknown,	// writeResPassword
									unknown,	// readOnlyRecommended
									unknown,	// createBackup
									1,			// XlSaveAsAccessMode
									unknown,	// conflictResolution
									unknown,	// addToMru
									unknown,	// textCodePage
									unknown,	// textQualifier
									unknown		// local
									};
                                objBook.GetType().InvokeMember(
                                    "SaveAs",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null,
                                    objBook,
                                    arg);
                            }
                            else
                            {
                                int xlNoChange = 1,
                                    xlXMLSpreadsheet = 46;
                                object[] arg = {
									fileXml,			// FileName.
									xlXMLSpreadsheet,	// FileFormat XlFileFormat.
									unknown,			// Password.
									unknown,			// WriteResPassword.
									unknown,			// ReadOnlyRecommended.
									unknown,			// CreateBackup.
									xlNoChange,			// AccessMode.
									unknown,			// ConflictResolution.
									unknown,			// AddToMru.
									unknown,			// TextCodePage.
									unknown,			// TextVisualLayout.
									unknown				// Local.
									};
                                objBook.GetType().InvokeMember(
                                    "SaveAs",
                                    System.Reflection.BindingFlags.InvokeMethod,
                                    null,
                                    objBook,
                                    arg);
                            }
						}
                    }
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to convert an opened xls excel file to xlsx.
        /// </summary>
        /// <param name="fileXlsx">The path and filename of the xlsx file to save to.</param>
        /// <returns></returns>
        public int XlsToXlsx(string fileXlsx)	// Convert excel xls file to xlsx.
        {
            // Writes back every sheet's grid, stamps A1 of the active sheet and saves the whole
            // workbook in xlOpenXMLWorkbook format.
            _ReturnCode = 0;    // Optimistic.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // As in the whole-workbook html method, this loop runs outside the try block, so
                // its failures are thrown to the caller.
                for (int m = 1; m <= _Sheets.Length; m++)
                {
                    if (_Cells[m - 1] != null)
                    {
                        Object objSheet = objBook.GetType().InvokeMember(
                            "Sheets",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objBook,
                            new Object[] { m });
                        objSheet.GetType().InvokeMember(
                            "Select",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null);
                        Object objUsedRange = objSheet.GetType().InvokeMember(
                            "UsedRange",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objSheet,
                            null);
                        // Each grid resizes its block from the used range's first cell before
                        // being assigned.
                        Object objResize = objUsedRange.GetType().InvokeMember(
                            "Resize",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objUsedRange,
                            new Object[] {
                                _Cells[m-1].GetLength(0),
                                _Cells[m-1].GetLength(1) });
                        objResize.GetType().InvokeMember(
                            "FormulaR1C1",
                            System.Reflection.BindingFlags.SetProperty,
                            null,
                            objResize,
                            new Object[] { _Cells[m-1] });
                        ReleaseComObject(
                            objResize);
                        objResize = null;
                        ReleaseComObject(
                            objUsedRange);
                        objUsedRange = null;
                        ReleaseComObject(
                            objSheet);
                        objSheet = null;
                    }
                }
                // The stamp and the save share this try block, so failures there return 2.
                try
                {
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });
                    // With v12 we can convert to xlsx.
                    if (Convert.ToInt32(Version) >= 12)
                    {
                        // The save is reached only for major version 12 or later; with Version
                        // "11" the method writes back and stamps, saves nothing and still returns
                        // 0.
                        int xlNoChange = 1,
                            xlOpenXMLWorkbook = 51;
                        // Twelve positional values, one more than the eleven-value lists the other
                        // save methods use for version 9 and below.
                        object[] arg = {
							fileXlsx,
							xlOpenXMLWorkbook,
							unknown, unknown, unknown, unknown,
							xlNoChange,
							unknown, unknown, unknown, unknown, unknown
							};
                        // After SaveAs the open workbook refers to fileXlsx.
                        objBook.GetType().InvokeMember(
                            "SaveAs",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            arg);
                    }
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to convert a xlsx excel file to html in run time,
        /// for opened xlsx excel file call XlsToHtml( string fileHtml ).
        /// </summary>
        /// <param name="fileHtml">The path and filename of the html file to save to.</param>
        /// <returns></returns>
        public int XlsxToHtml(string fileHtml) // Convert excel xlsx file to html.
        {
            // Delegates unchanged; the publish path does not depend on the format the workbook was
            // opened from.
            return (XlsToHtml(fileHtml));
        }
        /// <summary>
        /// This method is used to convert a xlsx excel file to html in run time,
        /// for opened xlsx excel file call  XlsToHtml( int SheetIndex, string Title, string fileHtml ).
        /// </summary>
        /// <param name="SheetIndex"></param>
        /// <param name="Title"></param>
        /// <param name="fileHtml"></param>
        /// <returns></returns>
        public int XlsxToHtml(int SheetIndex, string Title, string fileHtml)	// Convert CrtlSheet excel xls sheet to html.
        {
            // Delegates unchanged, so SheetIndex is 1-based here too and Title becomes the page
            // title.
            return (XlsToHtml(SheetIndex, Title, fileHtml));
        }
        /// <summary>
        /// This method is used to convert a xlsx excel file to txt in run time.
        /// </summary>
        /// <param name="SheetIndex"></param>
        /// <param name="fileTxt"></param>
        /// <returns></returns>
        public int XlsxToTxt(int SheetIndex, string fileTxt) 	// Convert excel xls file to txt.
        {
            // Delegates unchanged, so the text save also takes the sheet selected by the 1-based
            // SheetIndex.
            return (XlsToTxt(SheetIndex, fileTxt));
        }
        /// <summary>
        /// This method is used to convert a xlsx excel file to csv in run time.
        /// </summary>
        /// <param name="SheetIndex"></param>
        /// <param name="fileCsv"></param>
        /// <returns></returns>
        public int XlsxToCsv(int SheetIndex, string fileCsv)	// Convert excel xls file to csv.
        {
            // Delegates unchanged; the csv save path is the one used for any open workbook.
            return (XlsToCsv(SheetIndex, fileCsv));
        }
        /// <summary>
        /// This method is used to convert a xlsx excel file to Xml in run time.
        /// </summary>
        /// <param name="SheetIndex"></param>
        /// <param name="fileXml"></param>
        /// <returns></returns>
        public int XlsxToXml(int SheetIndex, string fileXml)	// Convert excel xls file to Xml.
        {
            // Delegates unchanged, including leaving the selection as it is when the sheet's grid
            // is null.
            return (XlsToXml(SheetIndex, fileXml));
        }
        /// <summary>
        /// This method is used to convert an opened xlsx excel file to xls.
        /// </summary>
        /// <param name="fileXls">The path and filename of the xls file to save to.</param>
        /// <returns></returns>
        public int XlsxToXls(string fileXls)	// Convert excel xlsx file to xls.
        {
            // Mirror of XlsToXlsx that saves in xlExcel8 format instead: every grid is written
            // back and A1 stamped first.
            _ReturnCode = 0;    // Optimistic.
            if (objBook != null && objExcelApp != null && excelApp != null)
            {
                // The write-back loop is outside the try block, so its failures are thrown to the
                // caller rather than returned as 2.
                for (int m = 1; m <= _Sheets.Length; m++)
                {
                    if (_Cells[m - 1] != null)
                    {
                        Object objSheet = objBook.GetType().InvokeMember(
                            "Sheets",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objBook,
                            new Object[] { m });
                        objSheet.GetType().InvokeMember(
                            "Select",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objSheet,
                            null);
                        Object objUsedRange = objSheet.GetType().InvokeMember(
                            "UsedRange",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objSheet,
                            null);
                        Object objResize = objUsedRange.GetType().InvokeMember(
                            "Resize",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            objUsedRange,
                            new Object[] {
                                _Cells[m-1].GetLength(0),
                                _Cells[m-1].GetLength(1) });
                        objResize.GetType().InvokeMember(
                            "FormulaR1C1",
                            System.Reflection.BindingFlags.SetProperty,
                            null,
                            objResize,
                            new Object[] { _Cells[m-1] });
                        ReleaseComObject(
                            objResize);
                        objResize = null;
                        ReleaseComObject(
                            objUsedRange);
                        objUsedRange = null;
                        ReleaseComObject(
                            objSheet);
                        objSheet = null;
                    }
                }
                // The stamp and the save share this try block, so failures there return 2.
                try
                {
                    Object objRange = objExcelApp.GetType().InvokeMember(
                        "Range",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        new Object[] { "A1" });
                    objRange.GetType().InvokeMember(
                        "Select",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objRange,
                        null);
                    Object objActiveCell = objExcelApp.GetType().InvokeMember(
                        "ActiveCell",
                        System.Reflection.BindingFlags.GetProperty,
                        null,
                        objExcelApp,
                        null);
                    objActiveCell.GetType().InvokeMember(
                        "FormulaR1C1",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objActiveCell,
                        new Object[] { trialtext });
                    // With v12 we can convert to xls.
                    if (Convert.ToInt32(Version) >= 12)
                    {
                        // As in XlsToXlsx, this save runs only for major version 12 or later;
                        // below that nothing is written and 0 is still returned.
                        int xlNoChange = 1,
                            xlExcel8 = 56;
                        object[] arg = {
							fileXls,
							xlExcel8,
							unknown, unknown, unknown, unknown,
							xlNoChange,
							unknown, unknown, unknown, unknown, unknown
							};
                        // After SaveAs the open workbook refers to fileXls.
                        objBook.GetType().InvokeMember(
                            "SaveAs",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            objBook,
                            arg);
                    }
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Save error.
                    return (2);
                }
                return (0);
            }
            else
            {
                _ReturnCode = 100;  // Not installed error.
                return (100);
            }
        }
        /// <summary>
        /// This method is used to send an html file as a .Net email at runtime.
        /// Microsoft 2000+ feature, need to open the excel file using OpenXls first.
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="AddressFrom"></param>
        /// <param name="AddressTo"></param>
        /// <param name="Subject"></param>
        /// <param name="SmtpServerFrom"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public int SendHTMLMail(
            string FileName,
            string AddressFrom,
            string AddressTo,
            string Subject,
            string SmtpServerFrom,
            string UserName,
            string Password)
        {
            // Reads FileName as the html body of an e-mail and sends it through SmtpMail with
            // authentication fields. Returns 1 for a missing, unreadable or oversized file, 2 when
            // building or sending fails, otherwise 0.
            _ReturnCode = 0;    // Optimistic.
            try
            {
                // FileInfo.Length throws when the file does not exist, and the catch turns that
                // into return code 1. Files of 51200 bytes or more are refused, so a 60000-byte
                // file returns 1 and nothing is sent.
                System.IO.FileInfo FI = new System.IO.FileInfo(FileName);
                if (FI.Length >= 51200)
                {
                    _ReturnCode = 1;    // Size error.
                    return (1);
                }
            }
            catch (Exception ex)
            {
                _Except = ex;
                _ReturnCode = 1;    // File error.
                return (1);
            }
            // When Close succeeds, objBook is null afterwards and the conversion methods return
            // 100 until NewXlsFile or OpenXls runs again; the size check above returns before this
            // point and leaves the workbook open.
            if (objBook != null)
            {
                try
                {
                    // SaveChanges false discards anything in the workbook that no conversion
                    // saved.
                    objBook.GetType().InvokeMember(
                        "Close",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objBook,
                        new Object[] { false, null, null });
                    objBook = null;
                }
                catch (Exception ex) { _Except = ex; }
            }
            System.IO.StreamReader Html;
            try
            {
                // The file is opened a second time here; one removed or locked since the size
                // check gives return code 1.
                Html = new System.IO.StreamReader(FileName);
            }
            catch (Exception ex)
            {
                _Except = ex;
                _ReturnCode = 1;    // File error.
                return (1);
            }
            if (Html != null)
            {
                try
                {
                    System.Web.Mail.MailMessage MM = new System.Web.Mail.MailMessage();
                    MM.From = AddressFrom;
                    MM.To = AddressTo;
                    MM.Subject = Subject;
                    MM.Priority = System.Web.Mail.MailPriority.High;
                    MM.BodyFormat = System.Web.Mail.MailFormat.Html;
                    // ReadToEnd loads the whole file as the body; the reader detects the encoding
                    // from a byte order mark and otherwise reads UTF-8.
                    MM.Body = Html.ReadToEnd();
                    // The three CDO configuration fields carry the authentication setting and the
                    // UserName and Password credentials for the server connection.
                    MM.Fields.Add(
                        @"http://schemas.microsoft.com/cdo/configuration/smtpauthenticate",
                        1);
                    MM.Fields.Add(
                        @"http://schemas.microsoft.com/cdo/configuration/sendusername",
                        UserName);
                    MM.Fields.Add(
                        @"http://schemas.microsoft.com/cdo/configuration/sendpassword",
                        Password);
                    // SmtpServer is a static property, so the server set here is shared by every
                    // sender in the process and stays set after this call.
                    System.Web.Mail.SmtpMail.SmtpServer = SmtpServerFrom;
                    System.Web.Mail.SmtpMail.Send(MM);
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Send error.
                }
                finally
                {
                    // The reader is closed whether the send succeeded or failed.
                    Html.Close();
                }
            }
            else
            {
                _ReturnCode = 1;    // File error.
            }
            // Ends as 0 when the message was sent or 2 when building or sending it failed.
            return (_ReturnCode);
        }
        /// <summary>
        /// This method is used to send an html file as a .Net email at runtime with attachments.
        /// Microsoft 2000+ feature, need to open the excel file using OpenXls first.
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="AddressFrom"></param>
        /// <param name="AddressTo"></param>
        /// <param name="Subject"></param>
        /// <param name="SmtpServerFrom"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="Attachments"></param>
        /// <returns></returns>
        public int SendHTMLMail(
            string FileName,
            string AddressFrom,
            string AddressTo,
            string Subject,
            string SmtpServerFrom,
            string UserName,
            string Password,
            System.Collections.ArrayList Attachments)
        {
            // Same steps as the other overload, with each entry of Attachments added to the
            // message before the authentication fields are set.
            _ReturnCode = 0;    // Optimistic.
            try
            {
                System.IO.FileInfo FI = new System.IO.FileInfo(FileName);
                // Same 51200-byte limit as the other overload, applied to the html file only, not
                // to the attachments.
                if (FI.Length >= 51200)
                {
                    _ReturnCode = 1;    // Size error.
                    return (1);
                }
            }
            catch (Exception ex)
            {
                _Except = ex;
                _ReturnCode = 1;    // File error.
                return (1);
            }
            // As in the other overload, the workbook is closed without saving before the message
            // is built.
            if (objBook != null)
            {
                try
                {
                    objBook.GetType().InvokeMember(
                        "Close",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objBook,
                        new Object[] { false, null, null });
                    objBook = null;
                }
                catch (Exception ex) { _Except = ex; }
            }
            System.IO.StreamReader Html;
            try
            {
                // The file is opened again after the size check; a failure here returns 1 before
                // any attachment is read.
                Html = new System.IO.StreamReader(FileName);
            }
            catch (Exception ex)
            {
                _Except = ex;
                _ReturnCode = 1;    // File error.
                return (1);
            }
            if (Html != null)
            {
                try
                {
                    System.Web.Mail.MailMessage MM = new System.Web.Mail.MailMessage();
                    MM.From = AddressFrom;
                    MM.To = AddressTo;
                    MM.Subject = Subject;
                    MM.Priority = System.Web.Mail.MailPriority.High;
                    MM.BodyFormat = System.Web.Mail.MailFormat.Html;
                    MM.Body = Html.ReadToEnd();
                    // add attachments.
                    if (Attachments != null && Attachments.Count > 0)
                    {
                        // Each entry's ToString() is taken as a file path, so the list can hold
                        // strings or any object whose text is a path. A failure on any entry ends
                        // in the catch with code 2 before Send is reached; a null or empty list
                        // adds nothing.
                        for (int i = 0; i < Attachments.Count; i++)
                        {
                            MM.Attachments.Add(
                                new System.Web.Mail.MailAttachment(Attachments[i].ToString()));
                        }
                    }
                    MM.Fields.Add(
                        @"http://schemas.microsoft.com/cdo/configuration/smtpauthenticate",
                        1);
                    MM.Fields.Add(
                        @"http://schemas.microsoft.com/cdo/configuration/sendusername",
                        UserName);
                    MM.Fields.Add(
                        @"http://schemas.microsoft.com/cdo/configuration/sendpassword",
                        Password);
                    // The static SmtpServer is set here too, shared with every other sender in the
                    // process.
                    System.Web.Mail.SmtpMail.SmtpServer = SmtpServerFrom;
                    System.Web.Mail.SmtpMail.Send(MM);
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Send error.
                }
                finally
                {
                    // The reader is closed on both outcomes.
                    Html.Close();
                }
            }
            else
            {
                _ReturnCode = 1;    // File error.
            }
            return (_ReturnCode);
        }
        /// <summary>
        /// This method is used to open an Outlook email client with
        /// an html file in run time.
        /// Need to open the excel file using OpenXls first.
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="AddressTo"></param>
        /// <param name="Subject"></param>
        /// <returns></returns>
        public int OutlookMail(
            string FileName,
            string AddressTo,
            string Subject)
        {
            // Builds a new mail item in the Outlook application with the html file as its body and
            // shows it; To, Subject and importance are set, but the code never sends it.
            _ReturnCode = 0;    // Optimistic.
            try
            {
                // Same 51200-byte limit and missing-file handling as the SMTP methods.
                System.IO.FileInfo FI = new System.IO.FileInfo(FileName);
                if (FI.Length >= 51200)
                {
                    _ReturnCode = 1;    // Size error.
                    return (1);
                }
            }
            catch (Exception ex)
            {
                _Except = ex;
                _ReturnCode = 1;    // File error.
                return (1);
            }
            // The workbook is closed without saving here as well, so conversions return 100
            // afterwards until another open.
            if (objBook != null)
            {
                try
                {
                    objBook.GetType().InvokeMember(
                        "Close",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objBook,
                        new Object[] { false, null, null });
                    objBook = null;
                }
                catch (Exception ex) { _Except = ex; }
            }
            System.IO.StreamReader Html;
            try
            {
                // A file that cannot be opened returns 1 before Outlook is started.
                Html = new System.IO.StreamReader(FileName);
            }
            catch (Exception ex)
            {
                _Except = ex;
                _ReturnCode = 1;    // File error.
                return (1);
            }
            if (Html != null)
            {
                try
                {
                    // Create the Outlook application using late binding.
                    Type outlookApp = GetTypeFromProgID(
                        "Outlook.Application");
                    // GetTypeFromProgID returns null when Outlook is not registered;
                    // CreateInstance then throws on the null type, and the catch turns that into
                    // return code 2.
                    object objApp = Activator.CreateInstance(
                        outlookApp);
                    // Create a mail item.
                    Object objMail = objApp.GetType().InvokeMember(
                        "CreateItem",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objApp,
                        new Object[] { 0 });
                    // The body format is switched to HTML before HTMLBody is assigned below.
                    objMail.GetType().InvokeMember(
                        "BodyFormat",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objMail,
                        new Object[] { 2 }); // olFormatHTML
                    objMail.GetType().InvokeMember(
                        "Importance",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objMail,
                        new Object[] { 2 }); // olImportanceHigh
                    objMail.GetType().InvokeMember(
                        "To",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objMail,
                        new Object[] { AddressTo });
                    objMail.GetType().InvokeMember(
                        "Subject",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objMail,
                        new Object[] { Subject });
                    // The whole file is read into HTMLBody in one call.
                    objMail.GetType().InvokeMember(
                        "HTMLBody",
                        System.Reflection.BindingFlags.SetProperty,
                        null,
                        objMail,
                        new Object[] { Html.ReadToEnd() });
                    // Display shows the message in a window instead of sending it; the item and
                    // application wrappers are not released here and are left to the garbage
                    // collector.
                    objMail.GetType().InvokeMember(
                        "Display",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        objMail,
                        new Object[] { null });
                }
                catch (Exception ex)
                {
                    _Except = ex;
                    _ReturnCode = 2;    // Outlook error.
                }
                finally
                {
                    // The reader is closed whether Outlook succeeded or not.
                    Html.Close();
                }
            }
            else
            {
                _ReturnCode = 1;    // File error.
            }
            // Ends as 0 when the message was displayed or 2 when any Outlook call failed.
            return (_ReturnCode);
        }
    }
}
