/*
 * Exports the visible sheets' field values to a new Excel workbook through late-bound COM
 * automation and leaves Excel open for the user. The method first builds a string grid in memory:
 * one header row, then one row per visible sheet with its file, model, field values and three
 * extra columns. It also collects each sheet's found scale and sheet-range options into parallel
 * one-column arrays. Those options go to the hidden sheets "ss" and "rs", and list validation on
 * the main sheet reads them as per-row drop-downs. Progress goes to the window label and to
 * Globals.strResultsList.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Data;
using System.Reflection;
using ODOTPWWrappers;

namespace WelleZo
{
    public partial class Methods
    {
        /// <summary>
        /// Returns true once Excel is shown with the data, and false if building the grid fails, is
        /// cancelled, or any Excel step throws.
        /// </summary>
        public static async Task<bool> exporttoExcel(CancellationToken ct)
        {

            // Awaiting here hands an incomplete task back to the caller before the work starts.
            await Task.Delay(1);
            try
            {
                // Zero-based column of the "REVIEW DATE" property, or -1 if there is none; it is
                // used later to set a date format on that column.
                int intRevDateCol = -1;
                List<string> allProps = getallprops();
                // Rows are sized for every sheet, hidden ones included, but only visible sheets
                // fill rows. With 5 sheets and 2 hidden, rows 1 to 3 are filled and rows 4 and 5
                // stay null, which Excel writes as empty cells.
                string[,] strResults = new string[Globals.SheetList.Count + 1, allProps.Count + 3];
                // Each row here holds that sheet's scale options joined with '|', indexed by the
                // same row as strResults; strSheetRanges below does the same for sheet ranges.
                string[,] strScales = new string[Globals.SheetList.Count + 1, 1];
                string[,] strSheetRanges = new string[Globals.SheetList.Count + 1, 1];
                for (int i = 0; i <= allProps.Count - 1; i++)
                {
                    strResults[0, i] = allProps[i];
                }
                // The three columns after the properties hold the placed agency cells, the
                // selected scale and the selected sheet range.
                strResults[0, allProps.Count] = "PlacedAgencyCells";
                strResults[0, allProps.Count + 1] = "FoundScales";
                strResults[0, allProps.Count + 2] = "FoundSheetRanges";

                // These track the largest option count seen and later set the widths of the hidden
                // sheets; they start at 1 so there is always room for one entry.
                int maxScaleOptions = 1;
                int maxSheetRangeOptions = 1;
                int rowCounter = 0;

                foreach (var cursheet in Globals.SheetList)
                {
                    if (ct.IsCancellationRequested)
                    {
                        // The OperationCanceledException thrown here is caught by the outer catch,
                        // so cancelling returns false instead of propagating.
                        ct.ThrowIfCancellationRequested();
                    }
                    if (!cursheet.propShowinWindow) { continue; }
                    // Dispatcher.Invoke runs the label update on the window's thread.
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = "Exporting Data for " + cursheet.propFilePath + ", Model: " + cursheet.propModelName);
                    Globals.strResultsList = Globals.strResultsList + "Exporting Data for " + cursheet.propFilePath + ", Model: " + cursheet.propModelName+ "\n";

                    rowCounter++;
                    strResults[rowCounter, 0] = cursheet.propFilePath;
                    strResults[rowCounter, 1] = cursheet.propModelName;
                    List<Field> sheetFields = cursheet.propFields;

                    // Columns 0 and 1 take their values from the file path and model name, so the
                    // property loop starts at 2.
                    for (int i = 2; i <= allProps.Count - 1; i++)
                    {
                        if (allProps[i].ToUpper() == "REVIEW DATE") { intRevDateCol = i; }

                        // The name match is exact and takes the first matching field, while the
                        // special cases below compare names case-insensitively.
                        if (sheetFields.Exists(q => q.propFieldName == allProps[i]))
                        {

                            Field curField = sheetFields.Find(q => q.propFieldName == allProps[i]);
                            strResults[rowCounter, i] = curField.propFieldValue;
                            if (curField.propFieldName.ToUpper() == "DesignAgencyCellName".ToUpper())
                            {
                                // The PlacedCells text of the agency cell field goes into the
                                // PlacedAgencyCells column.
                                string strplacedcells = sheetFields.Find(q => q.propFieldName.ToUpper() == "DesignAgencyCellName".ToUpper()).PlacedCells;
                                strResults[rowCounter, allProps.Count] = strplacedcells;
                            }
                            if (curField.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper())
                            {
                                List<GenericAction> foundactions = sheetFields.Find(q => q.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper()).propFoundActions.ToList();
                                string strDisplayString = "";
                                if (foundactions.Count >0)
                                {
                                    // The ss sheet needs one column per option, so the widest list
                                    // seen is kept.
                                    if (foundactions.Count > maxScaleOptions) { maxScaleOptions = foundactions.Count; }
                                    foreach (var curaction in foundactions)
                                    {
                                        strDisplayString= strDisplayString + curaction.propDisplayString + "|";
                                    }
                                    // Removes the trailing separator, so "a|b|" becomes "a|b".
                                    strDisplayString = strDisplayString.TrimEnd('|');
                                    strScales[rowCounter, 0] = strDisplayString;
                                    // The FoundScales column gets the selected action, and only
                                    // when at least one action was found.
                                    strResults[rowCounter, allProps.Count+1] = curField.propselAction.propDisplayString;
                                }

                            }
                            if (curField.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper())
                            {
                                // The cast throws if any found action is not a SheetRangeAction,
                                // and that exception ends the export through the outer catch.
                                List<SheetRangeAction> foundSheetRanges = sheetFields.Find(q => q.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper()).propFoundActions.ToList().Cast<SheetRangeAction>().ToList();
                                string strDisplayString = "";
                                if (foundSheetRanges.Count > 0)
                                {
                                    if (foundSheetRanges.Count > maxSheetRangeOptions) { maxSheetRangeOptions = foundSheetRanges.Count; }
                                    foreach (var cursr in foundSheetRanges)
                                    {
                                        if (cursr.propisValid)
                                        {
                                            // Each range becomes type~alignment~start~end. A range
                                            // that is not valid keeps its type but shows Failed in
                                            // the other three parts.
                                            strDisplayString = strDisplayString + cursr.proptype.ToString() + "~" + cursr.propAlignName + "~" + cursr.propstartStation + "~" + cursr.propendStation + "|";
                                        }
                                        else
                                        {
                                            strDisplayString = strDisplayString + cursr.proptype.ToString() + "~Failed~Failed~Failed" + "|";
                                        }
                                    }
                                    strDisplayString = strDisplayString.TrimEnd('|');
                                    strSheetRanges[rowCounter, 0] = strDisplayString;
                                    SheetRangeAction selRange = (SheetRangeAction)curField.propselAction;
                                    // The selected range is written in the same four-part form as
                                    // the options, so it can match an entry in the drop-down.
                                    strResults[rowCounter, allProps.Count + 2] = selRange.proptype.ToString() + "~" + selRange.propAlignName + "~" + selRange.propstartStation + "~" + selRange.propendStation;
                                }
                            }
                        }
                        else
                        {
                            // This marker is cleared to an empty, shaded cell in Excel by the
                            // Replace call further down.
                            strResults[rowCounter, i] = "---NA---";
                        }

                        // Any extra column still null or empty gets the marker after each
                        // property. A later property can still overwrite it, because assignment
                        // replaces the marker.
                        if (strResults[rowCounter, allProps.Count] == null) { strResults[rowCounter, allProps.Count] = "---NA---"; }
                        else if (strResults[rowCounter, allProps.Count] == "") { strResults[rowCounter, allProps.Count] = "---NA---"; }

                        if (strResults[rowCounter, allProps.Count + 1] == null) { strResults[rowCounter, allProps.Count + 1] = "---NA---"; }
                        else if (strResults[rowCounter, allProps.Count + 1] == "") { strResults[rowCounter, allProps.Count + 1] = "---NA---"; }

                        if (strResults[rowCounter, allProps.Count + 2] == null) { strResults[rowCounter, allProps.Count + 2] = "---NA---"; }
                        else if (strResults[rowCounter, allProps.Count + 2] == "") { strResults[rowCounter, allProps.Count + 2] = "---NA---"; }
                    }
                }


                // Declared outside the try so the catch can close and release whatever was created
                // before a failure.
                dynamic excelApplication = null;
                dynamic excelworkbook = null;
                dynamic worksheet = null;
                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                try
                {
                    // The ProgID comes from Globals, and calls on the result are resolved at run
                    // time through dynamic.
                    excelApplication = Activator.CreateInstance(System.Type.GetTypeFromProgID(Globals.ExcelprogID));
                    excelworkbook = excelApplication.Workbooks.Add(Type.Missing);
                    worksheet = excelworkbook.Worksheets[1];
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = "Created new excel file in memory");
                    Globals.strResultsList +=  "Created new excel file in memory\n";
                    // Resizing A1 by the array's dimensions writes the whole grid in one call.
                    // With 3 sheets and 10 properties that is 4 rows by 13 columns, A1:M4.
                    worksheet.Range["A1"].Resize[strResults.GetUpperBound(0) + 1, strResults.GetUpperBound(1) + 1].Value = strResults;
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = "Placed Item data to sheet: " + worksheet.Name);
                    Globals.strResultsList = Globals.strResultsList + "Placed Item data to sheet: " + worksheet.Name + "\n";

                    worksheet.Range["A1"].EntireRow.Font.Bold = true;
                    // ActiveWindow applies to the active sheet, so the sheet is activated before
                    // the header row is frozen.
                    worksheet.Activate();
                    worksheet.Application.ActiveWindow.SplitRow = 1;
                    worksheet.Application.ActiveWindow.FreezePanes = true;
                    // These settings make up the format that the Replace call applies to each cell
                    // it changes, because its last argument is true.
                    excelApplication.ReplaceFormat.Interior.PatternColorIndex = -4105;
                    excelApplication.ReplaceFormat.Interior.Color = 14803425;
                    excelApplication.ReplaceFormat.Interior.TintAndShade = 0;
                    excelApplication.ReplaceFormat.Interior.PatternTintAndShade = 0;
                    // Matches whole cell contents (1) and searches by columns (2),
                    // case-insensitively. The placeholder cells become empty and take the fill set
                    // above.
                    worksheet.Cells.Replace("---NA---", "", 1, 2, false, false, false, true);


                    if (intRevDateCol != -1)
                    {
                        // Cells takes one-based row and column numbers, so the zero-based index
                        // needs one added.
                        worksheet.Cells[2, intRevDateCol + 1].EntireColumn.NumberFormat = "mm-dd-yy";
                    }


                    // Adds the options sheet after the last sheet; a Visible value of 0 hides it.
                    dynamic newSheet = excelworkbook.Sheets.Add(After: excelworkbook.Sheets[excelworkbook.Sheets.Count]);
                    newSheet.Name = "ss";
                    newSheet.Visible = 0;

                    // The sheet is one key column plus the largest number of scale options found.
                    string[,] strScaleSheet = new string[Globals.SheetList.Count + 1, maxScaleOptions + 1];
                    strScaleSheet[0, 0] = "File|Model";

                    // Unused trailing rows still get a row here, and their key is just "|" because
                    // the null parts concatenate as empty.
                    for (int r = 1; r < strResults.GetLength(0); r++)
                    {
                        strScaleSheet[r, 0] = strResults[r, 0] + "|" + strResults[r, 1];
                        // Replace only ran on the main sheet, so this marker stays here and is the
                        // single drop-down entry for a sheet with no scales.
                        strScaleSheet[r, 1] = "---NA---";
                        if (strScales[r, 0] != null && strScales[r, 0] != "")
                        {
                            if (strScales[r, 0].Contains("|"))
                            {
                                // Options fill columns 1 onward in order. For "1:10|1:20|1:40" the
                                // columns are 1, 2 and 3, which fits because maxScaleOptions is at
                                // least 3 for that row.
                                string[] splScale = strScales[r, 0].Split('|');
                                int colcounter = 0;
                                foreach (string newscale in splScale)
                                {
                                    colcounter++;
                                    strScaleSheet[r, colcounter] = newscale;
                                }
                            }
                            else{ strScaleSheet[r, 1] = strScales[r, 0]; }
                            
                        }
                    }


                    newSheet.Range["A1"].Resize[strScaleSheet.GetUpperBound(0) + 1, strScaleSheet.GetUpperBound(1) + 1].Value = strScaleSheet;
                    try
                    {
                        // Releasing drops this reference before the variable is reused for the
                        // next sheet, and any error is ignored.
                        Marshal.ReleaseComObject(newSheet);
                    }
                    catch { }



                    // The range sheet "rs" mirrors "ss" in layout and is read by the sheet-range
                    // drop-downs.
                    newSheet = excelworkbook.Sheets.Add(After: excelworkbook.Sheets[excelworkbook.Sheets.Count]);

                    newSheet.Name = "rs";
                    newSheet.Visible = 0;
                    // The sheet is as wide as the largest number of sheet-range options found.
                    string[,] strSheetRangeSheet = new string[Globals.SheetList.Count + 1, maxSheetRangeOptions + 1];
                    strSheetRangeSheet[0, 0] = "File|Model";

                    for (int r = 1; r < strResults.GetLength(0); r++)
                    {
                        strSheetRangeSheet[r, 0] = strResults[r, 0] + "|" + strResults[r, 1];
                        strSheetRangeSheet[r, 1] = "---NA---";
                        if (strSheetRanges[r, 0] != null && strSheetRanges[r, 0] != "")
                        {
                            if (strSheetRanges[r, 0].Contains("|"))
                            {
                                // Each four-part range string takes its own column, in the same
                                // order as in strSheetRanges.
                                string[] splSheetRange = strSheetRanges[r, 0].Split('|');
                                int colcounter = 0;
                                foreach (string newsheetrange in splSheetRange)
                                {
                                    colcounter++;
                                    strSheetRangeSheet[r, colcounter] = newsheetrange;
                                }
                            }
                            else { strSheetRangeSheet[r, 1] = strSheetRanges[r, 0]; }

                        }
                    }


                    // Written in one call, the same way as the scale sheet.
                    newSheet.Range["A1"].Resize[strSheetRangeSheet.GetUpperBound(0) + 1, strSheetRangeSheet.GetUpperBound(1) + 1].Value = strSheetRangeSheet;
                    try
                    {
                        Marshal.ReleaseComObject(newSheet);
                    }
                    catch { }


                    // Rows 2 to SheetList.Count+1 match the data rows, including rows left blank
                    // by hidden sheets. The scale and sheet-range columns are the two after the
                    // placed agency cells, one-based allProps.Count + 2 and allProps.Count + 3.
                    for (int i=2; i<= Globals.SheetList.Count + 1; i++)
                    {
                        // Removes any existing rule on the cell so that Add can set a new one.
                        worksheet.Cells[i, allProps.Count + 2].Validation.Delete();
                        // List validation on the scale column. The formula finds the row whose key
                        // equals A|B in ss. It then offsets one column right and takes a width
                        // equal to the last non-empty text cell in that row's A:Z, minus the key
                        // column. Keys are searched only in rows 2 to 10000, and options stop at
                        // column Z.
                        worksheet.Cells[i, allProps.Count + 2].Validation.Add(3, 1, 3, "=OFFSET(INDEX(ss!$A$2:$A$10000,MATCH(A" + i.ToString() + "&\"|\"&B" + i.ToString() + ",ss!$A$2:$A$10000,0)),0,1,1,MATCH(\"*\",INDIRECT(\"ss!$A$\"&ROW(INDEX(ss!$A$2:$A$10000,MATCH(A" + i.ToString() + "&\"|\"&B" + i.ToString() + ",ss!$A$2:$A$10000,0)))&\":$Z$\"&ROW(INDEX(ss!$A$2:$A$10000,MATCH(A" + i.ToString() + "&\"|\"&B" + i.ToString() + ",ss!$A$2:$A$10000,0)))),-1)-1)");

                        // Both validation rules build the key from columns A and B, so each row's
                        // file and model must match the first column of the hidden sheets exactly.
                        worksheet.Cells[i, allProps.Count + 3].Validation.Delete();
                        // Same formula against "rs" for the sheet-range column.
                        worksheet.Cells[i, allProps.Count + 3].Validation.Add(3, 1, 3, "=OFFSET(INDEX(rs!$A$2:$A$10000,MATCH(A" + i.ToString() + "&\"|\"&B" + i.ToString() + ",rs!$A$2:$A$10000,0)),0,1,1,MATCH(\"*\",INDIRECT(\"rs!$A$\"&ROW(INDEX(rs!$A$2:$A$10000,MATCH(A" + i.ToString() + "&\"|\"&B" + i.ToString() + ",rs!$A$2:$A$10000,0)))&\":$Z$\"&ROW(INDEX(rs!$A$2:$A$10000,MATCH(A" + i.ToString() + "&\"|\"&B" + i.ToString() + ",rs!$A$2:$A$10000,0)))),-1)-1)");

                    }


                    // Column widths are fitted only after all values and validation are in place.
                    worksheet.UsedRange.Columns.AutoFit();
                    // Excel is shown with the workbook open and unsaved, and from here the user
                    // controls it.
                    excelApplication.Visible = true;
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = "Formatted Sheet: " + worksheet.Name);
                    Globals.strResultsList += "Formatted Sheet: " + worksheet.Name + "\n";
                    try
                    {
                        // Releasing only drops this process's references; the visible Excel
                        // instance stays open.
                        Marshal.ReleaseComObject(worksheet);
                    }
                    catch { }
                    try
                    {
                        Marshal.ReleaseComObject(excelworkbook);
                    }
                    catch { }


                    try
                    {
                        Marshal.ReleaseComObject(excelApplication);
                    }
                    catch { }

                    return true;
                }
                catch (System.Exception ex)
                {
                    // Failures while driving Excel are logged and reported as false, not rethrown.
                    Globals.strResultsList += "Failed, something went wrong during export to excel \n";
                    Globals.strResultsList += ex.Message + " \n";
                    // The hidden Excel instance is closed without saving before the references
                    // are released. Failures here are ignored, including null references from an
                    // early failure.
                    try
                    {
                        excelworkbook.Close(false);
                    }
                    catch { }
                    try
                    {
                        excelApplication.Quit();
                    }
                    catch { }
                    try
                    {
                        Marshal.ReleaseComObject(worksheet);
                    }
                    catch { }
                    try
                    {
                        Marshal.ReleaseComObject(excelworkbook);
                    }
                    catch { }


                    try
                    {
                        Marshal.ReleaseComObject(excelApplication);
                    }
                    catch { }
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Failures and cancellation before Excel is started end up here, and the method
                // reports them as false.
                Globals.strResultsList += "Failed, something went wrong during export to excel \n";
                Globals.strResultsList += ex.Message + " \n";
                return false;
            }
        }
    }
}
