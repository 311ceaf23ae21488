/*
 * Pushes the values in a field list into one sheet model of a design file, opening the file
 * locally or checking it out through PWWrappers first, and reports each step. The method gets a
 * DgnFile and loads the sheet's model. It writes Title and Comments into the file's
 * DgnFileProperties instance. It finds the item-type instance whose InstanceId matches the
 * sheet's, copies matching field values into it, and sets the model description and sheet name. It
 * then saves, releases the file and checks the document back in. Progress goes to lblProgress
 * through the UI dispatcher and to Globals.strResultsList. When the save succeeds, the in-memory
 * Sheet, its scale and sheet-range fields, and other Sheets on the same local path are synced to
 * the new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bentley.MstnPlatformNET;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using System.Windows;
using Bentley.DgnPlatformNET.Elements;
using DialogResult = System.Windows.Forms.DialogResult;
using System.IO;
using Path = System.IO.Path;
using Bentley.ECObjects.Schema;
using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.EC.Persistence.Query;
using System.Threading;
using System.Collections.Concurrent;
namespace WelleZo
{
    public partial class Methods
    {
        
        /// <summary>
        /// Returns true only when the matching item-type instance was written and the file then
        /// saved. Every failed step returns false, and every early exit first releases the file
        /// unless the session owns it. Cancellation is raised with ThrowIfCancellationRequested,
        /// and before most of those throws the document is checked back in if this call checked it
        /// out. fieldlist must hold at least two entries, with the title at index 0 and the
        /// comments at index 1, because both are read by index further down.
        /// </summary>
        public static async Task<bool> updateItemType(Sheet selSheet, List<Field> fieldlist, CancellationToken ct)
        {
            // An async method runs synchronously until its first await, so this short delay hands
            // the Task back to the caller and runs the rest as a continuation.
            await Task.Delay(1);
            // lblProgress belongs to the UI thread, so every label update goes through
            // Dispatcher.Invoke, which blocks until the UI thread has applied it.
            MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = "Processing... " + selSheet.propFilePath + ", Model: " + selSheet.propModelName);
            // The results log is a single growing string; file-level lines start unindented and
            // each later step for this sheet is indented by four spaces and ends with a newline.
            Globals.strResultsList += "Processing... " + selSheet.propFilePath + ", Model: " + selSheet.propModelName + " \n";
            DgnDocument dgndoc;
            DgnFileOwner hFile;
            // Stays null until one of the open branches assigns it; every branch that reaches the
            // shared load check below has assigned both it and hFile.
            DgnFile retDgnFile = null;
            // Set only when the item-type instance write succeeds and cleared again if the save
            // fails; it alone decides the return value and whether the in-memory sheet is synced.
            bool blnWriteChanges = false;
            // True when retDgnFile is the file the session already has active; that file belongs
            // to the session, so the release paths below skip it.
            bool blnSaveFileAlreadyOpened = false;
            // True when the user already had the document checked out before this call; in that
            // case the method never checks it in, so the prior checkout stays as it was.
            bool bool_File_ck_out = false;
            // A file ID of -1 marks a sheet that lives on the local disk rather than in the
            // document store, so no checkout or check-in is involved.
            if (selSheet.propFileID == -1)
            {
                // Builds a document for the local path and a read-write file handle; hFile owns
                // the DgnFile that retDgnFile now refers to.
                dgndoc = Bentley.DgnPlatformNET.DgnDocument.CreateForLocalFile(selSheet.propFilePath);
                hFile = Bentley.DgnPlatformNET.DgnFile.Create(dgndoc, DgnFileOpenMode.ReadWrite);
                retDgnFile = hFile.DgnFile;
                //check to see if file is already loaded in session
                DgnFile CurFile = Session.Instance.GetActiveDgnFile();
                // If the session's active file has the same name, the new handle is dropped and
                // the active file is used instead, so the same file is not opened a second time.
                if (CurFile.GetFileName() == (hFile.DgnFile.GetFileName()) == true)
                {
                    // Release and Dispose failures are swallowed here and throughout, so cleanup
                    // never masks the result being reported.
                    try
                    {
                        retDgnFile.Release();
                    }
                    catch
                    {

                    }
                    try
                    {
                        hFile.Dispose();
                    }
                    catch
                    {

                    }
                    // From here on the session's file is edited in place, and
                    // blnSaveFileAlreadyOpened keeps the cleanup paths from releasing it.
                    retDgnFile = CurFile;
                    blnSaveFileAlreadyOpened = true;
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File already opened");
                    Globals.strResultsList += "    File already opened \n";
                }
                else
                {
                    // Checked before the load, the slow step; the handle is freed first so a
                    // cancelled run leaves nothing open, then OperationCanceledException goes to
                    // the caller.
                    if (ct.IsCancellationRequested)
                    {
                        try
                        {
                            retDgnFile.Release();
                        }
                        catch
                        {

                        }
                        try
                        {
                            hFile.Dispose();
                        }
                        catch
                        {

                        }
                        ct.ThrowIfCancellationRequested();
                    }
                    StatusInt loadStatus;
                    // Only now is the file's content read; the handle made above is not usable for
                    // models until this reports Success.
                    retDgnFile.LoadDgnFile(out loadStatus);
                    blnSaveFileAlreadyOpened = false;
                    // A failed load frees the handle and returns false; local files need no
                    // check-in.
                    if (loadStatus != StatusInt.Success)
                    {
                        MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to Open file");
                        Globals.strResultsList += "    Failed to Open file \n";
                        try
                        {
                            retDgnFile.Release();
                        }
                        catch
                        {

                        }
                        try
                        {
                            hFile.Dispose();
                        }
                        catch
                        {

                        }
                        return false;
                    }
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Opened File");
                    Globals.strResultsList += "    Opened File \n";
                }
            }
            else
            {
                // Every call into the document store first makes the stored session current; if
                // that fails the sheet is skipped and false is returned.
                if (ODOTPWWrappers.PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer)))
                {
                    // Each native call gets the same 1024 capacity as the buffer it fills, so the
                    // wrapper writes at most that many characters.
                    System.Text.StringBuilder projWorkingDir = new System.Text.StringBuilder(1024);
                    // The string read here becomes the working directory that a checkout copies
                    // the document into.
                    bool blnGotWorkingDir = ODOTPWWrappers.PWWrappers.aaApi_GetUserStringSetting(171, projWorkingDir, 1024);
                    string strProjWorkingDir = projWorkingDir.ToString();
                    System.Text.StringBuilder sbLocalPath = new System.Text.StringBuilder(1024);
                    if (blnGotWorkingDir)
                    {
                        // If the checkout state cannot be read, the file is treated as not checked
                        // out. The method then checks it out itself and checks it back in at the
                        // end.
                        if (ODOTPWWrappers.PWWrappers.aaApi_IsDocumentCheckedOutToMe(selSheet.propFolderID, selSheet.propFileID, ref bool_File_ck_out) == false)
                        {
                            MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check if user already has document checked out, assumed it is not checked out");
                            Globals.strResultsList += "    Failed to check if user already has document checked out, assumed it is not checked out \n";
                            bool_File_ck_out = false;
                        }
                        bool blnGotLocalFile = false;
                        // A fresh buffer receives the local path from whichever call below
                        // succeeds.
                        sbLocalPath = new System.Text.StringBuilder(1024);
                        if (bool_File_ck_out == false)
                        {
                            // Cancellation is honoured before the checkout, while nothing has been
                            // opened or checked out, so there is nothing to clean up.
                            if (ct.IsCancellationRequested)
                            {
                                ct.ThrowIfCancellationRequested();
                            }
                            // Checks the document out into the working directory and writes the
                            // resulting local file path into sbLocalPath.
                            blnGotLocalFile = ODOTPWWrappers.PWWrappers.aaApi_CheckOutDocument(selSheet.propFolderID, selSheet.propFileID, strProjWorkingDir, sbLocalPath, 1024);
                        }
                        else
                        {
                            // The user already holds the checkout, so only the local file name is
                            // fetched and no new checkout is made.
                            blnGotLocalFile = ODOTPWWrappers.PWWrappers.aaApi_GetDocumentFileName(selSheet.propFolderID, selSheet.propFileID, sbLocalPath, 1024);
                        }
                        if (blnGotLocalFile == true)
                        {
                            if (bool_File_ck_out)
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File already checked out to user");
                                Globals.strResultsList += "    File already checked out to user \n";
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File checked out");
                                Globals.strResultsList += "    File checked out \n";
                            }

                            // From here the opening logic matches the local-file branch, but it
                            // works on the checked-out local copy.
                            dgndoc = Bentley.DgnPlatformNET.DgnDocument.CreateForLocalFile(sbLocalPath.ToString());
                            hFile = Bentley.DgnPlatformNET.DgnFile.Create(dgndoc, DgnFileOpenMode.ReadWrite);
                            retDgnFile = hFile.DgnFile;
                            //check to see if file is already loaded in session
                            DgnFile CurFile = Session.Instance.GetActiveDgnFile();
                            if (CurFile.GetFileName() == (hFile.DgnFile.GetFileName()) == true)
                            {
                                try
                                {
                                    retDgnFile.Release();
                                }
                                catch
                                {

                                }
                                try
                                {
                                    hFile.Dispose();
                                }
                                catch
                                {

                                }
                                retDgnFile = CurFile;
                                blnSaveFileAlreadyOpened = true;
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File already opened");
                                Globals.strResultsList += "    File already opened \n";
                            }
                            else
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    try
                                    {
                                        retDgnFile.Release();
                                    }
                                    catch
                                    {

                                    }
                                    try
                                    {
                                        hFile.Dispose();
                                    }
                                    catch
                                    {

                                    }
                                    // The document is checked back in before the cancellation is
                                    // thrown, so a cancelled run leaves only prior checkouts in
                                    // place.
                                    checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                                    ct.ThrowIfCancellationRequested();
                                }
                                StatusInt loadStatus;
                                retDgnFile.LoadDgnFile(out loadStatus);
                                blnSaveFileAlreadyOpened = false;
                                if (loadStatus != StatusInt.Success)
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to Open file");
                                    Globals.strResultsList += "    Failed to Open file \n";
                                    try
                                    {
                                        retDgnFile.Release();
                                    }
                                    catch
                                    {

                                    }
                                    try
                                    {
                                        hFile.Dispose();
                                    }
                                    catch
                                    {

                                    }
                                    // A load failure after a checkout made here also checks the
                                    // document back in before returning false.
                                    checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                                    return false;
                                }
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File opened");
                                Globals.strResultsList += "    File opened \n";
                            }
                        }
                        else
                        {
                            // The checkout failed. These calls try to find who holds the document
                            // so the message can name them, and the name stays empty if any lookup
                            // step fails.
                            string strUserName = "";
                            // Counts location rows that match the given property filter; only when
                            // at least one row exists is row 0 read for the holder's user ID.
                            int iNumCOFound = ODOTPWWrappers.PWWrappers.aaApi_SelectLocationsByProp(selSheet.propFolderID, selSheet.propFileID, -1, "CO", null, null);
                            if (iNumCOFound > 0)
                            {
                                int iCOUserID = ODOTPWWrappers.PWWrappers.aaApi_GetLocationNumericProperty(5, 0);
                                // A user ID of zero means no holder was found, so no user lookup
                                // is made and the generic message is used.
                                if (iCOUserID != 0)
                                {
                                    if (ODOTPWWrappers.PWWrappers.aaApi_SelectUser(iCOUserID) == 1)
                                    {
                                        strUserName = ODOTPWWrappers.PWWrappers.aaApi_GetUserStringProperty(2, 0);
                                    }
                                }
                            }
                            if (strUserName != "")
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check out, file currently checked out to " + strUserName);
                                Globals.strResultsList += "    Failed to check out, file currently checked out to " + strUserName + " \n";
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check out file");
                                Globals.strResultsList += "    Failed to check out file \n";
                            }
                            // Nothing was checked out or opened on this path, so false is returned
                            // without any cleanup.
                            return false;
                        }
                    }
                    else
                    {
                        MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to get PW working Directory");
                        Globals.strResultsList += "    Failed to get PW working Directory\n";
                        return false;
                    }
                }
                else
                {
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to get PW working Directory");
                    Globals.strResultsList += "    Failed to get session of PW\n";
                    return false;
                }
            }
            // Both loaded and open are required before any editing; otherwise the generic
            // open-failure branch at the end handles cleanup.
            if (retDgnFile.IsLoaded == true && retDgnFile.IsOpen == true)
            {
                // Cancellation after loading releases the file (unless the session owns it),
                // disposes the handle, checks in if checked out here, and then throws.
                if (ct.IsCancellationRequested)
                {
                    try
                    {
                        if (blnSaveFileAlreadyOpened == false)
                        {
                            retDgnFile.Release();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    try
                    {
                        hFile.Dispose();
                    }
                    catch
                    {

                    }
                    checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                    ct.ThrowIfCancellationRequested();
                }
                // A read-only file cannot take the item-type and model changes, so it is released
                // and the sheet reported as not updated.
                if (retDgnFile.IsReadOnly == true)
                {
                    try
                    {
                        if (blnSaveFileAlreadyOpened == false)
                        {
                            retDgnFile.Release();
                        }
                        
                    }
                    catch (Exception)
                    {

                    }
                    MainWindow.s_window.Dispatcher.Invoke(() =>MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File is readonly!, Failed to update file!");
                    Globals.strResultsList += "    File is readonly!, Failed to update file! \n";
                    try
                    {
                        hFile.Dispose();
                    }
                    catch
                    {

                    }
                    checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                    return false;
                }
                // VerifySheet is expected to set propVerified; its out value is discarded and only
                // propVerified is read again below.
                if (selSheet.propVerified == false)
                {
                    VerifySheet(selSheet, false, out _);
                }
                if (selSheet.propVerified == true)
                {
                    //attempt to load model
                    StatusInt istatus;
                    DgnModel ldModel = null;
                    // Loads the sheet's model by its stored ID; the returned model is used later
                    // for the description, the sheet name and agency cell placement.
                    ldModel = retDgnFile.LoadRootModelById(out istatus, selSheet.propModelID, true, false, true);
                    if (istatus != StatusInt.Success)
                    {
                        // If loading by ID fails, an already-loaded model with the sheet's model
                        // name is used instead and the status is treated as Success.
                        ldModel = retDgnFile.GetLoadedModelsCollection().FirstOrDefault(z => z.ModelName == selSheet.propModelName);
                        if (ldModel != null)
                        {
                            istatus = StatusInt.Success;
                        }
                    }
                    // No model by either route means nothing can be updated; the file is released,
                    // checked in if checked out here, and false returned.
                    if (istatus != StatusInt.Success)
                    {
                        try
                        {
                            if (blnSaveFileAlreadyOpened == false)
                            {
                                retDgnFile.Release();
                            }
                        }
                        catch (Exception)
                        {

                        }
                        MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to load model data");
                        Globals.strResultsList += "    Failed to load model data\n";
                        try
                        {
                            hFile.Dispose();
                        }
                        catch
                        {

                        }
                        checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                        return false;
                    }
                    else
                    {
                        if (ct.IsCancellationRequested)
                        {
                            try
                            {
                                if (blnSaveFileAlreadyOpened == false)
                                {
                                    retDgnFile.Release();
                                }
                            }
                            catch (Exception)
                            {

                            }
                            try
                            {
                                hFile.Dispose();
                            }
                            catch
                            {

                            }
                            checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                            ct.ThrowIfCancellationRequested();
                        }
                        MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Loaded Model");
                        Globals.strResultsList += "    Loaded Model\n";
                        //update design file properties
                        var fileProperties = DgnECManager.Manager.GetFileProperties(retDgnFile, ECQueryProcessFlags.SearchAllExtrinsic | ECQueryProcessFlags.SearchAllClasses);

                        foreach (var fileInstance in fileProperties)
                        {
                            if ("DgnFileProperties" == fileInstance.ClassDefinition.Name)
                            {
                                Console.WriteLine("Class name: " + fileInstance.ClassDefinition.Name);
                                // Comments comes from fieldlist[1] and Title from fieldlist[0];
                                // the List indexer throws ArgumentOutOfRangeException when
                                // fieldlist has fewer than two entries, and this code is outside
                                // the try below.
                                fileInstance.SetAsString("Comments", fieldlist[1].propFieldValue);
                                fileInstance.SetAsString("Title", fieldlist[0].propFieldValue);
                                fileInstance.WriteChanges();
                                break;
                            }
                        }

                        //update the model description proeprty and sheet number property
                        try
                        {
                            //update sheet item type in model
                            string strUpdTitle1 = "";
                            string strUpdTitle2 = "";
                            string strUpdTitle3 = "";
                            string strUpdSheetNum = "";
                            // The scope spans every host type in the file so the item-type schema
                            // can be found wherever it is stored.
                            FindInstancesScope scope = FindInstancesScope.CreateScope(retDgnFile, new FindInstancesScopeOption(DgnECHostType.All, false));
                            // The schema name is a fixed prefix plus the library name, e.g.
                            // strItemTypeLib "Sheet" gives "DgnCustomItemTypes_Sheet"; version 1.0
                            // with LatestCompatible also accepts a newer compatible version.
                            IECSchema schm = DgnECManager.Manager.LocateSchemaInScope(scope, "DgnCustomItemTypes_" + Globals.strItemTypeLib, 1, 0, SchemaMatchType.LatestCompatible);
                            List<IECClass> allCategories = new List<IECClass>();
                            // Stays an empty array when the schema is not found, so the query
                            // below runs over no classes.
                            IECClass[] classes = new IECClass[0];
                            if (schm != null)
                            {
                                //get category
                                foreach (var ecClass in schm.GetClasses())
                                {
                                    if (ct.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            if (blnSaveFileAlreadyOpened == false)
                                            {
                                                retDgnFile.Release();
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        ct.ThrowIfCancellationRequested();
                                    }
                                    // Collects every class whose display label contains
                                    // strKeyText, ignoring case through ToUpper; e.g. key "sheet"
                                    // matches a label "Plan Sheet Border".
                                    if (ecClass.DisplayLabel.ToUpper().Contains(Globals.strKeyText.ToUpper()) == true)
                                    {
                                        allCategories.Add(ecClass);
                                    }
                                }
                            }
                            classes = allCategories.ToArray();

                            // One query covers all collected classes and asks for every property,
                            // so each instance can be scanned by property label below.
                            ECQuery instanceQuery = new ECQuery(classes);
                            instanceQuery.SelectClause.SelectAllProperties = true;
                            // Only element-hosted instances are searched, and SearchPublicChildren
                            // includes instances held on public child elements.
                            var elementScopeOption = new FindInstancesScopeOption(DgnECHostType.Element, false);
                            elementScopeOption.SearchPublicChildren = true;
                            DgnECInstanceCollection instances = DgnECManager.Manager.FindInstances(FindInstancesScope.CreateScope(retDgnFile, elementScopeOption), instanceQuery);
                            foreach (var instance in instances)
                            {
                                // Only the instance whose ID was stored on the sheet is edited;
                                // the loop breaks after it whether or not its write succeeds.
                                if (instance.InstanceId == selSheet.propitemTypeInstanceID)
                                {
                                    foreach (IECPropertyValue curprop in instance)
                                    {
                                        // A property is updated only when its current value is not
                                        // "-1" and a field has exactly the same name as its
                                        // display label; this match is case-sensitive, unlike the
                                        // ToUpper checks below.
                                        if (curprop.StringValue != "-1" && fieldlist.Exists(x => x.propFieldName == curprop.Property.DisplayLabel) == true)
                                        {
                                            // Find returns the first field with that name, so with
                                            // duplicate names only the first one's value is used.
                                            Field tempfield = fieldlist.Find(x => x.propFieldName == curprop.Property.DisplayLabel);
                                            curprop.StringValue = tempfield.propFieldValue;
                                            // The sheet-number and title property names come from
                                            // Globals and are matched case-insensitively; their
                                            // new values are kept for the model description and
                                            // sheet name set after the loop.
                                            if (tempfield.propFieldName.ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                            {
                                                strUpdSheetNum = tempfield.propFieldValue;
                                            }
                                            if (tempfield.propFieldName.ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                            {
                                                strUpdTitle1 = tempfield.propFieldValue;
                                            }
                                            if (tempfield.propFieldName.ToUpper() == Globals.strSheetTitle2ITProp.ToUpper())
                                            {
                                                strUpdTitle2 = tempfield.propFieldValue;
                                            }
                                            if (tempfield.propFieldName.ToUpper() == Globals.strSheetTitle3ITProp.ToUpper())
                                            {
                                                strUpdTitle3 = tempfield.propFieldValue;
                                            }
                                            // The agency cell field drives cell placement in the
                                            // loaded model: an empty value changes nothing,
                                            // "REMOVE" in any case removes the cells, and any
                                            // other value is taken as the cell name to place.
                                            if (tempfield.propFieldName.ToUpper() == "DESIGNAGENCYCELLNAME")
                                            {
                                                if (tempfield.propFieldValue != "")
                                                {
                                                    if (selSheet != null)
                                                    {
                                                        if (selSheet.propAgencyCellInfo != null)
                                                        {
                                                            if (selSheet.propAgencyCellInfo.isValid == true)
                                                            {
                                                                // The cell helper is pointed at the model and the
                                                                // cell name before either action, since both act on
                                                                // the model and name set here.
                                                                selSheet.propAgencyCellInfo.curModel = ldModel;
                                                                selSheet.propAgencyCellInfo.cellName = tempfield.propFieldValue;
                                                                // Runs the cell scan once before the change; it runs
                                                                // again after the change so foundCells holds what
                                                                // the box contains afterwards.
                                                                selSheet.propAgencyCellInfo.getCellinsideAgencyBox();

                                                                if (tempfield.propFieldValue.ToUpper() == "REMOVE")
                                                                {
                                                                    selSheet.propAgencyCellInfo.removeAgencyCells(true);
                                                                }
                                                                else
                                                                {
                                                                    selSheet.propAgencyCellInfo.placeAgencyCell();
                                                                }

                                                                selSheet.propAgencyCellInfo.getCellinsideAgencyBox();
                                                                if (selSheet.propAgencyCellInfo.foundCells.Count > 0)
                                                                {
                                                                    // Builds the report text, e.g. cells "A" and "B"
                                                                    // give " A, B," and TrimEnd turns that into " A, B",
                                                                    // so the field reads "Placed Agency Cells: A, B".
                                                                    string strPlaceOfCells = "";
                                                                    foreach (CellHeaderElement cel in selSheet.propAgencyCellInfo.foundCells)
                                                                    {
                                                                        strPlaceOfCells = strPlaceOfCells + " " + cel.CellName + ",";

                                                                    }
                                                                    strPlaceOfCells = strPlaceOfCells.TrimEnd(',');
                                                                    tempfield.PlacedCells = "Placed Agency Cells:" + strPlaceOfCells;
                                                                    // The same text goes onto the sheet's own field of
                                                                    // that name, found case-insensitively, so both the
                                                                    // passed field and the stored sheet show it.
                                                                    Field sheetField = selSheet.propFields.Find(z => z.propFieldName.ToUpper() == tempfield.propFieldName.ToUpper());
                                                                    sheetField.PlacedCells = "Placed Agency Cells:" + strPlaceOfCells;

                                                                }
                                                                else
                                                                {
                                                                    tempfield.PlacedCells = "Placed Agency Cells: None";
                                                                    Field sheetField = selSheet.propFields.Find(z => z.propFieldName.ToUpper() == tempfield.propFieldName.ToUpper());
                                                                    sheetField.PlacedCells = "Placed Agency Cells: None";
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Saves the edited instance; on success dependent elements are
                                    // refreshed through ProcessAffected and the later file save is
                                    // enabled.
                                    if (instance.WriteChanges() == StatusInt.Success)
                                    {
                                        blnWriteChanges = true;
                                        DependencyManager.ProcessAffected();
                                        MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... ItemType Values updated in model, saving...");
                                        Globals.strResultsList += "    ItemType Values updated in model\n";
                                    }
                                    break;
                                }
                            }
                            // Joins the three title parts with one space only between non-empty
                            // parts: "A","B","C" gives "A B C", "A","","C" gives "A C" and
                            // "A","B","" gives "A B".
                            if (strUpdTitle1 != "")
                            {
                                if (strUpdTitle2 != "" || strUpdTitle3 != "")
                                {
                                    strUpdTitle1 = strUpdTitle1 + " ";
                                }
                            }
                            if (strUpdTitle2 != "" && strUpdTitle3 != "")
                            {
                                strUpdTitle2 = strUpdTitle2 + " ";
                            }
                            ModelInfo modelInfo = ldModel.GetModelInfo();
                            modelInfo.Description = strUpdTitle1 + strUpdTitle2 + strUpdTitle3;
                            // The sheet name of the model's sheet definition is set to the
                            // sheet-number field value.
                            modelInfo.GetSheetDefinition().SheetName = strUpdSheetNum;
                            // The result of SetModelInfo is only logged; it does not change
                            // blnWriteChanges or the return value.
                            if (ldModel.SetModelInfo(modelInfo) == DgnModelStatus.Success)
                            {
                                Globals.strResultsList += "    Updated Model Desc. and Sheet Number Model Properties\n";
                            }
                            else
                            {
                                Globals.strResultsList += "    Failed to update Model Desc. and Sheet Number Model Properties\n";
                            }
                        }
                        catch (Exception)
                        {
                            MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Unknown error occurred when searching for ItemTypes in model");
                            Globals.strResultsList += "    Failed, Unknown error occurred when searching for ItemTypes in model\n";
                        }
                        try
                        {
                            // The file is saved only after an item-type instance was written; a
                            // failed save clears blnWriteChanges so the method returns false.
                            if (blnWriteChanges == true)
                            {
                                if (retDgnFile.ProcessChanges(DgnSaveReason.SaveSettings) != StatusInt.Success)
                                {
                                    blnWriteChanges = false;
                                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to save file, ItemType Values NOT UPDATED!");
                                    Globals.strResultsList += "    Failed to save file, ItemType Values NOT UPDATED!\n";
                                }
                                else
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Saved file");
                                    Globals.strResultsList += "    Saved file\n";
                                }
                            }
                            else
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to updated Item Type values");
                                Globals.strResultsList += "    Failed to update Item Type values\n";
                            }
                            // Only a file opened here is released and its handle disposed; the
                            // session's active file stays open.
                            if (blnSaveFileAlreadyOpened == false)
                            {
                                try
                                {
                                    retDgnFile.Release();
                                }
                                catch
                                {

                                }
                                try
                                {
                                    hFile.Dispose();
                                }
                                catch
                                {

                                }
                            }
                        }
                        catch (Exception)
                        {
                            // If the save step throws, the file is still released unless the
                            // session owns it, and the check-in below still runs.
                            if (blnSaveFileAlreadyOpened == false)
                            {
                                try
                                {
                                    retDgnFile.Release();
                                }
                                catch
                                {

                                }
                                try
                                {
                                    hFile.Dispose();
                                }
                                catch
                                {

                                }
                            }
                        }
                        // A managed document is checked in only when this call checked it out; a
                        // failed check-in is logged but does not change the return value.
                        if (selSheet.propFileID != -1)
                        {
                            if (bool_File_ck_out == true)
                            {
                                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File left checked out");
                                Globals.strResultsList += "    File left checked out since it was already checked out before this process started\n";
                            }
                            else
                            {
                                if (ODOTPWWrappers.PWWrappers.aaApi_CheckInDocument(selSheet.propFolderID, selSheet.propFileID) == false)
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Failed to check file back in");
                                    Globals.strResultsList += "    Failed to check file back in\n";
                                }
                                else
                                {
                                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... File Checked in");
                                    Globals.strResultsList += "    File Checked in\n";
                                }
                            }
                        }
                        // After a successful save, the in-memory sheet is synced so the UI matches
                        // what was written to the file.
                        if (blnWriteChanges == true)
                        {
                            foreach (Field curfield in selSheet.propFields)
                            {
                                // Only sheet fields whose name exactly matches a passed field are
                                // synced; others keep their values.
                                if (fieldlist.Exists(x => x.propFieldName == curfield.propFieldName) == true)
                                {
                                    Field tempfield = fieldlist.Find(i => i.propFieldName == curfield.propFieldName);
                                    curfield.propFieldValue = tempfield.propFieldValue;
                                    // Actions are matched by display string, so the sheet field is
                                    // given the action object from its own propFoundActions list.
                                    GenericAction importAction = curfield.propFoundActions.FirstOrDefault(x => x.propDisplayString == tempfield.propexcelImportselAction.propDisplayString);
                                    if (importAction != null)
                                    {
                                        curfield.propexcelImportselAction = importAction;
                                        // A scale or sheet-range action is also set on the sheet's
                                        // dedicated scale or sheet-range field, again matched by
                                        // display string.
                                        if (importAction is ScaleInfoAction)
                                        {
                                            GenericAction fieldAction = selSheet.propscaleField.propFoundActions.FirstOrDefault(x => x.propDisplayString == tempfield.propexcelImportselAction.propDisplayString);
                                            if (fieldAction != null)
                                            {
                                                selSheet.propscaleField.propexcelImportselAction = fieldAction;
                                            }
                                        }
                                        else if ((importAction is SheetRangeAction))
                                        {
                                            GenericAction fieldAction = selSheet.propsheetRangeField.propFoundActions.FirstOrDefault(x => x.propDisplayString == tempfield.propexcelImportselAction.propDisplayString);
                                            if (fieldAction != null)
                                            {
                                                selSheet.propsheetRangeField.propexcelImportselAction = fieldAction;
                                            }
                                        }
                                    }
                                    // propselAction may be null; the null-conditional makes the
                                    // comparison against null, and the import action chosen above
                                    // is kept unless this finds a match.
                                    GenericAction selectedAction = curfield.propFoundActions.FirstOrDefault(x => x.propDisplayString == tempfield.propselAction?.propDisplayString);
                                    if (selectedAction != null)
                                    {
                                        curfield.propselAction = selectedAction;
                                        // A selected action also becomes the import action,
                                        // replacing the one chosen above.
                                        curfield.propexcelImportselAction = selectedAction;
                                        if (selectedAction is ScaleInfoAction)
                                        {
                                            GenericAction fieldAction = selSheet.propscaleField.propFoundActions.FirstOrDefault(x => x.propDisplayString == tempfield.propselAction.propDisplayString);
                                            if (fieldAction != null)
                                            {
                                                selSheet.propscaleField.propexcelImportselAction = fieldAction;
                                                selSheet.propscaleField.propselAction = fieldAction;
                                            }
                                        }
                                        else if ((selectedAction is SheetRangeAction))
                                        {
                                            GenericAction fieldAction = selSheet.propsheetRangeField.propFoundActions.FirstOrDefault(x => x.propDisplayString == tempfield.propselAction.propDisplayString);
                                            if (fieldAction != null)
                                            {
                                                selSheet.propsheetRangeField.propexcelImportselAction = fieldAction;
                                                selSheet.propsheetRangeField.propselAction = fieldAction;
                                            }
                                        }
                                    }
                                    //update sheet number and sheet title
                                    if (curfield.propFieldName.ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                    {
                                        selSheet.propSheetNumber = tempfield.propFieldValue;
                                    }
                                    else if (curfield.propFieldName.ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                    {
                                        selSheet.propSheetTitle = tempfield.propFieldValue;
                                    }
                                }
                            }
                            // Title and Comments are file-level properties, so every other model
                            // of the same local file gets them in fields 0 and 1; each such sheet
                            // must have at least two fields in the same order.
                            foreach (Sheet cursheet in Globals.SheetList)
                            {
                                if (cursheet.propLocalPath == selSheet.propLocalPath && cursheet.propModelName != selSheet.propModelName)
                                {
                                    cursheet.propFields[0].propFieldValue = fieldlist[0].propFieldValue;
                                    cursheet.propFields[1].propFieldValue = fieldlist[1].propFieldValue;
                                }
                            }
                            return true;
                            
                        }
                        else
                        {
                            // Reached when no instance write succeeded or the save failed, after
                            // the file was released and checked in as needed.
                            return false;
                        }
                    }

                }
                else
                {
                    // The sheet failed verification: the file is released unless the session owns
                    // it, and a warning goes to the results expander header instead of the
                    // progress label.
                    try
                    {
                        if (blnSaveFileAlreadyOpened == false)
                        {
                            try
                            {
                                retDgnFile.Release();
                            }
                            catch
                            {

                            }
                            try
                            {
                                hFile.Dispose();
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                    MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.expendResults.Header = " Sheet not valid and was not updated, " + selSheet.propFileName + ", Model: " + selSheet.propModelName);
                    Globals.strResultsList += "Warning, Sheet not valid and was not updated, " + selSheet.propFileName + ", Model: " + selSheet.propModelName + "\n";

                    // An unverified sheet is still checked back in if this call checked it out, so
                    // no checkout is left behind.
                    checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                    return false;
                }
            }
            else
            {
                // Reached when the file handle exists but is not both loaded and open; cleanup
                // mirrors the other failure paths before returning false.
                try
                {
                    if (blnSaveFileAlreadyOpened == false)
                    {
                        try
                        {
                            retDgnFile.Release();
                        }
                        catch
                        {

                        }
                        try
                        {
                            hFile.Dispose();
                        }
                        catch
                        {

                        }
                    }
                }
                catch (Exception)
                {

                }
                MainWindow.s_window.Dispatcher.Invoke(() => MainWindow.s_window.lblProgress.Content = selSheet.propFileName + ", Model: " + selSheet.propModelName + "... Unknown error, Failed to open file");
                Globals.strResultsList += "    Unknown error, Failed to open file \n";
                checkInIfCheckedOutHere(selSheet, bool_File_ck_out);
                return false;
            }
        }

        /// <summary>
        /// Checks the sheet's document back in when an update stops early, unless it is a local
        /// file or the user had it checked out before the update began.
        /// </summary>
        public static void checkInIfCheckedOutHere(Sheet selSheet, bool checkedOutBefore)
        {
            // The check-in result is ignored, so a failed check-in here is neither logged nor
            // reported to the caller.
            if (selSheet.propFileID != -1 && checkedOutBefore == false)
            {
                ODOTPWWrappers.PWWrappers.aaApi_CheckInDocument(selSheet.propFolderID, selSheet.propFileID);
            }
        }
    }
}
