/*
 * Rewrites six agency-box dimension properties on one item-type instance in a sheet's model, saves
 * the file, and copies the same values into the in-memory sheet record. The file comes from a
 * local path when propFileID is -1. Otherwise it is a PW document, which is checked out, or reused
 * if the user already has it checked out, through PWWrappers calls. Once the file is open, both
 * sources share one path: reject read-only files, load the model, call updateItemTypeLibInFile,
 * find the matching instance, write the values, save, release the file and check it in. Most steps
 * report to lblProgress on the UI thread and append an indented line to Globals.strResultsList.
 * The method returns true only when an instance was written and ProcessChanges did not return a
 * failure status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bentley.DgnPlatformNET;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.MstnPlatformNET;
using System.Windows.Controls;
using System.Threading.Tasks;
using Bentley.EC.Persistence.Query;
using Bentley.DgnPlatformNET.Elements;
using ODOTPWWrappers;
using System.Linq;
using System.Windows;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Threading;

namespace WelleZo
{
    public partial class Methods
    {
        /// <summary>
        /// The sheet supplies the file source (propFileID, propFolderID, propFilePath), the model
        /// (propModelID) and the target instance (propitemTypeInstanceID). DefaultAgencyBoxValues
        /// supplies the six values written both to the file and to selSheet.propFields.
        /// </summary>
        public static async Task<bool> updateItemTypeAgencyProps(Sheet selSheet, AgencyCellDefaults DefaultAgencyBoxValues, CancellationToken ct)
        {
            // Awaiting the delay hands a Task back to the caller before any file work begins, so
            // the rest of the method runs as a continuation.
            await Task.Delay(1);

            // Dispatcher.Invoke runs the label update on the window's UI thread and waits for it,
            // so lblProgress can be set whichever thread this code resumes on.
            MainWindow.s_window.Dispatcher.Invoke(() =>
            {
                MainWindow.s_window.lblProgress.Content = "Processing... " + selSheet.propFilePath + ", Model: " + selSheet.propModelName;
            });

            // Globals.strResultsList is a running log across sheets. This header line is followed
            // by four-space-indented lines, one for each step taken on this sheet.
            Globals.strResultsList = Globals.strResultsList + "Processing... " + selSheet.propFilePath + ", Model: " + selSheet.propModelName + " \n";

            // tmpDgnFileOwner is set only on paths that create a DgnFile. isActiveFile stops the
            // session's own open file from being released. DocAlreadyCheckedOutByMe stops the
            // check-in of a document the user already held before this run.
            DgnFileOwner tmpDgnFileOwner;
            DgnFile SheetFile = null;
            // Changes turns true only after WriteChanges succeeds and goes back to false if the
            // save fails. It decides both the return value and whether propFields are updated.
            bool Changes = false;
            bool isActiveFile = false;
            bool DocAlreadyCheckedOutByMe = false;

            // A propFileID of -1 marks a plain local file opened from propFilePath. Any other
            // value is a PW document ID, used together with propFolderID.
            if (selSheet.propFileID == -1)
            {
                //Open local file
                tmpDgnFileOwner = DgnFile.Create(DgnDocument.CreateForLocalFile(selSheet.propFilePath), DgnFileOpenMode.ReadWrite);
                SheetFile = tmpDgnFileOwner.DgnFile;

                //Check if file is already opened in current session
                DgnFile curFile = Session.Instance.GetActiveDgnFile();
                // The two file names are compared as exact, case-sensitive strings.
                if (curFile.GetFileName() == tmpDgnFileOwner.DgnFile.GetFileName())
                {
                    // When the sheet is already the active file, the new handle is dropped and the
                    // session's own DgnFile is used instead. isActiveFile then keeps every later
                    // cleanup from releasing it. The empty catches keep a failing release from
                    // stopping the switch.
                    try { SheetFile.Release(); } catch { }
                    try { tmpDgnFileOwner.Dispose(); } catch { }
                    SheetFile = curFile;
                    isActiveFile = true;

                    MainWindow.s_window.Dispatcher.Invoke(() =>
                    {
                        MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File already opened";
                    });
                    Globals.strResultsList = Globals.strResultsList + "    File already opened \n";
                }
                else
                {
                    // Cancellation is checked just before the load. The handle is freed first so
                    // nothing stays open when OperationCanceledException propagates to the caller.
                    if (ct.IsCancellationRequested)
                    {
                        try { SheetFile.Release(); } catch { }
                        try { tmpDgnFileOwner.Dispose(); } catch { }
                        ct.ThrowIfCancellationRequested();
                    }
                    StatusInt status;
                    // LoadDgnFile reports through status rather than throwing. A non-success
                    // status frees the handle and ends this sheet with false.
                    SheetFile.LoadDgnFile(out status);
                    isActiveFile = false;
                    if (status != StatusInt.Success)
                    {
                        MainWindow.s_window.Dispatcher.Invoke(() =>
                        {
                            MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to Open file";
                        });
                        Globals.strResultsList = Globals.strResultsList + "    Failed to Open file \n";

                        try { SheetFile.Release(); } catch { }
                        try { tmpDgnFileOwner.Dispose(); } catch { }
                        return false;
                    }
                    else
                    {
                        MainWindow.s_window.Dispatcher.Invoke(() =>
                        {
                            MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Opened File";
                        });
                        Globals.strResultsList = Globals.strResultsList + "    Opened File \n";
                    }
                }
            }
            else
            {
                //Get Session of PW
                if (PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer)))
                {
                    // The session made current just above is the one every PWWrappers call in this
                    // branch relies on. If that switch fails, control goes to the last else branch
                    // instead.
                    StringBuilder sbWorkingDir = new StringBuilder(1024);

                    // Reads the user's working directory setting into sbWorkingDir, which becomes the
                    // checkout destination. The buffer size passed must match the capacity of
                    // 1024.
                    bool bGotWorkingDir = PWWrappers.aaApi_GetUserStringSetting(171, sbWorkingDir, 1024);
                    string strWorkingDir = sbWorkingDir.ToString();

                    StringBuilder sbLocalPath = new StringBuilder(1024);

                    if (bGotWorkingDir)
                    {
                        //Check if the file is already checked out to the user by another process
                        if (!PWWrappers.aaApi_IsDocumentCheckedOutToMe(selSheet.propFolderID, selSheet.propFileID, ref DocAlreadyCheckedOutByMe))
                        {
                            // If the query itself fails, the document is treated as not held by
                            // the user, and a fresh checkout is attempted.
                            MainWindow.s_window.Dispatcher.Invoke(() =>
                            {
                                MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check if user already has document checked out, assumed it is not checked out";
                            });
                            Globals.strResultsList = Globals.strResultsList + "    Failed to check if user already has document checked out, assumed it is not checked out \n";
                            DocAlreadyCheckedOutByMe = false;
                        }


                        //Check out file
                        bool bCheckOut = false;
                        sbLocalPath = new StringBuilder(1024);
                        // A document the user already holds is not checked out again; its existing
                        // local copy is used instead. The same flag later leaves that document
                        // checked out.
                        if (!DocAlreadyCheckedOutByMe)
                        {
                            //For running on background thread
                            if (ct.IsCancellationRequested)
                            {
                                // A cancel here needs no cleanup, because nothing has been checked
                                // out or opened yet.
                                ct.ThrowIfCancellationRequested();
                            }

                            // The checkout gets strWorkingDir as its destination and writes the
                            // local path into sbLocalPath, limited to the 1024 capacity passed
                            // with it.
                            bCheckOut = PWWrappers.aaApi_CheckOutDocument(selSheet.propFolderID, selSheet.propFileID, strWorkingDir, sbLocalPath, 1024);
                        }
                        else
                        {
                            bCheckOut = PWWrappers.aaApi_GetDocumentFileName(selSheet.propFolderID, selSheet.propFileID, sbLocalPath, 1024);
                        }
                        // On either branch, sbLocalPath now holds the local path of the copy that will be
                        // opened.
                        if (bCheckOut)
                        {
                            if (DocAlreadyCheckedOutByMe)
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File already checked out to user";
                                });
                                Globals.strResultsList = Globals.strResultsList + "    File already checked out to user \n";
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File checked out";
                                });
                                Globals.strResultsList = Globals.strResultsList + "    File checked out \n";
                            }

                            //Open local file
                            tmpDgnFileOwner = DgnFile.Create(DgnDocument.CreateForLocalFile(sbLocalPath.ToString()), DgnFileOpenMode.ReadWrite);
                            // From here on, the document's local copy goes through the same steps
                            // as a local file: active-file test, cancel check, then load.
                            SheetFile = tmpDgnFileOwner.DgnFile;

                            StatusInt status;
                            //Check if file is already opened in current session
                            DgnFile curFile = Session.Instance.GetActiveDgnFile();
                            // Same active-file test as for local files: a document already open in
                            // the session is used in place rather than opened a second time.
                            if (curFile.GetFileName() == tmpDgnFileOwner.DgnFile.GetFileName())
                            {
                                try { SheetFile.Release(); } catch { }
                                try { tmpDgnFileOwner.Dispose(); } catch { }
                                SheetFile = curFile;
                                isActiveFile = true;

                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File already opened";
                                });
                                Globals.strResultsList = Globals.strResultsList + "    File already opened \n";
                            }
                            else
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    try { SheetFile.Release(); } catch { }
                                    try { tmpDgnFileOwner.Dispose(); } catch { }
                                    // Once a checkout may have happened, a cancel must also hand
                                    // the document back. So checkInIfCheckedOutHere gets the
                                    // prior-checkout flag before the exception is thrown.
                                    checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                                    ct.ThrowIfCancellationRequested();
                                }
                                SheetFile.LoadDgnFile(out status);
                                isActiveFile = false;
                                if (status != StatusInt.Success)
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to Open file";
                                    });
                                    Globals.strResultsList = Globals.strResultsList + "    Failed to Open file \n";

                                    try { SheetFile.Release(); } catch { }
                                    try { tmpDgnFileOwner.Dispose(); } catch { }
                                    // A failed load gets the same cleanup: free the handle,
                                    // dispose the owner, then pass the document to
                                    // checkInIfCheckedOutHere.
                                    checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                                    return false;
                                }
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File opened";
                                });
                                Globals.strResultsList = Globals.strResultsList + "    File opened \n";
                            }
                        }
                        else
                        {
                            //Write out message why checkout failed
                            string userName = "";
                            // The failure message tries to name who holds the document. Its
                            // location records matching "CO" are selected, and a positive count
                            // means at least one exists. A count of zero or less falls through to
                            // the generic message.
                            int numCOLocs = PWWrappers.aaApi_SelectLocationsByProp(selSheet.propFolderID, selSheet.propFileID, -1, "CO", null, null);
                            if (numCOLocs > 0)
                            {
                                // The value read from the first selected location (index 0) is
                                // used as a user ID. Zero skips the user lookup and leaves
                                // userName empty.
                                int userID = PWWrappers.aaApi_GetLocationNumericProperty(5, 0);
                                if (userID != 0)
                                {
                                    // The name is read only when aaApi_SelectUser returns exactly
                                    // 1.
                                    if (PWWrappers.aaApi_SelectUser(userID) == 1)
                                    {
                                        userName = PWWrappers.aaApi_GetUserStringProperty(2, 0);
                                    }
                                }
                            }
                            // An empty userName, from any failed step above, gives the generic
                            // message. Both messages end the sheet with false, with no file
                            // opened.
                            if (userName != "")
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check out, file currently checked out to " + userName;
                                });
                                Globals.strResultsList = Globals.strResultsList + "    Failed to check out, file currently checked out to " + userName + " \n";
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check out file";
                                });
                                Globals.strResultsList = Globals.strResultsList + "    Failed to check out file \n";
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // Without a working directory there is nowhere to check out to, so the
                        // sheet fails before any checkout is tried.
                        MainWindow.s_window.Dispatcher.Invoke(() =>
                        {
                            MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to get PW working Directory";
                        });
                        Globals.strResultsList = Globals.strResultsList + "    Failed to get PW working Directory\n";
                        return false;
                    }

                }
                else
                {
                    // This branch runs when the stored session could not be made current, so no
                    // document call was made.
                    MainWindow.s_window.Dispatcher.Invoke(() =>
                    {
                        MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to get PW working Directory";
                    });
                    Globals.strResultsList = Globals.strResultsList + "    Failed to get session of PW\n";
                    return false;
                }
            }

            // The shared path for both sources. From here on, every early exit releases SheetFile
            // only when isActiveFile is false.
            if (SheetFile.IsLoaded && SheetFile.IsOpen)
            {
                // Each cancel point from here on follows the same order: release the file unless
                // it is the active one, dispose the owner, call checkInIfCheckedOutHere, then
                // throw.
                if (ct.IsCancellationRequested)
                {
                    try
                    {
                        if (!isActiveFile)
                        {
                            SheetFile.Release();
                        }
                    }
                    catch (Exception ex)
                    { }

                    try { tmpDgnFileOwner.Dispose(); } catch { }
                    checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                    ct.ThrowIfCancellationRequested();
                }
                //Check if readonly
                if (SheetFile.IsReadOnly)
                {
                    //Release the DGNFile
                    try
                    {
                        if (!isActiveFile)
                        {
                            SheetFile.Release();
                        }
                    }
                    catch (Exception ex)
                    { }
                    // A read-only file cannot take the property writes, so it is rejected before
                    // the model load. The document is still passed to checkInIfCheckedOutHere.
                    MainWindow.s_window.Dispatcher.Invoke(() =>
                    {
                        MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File is readonly!, Failed to update file!";
                    });
                    Globals.strResultsList = Globals.strResultsList + "    File is readonly!, Failed to update file! \n";
                    try { tmpDgnFileOwner.Dispose(); } catch { }
                    checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                    return false;
                }

                //Load the Model
                StatusInt modelStatus;
                // The model is chosen by selSheet.propModelID. A non-success status frees the file
                // and passes the document to checkInIfCheckedOutHere before returning false.
                SheetFile.LoadRootModelById(out modelStatus, selSheet.propModelID, true, false, true);
                if (modelStatus != StatusInt.Success)
                {
                    //Release the DGNFile
                    try
                    {
                        if (!isActiveFile)
                        {
                            SheetFile.Release();
                        }
                    }
                    catch (Exception ex)
                    { }
                    MainWindow.s_window.Dispatcher.Invoke(() =>
                    {
                        MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to load model data";
                    });
                    Globals.strResultsList = Globals.strResultsList + "    Failed to load model data\n";
                    try { tmpDgnFileOwner.Dispose(); } catch { }
                    checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                    return false;
                }

                // A second cancel point sits between the model load and the item type work. It
                // uses the same release, dispose and check-in order.
                if (ct.IsCancellationRequested)
                {
                    try
                    {
                        if (!isActiveFile)
                        {
                            SheetFile.Release();
                        }
                    }
                    catch (Exception ex)
                    { }

                    try { tmpDgnFileOwner.Dispose(); } catch { }
                    checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                    ct.ThrowIfCancellationRequested();
                }

                MainWindow.s_window.Dispatcher.Invoke(() =>
                {
                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Loaded Model";
                });
                Globals.strResultsList = Globals.strResultsList + "    Loaded Model\n";

                //First Make sure the proper ItemTypes are defined in this file, search based on the ItemType name
                var ITinfo = ConfigurationManager.GetVariable("SOLRIMEX_SheetItemTypesInfo");
                // The configuration value is split on '~', and only element 1 is used, for the log
                // line. The value must therefore hold at least two parts, or strITinfo[1] throws
                // outside any try.
                String[] strITinfo = ITinfo.Split(new char[] { ('~') });

                // updateItemTypeLibInFile runs before the schema lookup below, so the search sees
                // the item types as they stand after that call.
                WelleZo.Methods.updateItemTypeLibInFile(SheetFile);
                Globals.strResultsList = Globals.strResultsList + "    Updated " + strITinfo[1] + " Item Type Library from DGNLIB\n";

                //Get EC Property for sheet
                DgnECManager.Manager.GetFileProperties(SheetFile, ECQueryProcessFlags.SearchAllIntrinsic | ECQueryProcessFlags.SearchAllExtrinsic);

                try
                {
                    //Get the ItemType for "AgencyBoxSymbology"
                    var fileDTScope = FindInstancesScope.CreateScope(SheetFile, new FindInstancesScopeOption(DgnECHostType.All, false));
                    // The schema name is "DgnCustomItemTypes_" plus Globals.strItemTypeLib,
                    // requested at version 1.0 with LatestCompatible matching. A null result
                    // leaves the class list empty, so no instance can be written and Changes stays
                    // false.
                    var DTItemSchema = DgnECManager.Manager.LocateSchemaInScope(fileDTScope, "DgnCustomItemTypes_" + Globals.strItemTypeLib, 1, 0, (SchemaMatchType.LatestCompatible));
                    var AgencyBoxList = new List<IECClass>();
                    IECClass[] DTItems;
                    if (DTItemSchema == null)
                    {
                        DTItems = AgencyBoxList.ToArray();
                    }
                    else
                    {
                        foreach (IECClass curDTClass in DTItemSchema.GetClasses())
                        {
                            if (ct.IsCancellationRequested)
                            {
                                //Release the DGNFile
                                try
                                {
                                    if (!isActiveFile)
                                    {
                                        SheetFile.Release();
                                    }
                                }
                                catch (Exception ex)
                                { }

                                ct.ThrowIfCancellationRequested();
                            }

                            // A class is kept when its display label contains Globals.strKeyText,
                            // with both sides upper-cased. For example, with a key of "agencybox",
                            // a class labelled "AgencyBoxSymbology" matches and one labelled
                            // "Title" does not.
                            if (curDTClass.DisplayLabel.ToUpper().Contains(Globals.strKeyText.ToUpper())) AgencyBoxList.Add(curDTClass);
                        }
                        DTItems = AgencyBoxList.ToArray();
                    }
                    // One query covers all the kept classes and selects every property, so each
                    // returned instance carries the values the loop below edits.
                    var AgencyBoxItemsFilter = new ECQuery(DTItems);
                    AgencyBoxItemsFilter.SelectClause.SelectAllProperties = true;

                    //Get the ItemTypes from "AgencyBoxSymbology"
                    var Options = new FindInstancesScopeOption(DgnECHostType.File, false);
                    Options.SearchPublicChildren = true; //Include children symbology
                    // Instances of all the kept classes come back in one collection from the
                    // file-hosted scope.
                    var AgencyBoxItemsColl = DgnECManager.Manager.FindInstances(FindInstancesScope.CreateScope(SheetFile, Options), AgencyBoxItemsFilter);
                    foreach (var AgencyBoxItem in AgencyBoxItemsColl)
                    {
                        // Only the instance whose InstanceId equals
                        // selSheet.propitemTypeInstanceID is edited. The break at the end of this
                        // block means at most one instance is written per call.
                        if (AgencyBoxItem.InstanceId == selSheet.propitemTypeInstanceID)
                        {
                            // Properties are matched by display label, case-insensitively, against
                            // six names. Any other property keeps the value that was read. Each
                            // new value is the ToString() text of the matching
                            // DefaultAgencyBoxValues member.
                            foreach (IECPropertyValue pValue in AgencyBoxItem)
                            {
                                if (pValue.Property.DisplayLabel.ToUpper() == "XBaseLength".ToUpper())
                                {
                                    pValue.StringValue = DefaultAgencyBoxValues.XBaseLength.ToString();
                                }
                                else if (pValue.Property.DisplayLabel.ToUpper() == "YBaseLength".ToUpper())
                                {
                                    pValue.StringValue = DefaultAgencyBoxValues.YBaseLength.ToString();
                                }
                                else if (pValue.Property.DisplayLabel.ToUpper() == "AgencyBoxBaseLowerXDist".ToUpper())
                                {
                                    pValue.StringValue = DefaultAgencyBoxValues.AgencyBoxBaseLowerXDist.ToString();
                                }
                                else if (pValue.Property.DisplayLabel.ToUpper() == "AgencyBoxBaseLowerYDist".ToUpper())
                                {
                                    pValue.StringValue = DefaultAgencyBoxValues.AgencyBoxBaseLowerYDist.ToString();
                                }
                                else if (pValue.Property.DisplayLabel.ToUpper() == "AgencyBoxBaseWidth".ToUpper())
                                {
                                    pValue.StringValue = DefaultAgencyBoxValues.AgencyBoxBaseWidth.ToString();
                                }
                                else if (pValue.Property.DisplayLabel.ToUpper() == "AgencyBoxBaseHeight".ToUpper())
                                {
                                    pValue.StringValue = DefaultAgencyBoxValues.AgencyBoxBaseHeight.ToString();
                                }
                            }

                            // The edits exist only on the in-memory instance until WriteChanges
                            // runs. A non-success status leaves the loop with Changes still false,
                            // so nothing is saved and the method returns false.
                            var updateStatus = AgencyBoxItem.WriteChanges();

                            if (updateStatus != StatusInt.Success)
                            {
                                break;
                            }

                            Changes = true;

                            // ProcessAffected runs after the write and before the save, so
                            // dependency handling reacts to the changed instance before the file
                            // is written.
                            DependencyManager.ProcessAffected();

                            MainWindow.s_window.Dispatcher.Invoke(() =>
                            {
                                MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... ItemType Values updated in model, saving...";
                            });
                            Globals.strResultsList = Globals.strResultsList + "    AgencyBox ItemType Values updated in model\n";
                            break;
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Any exception during the search or write lands here. The sheet is logged as
                    // failed but still goes through the save, release and check-in steps, with
                    // Changes unchanged.
                    MainWindow.s_window.Dispatcher.Invoke(() =>
                    {
                        MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Unknown error occurred when searching for ItemTypes in model";
                    });
                    Globals.strResultsList = Globals.strResultsList + "    Failed, Unknown error occurred when searching for ItemTypes in model\n";
                }

                try
                {
                    if (Changes)
                    {
                        // ProcessChanges with DgnSaveReason.FileClose saves the file. A
                        // non-success status clears Changes, so the method returns false and
                        // propFields are left as they were.
                        var status = SheetFile.ProcessChanges(DgnSaveReason.FileClose);
                        if (status != StatusInt.Success)
                        {
                            Changes = false;
                            MainWindow.s_window.Dispatcher.Invoke(() =>
                            {
                                MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to save file, ItemType Values NOT UPDATED!";
                            });
                            Globals.strResultsList = Globals.strResultsList + "    Failed to save file, AgencyBox ItemType Values NOT UPDATED!\n";
                        }
                        else
                        {
                            MainWindow.s_window.Dispatcher.Invoke(() =>
                            {
                                MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Saved file";
                            });
                            Globals.strResultsList = Globals.strResultsList + "    Saved file\n";
                        }
                    }
                    else
                    {
                        MainWindow.s_window.Dispatcher.Invoke(() =>
                        {
                            MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to updated Item Type values";
                        });
                        Globals.strResultsList = Globals.strResultsList + "    Failed to update AgencyBox Item Type values\n";
                    }
                    //Release the DGNFile
                    if (!isActiveFile)
                    {
                        // The active file belongs to the session, so it is neither released nor
                        // disposed here. For a file opened by this method, release happens before
                        // the check-in below.
                        try { SheetFile.Release(); } catch { }
                        try { tmpDgnFileOwner.Dispose(); } catch { }
                    }


                }
                catch (Exception ex)
                {
                    //Release the DGNFile
                    if (!isActiveFile)
                    {
                        // The same release rule applies if the save step throws, so a failed save
                        // still frees the handle of a file opened here.
                        try { SheetFile.Release(); } catch { }
                        try { tmpDgnFileOwner.Dispose(); } catch { }
                    }
                }

                // Only PW documents are checked in; a local file with a propFileID of -1 skips
                // this block. The check-in happens whether or not the values were saved.
                if (selSheet.propFileID != -1)
                {
                    // A document the user already held before this run is left checked out,
                    // keeping that existing checkout as it was.
                    if (DocAlreadyCheckedOutByMe)
                    {
                        MainWindow.s_window.Dispatcher.Invoke(() =>
                        {
                            MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File left checked out";
                        });
                        Globals.strResultsList = Globals.strResultsList + "    File left checked out since it was already checked out before this process started\n";
                    }
                    else
                    {
                        // A failed check-in is only logged and does not change the return value.
                        if (!PWWrappers.aaApi_CheckInDocument(selSheet.propFolderID, selSheet.propFileID))
                        {
                            MainWindow.s_window.Dispatcher.Invoke(() =>
                            {
                                MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check file back in";
                            });
                            Globals.strResultsList = Globals.strResultsList + "    Failed to check file back in\n";
                        }
                        else
                        {
                            MainWindow.s_window.Dispatcher.Invoke(() =>
                            {
                                MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File Checked in";
                            });
                            Globals.strResultsList = Globals.strResultsList + "    File Checked in\n";
                        }
                    }
                }

                // The sheet's field list is updated only after a successful save. It uses the same
                // six names, compared case-insensitively on propFieldName, so the in-memory record
                // matches what the file now holds.
                if (Changes)
                {
                    foreach (Field curField in selSheet.propFields)
                    {
                        if (curField.propFieldName.ToUpper() == "XBaseLength".ToUpper())
                        {
                            curField.propFieldValue = DefaultAgencyBoxValues.XBaseLength.ToString();
                        }
                        else if (curField.propFieldName.ToUpper() == "YBaseLength".ToUpper())
                        {
                            curField.propFieldValue = DefaultAgencyBoxValues.YBaseLength.ToString();
                        }
                        else if (curField.propFieldName.ToUpper() == "AgencyBoxBaseLowerXDist".ToUpper())
                        {
                            curField.propFieldValue = DefaultAgencyBoxValues.AgencyBoxBaseLowerXDist.ToString();
                        }
                        else if (curField.propFieldName.ToUpper() == "AgencyBoxBaseLowerYDist".ToUpper())
                        {
                            curField.propFieldValue = DefaultAgencyBoxValues.AgencyBoxBaseLowerYDist.ToString();
                        }
                        else if (curField.propFieldName.ToUpper() == "AgencyBoxBaseWidth".ToUpper())
                        {
                            curField.propFieldValue = DefaultAgencyBoxValues.AgencyBoxBaseWidth.ToString();
                        }
                        else if (curField.propFieldName.ToUpper() == "AgencyBoxBaseHeight".ToUpper())
                        {
                            curField.propFieldValue = DefaultAgencyBoxValues.AgencyBoxBaseHeight.ToString();
                        }
                
                    }
                    // Returning true tells the caller the values reached both the file and
                    // propFields. Every other outcome in this method returns false or throws.
                    return true;
                }
                else
                    return false;
            }
            else
            {
                //Failed to open file
                //Release the DGNFile
                try
                {
                    // This branch runs when the handle is not both loaded and open. It is freed
                    // unless it is the active file, and the document is then passed to
                    // checkInIfCheckedOutHere.
                    if (!isActiveFile)
                    {
                        try { SheetFile.Release(); } catch { }
                        try { tmpDgnFileOwner.Dispose(); } catch { }
                    }
                }
                catch (Exception ex)
                { }

                MainWindow.s_window.Dispatcher.Invoke(() =>
                {
                    MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Unknown error, Failed to open file";
                });
                Globals.strResultsList = Globals.strResultsList + "    Unknown error, Failed to open file \n";
                checkInIfCheckedOutHere(selSheet, DocAlreadyCheckedOutByMe);
                return false;
            }
        }
    }
}
