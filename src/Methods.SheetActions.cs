using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Reflection;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using ODOTPWWrappers;
using Method = System.Reflection.MethodInfo;

namespace WelleZo
{
    public partial class Methods
    {
        /// <summary>
        /// Builds a fresh Field for every field of the sheet and binds the main list to those
        /// copies, so edits in the window do not write straight into the Sheet's own fields. The
        /// selected action is re-pointed at the matching copy, so later comparisons and edits refer
        /// to the copied list and not to the sheet's original actions.
        /// </summary>
        public static void refreshFieldListDisplay(Sheet curSheet) //this method rebuilds coppied fields while also rebuilding and setting selected actions using the coppied actions.
        {
            List<Field> tempfielist = new List<Field>();
            foreach (Field curfield in curSheet.propFields)
            {
                // Each property is copied one by one; a property added to Field later is dropped
                // from the displayed copy unless it is also copied here.
                Field tempfield = new Field();
                tempfield.propDataTemplate = curfield.propDataTemplate;
                tempfield.propFieldName = curfield.propFieldName;
                tempfield.propFieldType = curfield.propFieldType;
                tempfield.propFieldValue = curfield.propFieldValue;
                tempfield.propLocked = curfield.propLocked;
                tempfield.propShowinWindow = curfield.propShowinWindow;
                tempfield.propActionButtonCaption = curfield.propActionButtonCaption;
                tempfield.propvisActionButton = curfield.propvisActionButton;
                tempfield.propActionButtonToolTip = curfield.propActionButtonToolTip;
                tempfield.propvisActionCBox = curfield.propvisActionCBox;
                tempfield.propactionCBoxColor = curfield.propactionCBoxColor;
                tempfield.propActioncBoxToolTip = curfield.propActioncBoxToolTip;
                tempfield.propexcelImportselAction = curfield.propexcelImportselAction;
                ObservableCollection<GenericAction> newlist = new ObservableCollection<GenericAction>();
                // Only ScaleInfoAction and SheetRangeAction are copied; an action of any other
                // type is left out of the copied list and can never become the selected action of
                // the copy.
                foreach (GenericAction curAction in curfield.propFoundActions)
                {
                    if (curAction is ScaleInfoAction)
                    {
                        ScaleInfoAction action = (ScaleInfoAction) curAction;
                        ScaleInfoAction actioninstance = new ScaleInfoAction();
                        actioninstance.propdblScale = action.propdblScale;
                        actioninstance.propDisplayString = action.propDisplayString;
                        newlist.Add(actioninstance);
                        // Matching goes by display string, not by reference. If two actions share
                        // a display string, the last one wins. If no action matches, or the field
                        // has no selection, the copy keeps whatever propselAction a new Field
                        // starts with.
                        if (curAction.propDisplayString == curfield.propselAction?.propDisplayString)
                        {
                            tempfield.propselAction = actioninstance;
                        }
                    }

                    if (curAction is SheetRangeAction)
                    {
                        SheetRangeAction action = (SheetRangeAction) curAction;
                        SheetRangeAction actioninstance = new SheetRangeAction();
                        actioninstance.propDisplayString = action.propDisplayString;
                        actioninstance.propAlignName = action.propAlignName;
                        actioninstance.propAlignProfileName = action.propAlignProfileName;
                        actioninstance.propendStation = action.propendStation;
                        actioninstance.propendStationdbl = action.propendStationdbl;
                        actioninstance.propstartStation = action.propstartStation;
                        actioninstance.propstartStationdbl = action.propstartStationdbl;
                        actioninstance.propTitle = action.propTitle;
                        actioninstance.propSubTitle1 = action.propSubTitle1;
                        actioninstance.proptype = action.proptype;
                        actioninstance.propisValid = action.propisValid;
                        newlist.Add(actioninstance);
                        if (curAction.propDisplayString == curfield.propselAction?.propDisplayString)
                        {
                            tempfield.propselAction = actioninstance;
                        }
                    }
                }

                tempfield.propFoundActions = newlist;
                // Only the design agency cell field shows the agency cell picker; its placed cells
                // come from the sheet, while the list of choices always comes from the shared
                // Globals.AgencyCells.
                if (curfield.propFieldName.ToUpper() == "DESIGNAGENCYCELLNAME")
                {
                    tempfield.visDesignAgency = Visibility.Visible;
                    tempfield.PlacedCells = curfield.PlacedCells;
                    tempfield.AgencyCells = Globals.AgencyCells;
                }
                else
                {
                    tempfield.visDesignAgency = Visibility.Collapsed;
                }

                // The six agency box base values are kept on the sheet but hidden from the field
                // list, so the user cannot edit them by hand. They are the same six names filled
                // from the border cell defaults in getAgencyCellDefaultValues. The match ignores
                // case because both sides are upper-cased.
                if (tempfield.propFieldName.ToUpper() != "XBASELENGTH" &&
                    tempfield.propFieldName.ToUpper() != "YBASELENGTH" &&
                    tempfield.propFieldName.ToUpper() != "AGENCYBOXBASELOWERXDIST" &&
                    tempfield.propFieldName.ToUpper() != "AGENCYBOXBASELOWERYDIST" &&
                    tempfield.propFieldName.ToUpper() != "AGENCYBOXBASEWIDTH" &&
                    tempfield.propFieldName.ToUpper() != "AGENCYBOXBASEHEIGHT" )
                {
                    tempfielist.Add(tempfield);
                }
            }

            // A new collection replaces the old one, rather than clearing it, so the ListView must
            // be rebound on the next line to see it.
            Globals.FieldList = new ObservableCollection<Field>(tempfielist);
            MainWindow.s_window.lviewFields.ItemsSource = Globals.FieldList;
        }

        /// <summary>
        /// Applies the range and/or scale chosen on each selected sheet, then writes the item type
        /// values. Sheets that are null, hidden or not verified are skipped without a message. A
        /// null flag counts as false, so nothing is written for the sheet.
        /// </summary>
        public static async Task<bool> bulkActionSelected(bool? updateRanges, bool? updateScales, CancellationToken ct,
            IList selSheets)
        {
            // The loop casts every entry to Sheet, so the list must hold only Sheet objects (or
            // nulls).
            foreach (Sheet curSheet in selSheets)
            {
                if (curSheet != null)
                {
                    if (curSheet.propShowinWindow && curSheet.propVerified)
                    {
                        // Each sheet uses its own selected action, not one shared choice. A
                        // missing or wrong-typed selection reaches setSheetTitleRange as null and
                        // is logged there as "no Sheet Range Selected".
                        if (updateRanges.GetValueOrDefault())
                        {
                            setSheetTitleRange(curSheet, curSheet.propsheetRangeField.propselAction as SheetRangeAction,
                                true, false);
                        }

                        if (updateScales.GetValueOrDefault())
                        {
                            setSheetScale(curSheet, curSheet.propscaleField.propselAction as ScaleInfoAction, true,
                                false);
                        }

                        if (updateRanges.GetValueOrDefault() || updateScales.GetValueOrDefault())
                        {
                            // The item type write happens once, after both updates, so range and
                            // scale changes go into the file together. The same message is logged
                            // whether the write returns true or false, so the results list does
                            // not show which sheets failed.
                            if (await updateItemType(curSheet, curSheet.propFields, ct))
                            {
                                // Invoke is used because this may run away from the UI thread
                                // after an await; the label only shows the last finished sheet.
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = "Finished Processing... " + curSheet.propFilePath +
                                                                              " Model: " + curSheet.propModelName;
                                });
                                Globals.strResultsList += "Finished Processing... " + curSheet.propFilePath + " Model: " +
                                                          curSheet.propModelName + "\n";
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = "Finished Processing... " + curSheet.propFilePath +
                                                                              " Model: " + curSheet.propModelName;
                                });
                                Globals.strResultsList += "Finished Processing... " + curSheet.propFilePath + " Model: " +
                                                          curSheet.propModelName + "\n";
                            }
                        }
                    }
                }
            }

            // This message appears only when both flags are explicitly false. If one flag is null
            // and the other false, the method also writes nothing, but no message is logged.
            if (updateRanges == false && updateScales == false)
            {
                Globals.strResultsList += "No updates to apply, No Actions checked on\n";
            }

            return true;
        }

        /// <summary>
        /// Same steps as bulkActionSelected, but run over every sheet in Globals.SheetList instead
        /// of the user's selection. The two must be changed together so both bulk paths behave the
        /// same.
        /// </summary>
        public static async Task<bool> bulkActionAllDisplayed(bool? updateRanges, bool? updateScales, CancellationToken ct)
        {
            foreach (Sheet curSheet in Globals.SheetList)
            {
                if (curSheet != null)
                {
                    if (curSheet.propShowinWindow && curSheet.propVerified)
                    {
                        if (updateRanges.GetValueOrDefault())
                        {
                            setSheetTitleRange(curSheet, curSheet.propsheetRangeField.propselAction as SheetRangeAction,
                                true, false);
                        }

                        if (updateScales.GetValueOrDefault())
                        {
                            setSheetScale(curSheet, curSheet.propscaleField.propselAction as ScaleInfoAction, true,
                                false);
                        }

                        if (updateRanges.GetValueOrDefault() || updateScales.GetValueOrDefault())
                        {
                            if (await updateItemType(curSheet, curSheet.propFields, ct))
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = "Finished Processing... " + curSheet.propFilePath +
                                                                              " Model: " + curSheet.propModelName;
                                });
                                Globals.strResultsList += "Finished Processing... " + curSheet.propFilePath + " Model: " +
                                                          curSheet.propModelName + "\n";
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = "Finished Processing... " + curSheet.propFilePath +
                                                                              " Model: " + curSheet.propModelName;
                                });
                                Globals.strResultsList += "Finished Processing... " + curSheet.propFilePath + " Model: " +
                                                          curSheet.propModelName + "\n";
                            }
                        }
                    }
                }
            }

            if (updateRanges == false && updateScales == false)
            {
                Globals.strResultsList += "No updates to apply, No Actions checked on\n";
            }

            return true;
        }

        /// <summary>
        /// Writes three scale fields from one chosen scale: the Scale2 field gets half the value,
        /// Scale3 the value itself, and Scale4 double. For example, a chosen scale of 40 gives 20,
        /// 40 and 80. With updateSheet the sheet's fields change; with updateGlobalFields the
        /// displayed list changes. Either, both or neither may be set, and the results log is
        /// written in every case.
        /// </summary>
        public static void setSheetScale(Sheet curSheet, ScaleInfoAction newScale, bool updateSheet,
            bool updateGlobalFields)
        {
            if (newScale != null)
            {
                double dblScale = 1.0;

                ScaleInfoAction sheetScaleAction = null;
                // The scale must be looked up in this sheet's own actions, because the passed
                // action may come from another sheet or from the copied display list. The display
                // string is the key that links them.
                Field tarField =
                    curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                if (tarField != null)
                {
                    // The foreach casts every found action to ScaleInfoAction, so the scale field
                    // must hold only scale actions, or this throws.
                    foreach (ScaleInfoAction curAction in tarField.propFoundActions)
                    {
                        if (curAction.propDisplayString == newScale.propDisplayString)
                        {
                            sheetScaleAction = curAction;
                            break;
                        }
                    }

                    // Nothing is written unless the display string exists on this sheet. A scale
                    // that only other sheets offer is logged as "no Scale Selected".
                    if (sheetScaleAction != null)
                    {
                        dblScale = sheetScaleAction.propdblScale;
                        if (updateSheet)
                        {
                            tarField.propselAction = sheetScaleAction;
                            // The Excel import selection is kept the same as the applied one, so a
                            // later import starts from the scale now in use.
                            tarField.propexcelImportselAction = tarField.propselAction;
                            // The value uses the current culture's ToString, so the decimal
                            // separator follows the machine's settings.
                            tarField.propFieldValue = (dblScale / 2.0).ToString();
                        }

                        if (updateGlobalFields)
                        {
                            Field TempField =
                                Globals.FieldList.FirstOrDefault(x =>
                                    x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                            if (TempField != null)
                            {
                                TempField.propFieldValue = (dblScale / 2.0).ToString();
                            }
                        }

                        Globals.strResultsList += " " + Globals.strScale2ITProp + " Item Type value set to " + (dblScale / 2.0).ToString() +
                                                  " for " + curSheet.propFilePath + " Model: " + curSheet.propModelName +
                                                  "\n";

                        // Scale3 and Scale4 are optional. If one is missing, a failure is logged
                        // but the other fields are still written. A missing Scale2 field, in
                        // contrast, ends the method with no log at all.
                        Field tarField3 =
                            curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale3ITProp.ToUpper());
                        if (tarField3 != null)
                        {
                            if (updateSheet)
                            {
                                tarField3.propFieldValue = dblScale.ToString();
                            }

                            if (updateGlobalFields)
                            {
                                Field TempField =
                                    Globals.FieldList.FirstOrDefault(x =>
                                        x.propFieldName.ToUpper() == Globals.strScale3ITProp.ToUpper());
                                if (TempField != null)
                                {
                                    TempField.propFieldValue = dblScale.ToString();
                                }
                            }

                            Globals.strResultsList += " " + Globals.strScale3ITProp + " Item Type value set to " + dblScale.ToString() +
                                                      " for " + curSheet.propFilePath + " Model: " + curSheet.propModelName +
                                                      "\n";
                        }
                        else
                        {
                            Globals.strResultsList += " Failed to set " + Globals.strScale3ITProp + " Item Type value (not found) for " +
                                                      curSheet.propFilePath + " Model: " + curSheet.propModelName + "\n";
                        }

                        Field tarField4 =
                            curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale4ITProp.ToUpper());
                        if (tarField4 != null)
                        {
                            if (updateSheet)
                            {
                                tarField4.propFieldValue = (dblScale * 2.0).ToString();
                            }

                            if (updateGlobalFields)
                            {
                                Field TempField =
                                    Globals.FieldList.FirstOrDefault(x =>
                                        x.propFieldName.ToUpper() == Globals.strScale4ITProp.ToUpper());
                                if (TempField != null)
                                {
                                    TempField.propFieldValue = (dblScale * 2.0).ToString();
                                }
                            }

                            Globals.strResultsList += " " + Globals.strScale4ITProp + " Item Type value set to " + (dblScale * 2.0).ToString() +
                                                      " for " + curSheet.propFilePath + " Model: " + curSheet.propModelName +
                                                      "\n";
                        }
                        else
                        {
                            Globals.strResultsList += " Failed to set " + Globals.strScale4ITProp + " Item Type value (not found) for " +
                                                      curSheet.propFilePath + " Model: " + curSheet.propModelName + "\n";
                        }
                    }
                    else
                    {
                        Globals.strResultsList += " Failed to set Sheet Scale (no Scale Selected) for " + curSheet.propFilePath + " Model: " +
                                                  curSheet.propModelName + "\n";
                    }
                }
            }
            else
            {
                Globals.strResultsList += " Failed to set Sheet Scale (no Scale Selected) for " + curSheet.propFilePath + " Model: " +
                                          curSheet.propModelName + "\n";
            }
        }

        /// <summary>
        /// Writes the chosen station range's sub-title into the range field and, when the
        /// alignment-title setting is on, its title into the alignment field. The updateSheet and
        /// updateGlobalFields flags work as in setSheetScale. A range with propisValid false is
        /// rejected before anything is looked up.
        /// </summary>
        public static void setSheetTitleRange(Sheet curSheet, SheetRangeAction newSheetRange, bool updateSheet, bool updateGlobalFields)
        {
            if (newSheetRange != null)
            {
                if (newSheetRange.propisValid)
                {
                    // If the sheet has no range field, the method returns without logging
                    // anything, unlike the other failure paths.
                    Field tarField =
                        curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());
                    if (tarField != null)
                    {
                        SheetRangeAction sheetRangeAction = null;
                        // This casts every found action to SheetRangeAction; a mixed action list
                        // throws here.
                        foreach (SheetRangeAction curAction in tarField.propFoundActions)
                        {
                            if (curAction.propDisplayString == newSheetRange.propDisplayString)
                            {
                                sheetRangeAction = curAction;
                                break;
                            }
                        }

                        if (sheetRangeAction != null)
                        {
                            if (updateSheet)
                            {
                                tarField.propselAction = sheetRangeAction;
                                tarField.propexcelImportselAction = tarField.propselAction;
                                // The field shows the sub-title, not the display string; the
                                // display string only serves as the lookup key.
                                tarField.propFieldValue = ((SheetRangeAction) tarField.propselAction).propSubTitle1;
                            }

                            if (updateGlobalFields)
                            {
                                Field TempField =
                                    Globals.FieldList.FirstOrDefault(x =>
                                        x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());
                                if (TempField != null)
                                {
                                    TempField.propFieldValue = sheetRangeAction.propSubTitle1;
                                }
                            }

                            Globals.strResultsList += " " + Globals.strSheetRangeITProp + " Item Type value set to " + sheetRangeAction.propSubTitle1 +
                                                      " for " + curSheet.propFilePath + " Model: " + curSheet.propModelName +
                                                      "\n";

                            if (Globals.boolSheetRangeincludeAlignTitle)
                            {
                                Field tarfieldAlignTitle =
                                    curSheet.propFields.FirstOrDefault(x =>
                                        x.propFieldName.ToUpper() == Globals.strSheetRangeAlignmentITProp.ToUpper());
                                if (tarfieldAlignTitle != null)
                                {
                                    if (updateSheet)
                                    {
                                        // This reads from tarField.propselAction, which equals
                                        // sheetRangeAction only when updateSheet is true, since
                                        // that is the only place it is set. That is the only case
                                        // where this line runs.
                                        tarfieldAlignTitle.propFieldValue = ((SheetRangeAction) tarField.propselAction).propTitle;
                                    }

                                    if (updateGlobalFields)
                                    {
                                        Field TempField =
                                            Globals.FieldList.FirstOrDefault(x =>
                                                x.propFieldName.ToUpper() == Globals.strSheetRangeAlignmentITProp.ToUpper());
                                        if (TempField != null)
                                        {
                                            TempField.propFieldValue = sheetRangeAction.propTitle;
                                        }
                                    }

                                    Globals.strResultsList += " " + Globals.strSheetRangeAlignmentITProp + " Item Type value set to " +
                                                              sheetRangeAction.propTitle + " for " + curSheet.propFilePath + " Model: " +
                                                              curSheet.propModelName + "\n";
                                }
                                else
                                {
                                    Globals.strResultsList += " Failed to set " + Globals.strSheetRangeAlignmentITProp +
                                                              " Item Type value (not found) for " + curSheet.propFilePath + " Model: " +
                                                              curSheet.propModelName + "\n";
                                }
                            }
                        }
                        else
                        {
                            Globals.strResultsList += " Failed to set Sheet Range (no Sheet Range Selected) for " + curSheet.propFilePath +
                                                      " Model: " + curSheet.propModelName + "\n";
                        }
                    }
                }
                else
                {
                    Globals.strResultsList += " Failed to set Sheet Range (could not obtain range info!) for " + curSheet.propFilePath +
                                              " Model: " + curSheet.propModelName + "\n";
                }
            }
            else
            {
                Globals.strResultsList += " Failed to set Sheet Range (no Sheet Range Selected) for " + curSheet.propFilePath + " Model: " +
                                          curSheet.propModelName + "\n";
            }
        }

        /// <summary>
        /// Both methods always resolve to false and send nothing; callers can await them without
        /// side effects.
        /// </summary>
        public static async Task<bool> sendGA(string eventName)
        {
            return await sendGA2(eventName);
        }

        public static async Task<bool> sendGA2(string eventName)
        {
            return false;
        }

        /// <summary>
        /// The configuration variable must hold at least two '~'-separated parts, and the second
        /// one names the library. If it has fewer parts, the indexing throws; if the variable is
        /// undefined, Split is called on a null value. When the library is not found, nothing is
        /// written, but the method still returns true.
        /// </summary>
        public static bool updateItemTypeLibInFile(DgnFile curFile)
        {
            var varparts = ConfigurationManager.GetVariable("SOLRIMEX_SheetItemTypesInfo").Split('~');
            ItemTypeLibrary ExportItemTypeLibrary = GetItemTypeLibrary(varparts[1]);

            if (ExportItemTypeLibrary != null)
            {
                // The library is cloned into the target file and then written, so the file gets
                // its own copy. The second argument to CloneForFile is passed as true.
                var ilib = ExportItemTypeLibrary.CloneForFile(curFile, true);
                ilib.Write();
            }

            return true;
        }

        /// <summary>
        /// The item type library of that name from the first configured DGNLIB that holds it, or
        /// null when none does.
        /// </summary>
        public static ItemTypeLibrary GetItemTypeLibrary(string libraryName)
        {
            foreach (DgnFile dgnLib in new DgnLibIterator(DgnLibSelector.All))
            {
                ItemTypeLibrary library = ItemTypeLibrary.FindByName(libraryName, dgnLib);
                if (library != null)
                {
                    return library;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills the agency box values of every displayed sheet from the defaults of its border
        /// cell. Unverified sheets are verified first, and those still unverified are logged and
        /// skipped. Cancellation is checked once per sheet, before that sheet's work starts, so a
        /// sheet already being written is finished.
        /// </summary>
        public static async Task<bool> updateforAgencyCell(CancellationToken ct)
        {
            // All border cell libraries are read once, before the loop, and the result is shared
            // by every sheet.
            List<AgencyCellDefaults> CellDefaultsList = getAgencyCellDefaultValues();
            MainWindow.s_window.Dispatcher.Invoke(() =>
            {
                MainWindow.s_window.lblProgress.Content =
                    "...Got Default AgencyBox Values from Cell Lib, now processing files";
            });
            Globals.strResultsList += "Got Default AgencyBox Values from Cell Lib\n";
            foreach (Sheet cursheet in Globals.SheetList)
            {
                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                if (cursheet.propShowinWindow)
                {
                    if (cursheet.propVerified == false)
                    {
                        VerifySheet(cursheet, false, out _);
                    }

                    if (cursheet.propVerified)
                    {
                        // An empty cell name means the sheet has no placed border cell, so there
                        // is nothing to match defaults against. A null cell name would throw on
                        // ToUpper.
                        if (cursheet.propcellName != "")
                        {
                            // Cell names are compared ignoring case. If several libraries hold a
                            // cell with the same name, the first default found wins.
                            if (CellDefaultsList.Exists(x => x.cellName.ToUpper() == cursheet.propcellName.ToUpper()))
                            {
                                AgencyCellDefaults curCellDefautls = CellDefaultsList.FirstOrDefault(x =>
                                    x.cellName.ToUpper() == cursheet.propcellName.ToUpper());
                                // As in the bulk methods, success and failure log the same text.
                                if (await updateItemTypeAgencyProps(cursheet, curCellDefautls, ct))
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.s_window.lblProgress.Content = "Finished Processing... " + cursheet.propFilePath +
                                                                                  " Model: " + cursheet.propModelName;
                                    });
                                    Globals.strResultsList += "Finished Processing... " + cursheet.propFilePath + " Model: " +
                                                              cursheet.propModelName + "\n";
                                }
                                else
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.s_window.lblProgress.Content = "Finished Processing... " + cursheet.propFilePath +
                                                                                  " Model: " + cursheet.propModelName;
                                    });
                                    Globals.strResultsList += "Finished Processing... " + cursheet.propFilePath + " Model: " +
                                                              cursheet.propModelName + "\n";
                                }
                            }
                            else
                            {
                                Globals.strResultsList += "Warning: Skipped file/model as Sheet Cell does not have Default AgencyBox " +
                                    "Values " + cursheet.propFilePath + " Model: " + cursheet.propModelName +
                                    "\n";
                            }
                        }
                        else
                        {
                            Globals.strResultsList += "Warning: Skipped file/model as Sheet was dropped so there are no Default AgencyBox " +
                                "Values " + cursheet.propFilePath + " Model: " + cursheet.propModelName +
                                "\n";
                        }
                    }
                    else
                    {
                        Globals.strResultsList += "Warning, Sheet not valid and was not updated, " + cursheet.propFilePath + " Model: " +
                                                  cursheet.propModelName + "\n";
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Collects one AgencyCellDefaults entry per BORDER_ cell. It takes the first custom item
        /// whose class name contains Globals.strKeyText, then stops looking at that element's
        /// items. Other elements in the same cell model may add further entries with the same cell
        /// name.
        /// </summary>
        public static List<AgencyCellDefaults> getAgencyCellDefaultValues()
        {
            List<AgencyCellDefaults> CellDefaultsList = new List<AgencyCellDefaults>();
            CellLibraryOptions options = CellLibraryOptions.Include3d | CellLibraryOptions.Include2d |
                                         CellLibraryOptions.IncludeShared | CellLibraryOptions.IncludeAllLibraries;
            CellLibraryCollection cellLibraries = new CellLibraryCollection(options);
            foreach (CellLibraryInfo info in cellLibraries)
            {
                // The prefix match is case-sensitive, so a cell whose name starts with a lowercase
                // "border_" is not read.
                if (info.Name.StartsWith("BORDER_"))
                {
                    StatusInt modelres;
                    // modelres is not checked; if the model fails to load, rootmodel may be null
                    // and GetElements would throw.
                    DgnModel rootmodel = info.File.LoadRootModelById(out modelres, info.File.FindModelIdByName(info.Name));
                    foreach (Element curElement in rootmodel.GetElements())
                    {
                        if (curElement is null)
                        {
                            continue;
                        }

                        // Non-graphic elements, tables, references and invisible elements are
                        // skipped, so only the drawn parts of the cell are searched for the
                        // defaults item.
                        if (curElement.ElementType == MSElementType.MicroStation
                            || curElement.ElementType == MSElementType.Table
                            || curElement.ElementType == MSElementType.TableEntry
                            || curElement.ElementType == MSElementType.ReferenceAttachment
                            || curElement.ElementType == MSElementType.DgnStoreHeader
                            || curElement.IsInvisible
                            || curElement is ExtendedNonGraphicsElement)
                        {
                            continue;
                        }

                        CustomItemHost cusItemHost = new CustomItemHost(curElement, true);
                        foreach (IDgnECInstance curInstance in cusItemHost.CustomItems)
                        {
                            if (curInstance.ClassDefinition.Name.ToUpper().Contains(Globals.strKeyText.ToUpper()))
                            {
                                IDgnECInstance DefaultSettingInstance = curInstance;
                                AgencyCellDefaults tempAgencydefaults = new AgencyCellDefaults();
                                tempAgencydefaults.cellName = info.Name;

                                // Each of the six values is optional. A missing property, or one
                                // that is not a number, leaves that field at its default value and
                                // does not stop the other five from being read.
                                var tempProp = DefaultSettingInstance.GetPropertyValue("XBaseLength");
                                if (tempProp != null)
                                {
                                    double tempval = 0.0;

                                    if (tempProp.TryGetDoubleValue(out tempval))
                                    {
                                        tempAgencydefaults.XBaseLength = tempval;
                                    }
                                }

                                tempProp = DefaultSettingInstance.GetPropertyValue("YBaseLength");
                                if (tempProp != null)
                                {
                                    double tempval = 0.0;

                                    if (tempProp.TryGetDoubleValue(out tempval))
                                    {
                                        tempAgencydefaults.YBaseLength = tempval;
                                    }
                                }

                                tempProp = DefaultSettingInstance.GetPropertyValue("AgencyBoxBaseLowerXDist");
                                if (tempProp != null)
                                {
                                    double tempval = 0.0;

                                    if (tempProp.TryGetDoubleValue(out tempval))
                                    {
                                        tempAgencydefaults.AgencyBoxBaseLowerXDist = tempval;
                                    }
                                }

                                tempProp = DefaultSettingInstance.GetPropertyValue("AgencyBoxBaseLowerYDist");
                                if (tempProp != null)
                                {
                                    double tempval = 0.0;

                                    if (tempProp.TryGetDoubleValue(out tempval))
                                    {
                                        tempAgencydefaults.AgencyBoxBaseLowerYDist = tempval;
                                    }
                                }

                                tempProp = DefaultSettingInstance.GetPropertyValue("AgencyBoxBaseWidth");
                                if (tempProp != null)
                                {
                                    double tempval = 0.0;

                                    if (tempProp.TryGetDoubleValue(out tempval))
                                    {
                                        tempAgencydefaults.AgencyBoxBaseWidth = tempval;
                                    }
                                }

                                tempProp = DefaultSettingInstance.GetPropertyValue("AgencyBoxBaseHeight");
                                if (tempProp != null)
                                {
                                    double tempval = 0.0;

                                    if (tempProp.TryGetDoubleValue(out tempval))
                                    {
                                        tempAgencydefaults.AgencyBoxBaseHeight = tempval;
                                    }
                                }

                                CellDefaultsList.Add(tempAgencydefaults);
                                // This break only leaves the loop over the current element's
                                // items; the loop over elements keeps running.
                                break;
                            }
                        }
                    }
                }
            }

            return CellDefaultsList;
        }
    }
}
