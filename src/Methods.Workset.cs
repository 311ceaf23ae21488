/*
 * Builds the list of sheets for a MicroStation workset, whether it sits on disk or in ProjectWise.
 * setupGlobals must run first, because the other methods read the root paths, the ProjectWise
 * flag, the session and the folder id that it stores in Globals. getWorksetTree turns the workset
 * into a tree of folders and .dgn files for the user to check. loadWorksetSheets sends each
 * checked file through getInitialFile, which copies ProjectWise files out, and then through
 * getSheetModelNames, which opens the file read-only. It adds one Sheet per sheet model to
 * Globals.SheetList and gathers the folder and discipline values that filterSheets matches
 * against.
 */
using Bentley.MstnPlatformNET;
using System.Windows;
using System.Windows.Controls;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.DgnPlatformNET.DgnEC;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ODOTPWWrappers;
using WelleZo.Models;

namespace WelleZo
{
    public partial class Methods
    {
        /// <summary>
        /// The headings of the Excel list: file and model name, the file's Title and Comments,
        /// then the labels of the sheet item type's properties.
        /// </summary>
        public static List<string> getallprops()
        {
            // The four fixed headings always come first, and the item type's property labels
            // follow in their own order.
            List<string> allProps = new List<string>() { "File Name", "Model Name", "Title Property", "Comments Property" };
            // When no library is found, only the four fixed headings are returned.
            ItemTypeLibrary library = GetItemTypeLibrary(Globals.strItemTypeLib);
            if (library != null)
            {
                foreach (ItemType itemType in library.ItemTypes)
                {
                    // This is a case-insensitive substring match, so key "sheet" would match a
                    // label "Sheet Border"; the break means only the first matching item type adds
                    // labels.
                    if (itemType.Label.ToUpper().Contains(Globals.strKeyText.ToUpper()))
                    {
                        foreach (CustomProperty property in itemType)
                        {
                            allProps.Add(property.Label);
                        }
                        break;
                    }
                }
            }
            return allProps;
        }

        /// <summary>
        /// Copies the document out to the ProjectWise working directory without checking it out.
        /// Returns the local path, or "" when the copy failed.
        /// </summary>
        public static string getlocalpathviaCopyout(int folderId, int docId)
        {
            StringBuilder workingDir = new StringBuilder(1024);
            StringBuilder localPath = new StringBuilder(1024);
            // Both calls must succeed to return a path, and the buffers are read up to 1024
            // characters; any failure yields "", which loadWorksetSheets records as isCopiedOut
            // false.
            if (PWWrappers.aaApi_GetUserStringSetting(171, workingDir, 1024) &&
                PWWrappers.aaApi_CopyOutDocument(folderId, docId, workingDir.ToString(), localPath, 1024))
            {
                return localPath.ToString();
            }
            return "";
        }

        /// <summary>
        /// Sets the Globals the jobs read from the configuration and the ProjectWise session, when
        /// the window opens.
        /// </summary>
        public static void setupGlobals()
        {
            // The setting is split on '~' and its second part names the item type library; a
            // missing variable becomes "", which gives one part and leaves strItemTypeLib as it
            // was.
            string[] itemTypesInfo = (ConfigurationManager.GetVariable("SOLRIMEX_SheetItemTypesInfo") ?? "").Split('~');
            if (itemTypesInfo.Length > 1)
            {
                Globals.strItemTypeLib = itemTypesInfo[1];
            }
            // The trailing backslash lets getInitialFile strip this prefix and leave a path that
            // starts at the eng folder name.
            Globals.PIDFolderPath = withBackslash(ConfigurationManager.GetVariable("_USTN_WORKSETROOT"));

            // The list is rebuilt on every call, and names are kept once each; names starting with
            // "BORDER_" are skipped, and that check is case-sensitive.
            Globals.AgencyCells = new List<string>();
            CellLibraryCollection cells = new CellLibraryCollection(CellLibraryOptions.Include3d | CellLibraryOptions.Include2d |
                                                                    CellLibraryOptions.IncludeShared | CellLibraryOptions.IncludeAllLibraries);
            foreach (CellLibraryInfo info in cells)
            {
                if (!info.Name.StartsWith("BORDER_") && !Globals.AgencyCells.Contains(info.Name))
                {
                    Globals.AgencyCells.Add(info.Name);
                }
            }

            // In ProjectWise the workset root is the workset's copy in the working directory, so
            // the rest of that path is the workset folder's ProjectWise path.
            Globals.isPW = PWWrappers.aaApi_GetActiveDatasource() != IntPtr.Zero;
            if (Globals.isPW)
            {
                uint session = 0;
                // The session is stored so that loadWorksetSheets can make it current again before
                // its ProjectWise calls.
                PWWrappers.aaApi_GetCurrentSession(ref session);
                Globals.SessionPointer = session;
                StringBuilder workingDir = new StringBuilder(1024);
                PWWrappers.aaApi_GetUserStringSetting(171, workingDir, 1024);
                // For example, a root "C:\pw\Proj\WS\" with the working directory "C:\pw" gives
                // "Proj\WS\", which keeps its trailing backslash.
                Globals.PIDFolder = Globals.PIDFolderPath.Replace(withBackslash(workingDir.ToString()), "");
                // getWorksetTree treats an id that is not positive as no workset.
                Globals.PIDFolderID = PWWrappers.aaApi_GetProjectIdByNamePath(Globals.PIDFolder);
            }
        }

        private static string withBackslash(string path)
        {
            // Null and empty both come back as ""; "C:\a" becomes "C:\a\".
            if (string.IsNullOrEmpty(path) || path.EndsWith("\\"))
            {
                return path ?? "";
            }
            return path + "\\";
        }

        /// <summary>
        /// Shows only the sheets of the chosen eng folder and discipline; "All" matches every
        /// sheet, and "Structures\" every discipline under it.
        /// </summary>
        public static void filterSheets(string engFolder, string discipline)
        {
            foreach (Sheet cursheet in Globals.SheetList)
            {
                // Both tests must pass, and null or "All" passes either one. An exact match is
                // case-sensitive, while a discipline ending in a backslash matches by
                // case-insensitive prefix, so "Structures\" shows "STRUCTURES\Bridge1".
                cursheet.propShowinWindow = (engFolder == null || engFolder == "All" || cursheet.propFolder == engFolder) &&
                                            (discipline == null || discipline == "All" || cursheet.propDiscipline == discipline ||
                                             (discipline.EndsWith("\\") && cursheet.propDiscipline.ToUpper().StartsWith(discipline.ToUpper())));
            }
        }

        /// <summary>
        /// The workset's folders and .dgn files: on disk from Globals.PIDFolderPath, or in
        /// ProjectWise from the folder Globals.PIDFolderID. Null when there is no workset.
        /// </summary>
        public static FolderItem getWorksetTree()
        {
            if (Globals.isPW)
            {
                // The trailing backslash is trimmed so that Path.GetFileName returns the last
                // folder name rather than "".
                return Globals.PIDFolderID > 0 ? getPWFolderItem(Globals.PIDFolderID, Globals.PIDFolder.TrimEnd('\\')) : null;
            }
            return Directory.Exists(Globals.PIDFolderPath) ? getFolderItem(Globals.PIDFolderPath.TrimEnd('\\')) : null;
        }

        private static FolderItem getFolderItem(string folderPath)
        {
            FolderItem folder = new FolderItem() { Name = Path.GetFileName(folderPath), Path = folderPath };
            // The whole tree is read up front by recursion, with subfolders added before files.
            foreach (string subFolder in Directory.GetDirectories(folderPath))
            {
                folder.Items.Add(getFolderItem(subFolder));
            }
            // On Windows "*.dgn" also matches .dgnlib and .dgnws files.
            foreach (string file in Directory.GetFiles(folderPath, "*.dgn").Where(x => Path.GetExtension(x).ToUpper() == ".DGN"))
            {
                folder.Items.Add(new FileItem() { Name = Path.GetFileName(file), Path = file, fileExtention = ".dgn" });
            }
            return folder;
        }

        private static FolderItem getPWFolderItem(int folderId, string folderPath)
        {
            FolderItem folder = new FolderItem() { Name = Path.GetFileName(folderPath), Path = folderPath, PWFolderID = folderId };
            // Each select call replaces the selection, so a level is read fully before going deeper.
            Dictionary<int, string> subFolders = new Dictionary<int, string>();
            // The count is the size of the new selection, and each property read below takes an
            // index into it.
            int count = PWWrappers.aaApi_SelectChildProjects(folderId);
            for (int i = 0; i < count; i++)
            {
                // The dictionary is keyed by project id, so a repeated id would throw.
                subFolders.Add(PWWrappers.aaApi_GetProjectNumericProperty(PWConstants.PROJ_PROP_ID, i),
                               PWWrappers.aaApi_GetProjectStringProperty(PWConstants.PROJ_PROP_NAME, i));
            }
            List<FileItem> files = new List<FileItem>();
            count = PWWrappers.aaApi_SelectDocumentsByProjectId(folderId);
            for (int i = 0; i < count; i++)
            {
                string name = PWWrappers.aaApi_GetDocumentStringProperty(21, i);
                // Only names with a .dgn extension, compared case-insensitively, are kept.
                if (Path.GetExtension(name).ToUpper() == ".DGN")
                {
                    // Paths take the same form as Globals.PIDFolder, so
                    // "Proj\WS\Eng1\Roadway\a.dgn" minus "Proj\WS\" leaves "Eng1\Roadway\a.dgn"
                    // for getInitialFile.
                    files.Add(new FileItem() { Name = name, Path = folderPath + "\\" + name, fileExtention = ".dgn",
                                               PWFolderID = folderId, PWDocID = PWWrappers.aaApi_GetDocumentNumericProperty(1, i) });
                }
            }
            // Subfolders go before files, as in getFolderItem.
            foreach (KeyValuePair<int, string> subFolder in subFolders)
            {
                folder.Items.Add(getPWFolderItem(subFolder.Key, folderPath + "\\" + subFolder.Value));
            }
            foreach (FileItem file in files)
            {
                folder.Items.Add(file);
            }
            return folder;
        }

        /// <summary>
        /// The file as the sheet list needs it: ids (-1 for a local file), the local path (for
        /// ProjectWise a copy-out, "" when that failed) and the eng folder and discipline split
        /// from the path below the workset folder, as loadfromExcel does.
        /// </summary>
        public static InitialFile getInitialFile(string filepath, int folderID, int fileID)
        {
            // A local file is read in place, so its local path starts as its own path.
            InitialFile initialFile = new InitialFile() { filepath = filepath, folderID = folderID, fileID = fileID, localpath = filepath };
            string rootPath = Globals.PIDFolderPath;
            // An id other than -1 marks a ProjectWise document: it is copied out, and the
            // ProjectWise root is stripped instead of the disk root.
            if (fileID != -1)
            {
                initialFile.localpath = getlocalpathviaCopyout(folderID, fileID);
                rootPath = Globals.PIDFolder;
            }
            // "C:\WS\Eng1\Roadway\a.dgn" minus "C:\WS\" gives folder "Eng1" and discipline
            // "Roadway"; "Eng1\Structures\Bridge1\b.dgn" gives discipline "Structures\Bridge1". A
            // file directly under the root splits into one part, and reading index 1 then throws,
            // which loadWorksetSheets catches as a failed file.
            string[] pathnames = filepath.Replace(rootPath, "").Split('\\');
            initialFile.engfolder = pathnames[0];
            if (pathnames[1].ToUpper() == "STRUCTURES")
            {
                initialFile.discipline = pathnames[1] + "\\" + pathnames[2];
            }
            else
            {
                initialFile.discipline = pathnames[1];
            }
            return initialFile;
        }

        /// <summary>
        /// The names of the sheet models of a file, opened read-only, with the file's Title and
        /// Comments; null when it cannot be loaded.
        /// </summary>
        public static List<string> getSheetModelNames(string localPath, out string title, out string comments)
        {
            title = "";
            comments = "";
            DgnFileOwner dgnFileOwner = DgnFile.Create(DgnDocument.CreateForLocalFile(localPath), DgnFileOpenMode.ReadOnly);
            DgnFile loadedFile = dgnFileOwner.DgnFile;
            StatusInt status;
            // A null file returns before anything needs releasing.
            if (loadedFile == null)
            {
                return null;
            }
            loadedFile.LoadDgnFile(out status);
            List<string> sheetModels = null;
            // If loading fails, the result stays null so the caller reports the file, and the file
            // is still released below.
            if (status == StatusInt.Success && loadedFile.IsLoaded)
            {
                sheetModels = new List<string>();
                foreach (IDgnECInstance instance in DgnECManager.Manager.GetFileProperties(loadedFile, ECQueryProcessFlags.DontIncludeDisplayLabel |
                                                                                                       ECQueryProcessFlags.DontIncludeTypeName |
                                                                                                       ECQueryProcessFlags.DontResolveEnumerators))
                {
                    // Only the first DgnFileProperties instance supplies Title and Comments.
                    if (instance.ClassDefinition.Name == "DgnFileProperties")
                    {
                        comments = instance.GetAsString("Comments");
                        title = instance.GetAsString("Title");
                        break;
                    }
                }
                foreach (ModelIndex modelIndex in loadedFile.GetModelIndexCollection())
                {
                    // Only sheet models are listed; the other model types are skipped.
                    if (modelIndex.ModelType == DgnModelType.Sheet)
                    {
                        sheetModels.Add(modelIndex.Name);
                    }
                }
            }
            // Release and Dispose run on every path after a successful Create, unless an exception
            // is thrown first.
            loadedFile.Release();
            dgnFileOwner.Dispose();
            return sheetModels;
        }

        /// <summary>
        /// Replaces the sheet list with one unverified sheet per sheet model of the checked files.
        /// ProjectWise files are copied out first. The user then verifies the sheets.
        /// </summary>
        public static async Task<bool> loadWorksetSheets(List<FileItem> checkedFiles, CancellationToken ct)
        {
            // The shared lists are reset, and "All" goes first so it matches the wildcard value in
            // filterSheets.
            Globals.IntitialFileList.Clear();
            Globals.SheetList.Clear();
            Globals.EngFolders.Clear();
            Globals.EngFolders.Add("All");
            Globals.DisciplineFolders.Clear();
            Globals.DisciplineFolders.Add("All");
            if (Globals.isPW)
            {
                // Restores the session stored by setupGlobals before any ProjectWise call on this
                // thread.
                PWWrappers.aaApi_SetCurrentSession(Convert.ToUInt32(Globals.SessionPointer));
            }
            foreach (FileItem file in checkedFiles)
            {
                // Cancellation throws to the caller, and Globals keeps whatever sheets were added
                // up to that point.
                ct.ThrowIfCancellationRequested();
                // The label is set through the window's Dispatcher, and the one-millisecond await
                // yields before each file's work starts.
                MainWindow.s_window.Dispatcher.Invoke(() => { MainWindow.s_window.lblProgress.Content = "Loading " + file.Path; });
                await Task.Delay(1);
                List<string> sheetModels = null;
                InitialFile initialFile = null;
                string title = "";
                string comments = "";
                // Any exception leaves sheetModels null, so the file is reported and skipped; its
                // InitialFile may already be in the list.
                try
                {
                    initialFile = getInitialFile(file.Path, file.PWFolderID, file.PWDocID);
                    if (initialFile.fileID != -1)
                    {
                        // For ProjectWise files, records whether the copy-out gave a path.
                        file.isCopiedOut = initialFile.localpath != "";
                        file.CopiedOutPath = initialFile.localpath;
                    }
                    Globals.IntitialFileList.Add(initialFile);
                    sheetModels = getSheetModelNames(initialFile.localpath, out title, out comments);
                }
                catch (Exception)
                {
                }
                if (sheetModels == null)
                {
                    // strResultsList gathers one line per file, for a failure or a success alike.
                    Globals.strResultsList += "Failed to load File " + file.Path + ", no sheets added \n";
                    continue;
                }
                foreach (string modelName in sheetModels)
                {
                    Sheet newSheet = new Sheet
                    {
                        propAgencyCellInfo = new AgencyCellMethods(),
                        propDiscipline = initialFile.discipline,
                        // Title and Comments belong to the file: every sheet holds them as its first
                        // two fields, as Load from Excel gives them.
                        propFields = new List<Field>()
                        {
                            new Field
                            {
                                propDataTemplate = "",
                                propFieldName = "Title Property",
                                propFieldValue = title,
                                propLocked = false,
                                propShowinWindow = true
                            },
                            new Field
                            {
                                propDataTemplate = "",
                                propFieldName = "Comments Property",
                                propFieldValue = comments,
                                propLocked = false,
                                propShowinWindow = true
                            }
                        },
                        propFileID = initialFile.fileID,
                        propFileName = Path.GetFileName(initialFile.filepath),
                        propFilePath = initialFile.filepath,
                        propFolder = initialFile.engfolder,
                        propFolderID = initialFile.folderID,
                        propLocalPath = initialFile.localpath,
                        propLocked = false,
                        propModelName = modelName,
                        propShowinWindow = true
                    };
                    Globals.SheetList.Add(newSheet);
                    // Folder and discipline values are each added only once, in the order they are
                    // first seen.
                    if (!Globals.EngFolders.Contains(newSheet.propFolder))
                    {
                        Globals.EngFolders.Add(newSheet.propFolder);
                    }
                    if (!Globals.DisciplineFolders.Contains(newSheet.propDiscipline))
                    {
                        // The first Structures discipline also adds a "Structures\" group entry
                        // ahead of it, and only once. "Structures\Bridge1" then
                        // "Structures\Bridge2" give All, Structures\, Structures\Bridge1,
                        // Structures\Bridge2.
                        if (newSheet.propDiscipline.ToUpper().Contains("STRUCTURES\\") && !Globals.DisciplineFolders.Contains("Structures\\"))
                        {
                            Globals.DisciplineFolders.Add("Structures\\");
                        }
                        Globals.DisciplineFolders.Add(newSheet.propDiscipline);
                    }
                }
                // A file with no sheet models still logs a count of 0.
                Globals.strResultsList += "Loaded " + sheetModels.Count + " sheet models from " + file.Path + " \n";
            }
            // Returns true whenever the loop finishes; failed files show only in strResultsList.
            return true;
        }
    }


}
