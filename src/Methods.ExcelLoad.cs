/*
 * Builds the application's sheet list from a worksheet in an Excel workbook. The user picks the
 * workbook, first through the PW document dialog when a PW session is active and otherwise through
 * a local file dialog. The workbook is then opened in a new Excel instance, or taken from one that
 * is already running. The method checks the column headings, copies the kept columns into a string
 * grid, and turns each data row into a Sheet whose file is resolved either through PW or on the
 * local disk. Results go into the shared Globals collections, and progress text goes both to the
 * main window's results header, through the dispatcher, and to Globals.strResultsList. The
 * isExcelOpen flag records whether this method started Excel, and each exit path uses it to decide
 * between quitting Excel and only releasing the COM references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.IO;
using ODOTPWWrappers;

namespace WelleZo
{
    public partial class Methods
    {
        /// <summary>
        /// Returns true only when the final success path is reached, even if every data row was
        /// skipped with a warning; each failure path logs a message and returns false. hWnd is used
        /// as the owner of the PW selection dialog. A cancellation seen by
        /// ThrowIfCancellationRequested is caught by the method's own general catch, so the caller
        /// gets false rather than an OperationCanceledException.
        /// </summary>
        public static async Task<bool> loadfromExcel(IntPtr hWnd, CancellationToken ct)
        {
            // The short await makes the method yield to its caller once before the dialogs and
            // Excel work begin; everything after it runs as the continuation.
            await Task.Delay(1);

            // True only when this method created the Excel instance itself. The cleanup blocks
            // close the workbook and quit Excel only in that case, so a workbook the user already
            // had open is left running.
            bool isExcelOpen = false;

            // Stays true unless a PW document with an Excel extension is chosen. Cancelling the PW
            // dialog therefore falls through to the local file dialog rather than ending the
            // import.
            bool UseLocalOption = true;
            // Path of the workbook to open. It stays empty if both dialogs are cancelled, which
            // triggers the "not selected" exit below.
            string localfile = "";

            // PW calls work against the current session, so the stored session pointer is made
            // current before any dialog or document lookup. If that call fails, the PW branch is
            // skipped and only the local dialog is offered.
            if (Globals.isPW && PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer)))
            {
                // Loops until the user either cancels or picks a document whose path contains an
                // Excel extension; a non-Excel pick shows a message and reopens the dialog.
                while (true)
                {
                    StringBuilder sbExt = new StringBuilder(1024);
                    // The extension is handed to the wrappers to obtain the application code that
                    // the selection dialog uses for its file type.
                    sbExt.Append(".xls");

                    int iFileTypeCode = PWWrappers.aaApi_GetFExtensionApplication(sbExt);

                    int iSelectedFolderID = -1, iSelectedFileID = -1;
                    // A configured PID folder is used as the dialog's starting folder; -1 leaves
                    // the choice to the dialog.
                    if (Globals.PIDFolderID != -1)
                    {
                       iSelectedFolderID = Globals.PIDFolderID;
                    }

                    StringBuilder sbDialogTitle = new StringBuilder(1024);
                    sbDialogTitle.Append("Select Sheet Manager Excel File");
                    // The folder and file ids are passed by ref and come back holding the user's
                    // selection.
                    int iErr = PWWrappers.aaApi_SelectDocumentDlg(hWnd,sbDialogTitle, iFileTypeCode, ref iSelectedFolderID,ref iSelectedFileID);
                    // Any result other than IDOK is treated as a cancel and leaves the loop, with
                    // UseLocalOption still true.
                    if (iErr != PWConstants.IDOK)
                    {
                        break;
                    }

                    int iPW_Folder = iSelectedFolderID;
                    int iPW_File = iSelectedFileID;

                    StringBuilder sbFullPath = new StringBuilder(1024);
                    // Fills sbFullPath with the document's path, using a backslash separator, up
                    // to the 1024-character buffer that was allocated for it.
                    PWWrappers.aaApi_GetDocumentNamePath2(iPW_Folder,iPW_File, false, '\\', sbFullPath, 1024);

                    string strDocPath = sbFullPath.ToString();
                    if (strDocPath == null) return false;

                    // The upper-cased test for ".XLS" also matches .xlsx and .xlsm names, because
                    // it looks for the substring rather than an exact extension.
                    if (strDocPath.ToUpper().Contains(".XLS"))
                    {
                        //use this file selected in PW

                            localfile = getlocalpathviaCopyout(iPW_Folder, iPW_File);
                            UseLocalOption = false;
                            break;
                    }

                    MessageBox.Show("You must select an Excel file!");
                }
            }        
            if (UseLocalOption)
            {
                //user wants to use Local file with Import from Excel
                MainWindow.s_window.Dispatcher.Invoke(new Action(() => 
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    // The "*.xls*" pattern lets the dialog list both old and newer Excel formats.
                    openFileDialog.Filter = "Excel Files|*.xls*";

                    if (openFileDialog.ShowDialog() == true)
                    {
                        localfile = openFileDialog.FileName;
                    }

                }));

            }

            // An empty path means no workbook was chosen in either dialog. No Excel object exists
            // yet at this point, so there is nothing to clean up.
            if (localfile == "")
            {
                MainWindow.s_window.Dispatcher.Invoke(new Action(() => 
                {
                    MainWindow.s_window.expendResults.Header = "Excel file not selected!";
                }));
                Globals.strResultsList += "Failed, Excel file not selected!" + "\n";

                return false;
            }


            MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow.s_window.expendResults.Header = "Selected excel file";
            }));
            Globals.strResultsList += "Selected excel file" + "\n";
            // The Excel objects are late-bound through dynamic, so member names on them are
            // resolved only at run time. They start as null so the general catch can tell how far
            // the setup got.
            dynamic excelApp = null;
            dynamic excelWkb = null;
            dynamic excelWks = null;

            try
            {
                string selSheetName = "";
                string fileOnlyName = "";
                //find file name, splitting by '\' vs '//'
                if (localfile.Substring(2, 1) == ":")
                {
                    fileOnlyName = localfile.Substring(3, localfile.Length-3);
                }
                else
                {
                    int lastSlashPos = localfile.LastIndexOf("\\");
                    fileOnlyName = localfile.Substring(lastSlashPos+1,localfile.Length-lastSlashPos-1);
                }

                // When a workbook with this name is already open in a running Excel, that workbook
                // is reused instead of being opened a second time.
                if (excelConnector.excelConnectorMethods.isExcelOpenbyName(fileOnlyName))
                {
                    MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.s_window.expendResults.Header = "Excel file already opened";
                    }));
                    Globals.strResultsList += "Excel file already opened" + "\n";

                    excelWkb = excelConnector.excelConnectorMethods.getExcelWBObjectbyName(fileOnlyName);
                    // The workbook's Parent is its Excel Application object, kept so the shared
                    // cleanup code can release it.
                    excelApp = excelWkb.Parent;
                    // Excel was not started here, so the cleanup paths only release the references
                    // and never close or quit this instance.
                    isExcelOpen = false;
                }
                else
                {
                    //get Excel data from selected file
                    ct.ThrowIfCancellationRequested();

                    // Creates a new Excel instance from the ProgID stored in Globals, through COM.
                    excelApp = Activator.CreateInstance(System.Type.GetTypeFromProgID(Globals.ExcelprogID));
                    // Set as soon as the instance exists, so the general catch also quits it when
                    // Open throws.
                    isExcelOpen = true;
                    // Blocks the current thread for two seconds before the workbook is opened.
                    System.Threading.Thread.Sleep(2000);
                    // Excel's Workbooks.Open loads the chosen file into the new instance.
                    excelWkb = excelApp.Workbooks.Open(localfile);

                    MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.s_window.expendResults.Header = "Opened File file for import";
                    }));
                    Globals.strResultsList += "Opened File file for import" + "\n";
                }

                //now show list of sheets to select
                //if none are left, show message and close
                int iCount = excelWkb.Worksheets.Count;
                List<string> lstWksheets = new List<string>();
                if (iCount > 1)
                {
                    foreach (dynamic worksheet in excelWkb.Worksheets)
                    {
                        // Sheets named SS or RS, in any letter case, are left out of the choice,
                        // so a workbook whose only other sheet is a data sheet skips the dialog.
                        if (!(worksheet.Name.ToUpper() == "SS" || worksheet.Name.ToUpper() == "RS"))
                            lstWksheets.Add(worksheet.Name);
                    }

                    if (lstWksheets.Count == 1)
                    {
                        // When exactly one sheet remains after the exclusions, it is selected
                        // without asking.
                        excelWks = excelWkb.Worksheets[lstWksheets[0]];
                        selSheetName = excelWks.Name;
                    }
                    else //show strings for a selection
                    {
                        // The selector lists the remaining sheet names. Its select button starts
                        // disabled, and after the dialog returns true the chosen name is read from
                        // selSheet.
                        sheetSelector worksheetSelector = new sheetSelector();
                        worksheetSelector.lboxSheets.ItemsSource = lstWksheets;
                        worksheetSelector.btnselect.IsEnabled = false;
                        if (worksheetSelector.ShowDialog() == true)
                        {
                            //selected a worksheet
                            selSheetName = worksheetSelector.selSheet;
                        }
                        else
                        {
                            // The user cancelled the sheet choice. The workbook is closed without
                            // saving, and Excel quits, only if this method started it. The COM
                            // references are released either way.
                            if (isExcelOpen == true)
                            {
                                try
                                {
                                    excelWkb.Close(false);
                                    excelApp.Quit();
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                //will not close excel app when it was already opened
                            }

                            try
                            {
                                // Each release sits in its own empty catch, so a failing release
                                // does not stop the next one or the return.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                            }
                            catch
                            {

                            }
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                            }
                            catch
                            {

                            }

                            return false;
                        }

                    }
                }
                else if (iCount == 0)
                {
                    // An empty workbook leaves nothing to import, so the same close-if-owned and
                    // release steps run before returning false.
                    if (isExcelOpen == true)
                    {
                        try
                        {
                            excelWkb.Close(false);
                            excelApp.Quit();
                        }
                        catch
                        {
                        }

                    }
                    else
                    {
                        //will not close excel app when it was already opened
                    }

                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                    }
                    catch
                    {

                    }
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                    }
                    catch
                    {

                    }

                    return false;
                }
                else
                {
                    //select first set of data
                    excelWks = excelWkb.Worksheets[1];
                    selSheetName = excelWks.Name;
                }

                // An empty name here means the selector returned true without a chosen sheet, and
                // that is handled by the final else branch.
                if (selSheetName != "")
                {
                    // A cancel requested while the sheet was being chosen first closes an owned
                    // workbook and Excel. The throw that follows is then caught by the general
                    // catch, which releases the references and returns false.
                    if (ct.IsCancellationRequested)
                    {
                        try
                        {
                            if (isExcelOpen == true)
                            {
                                try
                                {
                                    excelWkb.Close(false);
                                    excelApp.Quit();
                                }
                                catch
                                {
                                }

                            }
                            else
                            {
                                //will not close excel app when it was already opened
                            }
                        }
                        catch (Exception)
                        {

                        }
                        ct.ThrowIfCancellationRequested();
                    }


                    MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                    {
                        // The wait cursor is set on the UI thread along with the header text,
                        // because both touch WPF state.
                        Mouse.OverrideCursor = Cursors.Wait;
                        MainWindow.s_window.expendResults.Header = "WorkSheet containing data selected";
                    }));
                    Globals.strResultsList += "WorkSheet containing data selected" + "\n";

                    //read data from excel file
                    excelWks = excelWkb.Worksheets[selSheetName];
                    // Excel returns the used range as a 1-based two-dimensional array, so data[1,
                    // col] is the heading row and data[r, c] matches row r and column c of that
                    // range.
                    object[,] data = excelWks.UsedRange.Value[10];

                    // 'Have stored all the used range of the spreadsheet into array. Each variable in array is myData(row,col)
                    string[,] validatedData;
                    if (data != null)
                    {

                        MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                        {
                            MainWindow.s_window.expendResults.Header = "Data found in worksheet...validating content";
                        }));
                        Globals.strResultsList += "Data found in worksheet...validating content" + "\n";

                        // getallprops supplies the property names that are accepted as headings
                        // besides the fixed ones. All heading comparisons below are made on
                        // upper-cased text, so letter case in the sheet does not matter.
                        List<string> validProps = getallprops();
                        List<int> validcols = new List<int>();
                        // Decides which columns to keep. File Name, Model Name, Title Property,
                        // Comments Property, any name from getallprops, FoundScales and
                        // FoundSheetRanges are kept. PlacedAgencyCells is dropped without a
                        // message, and any other heading is dropped with a warning.
                        for (int col = 1; col <= data.GetUpperBound(1); col++)
                        {
                            // A blank heading cell comes back as null and is turned into an empty
                            // string, so ToString is safe. Unless getallprops holds an empty name,
                            // such a column then gets the invalid-heading warning.
                            if (data[1, col]==null)
                                data[1, col]="";

                            if (data[1, col].ToString().ToUpper() == "FILE NAME")
                            {
                                validcols.Add(col);
                            }
                            else if (data[1, col].ToString().ToUpper() == "MODEL NAME")
                            {
                                validcols.Add(col);
                            }
                            else if (data[1, col].ToString().ToUpper() == "TITLE PROPERTY")
                            {
                                validcols.Add(col);
                            }
                            else if (data[1, col].ToString().ToUpper() == "COMMENTS PROPERTY")
                            {
                                validcols.Add(col);
                            }
                            else if (validProps.Exists(d => d.ToUpper() == data[1, col].ToString().ToUpper()))
                            {
                                validcols.Add(col);
                            }
                            else if (data[1, col].ToString().ToUpper() == "FoundScales".ToUpper())
                            {
                                validcols.Add(col);
                            }
                            else if (data[1, col].ToString().ToUpper() == "FoundSheetRanges".ToUpper())
                            {
                                validcols.Add(col);
                            }
                            else if (data[1, col].ToString().ToUpper() == "PlacedAgencyCells".ToUpper())
                            {
                                //do nothing, wont let anyone edit placed sheets
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                                {
                                    MainWindow.s_window.expendResults.Header = data[1, col].ToString() + " is not a valid heading, skipped this column's data";
                                }));
                                Globals.strResultsList = Globals.strResultsList + "    Warning, " + data[1, col].ToString() + " is not a valid heading, skipped this column's data" + "\n";
                            }
                        }

                        int fileprop = -1;
                        int modelprop = -1;
                        // The grid is 0-based and holds only the kept columns. It has as many rows
                        // as the used range, with the headings in row 0. For example, headings
                        // File Name, Foo, Model Name give validcols [1, 3], a two-column grid,
                        // fileprop 0 and modelprop 1.
                        validatedData = new string[data.GetUpperBound(0), validcols.Count];
                        try
                        {
                            // Copies each kept cell into the next grid column in order. newCol
                            // restarts at -1 on every row, so column positions stay the same from
                            // row to row.
                            for (int row = 1; row <= data.GetUpperBound(0); row++)
                            {
                                int newCol = -1;
                                for (int col = 1; col <= data.GetUpperBound(1); col++)
                                {
                                    // Empty cells become empty strings, both in the source array
                                    // and in the grid, so later code compares and splits strings
                                    // without null checks.
                                    if (data[row, col] == null)
                                    {
                                        data[row, col] = "";
                                    }
                                    if (validcols.Contains(col))
                                    {
                                        newCol = newCol + 1;

                                        validatedData[row - 1, newCol] = data[row, col].ToString();
                                        // The heading row is written first, when row is 1, so
                                        // validatedData[0, newCol] is always filled before it is
                                        // read here. If a heading appears twice, the last such
                                        // column wins.
                                        if (validatedData[0, newCol].ToUpper() == "FILE NAME")
                                        {
                                            fileprop = newCol;

                                        }
                                        else if (validatedData[0, newCol].ToUpper() == "MODEL NAME")
                                        {
                                            modelprop = newCol;

                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // Both File Name and Model Name columns are required, because every Sheet
                        // is keyed by its file path and model.
                        if (fileprop == -1 || modelprop == -1)
                        {
                            MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                            {
                                MainWindow.s_window.expendResults.Header = "WorkSheet data is invalid, process aborted";
                            }));

                            Globals.strResultsList += "Failed, WorkSheet data is invalid, process aborted" + "\n";

                            try
                            {
                                // The worksheet reference is released here as well as the workbook
                                // and application, because excelWks was assigned on this path.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWks);
                            }
                            catch
                            {
                            }
                            if (isExcelOpen == true)
                            {
                                try
                                {
                                    excelWkb.Close(false);
                                    excelApp.Quit();
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                //will not close excel app when it was already opened
                            }
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                            }
                            catch
                            {}
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                            }
                            catch
                            { }
                            return false;
                        }

                        MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                        {
                            MainWindow.s_window.expendResults.Header = "WorkSheet data validated";
                        }));
                        Globals.strResultsList += "WorkSheet data validated" + "\n";
                     
                        //Now we need to Create Sheets from this and add to MainWindow
                        Globals.IntitialFileList.Clear();

                        Globals.EngFolders.Clear();
                        Globals.EngFolders.Add("All");
                        Globals.DisciplineFolders.Clear();
                        Globals.DisciplineFolders.Add("All");

                        Globals.SheetList.Clear();
                        if (Globals.isPW)
                        {
                            // The PW session is made current again before the per-row document
                            // lookups.
                            PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer));
                        }


                        // Row 0 holds the headings, so the data rows start at 1. A row with an
                        // empty File Name cell is skipped without a warning.
                        for (int row = 1; row <= validatedData.GetUpperBound(0); row++)
                        {
                            if (validatedData[row, fileprop] == "")
                            {
                                continue;//skip this row, no file name in excel data
                            }
                            else
                            {
                                try
                                {
                                    if (Globals.isPW)
                                    {
                                        // In PW mode the File Name cell holds a PW path. It is
                                        // split into the folder path, which is resolved to a
                                        // folder id, and the document name, which is searched for
                                        // in that folder.
                                        string ifiledir = Path.GetDirectoryName(validatedData[row, fileprop]);
                                        string ifilename = Path.GetFileName(validatedData[row, fileprop]);

                                        int iFolderID = PWWrappers.aaApi_GetProjectIdByNamePath(ifiledir);
                                        if (iFolderID > 0)
                                        {
                                            // The row is used only when exactly one document in
                                            // the folder matches the name. Zero or several matches
                                            // lead to the "File doesnt exist" warning.
                                            if (PWWrappers.aaApi_SelectDocumentsByNameProp(iFolderID, ifilename, null, null, null) == 1)
                                            {
                                                // After the selection, properties are read from the
                                                // first selected document (index 0), which the check
                                                // above makes the only one.
                                                string sFileName = PWWrappers.aaApi_GetDocumentStringProperty(21, 0);
                                                string sPIDFolderName = "";
                                                string sPIDDisc = "";

                                                int iFileID = PWWrappers.aaApi_GetDocumentNumericProperty(1, 0);

                                                StringBuilder sbPIDFolderPath = new StringBuilder(1024);
                                                PWWrappers.aaApi_GetDocumentNamePath2(iFolderID, iFileID, false, '\\', sbPIDFolderPath, 1024);
                                                string strPIDFolderPath = sbPIDFolderPath.ToString();


                                                // Only documents under the PID folder are accepted.
                                                // Removing that prefix leaves
                                                // folder\discipline\...\file, so the first segment
                                                // becomes the folder and the next one the
                                                // discipline.
                                                if (strPIDFolderPath.Contains(Globals.PIDFolder))
                                                {
                                                    string[] pathnames = strPIDFolderPath.Replace(Globals.PIDFolder, "").Split('\\');

                                                    sPIDFolderName = pathnames[0];
                                                    // A Structures discipline keeps one more level. For
                                                    // example, a remainder of
                                                    // Job1\Structures\Bridge1\a.dgn gives folder Job1
                                                    // and discipline Structures\Bridge1, while
                                                    // Job1\Roadway\a.dgn gives Roadway. A remainder with
                                                    // fewer segments makes the indexing throw, and the
                                                    // row catch logs the failure.
                                                    if (pathnames[1].ToUpper() == "STRUCTURES")
                                                    {
                                                        sPIDDisc = pathnames[1] + "\\" + pathnames[2];
                                                    }
                                                    else
                                                    {
                                                        sPIDDisc = pathnames[1];
                                                    }

                                                    // The sheet starts unlocked and visible, with an
                                                    // empty sheet name, number and title. Number and
                                                    // title are filled from property columns below when
                                                    // the sheet has them.
                                                    Sheet newSheet = new Sheet
                                                    {
                                                        propAgencyCellInfo = new AgencyCellMethods(),
                                                        propDiscipline = sPIDDisc,
                                                        propFields = new List<Field>(),
                                                        propFileID = iFileID,
                                                        propFileName = sFileName,
                                                        propFilePath = validatedData[row, fileprop],
                                                        propFolder = sPIDFolderName,
                                                        propFolderID = iFolderID,
                                                        propLocked = false,
                                                        propModelName = validatedData[row, modelprop],
                                                        propSheetName = "",
                                                        propSheetNumber = "",
                                                        propSheetTitle = "",
                                                        propShowinWindow = true

                                                    };

                                                    // Each folder and discipline is added to its filter
                                                    // list only once, so the lists stay free of
                                                    // duplicates across rows.
                                                    if (!Globals.EngFolders.Contains(newSheet.propFolder))
                                                    {
                                                        Globals.EngFolders.Add(newSheet.propFolder);
                                                    }

                                                    if (!Globals.DisciplineFolders.Contains(newSheet.propDiscipline))
                                                    {
                                                        // Before the first Structures sub-discipline is
                                                        // added, the parent entry "Structures\" is added.
                                                        // For example, Structures\Bridge1 adds "Structures\"
                                                        // and then "Structures\Bridge1", while a later
                                                        // Structures\Bridge2 adds only itself.
                                                        if (newSheet.propDiscipline.ToUpper().Contains("STRUCTURES\\") && !Globals.DisciplineFolders.Contains("Structures\\"))
                                                        {
                                                            //Need to make sure this structures folder is added to list, since it's 2 levels deep
                                                            Globals.DisciplineFolders.Add("Structures\\");
                                                        }
                                                        Globals.DisciplineFolders.Add(newSheet.propDiscipline);
                                                    }

                                                    int iScaleColumn = -1;
                                                    int iSheetRangeColumn = -1;
                                                    // Turns each remaining cell of the row into sheet
                                                    // data. File Name and Model Name are skipped because
                                                    // they were used above. Title Property and Comments
                                                    // Property become fixed-name fields. getallprops
                                                    // names become property fields. The FoundScales and
                                                    // FoundSheetRanges columns are only noted, for use
                                                    // after the loop.
                                                    for (int col = 0; col <= validatedData.GetUpperBound(1); col++)
                                                    {
                                                        if ((col == fileprop) || (col == modelprop))
                                                        {
                                                            //we already have this d
                                                            continue;
                                                        }
                                                        else if (validatedData[0, col].ToUpper() == "TITLE PROPERTY")
                                                        {
                                                            newSheet.propFields.Add(new Field
                                                            {
                                                                propDataTemplate = "",
                                                                propFieldName = "Title Property",
                                                                propFieldValue = validatedData[row, col],
                                                                propLocked = false,
                                                                propShowinWindow = true
                                                            });
                                                            continue;
                                                        }
                                                        else if (validatedData[0, col].ToUpper() == "COMMENTS PROPERTY")
                                                        {
                                                            newSheet.propFields.Add(new Field
                                                            {
                                                                propDataTemplate = "",
                                                                propFieldName = "Comments Property",
                                                                propFieldValue = validatedData[row, col],
                                                                propLocked = false,
                                                                propShowinWindow = true
                                                            });
                                                            continue;
                                                        }
                                                        else if (validProps.Exists(d => d.ToUpper() == validatedData[0, col].ToUpper()))
                                                        {
                                                            // This repeats the outer condition, so it is always
                                                            // true here. The name found in getallprops, with its
                                                            // own spelling, becomes the field name instead of
                                                            // the heading as typed in the sheet.
                                                            if (validProps.Exists(d => d.ToUpper() == validatedData[0, col].ToUpper()))
                                                            {
                                                                string ipcPropName = validProps.FirstOrDefault(d => d.ToUpper() == validatedData[0, col].ToUpper());

                                                                string strPropValue = "";

                                                                // A value without a dot that parses as a date is
                                                                // rewritten in MM/dd/yy form. Values with a dot,
                                                                // such as 12.5, keep their text, because
                                                                // DateTime.TryParse could otherwise read them as
                                                                // dates.
                                                                if (validatedData[row, col].Contains(".") == false && DateTime.TryParse(validatedData[row, col], out _))
                                                                {
                                                                    //try to convert synch date
                                                                    //must not be a drawing ID first
                                                                    strPropValue = (DateTime.Parse(validatedData[row, col]).ToString("MM/dd/yy"));
                                                                }
                                                                else
                                                                {
                                                                    strPropValue = validatedData[row, col];
                                                                }


                                                                Field newField = new Field
                                                                {
                                                                    propDataTemplate = "",
                                                                    propFieldName = ipcPropName,
                                                                    propFieldValue = strPropValue,
                                                                    propLocked = false,
                                                                    propShowinWindow = true
                                                                };
                                                                // The scale and sheet-range properties are linked to
                                                                // the sheet and get default action objects. These
                                                                // defaults are replaced after the loop when the
                                                                // FoundScales or FoundSheetRanges cells give
                                                                // details.
                                                                if (ipcPropName.ToUpper() == Globals.strScale2ITProp.ToUpper())
                                                                {
                                                                    newSheet.propscaleField = newField;

                                                                    newField.propexcelImportselAction = new ScaleInfoAction();
                                                                }
                                                                else if (ipcPropName.ToUpper() == Globals.strSheetRangeITProp.ToUpper())
                                                                {
                                                                    newSheet.propsheetRangeField = newField;

                                                                    newField.propexcelImportselAction = new SheetRangeAction();
                                                                }
                                                                newSheet.propFields.Add(newField);
                                                            }
                                                        }
                                                        else if (validatedData[0, col].ToUpper() == ("FOUNDSCALES"))
                                                        {
                                                            iScaleColumn = col;
                                                        }
                                                        else if (validatedData[0, col].ToUpper() == ("FOUNDSHEETRANGES"))
                                                        {
                                                            iSheetRangeColumn = col;
                                                        }

                                                        // These checks run for property columns and found
                                                        // columns too, because only the branches above that
                                                        // end in continue skip them. A property heading
                                                        // equal to the sheet-number or title-1 property name
                                                        // therefore both adds a field and fills the sheet's
                                                        // number or title.
                                                        if (validatedData[0, col].ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                                        {
                                                            newSheet.propSheetNumber = validatedData[row, col];
                                                        }
                                                        else if (validatedData[0, col].ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                                        {
                                                            newSheet.propSheetTitle = validatedData[row, col];
                                                        }
                                                        // This matches only when a DesignAgencyCellName
                                                        // heading passed validation, that is when
                                                        // getallprops holds that name, and it gives the
                                                        // agency cell name for the sheet.
                                                        if (validatedData[0, col].ToUpper() == "DESIGNAGENCYCELLNAME")
                                                        {
                                                            newSheet.propAgencyCellInfo.cellName = validatedData[row, col];
                                                        }
                                                    }

                                                    // The found columns are applied after the whole row
                                                    // has been read, so the scale and range details
                                                    // attach to their fields whether their columns come
                                                    // before or after the property columns.
                                                    if (iScaleColumn > -1)
                                                    {
                                                        Field scaleField = System.Linq.Enumerable.FirstOrDefault(newSheet.propFields, x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                                                        if (scaleField != null)
                                                        {
                                                            ScaleInfoAction scaleInfoActionCell = new ScaleInfoAction();

                                                            // The FoundScales cell text is stored as the display
                                                            // string of a new action, which replaces the default
                                                            // action on the scale field. If the row has no scale
                                                            // property field, the cell is ignored.
                                                            scaleInfoActionCell.propDisplayString = validatedData[row, iScaleColumn];
                                                            scaleField.propexcelImportselAction = scaleInfoActionCell;
                                                        }
                                                    }

                                                    if (iSheetRangeColumn > -1)
                                                    {
                                                        Field sheetRangeField = System.Linq.Enumerable.FirstOrDefault(newSheet.propFields, x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());
                                                        // The sheet's range field is set again from the
                                                        // field list, so it becomes null when the row has no
                                                        // sheet-range property.
                                                        newSheet.propsheetRangeField = sheetRangeField;
                                                        if (sheetRangeField != null)
                                                        {
                                                            SheetRangeAction sheetRangeAction = new SheetRangeAction();
                                                            //Type~alignname~startSta~endSta

                                                            string[] strSheetRangeString = validatedData[row, iSheetRangeColumn].Split('~');
                                                            // The cell must split into exactly four parts, and
                                                            // the first part must parse as an NBType. For
                                                            // example, "Plan~Main~10+00~25+00" sets type Plan,
                                                            // alignment Main and stations 10+00 and 25+00. Any
                                                            // other shape leaves the default action from the
                                                            // property loop in place.
                                                            if (strSheetRangeString.Length == 4)
                                                            {
                                                                NBType newType = NBType.Plan;
                                                                if (NBType.TryParse(strSheetRangeString[0], out newType))
                                                                {
                                                                    sheetRangeAction.proptype = newType;
                                                                    sheetRangeAction.propAlignName = strSheetRangeString[1];
                                                                    sheetRangeAction.propstartStation = strSheetRangeString[2];
                                                                    sheetRangeAction.propendStation = strSheetRangeString[3];
                                                                    sheetRangeField.propexcelImportselAction = sheetRangeAction;
                                                                }
                                                            }
                                                        }
                                                    }


                                                    Globals.SheetList.Add(newSheet);

                                                    continue;
                                                }
                                                else // Else for outside of job/workdir
                                                {

                                                    // The document exists in PW but outside the PID
                                                    // folder, so the row is logged and skipped.
                                                    Globals.strResultsList = Globals.strResultsList + "Warning, File outside of WorkSet location, " + validatedData[row, fileprop] +  ", Model: " + validatedData[row, modelprop] + ", Sheet Omitted " + "\n";
                                                    continue;

                                                }
                                            }
                                            else //Else for data pw file not found
                                            {
                                                Globals.strResultsList = Globals.strResultsList + "Warning, File doesnt exist, " + validatedData[row, fileprop] + ", Model: " + validatedData[row, modelprop] + ", Sheet Omitted " + "\n";
                                                continue;
                                            }
                                        }
                                        else //ELse for no pw invalid path
                                        {
                                            // The folder part of the path did not resolve to a PW
                                            // folder id, so the row is skipped with a warning.
                                            Globals.strResultsList = Globals.strResultsList + "Warning, Unable to find PW folder containing file, " + validatedData[row, fileprop] +  ", Model: " + validatedData[row, modelprop] + ", Sheet Omitted " + "\n";
                                            continue;
                                        }
                                    }
                                    else if (File.Exists(validatedData[row, fileprop]))
                                    {
                                        string strfileFolderName = "";
                                        string strfileDisc = "";

                                        if (validatedData[row, fileprop].Contains(Globals.PIDFolderPath))
                                        {
                                            string[] pathnames = validatedData[row, fileprop].Replace(Globals.PIDFolderPath, "").Split('\\');

                                            strfileFolderName = pathnames[0];
                                            if (pathnames[1].ToUpper() == "STRUCTURES")
                                            {
                                                strfileDisc = pathnames[1] + "\\" + pathnames[2];
                                            }
                                            else
                                            {
                                                strfileDisc = pathnames[1];
                                            }
                                            
                                            //make an array, delimiter is\,
                                            //folder foldername[0]
                                            //discipline disciplinename[1]
                                            //file =filename[end]
                                            Sheet newSheet = new Sheet
                                            {
                                                propAgencyCellInfo = new AgencyCellMethods(),
                                                propDiscipline = strfileDisc,
                                                propFields = new List<Field>(),
                                                propFileID = -1,
                                                propFileName = System.IO.Path.GetFileName(validatedData[row, fileprop]),
                                                propFilePath = validatedData[row, fileprop],
                                                propFolder = strfileFolderName,
                                                propFolderID = -1,
                                                propLocalPath = validatedData[row, fileprop],
                                                propLocked = false,
                                                propModelName = validatedData[row, modelprop],
                                                propSheetName = "",
                                                propSheetNumber = "",
                                                propSheetTitle = "",
                                                propShowinWindow = true

                                            };   
                                            if(!Globals.EngFolders.Contains(newSheet.propFolder ))
                                            {
                                                Globals.EngFolders.Add(newSheet.propFolder );
                                            }

                                            if (!Globals.DisciplineFolders.Contains(newSheet.propDiscipline))
                                            {
                                                if (newSheet.propDiscipline.ToUpper().Contains("STRUCTURES\\") && !Globals.DisciplineFolders.Contains("Structures\\"))
                                                {
                                                    //Need to make sure this structures folder is added to list, since it's 2 levels deep
                                                    Globals.DisciplineFolders.Add("Structures\\");
                                                }
                                                Globals.DisciplineFolders.Add(newSheet.propDiscipline);
                                            }

                                            int iScaleColumn = -1;
                                            int iSheetRangeColumn = -1;
                                            for (int col = 0; col <= validatedData.GetUpperBound(1); col++)
                                            {
                                                if ((col == fileprop) || (col == modelprop))
                                                {
                                                    //we already have this d
                                                    continue;
                                                }
                                                else if (validatedData[0, col].ToUpper() == "TITLE PROPERTY")
                                                {
                                                    newSheet.propFields.Add(new Field
                                                    {
                                                        propDataTemplate = "",
                                                        propFieldName = "Title Property",
                                                        propFieldValue = validatedData[row, col],
                                                        propLocked = false,
                                                        propShowinWindow = true
                                                    });
                                                    continue;
                                                }
                                                else if (validatedData[0, col].ToUpper() == "COMMENTS PROPERTY")
                                                {
                                                    newSheet.propFields.Add(new Field
                                                    {
                                                        propDataTemplate = "",
                                                        propFieldName = "Comments Property",
                                                        propFieldValue = validatedData[row, col],
                                                        propLocked = false,
                                                        propShowinWindow = true
                                                    });
                                                    continue;
                                                }
                                                else if (validProps.Exists(d => d.ToUpper() == validatedData[0, col].ToUpper()))
                                                {
                                                    
                                                    if (validProps.Exists(d => d.ToUpper() == validatedData[0, col].ToUpper()))
                                                    {
                                                        string ipcPropName = validProps.FirstOrDefault(d => d.ToUpper() == validatedData[0, col].ToUpper());
                                                        string strPropValue = "";

                                                        if (validatedData[row, col].Contains(".") == false && DateTime.TryParse(validatedData[row, col], out _))
                                                        {
                                                            //try to convert synch date
                                                            //must not be a drawing ID first
                                                            strPropValue = (DateTime.Parse(validatedData[row, col]).ToString("MM/dd/yy"));
                                                        }
                                                        else
                                                        {
                                                            strPropValue = validatedData[row, col];
                                                        }


                                                        Field newField = new Field
                                                        {
                                                            propDataTemplate = "",
                                                            propFieldName = ipcPropName,
                                                            propFieldValue = strPropValue,
                                                            propLocked = false,
                                                            propShowinWindow = true
                                                        };
                                                        if (ipcPropName.ToUpper() == Globals.strScale2ITProp.ToUpper())
                                                        {
                                                            newSheet.propscaleField = newField;

                                                            newField.propexcelImportselAction = new ScaleInfoAction();
                                                        }
                                                        else if (ipcPropName.ToUpper() == Globals.strSheetRangeITProp.ToUpper())
                                                        {
                                                            newSheet.propsheetRangeField = newField;

                                                            newField.propexcelImportselAction = new SheetRangeAction();
                                                        }
                                                        newSheet.propFields.Add(newField);
                                                    }
                                                }
                                                else if (validatedData[0, col].ToUpper() == ("FOUNDSCALES"))
                                                {
                                                    iScaleColumn = col;
                                                }    
                                                else if (validatedData[0, col].ToUpper() == ("FOUNDSHEETRANGES"))
                                                {
                                                    iSheetRangeColumn = col;
                                                }

                                                if (validatedData[0, col].ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                                {
                                                    newSheet.propSheetNumber = validatedData[row, col];
                                                }
                                                else if (validatedData[0, col].ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                                {
                                                    newSheet.propSheetTitle = validatedData[row, col];
                                                }
                                                if (validatedData[0, col].ToUpper() == "DESIGNAGENCYCELLNAME")
                                                {
                                                    newSheet.propAgencyCellInfo.cellName = validatedData[row, col];
                                                }
                                            }

                                            if(iScaleColumn >-1)
                                            {
                                                Field scaleField = System.Linq.Enumerable.FirstOrDefault(newSheet.propFields, x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                                                // In this branch the scale field is always copied
                                                // onto the sheet, so propscaleField becomes null
                                                // when no scale property field exists.
                                                newSheet.propscaleField = scaleField;
                                                if (scaleField != null)
                                                {
                                                    ScaleInfoAction scaleInfoActionCell = new ScaleInfoAction();

                                                    scaleInfoActionCell.propDisplayString = validatedData[row, iScaleColumn];
                                                    scaleField.propexcelImportselAction = scaleInfoActionCell;                                              
                                                }
                                            }

                                            if (iSheetRangeColumn > -1)
                                            {
                                                Field sheetRangeField = System.Linq.Enumerable.FirstOrDefault(newSheet.propFields, x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());
                                                newSheet.propsheetRangeField = sheetRangeField;
                                                if (sheetRangeField != null)
                                                {
                                                    SheetRangeAction sheetRangeAction = new SheetRangeAction();

                                                    // Uses the same four-part
                                                    // Type~alignname~startSta~endSta rule as the PW
                                                    // branch. Any other shape leaves the default
                                                    // sheet-range action in place.
                                                    string[] strSheetRangeString = validatedData[row, iSheetRangeColumn].Split('~');
                                                    if (strSheetRangeString.Length == 4)
                                                    {
                                                        NBType newType = NBType.Plan;
                                                        if (NBType.TryParse(strSheetRangeString[0], out newType))
                                                        {
                                                            sheetRangeAction.proptype = newType;
                                                            sheetRangeAction.propAlignName = strSheetRangeString[1];
                                                            sheetRangeAction.propstartStation = strSheetRangeString[2];
                                                            sheetRangeAction.propendStation = strSheetRangeString[3];
                                                            sheetRangeField.propexcelImportselAction = sheetRangeAction;
                                                        }                                                    
                                                    }
                                                }
                                            }

                                            Globals.SheetList.Add(newSheet);

                                            continue;

                                        }
                                        else //else for outside of job/WorkDir
                                        {
                                            Globals.strResultsList = Globals.strResultsList + "Warning, File outside of WorkSet location, " + validatedData[row, fileprop] +  ", Model: " + validatedData[row, modelprop] + ", Sheet Omitted " + "\n";

                                            continue;

                                        }

                                    }
                                    else //else for data lcoal file not found
                                    {
                                        // The local path does not exist, so the row is skipped
                                        // with a warning that names the file and the model.
                                        Globals.strResultsList = Globals.strResultsList + "Warning, File doesnt exist, " + validatedData[row, fileprop] +  ", Model: " + validatedData[row, modelprop] + ", Sheet Omitted " + "\n";
                                        continue;
                                    }

                                }
                                catch (Exception exRow)
                                {
                                    // Any exception while building one row is logged, and the loop
                                    // moves on to the next row. The grid row r came from
                                    // used-range row r + 1, so the reported number matches the
                                    // worksheet row when the used range starts at the top of the
                                    // sheet.
                                    Globals.strResultsList += "Failed, Unable to load row " + (row + 1).ToString() + " from selected excel file! " + "\n";
                                    Globals.strResultsList = Globals.strResultsList + exRow.Message + " \n";
                                }

                            }

                        };
                        try
                        {
                            // Cleanup after a successful read releases the worksheet, workbook and
                            // application references. Each release has its own empty catch.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWks);
                        }
                        catch
                        {

                        }

                        // This runs before the ownership check, so it also applies to an Excel
                        // instance that was already running.
                        excelApp.Visible = true; // this is being used to reset for the next search, needs to be true to open the next workbook
                        if (isExcelOpen == true)
                        {
                            try
                            {
                                // The workbook is closed without saving, because the import only
                                // reads it.
                                excelWkb.Close(false);
                                excelApp.Quit();
                            }
                            catch
                            {
                            }

                        }
                        else
                        {
                            //will not close excel app when it was already opened
                        }
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                        }
                        catch
                        {

                        }
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        }
                        catch
                        { 
                        }
                        // True means the sheet lists were rebuilt, even if some or all rows were
                        // skipped with warnings in the results log.
                        return true;

                    }
                    else
                    {
                        // A null array means the chosen sheet has nothing to read, so the import
                        // stops after the usual close-if-owned and release steps.
                        MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                        {
                            MainWindow.s_window.expendResults.Header = "No data found in worksheet";
                        }));
                        Globals.strResultsList += "Failed, No data found in worksheet" + "\n";
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWks);
                        }
                        catch
                        { 
                        }


                        if (isExcelOpen == true)
                        {
                            try
                            {
                                excelWkb.Close(false);
                                excelApp.Quit();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            //will not close excel app when it was already opened
                        }
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                        }
                        catch
                        { 
                        }
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        }
                        catch
                        { 
                        }

                        return false;

                    }
                }
                else //else for no worksheet selected
                {
                    // Reached when no sheet name was chosen. The worksheet reference was never
                    // assigned on this path, so only the workbook and application are released.
                    MainWindow.s_window.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.s_window.expendResults.Header = "No worksheet selected in excel file";
                    }));
                    Globals.strResultsList += "Failed, No worksheet selected in excel file" + "\n";

                    if (isExcelOpen == true)
                    {
                        try
                        {
                            excelWkb.Close(false);
                            excelApp.Quit();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        //will not close excel app when it was already opened
                    }
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                    }
                    catch
                    { 
                    }
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                    }
                    catch
                    { 
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from any step above, including the cancellation throws and a
                // failed Open, logs the message, and then cleans up.
                Globals.strResultsList += "Failed, something went wrong during import from excel " + "\n";
                Globals.strResultsList = Globals.strResultsList + ex.Message + " \n";
                try
                {
                    if (isExcelOpen == true)
                    {
                        try
                        {
                            // The null-conditional call covers a failure that happened before the
                            // workbook was opened. Quit still runs for an instance this method
                            // created.
                            excelWkb?.Close(false);
                            excelApp.Quit();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        //will not close excel app when it was already opened
                    }

                }
                catch (Exception ex2)
                {

                }
                try
                {
                    // The three references may still be null depending on where the failure
                    // happened. Marshal.ReleaseComObject throws on null, and the empty catches
                    // absorb that.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWks);
                }
                catch
                {
                }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWkb);
                }
                catch
                {
                }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                }
                catch
                {
                }

                // Every failure caught here, cancellation included, ends with false, and the
                // details are in Globals.strResultsList.
                return false;
            }

        }
    }
}
