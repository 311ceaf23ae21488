/*
 * Verifies and refreshes sheet rows against the DGN files they point to. VerifySheet opens the
 * sheet's file read-only, after a fresh copy-out when Globals.isPW is set. It finds the sheet
 * model and requires exactly one matching item-type instance in it. From the file's Title and
 * Comments plus that instance's property values, with scale and station-range choices from
 * getSheetScales and getSheetRanges, it builds a template Sheet and merges the template's field
 * structure into the caller's Sheet in place. RefreshSheet then copies the template's values over,
 * and VerifyAllDisplayed and RefreshAllDisplayed run these over the shown sheets in
 * Globals.SheetList, each outcome going to Globals.strResultsList and the main window's results
 * header.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bentley.EC.Persistence.Query;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Schema;
using Bentley.GeometryNET;
using Bentley.ECObjects.Instance;
using DgnEC = Bentley.DgnPlatformNET.DgnEC;
using Bentley.CifNET.GeometryModel.SDK;

namespace WelleZo
{
    public partial class Methods
    {
        /// <summary>
        /// Verifies each non-null sheet in Globals.SheetList that is shown and not yet verified,
        /// leaving already-verified sheets as they are. Passing false for fromSingleRow keeps
        /// VerifySheet from calling refreshFieldListDisplay for every sheet.
        /// </summary>
        public static void VerifyAllDisplayed()
        {
            foreach (Sheet currentSheet in Globals.SheetList)
            {
                if (currentSheet != null)
                {
                    if (currentSheet.propShowinWindow == true &&
                        currentSheet.propVerified == false)
                    {
                        // The out template is dropped because VerifySheet has already merged the
                        // file's field structure into currentSheet itself; only RefreshSheet uses
                        // the template, to copy field values.
                        VerifySheet(currentSheet, false, out _);
                    }
                }
            }
        }
        /// <summary>
        /// Refreshes every non-null shown sheet, verified or not, since RefreshSheet runs
        /// VerifySheet first. Each outcome is recorded by RefreshSheet in the results text rather
        /// than returned here.
        /// </summary>
        public static void RefreshAllDisplayed()
        {
            foreach (Sheet currentSheet in Globals.SheetList)
            {
                if (currentSheet != null)
                {
                    if (currentSheet.propShowinWindow == true)
                    {
                        RefreshSheet(currentSheet, false);
                    }
                }
            }
        }
        /// <summary>
        /// Returns True on Success.  Verifies current sheet model against required fields, then creates sheet template which will be poulated with sheet item type values.
        /// </summary>
        public static bool VerifySheet(Sheet curSheet, bool fromSingleRow, out Sheet refreshedSheet)
        {
            // Cleared first so every early return and failure path hands back null; only the
            // success path near the end assigns the template.
            refreshedSheet = null;

            // When Globals.isPW is set, the session is made current before the copy-out call. A
            // propFileID of -1 skips the copy-out, and the existing propLocalPath is opened as it
            // stands.
            if (Globals.isPW)
            {
                //set session to active.
                ODOTPWWrappers.PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer));
                if (curSheet.propFileID != -1)
                {
                    string resp = getlocalpathviaCopyout(curSheet.propFolderID, curSheet.propFileID);
                    // An empty reply means the copy-out failed. The sheet is then not verified from
                    // an older local copy.
                    if (resp != "")
                    {
                        // The sheet's local path is replaced, so the file opened below and the
                        // template's propLocalPath both use the fresh copy.
                        curSheet.propLocalPath = resp;
                    }
                    else
                    {
                        // Each outcome in this method is appended to the running results text and
                        // echoed in the results header in the same way.
                        Globals.strResultsList = Globals.strResultsList + "Failed to get local copy of " + curSheet.propFilePath + " Model: " + curSheet.propModelName + ", file not Verified! \n";
                        MainWindow.s_window.expendResults.Header = "Failed to get local copy of " + curSheet.propFilePath + " Model: " + curSheet.propModelName + ", file not Verified!";
                        // This return comes before any file is opened, so there is nothing to
                        // release or dispose.
                        return false;
                    }
                }
            }

            
            // Filled from the file's DgnFileProperties instance and turned into the leading "Title
            // Property" and "Comments Property" fields; both stay empty if no such instance is
            // found.
            string curTitle = "";
            string curComment = "";

            // Declared outside the try so the catch block can release the file and dispose the
            // owner when an exception is thrown after they were created.
            DgnFile loadedFile = null;
            DgnFileOwner dgnFileOwner = null;
            
            try
            {

                //load dgn file here using create at contructor
                dgnFileOwner = DgnFile.Create(DgnDocument.CreateForLocalFile(curSheet.propLocalPath), Bentley.DgnPlatformNET.DgnFileOpenMode.ReadOnly);
                loadedFile = dgnFileOwner.DgnFile;
                Bentley.DgnPlatformNET.StatusInt loadStatus;
                loadedFile.LoadDgnFile(out loadStatus);

                bool found = false;
                // A failed load skips all model and item-type lookups, falls through to the owner
                // disposal below and returns false.
                if (loadStatus != Bentley.DgnPlatformNET.StatusInt.Success || loadedFile.IsLoaded == false)
                {
                    Globals.strResultsList = Globals.strResultsList + "Failed to load File " + curSheet.propFilePath + " Model: " + curSheet.propModelName + ", File not verified \n";
                    MainWindow.s_window.expendResults.Header = "Failed to load File " + curSheet.propFilePath + " Model: " + curSheet.propModelName + ", File not verified";
                    found = false;
                }
                else
                {
                    // Only the first instance whose class is DgnFileProperties is read; the loop
                    // stops there.
                    var fileProperties = DgnECManager.Manager.GetFileProperties(loadedFile, ECQueryProcessFlags.DontIncludeDisplayLabel |
                                                                                    ECQueryProcessFlags.DontIncludeTypeName |
                                                                                    ECQueryProcessFlags.DontResolveEnumerators);

                    
                    foreach (IDgnECInstance instance in fileProperties)
                    {
                        if (instance.ClassDefinition.Name == "DgnFileProperties")
                        {
                            Console.WriteLine("Class name: " + instance.ClassDefinition.Name);
                            curComment = instance.GetAsString("Comments");
                            curTitle = instance.GetAsString("Title");
                            break;
                        }
                    }
                    //get the models in file named the same as the sheet model.
                    Dictionary<string, int> foundModels = new Dictionary<string, int>();

                    // Model names are compared ignoring case, so a model named "Sheet1" matches a
                    // sheet model name "SHEET1". Each matching model that loads is entered with a
                    // count of 0, which lets the check below tell a loaded model with no item-type
                    // instance apart from one with several.
                    System.Collections.Generic.IEnumerator<ModelIndex> modelEnumerator = loadedFile.GetModelIndexCollection().GetEnumerator();
                    while (modelEnumerator.MoveNext())
                    {
                        if (modelEnumerator.Current.Name.ToUpper() == curSheet.propModelName.ToUpper())
                        {
                            Bentley.DgnPlatformNET.StatusInt status;
                            //load the root model that is named the same as the sheet model.
                            loadedFile.LoadRootModelById(out status, modelEnumerator.Current.Id, true, false, true);
                            if (status == Bentley.DgnPlatformNET.StatusInt.Success)
                            {
                                foundModels.Add(modelEnumerator.Current.Name, 0);

                            }
                        }
                    }

                    DgnEC.FindInstancesScope scope = DgnEC.FindInstancesScope.CreateScope(loadedFile, new FindInstancesScopeOption(unchecked((DgnECHostType)(-1)), false));
                    // The schema name is "DgnCustomItemTypes_" followed by Globals.strItemTypeLib,
                    // version 1.0 with latest-compatible matching. If it is not found, classes
                    // stays an empty array and the query below is built from no classes.
                    Bentley.ECObjects.Schema.IECSchema itemTypeSchema = DgnECManager.Manager.LocateSchemaInScope(scope, "DgnCustomItemTypes_" + Globals.strItemTypeLib, 1, 0, SchemaMatchType.LatestCompatible);
                    List<Bentley.ECObjects.Schema.IECClass> itemTypeClasses = new List<Bentley.ECObjects.Schema.IECClass>();
                    Bentley.ECObjects.Schema.IECClass[] classes;
                    if (itemTypeSchema == null)
                    {
                        classes = itemTypeClasses.ToArray();
                    }
                    else
                    {

                        foreach (var itemTypeClass in itemTypeSchema.GetClasses())
                        {
                            // Only classes whose display label contains Globals.strKeyText,
                            // ignoring case, are queried; with key text "title", a class labelled
                            // "Sheet Title Block" is included.
                            if (itemTypeClass.DisplayLabel.ToUpper().Contains(Globals.strKeyText.ToUpper()))
                            {
                                itemTypeClasses.Add(itemTypeClass);
                            }
                        }
                        classes = itemTypeClasses.ToArray();
                    }


                    ECQuery query = new ECQuery(classes);
                    query.SelectClause.SelectAllProperties = true;
                    FindInstancesScopeOption searchOption = new FindInstancesScopeOption(DgnECHostType.File, false)
                    {
                        SearchPublicChildren = true
                    };

                    // This result is walked twice, first to count usable instances per model and
                    // then to build the template, so both passes must keep the same model-name
                    // filter.
                    var itemTypeInstances = DgnECManager.Manager.FindInstances(DgnEC.FindInstancesScope.CreateScope(loadedFile, searchOption), query);
                    List<string> excludedInstanceIds = new List<string>();
                    //verify only one item type instance of our specified type exists in the selected sheet model.
                    foreach (IDgnECInstance instance in itemTypeInstances)
                    {
                        if (instance.Model.ModelName.ToUpper() == curSheet.propModelName.ToUpper())
                        {

                            // Instances on shared cell definitions, and those reached through a
                            // display-set model reference, are set aside by id. They neither count
                            // toward the one-instance rule nor become the template source in the
                            // second pass.
                            if (instance.Element.ElementType == MSElementType.SharedCellDefinition)
                            {
                                excludedInstanceIds.Add(instance.InstanceId);
                            }
                            else if (instance.ModelRef.ModelRefType == DgnModelRefType.DisplaySetElem)
                            {
                                excludedInstanceIds.Add(instance.InstanceId);
                            }
                            else
                            {

                                // A model entered at 0 above is incremented here, so a sheet model
                                // with one usable instance ends at 1. The key is the exact model
                                // name, while the filter above ignores case.
                                if (foundModels.ContainsKey(instance.Model.ModelName))
                                {
                                    foundModels[instance.Model.ModelName] = foundModels[instance.Model.ModelName] + 1;
                                }
                                else
                                {
                                    foundModels.Add(instance.Model.ModelName, 1);
                                }
                            }
                        }
                    }
                    // Only the sheet model's entry is reported. A count of 0 means no instance of
                    // the keyed item type was found, and more than 1 means the sheet is ambiguous;
                    // in both cases the second pass skips the model and the method returns false.
                    // Two title instances placed in one sheet model give a count of 2 and the
                    // "More then one instance" warning.
                    foreach (KeyValuePair<string, int> modelCount in foundModels)
                    {
                        if (modelCount.Key.ToUpper() == curSheet.propModelName.ToUpper())
                        {
                            if (modelCount.Value == 0)
                            {
                                Globals.strResultsList = Globals.strResultsList + "Warning, No " + Globals.strKeyText.ToUpper() + " ItemType found in " + curSheet.propFilePath + ", Model: " + modelCount.Key + ", SHEET NOT VERIFIED! \n";
                                MainWindow.s_window.expendResults.Header = "Warning, No " + Globals.strKeyText.ToUpper() + " ItemType found in " + curSheet.propFilePath + ", Model: " + modelCount.Key + ", SHEET NOT VERIFIED!";

                            }
                            else if (modelCount.Value > 1)
                            {
                                Globals.strResultsList = Globals.strResultsList + "Warning, More then one instance of " + Globals.strKeyText.ToUpper() + " item found in " + curSheet.propFilePath + ", Model: " + modelCount.Key + ", SHEET NOT VERIFIED! \n";
                                MainWindow.s_window.expendResults.Header = "Warning, More then one instance of " + Globals.strKeyText.ToUpper() + " item found in " + curSheet.propFilePath + ", Model: " + modelCount.Key + ", SHEET NOT VERIFIED!";
                            }
                        }
                    }
                    // found becomes true only inside the second pass, after the sheet has been
                    // merged, so it is the method's success result.
                    found = false;
                    foreach (IDgnECInstance instance in itemTypeInstances)
                    {
                        if (instance.Model.ModelName.ToUpper() == curSheet.propModelName.ToUpper())
                        {
                            string instanceId = instance.InstanceId;
                            // Both conditions must hold: the instance is not one of the set-aside
                            // ids, and its model counted exactly one usable instance. The
                            // dictionary lookup uses the exact model name recorded during
                            // counting.
                            if (excludedInstanceIds.Exists(delegate (string e) { return e == instanceId; }) == false && foundModels[instance.Model.ModelName] == 1)
                            {
                                ObservableCollection<GenericAction> foundScales;
                                // Scales and ranges are gathered only when
                                // Globals.calcSheetRangesScalesRefresh is true. Otherwise both
                                // lists are empty, and the scale and range fields end up with
                                // their action button and combo box collapsed.
                                if (Globals.calcSheetRangesScalesRefresh == true)
                                {
                                    foundScales = getSheetScales(instance.Model);
                                }
                                else
                                {
                                    foundScales = new ObservableCollection<GenericAction>();
                                }
                                ObservableCollection<GenericAction> foundRanges;
                                if (Globals.calcSheetRangesScalesRefresh == true)
                                {
                                    // The sheet model is loaded again by id to get the DgnModel
                                    // that getSheetRanges takes. Any exception while reading
                                    // ranges leaves an empty list instead of failing the whole
                                    // verification.
                                    Bentley.DgnPlatformNET.DgnModel sheetModel = loadedFile.LoadRootModelById(out loadStatus, instance.Model.GetModelId(), true, true, true);
                                    try
                                    {
                                        foundRanges = getSheetRanges(sheetModel, loadedFile);
                                    }
                                    catch (Exception)
                                    {
                                        foundRanges = new ObservableCollection<GenericAction>();
                                    }

                                }
                                else
                                {
                                    foundRanges = new ObservableCollection<GenericAction>();
                                }
                                ElementId curEleID = instance.Element.ElementId;
                                Sheet sheetTemplate = new Sheet();
                                MSElement parent = instance.Element.ParentElement;

                                // When the item type sits on an element inside a cell header, the
                                // cell's name is stored on both the template and the sheet;
                                // otherwise the sheet's propcellName is left as it was.
                                if (parent != null)
                                {
                                    if (parent.ElementType == MSElementType.CellHeader)
                                    {
                                        sheetTemplate.propcellName = (parent as CellHeaderElement).CellName;
                                        curSheet.propcellName = (parent as CellHeaderElement).CellName;
                                    }
                                }

                                // The sheet is pointed at this instance's model, element and
                                // instance id; the template gets the same ids below.
                                curSheet.propModelID = instance.Model.GetModelId();
                                curSheet.propEleID = curEleID;
                                curSheet.propitemTypeInstanceID = instanceId;

                                // These two fields always come first, ahead of the instance's
                                // properties, and carry the Title and Comments values read from
                                // the file.
                                List<Field> fieldsinsheet = new List<Field>()
                                {
                                    new Field()
                                    {
                                        propDataTemplate = "",
                                        propFieldName = "Title Property",
                                        propFieldValue = curTitle,
                                        propLocked = false,
                                        propShowinWindow = true
                                    },
                                    new Field()
                                    {
                                        propDataTemplate = "",
                                        propFieldName = "Comments Property",
                                        propFieldValue = curComment,
                                        propLocked = false,
                                        propShowinWindow = true
                                    }
                                };
                                // The template copies the sheet's file and folder identity, is
                                // unlocked and shown, and gets an empty sheet name, which the
                                // merge below copies back onto the sheet.
                                sheetTemplate.propDiscipline = curSheet.propDiscipline;
                                sheetTemplate.propFileID = curSheet.propFileID;
                                sheetTemplate.propFileName = curSheet.propFileName;
                                sheetTemplate.propFilePath = curSheet.propFilePath;
                                sheetTemplate.propFolder = curSheet.propFolder;
                                sheetTemplate.propFolderID = curSheet.propFolderID;
                                sheetTemplate.propLocked = false;
                                sheetTemplate.propModelName = curSheet.propModelName;
                                sheetTemplate.propSheetName = "";
                                sheetTemplate.propModelID = instance.Model.GetModelId();
                                sheetTemplate.propEleID = curEleID;
                                sheetTemplate.propitemTypeInstanceID = instanceId;
                                sheetTemplate.propShowinWindow = true;
                                sheetTemplate.propLocalPath = curSheet.propLocalPath;

                                // Each property value of the instance becomes a Field named by the
                                // property's display label. A value whose string is "-1" produces
                                // no field at all, so a sheet field of that name is removed in the
                                // merge.
                                foreach (IECPropertyValue value in instance)
                                {
                                    if (value.StringValue != "-1")
                                    {
                                        Field tempField = new Field()
                                        {
                                            propDataTemplate = "",
                                            propFieldName = value.Property.DisplayLabel,
                                            propFieldType = value.Type,
                                            propFieldValue = value.StringValue,
                                            propLocked = false,
                                            propShowinWindow = true
                                        };
                                        // Name checks ignore case. Sheet number, sheet title,
                                        // scale and sheet range are exclusive matches against the
                                        // configured property names; the agency-cell check further
                                        // down is separate and runs for every field.
                                        if (tempField.propFieldName.ToUpper() == Globals.strSheetNumITProp.ToUpper())
                                        {
                                            sheetTemplate.propSheetNumber = tempField.propFieldValue;
                                        }
                                        else if (tempField.propFieldName.ToUpper() == Globals.strSheetTitle1ITProp.ToUpper())
                                        {
                                            sheetTemplate.propSheetTitle = tempField.propFieldValue;

                                        }
                                        else if (tempField.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper())
                                        {
                                            sheetTemplate.propscaleField = tempField;
                                            // A new empty ScaleInfoAction becomes the field's
                                            // import selection. It reaches the sheet only when the
                                            // merge adds this field as new, because existing sheet
                                            // fields keep their own import selection.
                                            tempField.propexcelImportselAction = new ScaleInfoAction();
                                            tempField.propFoundActions = foundScales;
                                            tempField.propActionButtonCaption = "Set Scale";
                                            tempField.propActionButtonToolTip = "Click to update scale values for selected Scale, Values are not saved until Update Values is selected!";
                                            tempField.propvisActionButton = System.Windows.Visibility.Visible;
                                            tempField.propActioncBoxToolTip = "Found Scales in model";
                                            tempField.propvisActionCBox = System.Windows.Visibility.Visible;

                                            // Scale choice runs in order: a display-string match
                                            // with the selection stored earlier on the sheet, then
                                            // a match on the field's value, then a default pick.
                                            if (foundScales.Count > 0)
                                            {
                                                tempField.propvisActionButton = System.Windows.Visibility.Visible;
                                                tempField.propvisActionCBox = System.Windows.Visibility.Visible;
                                                bool foundmatch = false;

                                                // A scale chosen earlier on the matching field
                                                // (propexcelImportselAction) is kept when the same
                                                // display string is found again. A field without one
                                                // goes on to the value match below.
                                                Field storedScaleField = curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                                                if (storedScaleField != null)
                                                {
                                                    foreach (var scaleAction in foundScales)
                                                    {
                                                        if (scaleAction.propDisplayString == storedScaleField.propexcelImportselAction?.propDisplayString)
                                                        {
                                                            tempField.propselAction = scaleAction;
                                                            foundmatch = true;
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (foundmatch == false)
                                                {
                                                    foreach (var scaleAction in foundScales)
                                                    {
                                                        // The field text is compared with the found scale
                                                        // halved and turned into text. A found scale of 40
                                                        // gives "20", so it matches a field value of "20".
                                                        if (tempField.propFieldValue == ((scaleAction as ScaleInfoAction).propdblScale / 2.0).ToString())
                                                        {
                                                            tempField.propselAction = scaleAction;
                                                            foundmatch = true;
                                                            break;
                                                        }
                                                    }

                                                    // With no match, a single found scale is taken as
                                                    // is. With exactly two where the first is 1.0, the
                                                    // second is chosen; otherwise the first, which
                                                    // getSheetScales always fills with the model's
                                                    // annotation scale. Annotation scale 1 plus one
                                                    // attachment at 1:50 selects 1:50.
                                                    if (foundmatch == false)
                                                    {
                                                        if (foundScales.Count == 1)
                                                        {
                                                            tempField.propselAction = foundScales[0];
                                                        }
                                                        else if (foundScales.Count > 1)
                                                        {
                                                            if (foundScales.Count == 2 && (foundScales[0] as ScaleInfoAction).propdblScale == 1.0)
                                                            {
                                                                tempField.propselAction = foundScales[1];
                                                            }
                                                            else
                                                            {
                                                                tempField.propselAction = foundScales[0];

                                                            }
                                                        }

                                                    }

                                                }
                                                // The combo box keeps its default color when the
                                                // choice is unambiguous, meaning one scale or the
                                                // 1.0 pair above. It turns DarkOrange when several
                                                // other candidates exist.
                                                if (foundScales.Count == 1)
                                                {
                                                    tempField.propactionCBoxColor = tempField.defaultCBoxBrush;
                                                }
                                                else if (foundScales.Count > 1)
                                                {
                                                    if (foundScales.Count == 2 && (foundScales[0] as ScaleInfoAction).propdblScale == 1.0)
                                                    {
                                                        tempField.propactionCBoxColor = tempField.defaultCBoxBrush;
                                                    }
                                                    else
                                                    {
                                                        tempField.propactionCBoxColor = System.Windows.Media.Brushes.DarkOrange;

                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // With no scales found, the action controls are
                                                // collapsed and propselAction is left unset.
                                                tempField.propvisActionButton = System.Windows.Visibility.Collapsed;
                                                tempField.propvisActionCBox = System.Windows.Visibility.Collapsed;
                                            }
                                        }
                                        else if (tempField.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper())
                                        {
                                            sheetTemplate.propsheetRangeField = tempField;
                                            // As with scale, the new empty SheetRangeAction
                                            // reaches the sheet only through a field the merge
                                            // adds. propFoundActions is assigned only when ranges
                                            // were found.
                                            tempField.propexcelImportselAction = new SheetRangeAction();
                                            if (foundRanges.Count > 0)
                                            {
                                                tempField.propFoundActions = foundRanges;
                                                tempField.propActionButtonCaption = "Set Range";
                                                tempField.propActionButtonToolTip = "Click to update Title values for selected Station Reference, Values are not saved until Update Values is selected!";
                                                tempField.propvisActionButton = System.Windows.Visibility.Visible;
                                                tempField.propActioncBoxToolTip = "Found Station Ranges in Model";
                                                tempField.propvisActionCBox = System.Windows.Visibility.Visible;
                                                if (foundRanges.Count <= 0)
                                                {
                                                    tempField.propvisActionButton = System.Windows.Visibility.Collapsed;
                                                    tempField.propvisActionCBox = System.Windows.Visibility.Collapsed;
                                                }
                                                else
                                                {
                                                    tempField.propvisActionButton = System.Windows.Visibility.Visible;
                                                    tempField.propvisActionCBox = System.Windows.Visibility.Visible;
                                                    // The first found range is a provisional pick; the
                                                    // alignment matching after the loop may replace it.
                                                    tempField.propselAction = foundRanges[0];
                                                }
                                            }
                                            else
                                            {
                                                tempField.propvisActionButton = System.Windows.Visibility.Collapsed;
                                                tempField.propvisActionCBox = System.Windows.Visibility.Collapsed;
                                            }
                                        }
                                        if (tempField.propFieldName.ToUpper() == "DESIGNAGENCYCELLNAME")
                                        {
                                            // The field value is handed to AgencyCellMethods with
                                            // the instance's model, element and instance. Cells
                                            // are looked up only when it reports isValid;
                                            // otherwise the field shows "None".
                                            sheetTemplate.propAgencyCellInfo = new AgencyCellMethods(tempField.propFieldValue, instance.Model, instance.Element, instance);
                                            if (sheetTemplate.propAgencyCellInfo.isValid == true)
                                            {
                                                sheetTemplate.propAgencyCellInfo.getCellinsideAgencyBox();

                                                if (sheetTemplate.propAgencyCellInfo.foundCells.Count > 0)
                                                {
                                                    string names = "";
                                                    foreach (CellHeaderElement cell in sheetTemplate.propAgencyCellInfo.foundCells)
                                                    {
                                                        // Names are joined with a leading space and trailing
                                                        // comma, then the final comma is trimmed: cells "A"
                                                        // and "B" give "Placed Agency Cells: A, B".
                                                        names = names + " " + cell.CellName + ",";
                                                    }
                                                    names = names.TrimEnd(',');
                                                    tempField.PlacedCells = "Placed Agency Cells:" + names;
                                                }
                                                else
                                                {
                                                    tempField.PlacedCells = "Placed Agency Cells: None";
                                                }
                                            }
                                            else
                                            {
                                                tempField.PlacedCells = "Placed Agency Cells: None";
                                            }
                                        }

                                        fieldsinsheet.Add(tempField);
                                    }
                                }

                                // Range matching needs both the alignment field and the range
                                // field from this file and at least one found range. Otherwise
                                // rangeField keeps the provisional first range, or none.
                                Field alignmentField = fieldsinsheet.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeAlignmentITProp.ToUpper());
                                Field rangeField = fieldsinsheet.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());

                                if (alignmentField != null && rangeField != null && rangeField.propFoundActions.Count > 0)
                                {
                                    bool foundfullmatch = false;
                                    // This is the sheet's field as it stood before this
                                    // verification, whose import selection may hold a range chosen
                                    // earlier.
                                    Field curSreadsheetRange = curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper()); ;
                                    // A stored range field without an import selection goes
                                    // straight to the text match below.
                                    if (curSreadsheetRange != null && curSreadsheetRange.propexcelImportselAction is SheetRangeAction)
                                    {
                                        // A stored selection counts only if its type, alignment
                                        // name, start station text and end station text all equal
                                        // those of a found range.
                                        foreach (GenericAction action in rangeField.propFoundActions)
                                        {
                                            SheetRangeAction curaction = (SheetRangeAction)action;
                                            if ((curSreadsheetRange.propexcelImportselAction as SheetRangeAction).proptype == curaction.proptype)
                                            {
                                                if ((curSreadsheetRange.propexcelImportselAction as SheetRangeAction).propAlignName == curaction.propAlignName)
                                                {
                                                    if ((curSreadsheetRange.propexcelImportselAction as SheetRangeAction).propstartStation == curaction.propstartStation)
                                                    {
                                                        if ((curSreadsheetRange.propexcelImportselAction as SheetRangeAction).propendStation == curaction.propendStation)
                                                        {
                                                            rangeField.propselAction = action;
                                                            foundfullmatch = true;
                                                            break;
                                                        }

                                                    }

                                                }

                                            }

                                        }
                                    }
                                    // The fallback rebuilds the texts the way getSheetRanges
                                    // builds its title and subtitle and compares them, ignoring
                                    // case, with the values now in the file. For example, "STA.
                                    // 10+00 TO STA.12+34.50" in the range field and the type name,
                                    // " - ", and the alignment name in the alignment field. If
                                    // neither matches, the first range is taken.
                                    if (foundfullmatch == false)
                                    {
                                        //set station
                                        foreach (GenericAction action in rangeField.propFoundActions)
                                        {
                                            SheetRangeAction curaction = (SheetRangeAction)action;
                                            string rangeText = "STA. " + curaction.propstartStation + " TO STA." + curaction.propendStation;
                                            string alignmentText = curaction.proptype.ToString() + " - " + curaction.propAlignName;
                                            if (rangeField.propFieldValue.ToUpper() == rangeText.ToUpper() && alignmentField.propFieldValue.ToUpper() == alignmentText.ToUpper())
                                            {
                                                rangeField.propselAction = action;
                                                foundfullmatch = true;
                                                break;
                                            }
                                        }

                                        if (foundfullmatch == false)
                                        {
                                            rangeField.propselAction = rangeField.propFoundActions[0];
                                        }
                                    }

                                    // A single range keeps the default combo box color; several
                                    // ranges turn it DarkOrange, even when one of them was
                                    // matched.
                                    if (rangeField.propFoundActions.Count == 1)
                                    {
                                        rangeField.propactionCBoxColor = rangeField.defaultCBoxBrush;
                                    }
                                    else
                                    {
                                        rangeField.propactionCBoxColor = System.Windows.Media.Brushes.DarkOrange;
                                    }
                                }
                                // The template is complete here; the steps below merge it into
                                // curSheet, the object the caller holds.
                                sheetTemplate.propFields = fieldsinsheet;

                                //if current field does not exist in new sheet, remove from sheet.
                                //if new field does not exist in current sheet, add to sheet.

                                curSheet.propAgencyCellInfo = sheetTemplate.propAgencyCellInfo;
                                // Sheet-level properties are copied from the template.
                                // propSheetNumber and propSheetTitle are not copied here;
                                // RefreshSheet takes them over.
                                curSheet.propcellName = sheetTemplate.propcellName;
                                curSheet.propDiscipline = sheetTemplate.propDiscipline;
                                curSheet.propEleID = sheetTemplate.propEleID;
                                curSheet.propFileID = sheetTemplate.propFileID;
                                curSheet.propFileName = sheetTemplate.propFileName;
                                curSheet.propFilePath = sheetTemplate.propFilePath;
                                curSheet.propFolder = sheetTemplate.propFolder;
                                curSheet.propFolderID = sheetTemplate.propFolderID;
                                curSheet.propitemTypeInstanceID = sheetTemplate.propitemTypeInstanceID;
                                curSheet.propLocalPath = sheetTemplate.propLocalPath;
                                curSheet.propLocked = sheetTemplate.propLocked;
                                curSheet.propModelID = sheetTemplate.propModelID;
                                curSheet.propModelName = sheetTemplate.propModelName;
                                curSheet.propSheetName = sheetTemplate.propSheetName;
                                curSheet.propShowinWindow = sheetTemplate.propShowinWindow;
                                curSheet.propVerified = true;

                                // Walks backward so RemoveAt does not shift items not yet visited.
                                // A field matched by name, ignoring case, takes the new type,
                                // action lists, selection, visibility and color, but keeps its own
                                // propFieldValue and import selection. Fields no longer in the
                                // file are removed.
                                for (int i = curSheet.propFields.Count - 1; i >= 0; --i)
                                {
                                    Field newSheetField = fieldsinsheet.FirstOrDefault(x => x.propFieldName.ToUpper() == curSheet.propFields[i].propFieldName.ToUpper());
                                    if (newSheetField != null)
                                    {
                                        curSheet.propFields[i].propFieldName = newSheetField.propFieldName;
                                        curSheet.propFields[i].propFieldType = newSheetField.propFieldType;
                                        curSheet.propFields[i].AgencyCells = newSheetField.AgencyCells;
                                        curSheet.propFields[i].PlacedCells = newSheetField.PlacedCells;
                                        curSheet.propFields[i].propActionButtonCaption = newSheetField.propActionButtonCaption;
                                        curSheet.propFields[i].propActionButtonToolTip = newSheetField.propActionButtonToolTip;
                                        curSheet.propFields[i].propActioncBoxToolTip = newSheetField.propActioncBoxToolTip;
                                        curSheet.propFields[i].propDataTemplate = newSheetField.propDataTemplate;
                                        curSheet.propFields[i].propFoundActions = newSheetField.propFoundActions;
                                        curSheet.propFields[i].propLocked = newSheetField.propLocked;
                                        curSheet.propFields[i].propselAction = newSheetField.propselAction;
                                        curSheet.propFields[i].propShowinWindow = newSheetField.propShowinWindow;
                                        curSheet.propFields[i].propvisActionButton = newSheetField.propvisActionButton;
                                        curSheet.propFields[i].propvisActionCBox = newSheetField.propvisActionCBox;
                                        curSheet.propFields[i].propactionCBoxColor = newSheetField.propactionCBoxColor;
                                        curSheet.propFields[i].visDesignAgency = newSheetField.visDesignAgency;
                                    }
                                    else
                                    {
                                        curSheet.propFields.RemoveAt(i);
                                    }
                                }

                                // Fields present in the file but not yet on the sheet are added as
                                // copies, including their values and import selections.
                                for (int i = 0; i < fieldsinsheet.Count; ++i)
                                {
                                    if (curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == fieldsinsheet[i].propFieldName.ToUpper()) == null)
                                    {
                                        curSheet.propFields.Add(
                                            new Field()
                                            {
                                                AgencyCells = fieldsinsheet[i].AgencyCells,
                                                PlacedCells = fieldsinsheet[i].PlacedCells,
                                                propActionButtonCaption = fieldsinsheet[i].propActionButtonCaption,
                                                propActionButtonToolTip = fieldsinsheet[i].propActionButtonToolTip,
                                                propActioncBoxToolTip = fieldsinsheet[i].propActioncBoxToolTip,
                                                propDataTemplate = fieldsinsheet[i].propDataTemplate,
                                                propexcelImportselAction = fieldsinsheet[i].propexcelImportselAction,
                                                propFieldName = fieldsinsheet[i].propFieldName,
                                                propFieldType = fieldsinsheet[i].propFieldType,
                                                propFieldValue = fieldsinsheet[i].propFieldValue,
                                                propFoundActions = fieldsinsheet[i].propFoundActions,
                                                propLocked = fieldsinsheet[i].propLocked,
                                                propselAction = fieldsinsheet[i].propselAction,
                                                propShowinWindow = fieldsinsheet[i].propShowinWindow,
                                                propvisActionButton = fieldsinsheet[i].propvisActionButton,
                                                propvisActionCBox = fieldsinsheet[i].propvisActionCBox,
                                                propactionCBoxColor = fieldsinsheet[i].propactionCBoxColor,
                                                visDesignAgency = fieldsinsheet[i].visDesignAgency
                                            });
                                    }
                                }
                                //setup scale and range linkages
                                Field curscaleField = curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strScale2ITProp.ToUpper());
                                // After the merge, the scale and range links point at the matching
                                // entries in curSheet.propFields rather than at the template's
                                // fields.
                                if (curscaleField != null)
                                {
                                    curSheet.propscaleField = curscaleField;
                                }
                                Field currangeField = curSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == Globals.strSheetRangeITProp.ToUpper());
                                if (currangeField != null)
                                {
                                    curSheet.propsheetRangeField = currangeField;
                                }
                                curSheet.propVerified = true;
                                // Only a single-row call redraws the field list; the bulk callers
                                // pass false.
                                if (fromSingleRow == true)
                                {
                                    refreshFieldListDisplay(curSheet);
                                }

                                Globals.strResultsList = Globals.strResultsList + "Sheet Verified, " + curSheet.propFilePath + " Model: " + curSheet.propModelName + " \n";
                                MainWindow.s_window.expendResults.Header = "Sheet Verified, " + curSheet.propFilePath + " Model: " + curSheet.propModelName;
                                // The template, holding the file's current values, is returned so
                                // RefreshSheet can copy them onto the sheet.
                                refreshedSheet = sheetTemplate;
                                found = true;
                            }
                        }
                    }

                    // Release failures are ignored so the owner disposal and the return still
                    // happen.
                    try
                    {
                        loadedFile.Release();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    dgnFileOwner.Dispose();
                }
                catch
                {
                   
                }
                // false here covers a failed load, a missing or repeated item type, and a sheet
                // model that was not found or did not load.
                return found;
            }
            catch (Exception)
            {
                // Any exception above ends up here. The file is released if it loaded, its owner
                // is disposed, a generic failure is logged, and refreshedSheet is set back to null.
                if (loadedFile != null)
                {
                    try
                    {
                        loadedFile.Release();
                    }
                    catch (Exception)
                    {

                    }
                }
                try
                {
                    dgnFileOwner?.Dispose();
                }
                catch
                {
                }
                // The sheet's path and model name identify the failure; the exception itself is
                // not kept.
                Globals.strResultsList = Globals.strResultsList + "Failed to verify sheet, Unknown Error Reading Items from " + curSheet.propFilePath + " Model: " + curSheet.propModelName + " \n";
                MainWindow.s_window.expendResults.Header = "Failed to verify sheet, Unknown Error Reading Items from " + curSheet.propFilePath + " Model: " + curSheet.propModelName;
                refreshedSheet = null;
                return false;
            }
        }
        /// <summary>
        /// Builds the scale choices for a sheet model. The first entry is always the model's
        /// annotation scale, on which VerifySheet's default pick relies; attachment scales follow,
        /// each rounded and listed once.
        /// </summary>
        public static ObservableCollection<GenericAction> getSheetScales(DgnModel curModel)
        {
            ObservableCollection<GenericAction> foundItems = new ObservableCollection<GenericAction>();
            double annotationScale = curModel.GetModelInfo().AnnotationScaleFactor;


            // The display string is "1:" plus the scale, so an annotation scale of 100 shows as
            // "1:100" and is what the stored-selection match in VerifySheet compares.
            foundItems.Add(
                new ScaleInfoAction()
                {
                    propdblScale = annotationScale,
                    propDisplayString = "1:" + annotationScale.ToString()
                }
                );

            // Attachments are read and loaded before they are enumerated, so the loop sees this
            // model's references.
            curModel.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(false, false, false));
            curModel.GetDgnAttachments();

            foreach (DgnAttachment attachment in curModel.GetDgnAttachments())
            {
                // The inverse of the display scale is rounded to a whole number: a DisplayScale of
                // 0.02 gives 50 and "1:50". A value already listed, including the annotation
                // scale, is not added again.
                double refscale = System.Math.Round(1 / attachment.DisplayScale);
                if (foundItems.FirstOrDefault(x => (x as ScaleInfoAction).propdblScale == refscale) == null)
                {
                    foundItems.Add(
                   new ScaleInfoAction()
                   {
                       propdblScale = refscale,
                       propDisplayString = "1:" + refscale.ToString()
                   });
                }

            }

            return foundItems;
        }
        /// <summary>
        /// Builds one SheetRangeAction per distinct named-boundary range among the sheet model's
        /// attachments; attachments without a civil named boundary are skipped.
        /// </summary>
        public static ObservableCollection<GenericAction> getSheetRanges(DgnModel sheetModel, DgnFile file)
        {
            ObservableCollection<GenericAction> foundRanges = new ObservableCollection<GenericAction>();

            // Station text is hundreds, "+", then the rest with two digits, and two decimals only
            // when it has a fraction: 1000 gives "10+00", 1234.5 gives "12+34.50".
            string stationText(double station)
            {
                // Rounded to hundredths before splitting, with the sign written once in front:
                // -1234.5 gives "-12+34.50", and 5 gives "0+05".
                double value = Math.Round(Math.Abs(station), 2);
                double hundreds = Math.Floor(value / 100);
                double rest = Math.Round(value - hundreds * 100, 2);
                return (station < 0 ? "-" : "") + hundreds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "+" +
                       rest.ToString(rest == Math.Floor(rest) ? "00" : "00.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            foreach (DgnAttachment attachment in sheetModel.GetDgnAttachments())
            {
                CivilNamedBoundary boundary = CivilNamedBoundary.GetFromDgnAttachment(attachment);
                NBType type;
                // The boundary type is mapped to NBType by its name; a type with no member of the
                // same name in NBType is skipped.
                if (boundary == null || Enum.TryParse(boundary.BoundaryType.ToString(), out type) == false)
                {
                    continue;
                }

                SheetRangeAction range = new SheetRangeAction() { proptype = type };
                Alignment alignment = boundary.Alignment;
                // With an alignment, the name, numeric and text stations, title and subtitle are
                // filled and the range is marked valid. VerifySheet's fallback rebuilds the same
                // texts for matching, so the two must stay in step. Without one, the text parts
                // read "Failed" and propisValid is not set.
                if (alignment != null)
                {
                    // The alignment's name item value is preferred; when getITCommonName returns
                    // null, the alignment's own name is used.
                    range.propAlignName = getITCommonName(alignment.Element) ?? alignment.Name;
                    range.propstartStationdbl = boundary.StartStation;
                    range.propendStationdbl = boundary.EndStation;
                    range.propstartStation = stationText(boundary.StartStation);
                    range.propendStation = stationText(boundary.EndStation);
                    range.propTitle = type.ToString() + " - " + range.propAlignName;
                    range.propSubTitle1 = "STA. " + range.propstartStation + " TO STA." + range.propendStation;
                    range.propisValid = true;
                }
                else
                {
                    range.propAlignName = "Failed";
                    range.propstartStation = "Failed";
                    range.propendStation = "Failed";
                }
                // For a boundary on alignment ML from 1000 to 1234.5, the key ends
                // "~ML~10+00~12+34.50".
                range.propDisplayString = type.ToString() + "~" + range.propAlignName + "~" + range.propstartStation + "~" + range.propendStation;

                // The display string is the type~alignment~start~end key the Excel export writes, so
                // attachments showing the same range share one action, which counts them.
                SheetRangeAction sameRange = foundRanges.FirstOrDefault(x => x.propDisplayString == range.propDisplayString) as SheetRangeAction;
                if (sameRange != null)
                {
                    // The first action for a range holds the count; later attachments with the
                    // same key only add to it, so three attachments of one range give one action
                    // with a count of 3.
                    sameRange.propNumberCombinedBoundaries++;
                }
                else
                {
                    range.propNumberCombinedBoundaries = 1;
                    foundRanges.Add(range);
                }
            }

            return foundRanges;
        }
        /// <summary>
        /// Reads the configured property from the configured item type on the alignment element.
        /// Null is returned when the item or property value is missing or its text is empty;
        /// otherwise the trimmed text, which is an empty string for an all-space value.
        /// </summary>
        public static string getITCommonName(Element alignmentElement)
        {
            Bentley.DgnPlatformNET.CustomItemHost itemHost = new Bentley.DgnPlatformNET.CustomItemHost(alignmentElement, false);
            var alignmentNameItem = itemHost.GetCustomItem(Globals.strAlignmentNameITLib, Globals.strAlignmentNameITName);
            if (alignmentNameItem != null)
            {
                var commonNameValue = alignmentNameItem.GetPropertyValue(Globals.strAlignmentNameITProp);
                if (commonNameValue != null)
                {
                    if (commonNameValue.StringValue.Length > 0)
                    {
                        return commonNameValue.StringValue.Trim();
                    }
                    return null;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Verifies the sheet, then copies from the returned template the sheet number, the sheet
        /// title and each same-named field's value, ignoring case. Fields found only on the sheet
        /// keep their values.
        /// </summary>
        public static bool RefreshSheet(Sheet curSheet, bool fromSingleRow)
        {
            Sheet refreshedSheet;
            if (VerifySheet(curSheet, fromSingleRow, out refreshedSheet) == true)
            {
                // A successful verification always sets the template, so this null branch returns
                // false without logging.
                if (refreshedSheet != null)
                {
                   
                    curSheet.propSheetNumber = refreshedSheet.propSheetNumber;
                    curSheet.propSheetTitle = refreshedSheet.propSheetTitle;

                    foreach (var curField in curSheet.propFields)
                    {

                        Field foundfield = refreshedSheet.propFields.FirstOrDefault(x => x.propFieldName.ToUpper() == curField.propFieldName.ToUpper());
                        if (foundfield != null)
                        {
                            curField.propFieldValue = foundfield.propFieldValue;
                        }
                    }


                    if (fromSingleRow == true)
                    {
                        refreshFieldListDisplay(curSheet);
                    }

                    Globals.strResultsList = Globals.strResultsList + "Refreshed sheet " + curSheet.propFilePath + " Model: " + curSheet.propModelName + " \n";
                    MainWindow.s_window.expendResults.Header = "Refreshed sheet " + curSheet.propFilePath + " Model: " + curSheet.propModelName;

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // VerifySheet has already logged its own reason; this adds a second line naming
                // the refresh.
                Globals.strResultsList = Globals.strResultsList + "Failed to refresh sheet since sheet verification failed " + curSheet.propFilePath + " Model: " + curSheet.propModelName + " \n";
                MainWindow.s_window.expendResults.Header = "Failed to refresh sheet since sheet verification failed " + curSheet.propFilePath + " Model: " + curSheet.propModelName;
                return false;
            }
        }
    }
}
