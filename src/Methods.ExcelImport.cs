/*
 * Imports sheet property values from an Excel worksheet into the sheets held in Globals.SheetList.
 * The method first picks a workbook. It uses the PW document dialog with a copied-out local path,
 * or else a local file dialog. It then either attaches to an Excel instance that already has that
 * workbook open or starts a new one through COM. It keeps only known header columns and matches
 * each data row to a sheet by file path and model name. It builds edited copies of verified sheets
 * and passes each copy to updateItemType. Progress goes to MainWindow's label and
 * Globals.strResultsList, and Excel is closed only when this code opened it.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.CodeDom;
using Bentley.ECObjects.Instance;
using System.Windows.Controls;
using ODOTPWWrappers;
using Bentley.ECObjects.Schema;
using System.Runtime.Remoting.Contexts;
using System.Windows.Input;
using System.Text;
using excelConnector;

namespace WelleZo
{
    #region BaseMethods

    public partial class Methods
    {
        /// <summary>
        /// Returns true once the worksheet has been read and every matched, verified sheet has been
        /// handed to updateItemType, whatever each update returned. Every other exit reports the
        /// outcome and returns false. A cancellation of ct surfaces as OperationCanceledException,
        /// raised after the Excel cleanup. hWnd is passed only to the PW document selection dialog.
        /// </summary>
        public static async System.Threading.Tasks.Task<Boolean> importfromExcel(IntPtr hWnd, CancellationToken ct)
        {
            // True only when this method started Excel and opened the workbook itself. Every
            // cleanup path checks it, so a workbook the user already had open is never closed or
            // quit; only its COM references are released.
            Boolean openedfileviaprogram = false;

            // Stays true unless a PW document was copied out. Cancelling the PW dialog or failing
            // to set the session therefore falls through to the local file dialog below.
            Boolean bolopenLocal = true;
            String strexcelfilepath = "";

            if (Globals.isPW)
            {
                // When the session cannot be made current, the PW dialog is skipped and only the
                // local dialog is offered.
                if (PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer))) // set current session to proper id
                {
                    // Repeats the PW selection until an Excel document is chosen or the dialog is
                    // dismissed. Choosing any other document shows a message and opens the dialog
                    // again.
                    while (true)
                    {
                        // The PW wrappers take StringBuilder buffers for text, so the extension
                        // and later the dialog title and document path are built this way.
                        StringBuilder ExcelExt = new StringBuilder(1024);
                        ExcelExt.Append(".xls");

                        int nFileTypeCode;
                        int nOpenFolderID = -1;
                        int nOpenDocumentID = -1;

                        // The code looked up for the .xls extension is passed to the selection
                        // dialog as its file type argument.
                        nFileTypeCode = PWWrappers.aaApi_GetFExtensionApplication(ExcelExt); // get file type code for .xls extension
                        // A Globals.PIDFolderID of -1 means there is no previous folder, so
                        // nOpenFolderID stays -1 like nOpenDocumentID.
                        if (Globals.PIDFolderID != -1)
                        {
                            nOpenFolderID = Globals.PIDFolderID; // use last open folder id as initial selection, if exists, if not use -1
                        }
                        StringBuilder DlgTitle = new StringBuilder(1024);
                        DlgTitle.Append("Select Sheet Manager Excel File"); // set dialog title

                        // open the selection dialog so PW user can choose file
                        if (PWWrappers.aaApi_SelectDocumentDlg(hWnd, DlgTitle, nFileTypeCode, ref nOpenFolderID, ref nOpenDocumentID) != PWConstants.IDOK)
                        {
                            // Dismissing the dialog leaves strexcelfilepath empty and bolopenLocal
                            // true, so the local file dialog is shown next.
                            break;
                        }

                        StringBuilder sbDocPath = new StringBuilder(1024);
                        // The 1024 passed here matches the capacity given to sbDocPath.
                        PWWrappers.aaApi_GetDocumentNamePath2(nOpenFolderID, nOpenDocumentID, false, '\\', sbDocPath, 1024);
                        string strDocPath = sbDocPath.ToString();
                        if (strDocPath == null)
                        {
                            return false;
                        }
                        else
                        {
                            // The upper-cased Contains check accepts .xls, .xlsx and .xlsm
                            // documents, and any other path that contains .XLS.
                            if (strDocPath.ToUpper().Contains(".XLS"))
                            {
                                // The returned local path is what Excel opens. If it is empty, the
                                // empty-path check below reports that no file was selected.
                                strexcelfilepath = getlocalpathviaCopyout(nOpenFolderID, nOpenDocumentID);
                                bolopenLocal = false;
                                break;
                            }
                            else
                            {
                                // The message box is modal. Once it is closed, the loop opens the
                                // selection dialog again.
                                System.Windows.MessageBox.Show("You must select an Excel file!");
                            }
                        }

                    }
                }
            }

            // Reached when not in PW mode, or when the PW route did not produce a document.
            if (bolopenLocal)
            {
                OpenFileDialog ofd = new OpenFileDialog();
                // The *.xls* pattern lists .xls, .xlsx and .xlsm workbooks in the dialog.
                ofd.Filter = "Excel Files|*.xls*";
                if (ofd.ShowDialog() == true)
                {
                    strexcelfilepath = ofd.FileName;
                }
            }

            // An empty path covers both a cancelled local dialog and an empty result from the PW
            // copy-out.
            if (strexcelfilepath == "")
            {
                // Dispatcher.Invoke runs the label update synchronously on the window's UI thread,
                // so this method can update the label from whichever thread it runs on.
                MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Excel file not selected!"; });
                // strResultsList is a running text log. Each stage appends one newline-terminated
                // line, and problem lines contain Failed or Warning.
                Globals.strResultsList += "Failed, Excel file not selected!\n";
                return false;
            }

            MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Selected excel file"; });
            Globals.strResultsList += "Selected excel file\n";

            // Declared outside the try so the outer catch can still release whatever objects were
            // obtained before an error.
            dynamic excel = null;
            dynamic workbook = null;
            dynamic worksheet = null;

            try
            {
                string selectsheetname = "";
                string excelfilename = "";

                // Gets the workbook name used to look up an already open Excel instance. If the
                // third character is a colon, everything from index 3 onward is taken. Otherwise
                // the text after the last backslash is taken. For example, both
                // "C:\Work\Sheets\book.xlsx" and "\\srv\share\book.xlsx" give "book.xlsx".
                if (strexcelfilepath.Substring(2, 1) == ":")
                {
                    // Only the drive letter, colon and first backslash are dropped, so
                    // "C:\Work\book.xlsx" yields "Work\book.xlsx" with the folders kept. A path
                    // shorter than three characters makes Substring throw, and the outer catch
                    // reports it.
                    excelfilename = strexcelfilepath.Substring(3, strexcelfilepath.Length - 3);
                }
                else
                {
                    // For any other path, everything after the last backslash is kept. With no
                    // backslash, LastIndexOf gives -1 and the whole path is used.
                    int lastSlashPos = strexcelfilepath.LastIndexOf("\\");
                    excelfilename = strexcelfilepath.Substring(lastSlashPos + 1, strexcelfilepath.Length - lastSlashPos - 1);
                }


                // This name decides between attaching to a workbook Excel already has open and
                // starting a new Excel instance.
                if (excelConnectorMethods.isExcelOpenbyName(excelfilename))
                {
                    MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Excel file already opened"; });
                    Globals.strResultsList += "Excel file already opened\n";
                    workbook = excelConnectorMethods.getExcelWBObjectbyName(excelfilename);
                    // The workbook's Parent is the Excel Application object. It is kept in excel
                    // so the shared cleanup code can release it.
                    excel = workbook.Parent;
                    openedfileviaprogram = false;
                }
                else
                {
                    // Checked before Excel is started, so a cancellation here leaves nothing to
                    // close. The exception goes to the outer catch, which rethrows it.
                    if (ct.IsCancellationRequested)
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    // Excel is created from the ProgID in Globals.ExcelprogID.
                    // openedfileviaprogram is set only after creation succeeds, so if
                    // CreateInstance throws, the outer catch does not try to quit anything.
                    excel = Activator.CreateInstance(Type.GetTypeFromProgID(Globals.ExcelprogID));
                    openedfileviaprogram = true;
                    // Thread.Sleep blocks the calling thread for two seconds before the workbook
                    // is opened, and ct is not observed during the wait.
                    Thread.Sleep(2000);
                    workbook = excel.Workbooks.Open(strexcelfilepath);
                    MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Opened File file for import"; });
                    Globals.strResultsList += "Opened File file for import\n";
                }


                // The worksheet count decides between an automatic choice, a selection dialog and
                // giving up.
                int sheetscnt = workbook.Worksheets.Count;
                List<String> sheetlist = new List<string>();

                // More than one sheet means a choice may be needed; otherwise the workbook has
                // exactly zero or one sheet.
                if (sheetscnt > 1)
                {
                    //check for multiple sheets to select from
                    foreach (var sheet in workbook.Worksheets)
                    {
                        // Sheets named SS or RS, in any letter case, are left out of the choice;
                        // only the other sheet names go into sheetlist.
                        if (((string)sheet.Name).ToUpper() != "SS" && ((string)sheet.Name).ToUpper() != "RS")
                        {
                            // this is not a standard system sheet
                            sheetlist.Add(sheet.Name);
                        }
                    }
                    sheetSelector sws = new sheetSelector();

                    // With exactly one other sheet, that sheet is taken without asking. Otherwise,
                    // including when every sheet was SS or RS, the dialog is shown with whatever
                    // list remains.
                    if (sheetlist.Count == 1)
                    {
                        // Indexing Worksheets by name picks out that single remaining sheet.
                        worksheet = workbook.Worksheets[sheetlist[0]];
                        selectsheetname = worksheet.Name;
                    }
                    else
                    {
                        sws.lboxSheets.ItemsSource = sheetlist;
                        sws.btnselect.IsEnabled = false;

                        // selSheet is read only when the dialog returns true. Any other result
                        // closes Excel if this method opened it, releases both COM objects and
                        // returns false.
                        if (sws.ShowDialog() == true)
                        {
                            //sheet selection updates and close
                            selectsheetname = sws.selSheet;
                        }
                        else
                        {
                            // Close(false) closes the workbook without saving changes, then Quit
                            // ends the Excel instance this method started.
                            if (openedfileviaprogram)
                            {
                                //the file was opened by code, lets be sure to fully close it
                                try
                                {
                                    workbook.Close(false);
                                    excel.Quit();
                                }
                                catch
                                {

                                }
                            }

                            // Each ReleaseComObject call sits in its own empty catch, so one
                            // failing release does not skip the next. The same close-then-release
                            // pattern repeats on every exit path below.
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                            }
                            catch
                            {
                            }

                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                            }
                            catch
                            {
                            }

                            return false;

                        }
                    }
                }
                else
                {
                    // A workbook that reports zero worksheets ends the import with cleanup and
                    // false, without writing a log line.
                    if (sheetscnt == 0)
                    {
                        if (openedfileviaprogram)
                        {
                            //the file was opened by code, lets be sure to fully close it
                            try
                            {
                                workbook.Close(false);
                                excel.Quit();
                            }
                            catch
                            {

                            }
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                        }
                        catch
                        {
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                        }
                        catch
                        {
                        }



                        return false;
                    }
                    else
                    {
                        // COM collections are indexed from 1, so this is the workbook's only
                        // sheet. It is used even when it is named SS or RS.
                        worksheet = workbook.Worksheets[1];
                        selectsheetname = worksheet.Name;
                    }
                }


                // An empty name sends control to the failure branch at the end of this block.
                if (selectsheetname != "")
                {
                    // On cancellation, Excel is closed here if this method opened it. The
                    // exception then reaches the outer catch, which releases the COM references
                    // and rethrows it.
                    if (ct.IsCancellationRequested)
                    {
                        // clean up here, then...

                        try
                        {
                            if (openedfileviaprogram)
                            {
                                //the file was opened by code, lets be sure to fully close it
                                try
                                {
                                    workbook.Close(false);
                                    excel.Quit();
                                }
                                catch
                                {

                                }
                            }
                        }
                        catch (Exception e)
                        {

                        }

                        ct.ThrowIfCancellationRequested();
                    }

                    // Mouse.OverrideCursor is a UI-thread setting, so the wait cursor is set
                    // inside the same Invoke as the label update.
                    MainWindow.s_window.Dispatcher.Invoke(() => { Mouse.OverrideCursor = Cursors.Wait; MainWindow.s_window.lblProgress.Content = "WorkSheet containing data selected"; });
                    Globals.strResultsList += "WorkSheet containing data selected\n";

                    // Fetched again by name so the same worksheet object is used whether the sheet
                    // came from the dialog, the single-candidate rule or the one-sheet case.
                    worksheet = workbook.Worksheets[selectsheetname];

                    // UsedRange.Value returns a two-dimensional array indexed from 1 in both
                    // dimensions. Row 1 holds the headers and each later row holds one sheet's
                    // values.
                    object[,] data = worksheet.UsedRange.Value[10];

                    if (data != null)
                    {

                        MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Data found in worksheet...validating content"; });
                        Globals.strResultsList += "Data found in worksheet...validating content\n";




                        // getallprops supplies the property names that, compared without regard to
                        // case, make a header acceptable beyond the six fixed ones.
                        List<string> propslist = getallprops(); // lets get all possible properties


                        // Holds the 1-based Excel column numbers of accepted headers in ascending
                        // order. That order is what packs them into consecutive columns of
                        // validatedData below.
                        List<int> validatedcols = new List<int>();
                        // The array is 1-based, so the loop runs up to and including
                        // GetUpperBound(1), which is the number of used columns.
                        for (int col = 1; col <= data.GetUpperBound(1); col++)
                        {

                            // A blank header becomes an empty string. It matches nothing and is
                            // reported as an invalid heading with an empty name.
                            if (data[1, col] == null) // dont allow blank header columns
                            {
                                data[1, col] = "";
                            }



                            // build list of valid columns
                            if (data[1, col].ToString().ToUpper() == "FILE NAME" || data[1, col].ToString().ToUpper() == "MODEL NAME" ||
                                data[1, col].ToString().ToUpper() == "TITLE PROPERTY" || data[1, col].ToString().ToUpper() == "COMMENTS PROPERTY" ||
                                data[1, col].ToString().ToUpper() == "FOUNDSCALES" || data[1, col].ToString().ToUpper() == "FOUNDSHEETRANGES")
                            {
                                // everyone needs these required properties columns, regardless of metadata items
                                validatedcols.Add(col);
                            }
                            else
                            {

                                // lets check to see if these columns match the metadata items
                                if (propslist.Exists(d => d.ToUpper() == data[1, col].ToString().ToUpper()))
                                {
                                    // Example: headers File Name, Notes and Model Name, with Notes
                                    // unknown, give validatedcols 1 and 3. Notes is reported as
                                    // invalid and its cells are dropped.
                                    validatedcols.Add(col);
                                }
                                else
                                {
                                    // A PlacedAgencyCells column is dropped without a warning,
                                    // unlike any other unknown heading.
                                    if (data[1, col].ToString().ToUpper() == "PLACEDAGENCYCELLS")
                                    {
                                        continue;
                                    }

                                    // Invoke waits for the lambda, so it reads data[1, col] with
                                    // the current col before the loop moves on.
                                    MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = data[1, col].ToString() + " is not a valid heading, skipped this column's data"; });
                                    Globals.strResultsList += "    Warning, " + data[1, col].ToString() + " is not a valid heading, skipped this column's data\n";
                                }
                            }



                        }


                        // Both stay -1 unless the header row contains File Name and Model Name. If
                        // either is missing, the import aborts below.
                        int colfilename = -1;
                        int colmodelname = -1;
                        // One row per Excel row and one column per accepted header. Excel row r
                        // lands at index r - 1, so the headers sit in row 0 and the data from row
                        // 1 on.
                        String[,] validatedData = new string[data.GetUpperBound(0), validatedcols.Count];


                        // Any exception while packing is caught and ignored, leaving later cells
                        // null. If it happens before both name columns are seen, the abort branch
                        // below runs.
                        try
                        {

                            // Covers every Excel row, including header row 1, which fills
                            // validatedData row 0.
                            for (int row = 1; row <= data.GetUpperBound(0); row++)
                            {

                                // Restarts at -1 on every row so the first accepted column lands
                                // at index 0. In the earlier example, Excel columns 1 and 3 become
                                // columns 0 and 1, giving colfilename 0 and colmodelname 1.
                                int validatedCount = -1;
                                for (int col = 1; col <= data.GetUpperBound(1); col++)
                                {
                                    // Empty cells become empty strings, so the ToString, ToUpper
                                    // and Contains calls below do not meet a null value from
                                    // Excel.
                                    if (data[row, col] == null) // dont allow null cells
                                    {
                                        data[row, col] = "";
                                    }


                                    // Only accepted columns are copied. validatedCount therefore
                                    // trails col whenever an unknown column comes earlier in the
                                    // row.
                                    if (validatedcols.Contains(col))
                                    {
                                        validatedCount++;
                                        validatedData[row - 1, validatedCount] = data[row, col].ToString();

                                        // Row 0 is always filled first, so the header text is
                                        // already known for every later row. The indices are
                                        // reassigned on each row with the same value; if File Name
                                        // appears twice, the later column wins.
                                        if (validatedData[0, validatedCount].ToUpper() == "FILE NAME")
                                        {
                                            colfilename = validatedCount;
                                        }
                                        else
                                        {
                                            if (validatedData[0, validatedCount].ToUpper() == "MODEL NAME")
                                            {
                                                colmodelname = validatedCount;
                                            }
                                        }
                                    }


                                }


                            }
                        }
                        catch (Exception e)
                        {

                        }

                        if (colfilename == -1 || colmodelname == -1)
                        {
                            MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "WorkSheet data is invalid, process aborted"; });
                            Globals.strResultsList += "Failed, WorkSheet data is invalid, process aborted\n";

                            try
                            {
                                // On this path the worksheet is released first, before the
                                // workbook and the application it belongs to.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(worksheet);
                            }
                            catch
                            {
                            }

                            if (openedfileviaprogram)
                            {
                                try
                                {
                                    workbook.Close(false);
                                    excel.Quit();
                                }
                                catch
                                {

                                }
                            }

                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                            }
                            catch
                            {
                            }

                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                            }
                            catch
                            {
                            }

                            return false;
                        }


                        MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "WorkSheet data validated"; });
                        Globals.strResultsList += "WorkSheet data validated\n";

                        // Holds edited copies of matched, verified sheets. The live sheets in
                        // Globals.SheetList receive the field values only after updateItemType
                        // succeeds in the second loop.
                        List<Sheet> modsheets = new List<Sheet>();

                        // Starts at 1 to skip the header row. The upper bound of dimension 0 is
                        // the last data row.
                        for (int row = 1; row <= validatedData.GetUpperBound(0); row++)
                        {

                            //attempt to find current sheet/row data for this excel file

                            Sheet cursheet = Globals.SheetList.FirstOrDefault(w => (w.propFilePath + w.propModelName).ToUpper() == (validatedData[row, colfilename] + validatedData[row, colmodelname]).ToUpper());




                            // A row matches the first sheet whose file path plus model name equals
                            // the row's File Name cell plus Model Name cell, ignoring case. A row
                            // with no match only logs a warning.
                            if (cursheet != null)
                            {

                                // Sheets hidden from the window are left alone and reported as
                                // filtered out.
                                if (cursheet.propShowinWindow)
                                {
                                    // VerifySheet runs once for an unverified sheet. propVerified
                                    // is then read again to decide whether the row is applied.
                                    if (!cursheet.propVerified)
                                    {
                                        VerifySheet(cursheet, false, out _);
                                    }



                                    if (cursheet.propVerified)
                                    {
                                        // The copy is built field by field so cell values can be
                                        // written into new Field objects without touching the live
                                        // fields of cursheet.
                                        Sheet modsheet = new Sheet();
                                        List<Field> newmodsheetfields = new List<Field>();

                                        modsheet.propDiscipline = cursheet.propDiscipline;
                                        modsheet.propEleID = cursheet.propEleID;
                                        modsheet.propFileID = cursheet.propFileID;
                                        modsheet.propFileName = cursheet.propFileName;
                                        modsheet.propFilePath = cursheet.propFilePath;
                                        modsheet.propFolder = cursheet.propFolder;
                                        modsheet.propFolderID = cursheet.propFolderID;
                                        modsheet.propLocalPath = cursheet.propLocalPath;
                                        modsheet.propLocked = cursheet.propLocked;
                                        modsheet.propModelID = cursheet.propModelID;
                                        modsheet.propModelName = cursheet.propModelName;
                                        modsheet.propSheetName = cursheet.propSheetName;
                                        modsheet.propSheetNumber = cursheet.propSheetNumber;
                                        modsheet.propSheetTitle = cursheet.propSheetTitle;
                                        modsheet.propShowinWindow = cursheet.propShowinWindow;

                                        modsheet.propitemTypeInstanceID = cursheet.propitemTypeInstanceID;

                                        foreach (Field field in cursheet.propFields)
                                        {
                                            Field newfield = new Field();

                                            newfield.propDataTemplate = field.propDataTemplate;
                                            newfield.propFieldName = field.propFieldName;
                                            newfield.propFieldType = field.propFieldType;
                                            newfield.propFieldValue = field.propFieldValue;

                                            newfield.propLocked = field.propLocked;
                                            newfield.propShowinWindow = field.propShowinWindow;

                                            newfield.propActionButtonCaption = field.propActionButtonCaption;
                                            newfield.propActionButtonToolTip = field.propActionButtonToolTip;
                                            newfield.propvisActionButton = field.propvisActionButton;
                                            newfield.propvisActionCBox = field.propvisActionCBox;
                                            newfield.propactionCBoxColor = field.propactionCBoxColor;
                                            newfield.propActioncBoxToolTip = field.propActioncBoxToolTip;
                                            newfield.propFoundActions = field.propFoundActions;
                                            newfield.propselAction = field.propselAction;

                                            newfield.propexcelImportselAction = field.propexcelImportselAction;

                                            newmodsheetfields.Add(newfield);
                                        }
                                        modsheet.propAgencyCellInfo = cursheet.propAgencyCellInfo;

                                        // Column indices of the FOUNDSCALES and FOUNDSHEETRANGES
                                        // cells. Each stays -1 when the worksheet has no such
                                        // column.
                                        int foundScalesCol = -1;
                                        int foundSheetRangeCol = -1;
                                        // Walks every accepted column, including File Name and
                                        // Model Name. A header equal to a field name, ignoring
                                        // case, writes this row's cell into that copied field.
                                        for (int y = 0; y <= validatedData.GetUpperBound(1); y++)
                                        {
                                            if (newmodsheetfields.Exists(q => q.propFieldName.ToUpper() == validatedData[0, y].ToUpper()))
                                            {
                                                Field currentfield = newmodsheetfields.FirstOrDefault(e => e.propFieldName.ToUpper() == validatedData[0, y].ToUpper());
                                                currentfield.propFieldValue = validatedData[row, y];
                                                // A value containing a dot is never tried as a date.
                                                // Any other value that DateTime.TryParse accepts
                                                // under the current culture is rewritten as
                                                // MM/dd/yy, with the slash replaced by the culture's
                                                // date separator. Values that do not parse keep the
                                                // cell text.
                                                if (!currentfield.propFieldValue.Contains("."))
                                                {
                                                    DateTime date;
                                                    if (DateTime.TryParse(currentfield.propFieldValue, out date))
                                                    {
                                                        currentfield.propFieldValue = date.ToString("MM/dd/yy");
                                                    }
                                                }


                                                // The sheet number and first title fields named in
                                                // Globals are mirrored into the copy's own
                                                // properties, and a DESIGNAGENCYCELLNAME field sets
                                                // the agency cell name.
                                                if (currentfield.propFieldName.ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                                {
                                                    modsheet.propSheetNumber = currentfield.propFieldValue;
                                                }
                                                else
                                                {
                                                    if (currentfield.propFieldName.ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                                    {
                                                        modsheet.propSheetTitle = currentfield.propFieldValue;
                                                    }
                                                    else
                                                    {
                                                        if (currentfield.propFieldName.ToUpper() == "DESIGNAGENCYCELLNAME")
                                                        {
                                                            modsheet.propAgencyCellInfo.cellName = currentfield.propFieldValue;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // FOUNDSCALES and FOUNDSHEETRANGES are not fields.
                                                // Their column positions are kept so the matching
                                                // action can be selected after this loop.
                                                if (validatedData[0, y].ToUpper() == "FOUNDSCALES")
                                                {
                                                    foundScalesCol = y;
                                                }
                                                else
                                                {
                                                    if (validatedData[0, y].ToUpper() == "FOUNDSHEETRANGES")
                                                    {
                                                        foundSheetRangeCol = y;
                                                    }
                                                }
                                            }


                                        }


                                        //update the scales field for user selection

                                        if (foundScalesCol > -1)
                                        {
                                            // propscaleField points at the copied scale field, or
                                            // is null when the sheet has no field named by
                                            // Globals.strScale2ITProp.
                                            Field foundfield = newmodsheetfields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                                            modsheet.propscaleField = foundfield;

                                            if (foundfield != null)
                                            {
                                                // The selection is looked up and set on the field of
                                                // the live cursheet, not on the copy, whose
                                                // propselAction was taken before this point.
                                                Field found = cursheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());

                                                if (found != null)
                                                {
                                                    // The cell text must equal an action's display
                                                    // string, ignoring case. With no match, the field
                                                    // keeps its current selection.
                                                    GenericAction foundaction = found.propFoundActions.FirstOrDefault(z => z.propDisplayString.ToUpper() == validatedData[row, foundScalesCol].ToUpper());

                                                    if (foundaction != null)
                                                    {
                                                        // Both properties are set, so the chosen action is
                                                        // recorded as the current selection and as the one
                                                        // picked by import.
                                                        found.propselAction = foundaction;
                                                        found.propexcelImportselAction = foundaction;
                                                    }
                                                }
                                            }
                                        }

                                        if (foundSheetRangeCol > -1)
                                        {
                                            Field foundfield = newmodsheetfields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());
                                            // Same lookup as the scale field, for the sheet range
                                            // field named by Globals.strSheetRangeITProp.
                                            modsheet.propsheetRangeField = foundfield;

                                            if (foundfield != null)
                                            {
                                                Field found = cursheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());

                                                if (found != null)
                                                {
                                                    foreach (SheetRangeAction action in found.propFoundActions)
                                                    {
                                                        // Each action is keyed as type, alignment name,
                                                        // start station and end station joined by tildes.
                                                        // For type T, alignment A and stations 100 and 200,
                                                        // the cell must read T~A~100~200 in any case. The
                                                        // first matching action is selected.
                                                        if ((action.proptype.ToString() + "~" + action.propAlignName + "~" + action.propstartStation + "~" + action.propendStation).ToUpper() == validatedData[row, foundSheetRangeCol].ToUpper())
                                                        {
                                                            found.propselAction = action;
                                                            found.propexcelImportselAction = action;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }


                                        // Only verified rows reach modsheets. Every other row was
                                        // logged above and is not updated.
                                        modsheet.propFields = newmodsheetfields;
                                        modsheets.Add(modsheet);
                                    }
                                    else
                                    {
                                        MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = " Sheet not valid and was not updated, " + validatedData[row, colfilename] + " Model:" + validatedData[row, colmodelname]; });
                                        Globals.strResultsList += "Warning, Sheet not valid and was not updated, " + validatedData[row, colfilename] + " Model:" + validatedData[row, colmodelname] + "\n";
                                    }
                                }
                                else
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Row data in excel sheet found in active workset but is currently filtered out and was not updated, " + validatedData[row, colfilename] + " Model:" + validatedData[row, colmodelname]; });
                                    Globals.strResultsList += "Warning, Row data in excel sheet found in active workset but is currently filtered is out and was not updated, " + validatedData[row, colfilename] + " Model:" + validatedData[row, colmodelname] + "\n";
                                }
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Row data in excel sheet doesnt match any validated file/model in active workset, " + validatedData[row, colfilename] + " Model:" + validatedData[row, colmodelname]; });
                                Globals.strResultsList += "Warning, Row data in excel sheet doesnt match any validated file/model in active workset, " + validatedData[row, colfilename] + " Model:" + validatedData[row, colmodelname] + "\n";
                            }

                        }


                        foreach (Sheet cursheet in modsheets)
                        {

                            // Checked before each sheet is sent for update. Sheets already updated
                            // stay updated, and Excel is closed here if this method opened it
                            // before the exception reaches the outer catch.
                            if (ct.IsCancellationRequested)
                            {
                                // clean up here, then...

                                try
                                {
                                    if (openedfileviaprogram)
                                    {
                                        try
                                        {
                                            workbook.Close(false);
                                            excel.Quit();
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                                catch (Exception e)
                                {

                                }

                                ct.ThrowIfCancellationRequested();
                            }

                            // updateItemType receives the copy and its fields. Only when it
                            // returns true are the new values copied back into the live sheet.
                            if (await updateItemType(cursheet, cursheet.propFields, ct)) // update the file at this row
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Finished Processing... " + cursheet.propFilePath + " Model: " + cursheet.propModelName; });
                                Globals.strResultsList += "Finished Processing... " + cursheet.propFilePath + " Model: " + cursheet.propModelName + "\n";
                                //Now we need to move the user selected value back into the correct control.

                                Sheet FoundSheet = Globals.SheetList.FirstOrDefault(w => (w.propFilePath + w.propModelName).ToUpper() == (cursheet.propFilePath + cursheet.propModelName).ToUpper());

                                // The live sheet is found again by path plus model name. Each
                                // field is then matched by exact, case-sensitive name before its
                                // value is replaced.
                                foreach (Field curfield in cursheet.propFields)
                                {
                                    Field founfield = FoundSheet.propFields.Find(i => i.propFieldName == curfield.propFieldName);
                                    founfield.propFieldValue = curfield.propFieldValue;



                                    // Keeps the live sheet's number and title properties in step
                                    // with the fields just written.
                                    if (curfield.propFieldName.ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                    {
                                        FoundSheet.propSheetNumber = curfield.propFieldValue;
                                    }
                                    else
                                    {
                                        if (curfield.propFieldName.ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                        {
                                            FoundSheet.propSheetTitle = curfield.propFieldValue;
                                        }

                                    }
                                }

                                // Every other model in the same local file takes the first two
                                // field values, by position, from the updated sheet.
                                foreach (Sheet linkedSheet in Globals.SheetList)
                                {
                                    if (linkedSheet.propLocalPath == cursheet.propLocalPath && linkedSheet.propModelName != cursheet.propModelName)
                                    {
                                        // update the linked model with sheet number and sheet title
                                        linkedSheet.propFields[0].propFieldValue = FoundSheet.propFields[0].propFieldValue;
                                        linkedSheet.propFields[1].propFieldValue = FoundSheet.propFields[1].propFieldValue;
                                    }
                                }

                            }
                            else
                            {
                                // A false result from updateItemType logs the same message but
                                // leaves the live sheet unchanged.
                                MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Finished Processing... " + cursheet.propFilePath + " Model: " + cursheet.propModelName; });
                                Globals.strResultsList += "Finished Processing... " + cursheet.propFilePath + " Model: " + cursheet.propModelName + "\n";
                            }
                        }


                        // attempt to release worksheet object
                        try
                        {
                            // Normal completion releases the worksheet, closes Excel if this
                            // method opened it, then releases the workbook and the application
                            // before returning true.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(worksheet);
                        }
                        catch
                        {
                        }

                        if (openedfileviaprogram)
                        {
                            //the file was opened by code, lets be sure to fully close it
                            try
                            {
                                workbook.Close(false);
                                excel.Quit();
                            }
                            catch
                            {

                            }
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                        }
                        catch
                        {
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                        }
                        catch
                        {
                        }



                        // True is returned even when some rows were skipped or some updates
                        // returned false; those outcomes appear only in the log.
                        return true;
                    }
                    else
                    {
                        // A null array means the used range produced no values, so the import
                        // stops with the usual cleanup.
                        MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "No data found in worksheet"; });
                        Globals.strResultsList += "Failed, No data found in worksheet\n";

                        // attempt to release object
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(worksheet);
                        }
                        catch
                        {
                        }

                        if (openedfileviaprogram)
                        {
                            //the file was opened by code, lets be sure to fully close it
                            try
                            {
                                workbook.Close(false);
                                excel.Quit();
                            }
                            catch
                            {

                            }
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                        }
                        catch
                        {
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                        }
                        catch
                        {
                        }

                        return false;
                    }
                }
                else
                {
                    // Reached when the dialog returned true but left selSheet empty.
                    MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "No worksheet selected in excel file"; });
                    Globals.strResultsList += "Failed, No worksheet selected in excel file\n";


                    if (openedfileviaprogram)
                    {
                        //the file was opened by code, lets be sure to fully close it
                        try
                        {
                            workbook.Close(false);
                            excel.Quit();
                        }
                        catch
                        {

                        }
                    }

                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                    }
                    catch
                    {
                    }

                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                    }
                    catch
                    {
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                // Every error not handled above, and every cancellation, lands here. The exception
                // message is appended to the log after a generic failure line.
                Globals.strResultsList += "Failed, something went wrong during import from excel \n";
                Globals.strResultsList += ex.Message + " \n";
                try
                {
                    if (openedfileviaprogram)
                    {
                        //the file was opened by code, lets be sure to fully close it (no workbook if Open threw)
                        try
                        {
                            // workbook may still be null if Open threw, hence the null-conditional
                            // call. Quit still ends the instance this method created.
                            workbook?.Close(false);
                            excel.Quit();
                        }
                        catch
                        {

                        }
                    }
                }
                catch (Exception e)
                {

                }

                // ReleaseComObject throws on null, so releasing an object that was never obtained
                // is absorbed by the empty catch.
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(worksheet);
                }
                catch
                {
                }

                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                }
                catch
                {
                }

                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excel);
                }
                catch
                {
                }

                // Cancellation is rethrown with its original stack so the caller can tell it apart
                // from a failure. Every other exception ends in false.
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                return false;
            }
        }
    }

   
    #endregion
}
