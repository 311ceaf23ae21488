// Stands in for the ProjectWise API wrappers (ODOTPWWrappers: PWWrappers, PWConstants) that the add-in
// calls in ProjectWise mode. A small working replacement: the datasource is the folder named by the
// environment variable PW_DATASOURCE, its sub-folders are ProjectWise folders and their files are
// documents; the working directory (user setting 171) is PW_WORKDIR. Ids are stable hashes of the
// path relative to the datasource. Check-outs are kept in the file ".checkouts" in the datasource folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ODOTPWWrappers
{
    public static class PWConstants
    {
        public const int IDOK = 1;
        public const int PROJ_PROP_ID = 1;
        public const int PROJ_PROP_NAME = 2;
    }

    public static class PWWrappers
    {
        private const string checkoutsFile = ".checkouts";

        // The selection buffers that the Select… calls fill and the Get…Property(id, index) calls read.
        private static List<string> selectedProjects = new List<string>();
        private static List<string> selectedDocuments = new List<string>();
        private static List<string> selectedLocationUsers = new List<string>();
        private static string selectedUser = null;
        private static Dictionary<int, string> applicationExtensions = new Dictionary<int, string>();

        private static string datasource
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("PW_DATASOURCE");
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    return null;
                }
                string full = Path.GetFullPath(root);
                return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
            }
        }

        /// <summary>
        /// A positive id that is the same in every process for the same text (FNV-1a, case-insensitive).
        /// </summary>
        private static int stableId(string text)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text.ToUpperInvariant()))
            {
                hash = (hash ^ b) * 16777619;
            }
            int id = (int)(hash & 0x7FFFFFFF);
            return id == 0 ? 1 : id;
        }

        /// <summary>
        /// The path of a folder or file relative to the datasource, with backslashes ("" for the root).
        /// </summary>
        private static string namePath(string fullPath)
        {
            return fullPath.Substring(datasource.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
        }

        private static string folderPath(int projectId)
        {
            string root = datasource;
            if (root == null || projectId <= 0)
            {
                return null;
            }
            return Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).FirstOrDefault(d => stableId(namePath(d)) == projectId);
        }

        private static string documentPath(int projectId, int documentId)
        {
            string folder = folderPath(projectId);
            if (folder == null)
            {
                return null;
            }
            return Directory.EnumerateFiles(folder).FirstOrDefault(f => stableId(namePath(f)) == documentId);
        }

        private static bool fill(StringBuilder buffer, int bufferSize, string text)
        {
            buffer.Clear();
            if (text == null || text.Length >= bufferSize)
            {
                return false;
            }
            buffer.Append(text);
            return true;
        }

        private static string localCopyPath(string workDir, string document)
        {
            return Path.Combine(workDir, namePath(document).Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The check-out record: one line per checked-out document, "name path \t holder \t local copy".
        /// </summary>
        private static List<string[]> readCheckouts()
        {
            string record = Path.Combine(datasource, checkoutsFile);
            if (!File.Exists(record))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(record).Select(l => l.Split('\t')).Where(p => p.Length == 3).ToList();
        }

        private static void writeCheckouts(List<string[]> checkouts)
        {
            File.WriteAllLines(Path.Combine(datasource, checkoutsFile), checkouts.Select(p => string.Join("\t", p)));
        }

        private static string[] findCheckout(string document)
        {
            string name = namePath(document);
            return readCheckouts().FirstOrDefault(p => string.Equals(p[0], name, StringComparison.OrdinalIgnoreCase));
        }

        private static uint sessionNumber()
        {
            return (uint)stableId(datasource);
        }

        public static IntPtr aaApi_GetActiveDatasource()
        {
            return datasource == null ? IntPtr.Zero : new IntPtr(sessionNumber());
        }

        public static bool aaApi_GetCurrentSession(ref uint session)
        {
            if (datasource == null)
            {
                return false;
            }
            session = sessionNumber();
            return true;
        }

        public static bool aaApi_SetCurrentSession(uint session)
        {
            // Nothing is switched here: the call only reports whether session equals this
            // datasource's number. ProjectWise makes the given session the current one.
            return datasource != null && session == sessionNumber();
        }

        public static bool aaApi_GetUserStringSetting(int settingId, StringBuilder buffer, int bufferSize)
        {
            string workDir = Environment.GetEnvironmentVariable("PW_WORKDIR");
            // Any setting id other than 171 gives false here, whereas ProjectWise answers its
            // other user settings as well.
            return settingId == 171 && !string.IsNullOrEmpty(workDir) && fill(buffer, bufferSize, workDir);
        }

        public static int aaApi_GetProjectIdByNamePath(string path)
        {
            string root = datasource;
            if (root == null || path == null)
            {
                return 0;
            }
            string[] parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string folder = Path.Combine(new[] { root }.Concat(parts).ToArray());
            return parts.Length > 0 && Directory.Exists(folder) ? stableId(namePath(folder)) : 0;
        }

        public static int aaApi_SelectChildProjects(int projectId)
        {
            string folder = folderPath(projectId);
            if (folder == null)
            {
                return -1;
            }
            selectedProjects = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            return selectedProjects.Count;
        }

        public static int aaApi_GetProjectNumericProperty(int propertyId, int index)
        {
            if (propertyId != PWConstants.PROJ_PROP_ID || index < 0 || index >= selectedProjects.Count)
            {
                return 0;
            }
            return stableId(namePath(selectedProjects[index]));
        }

        public static string aaApi_GetProjectStringProperty(int propertyId, int index)
        {
            if (propertyId != PWConstants.PROJ_PROP_NAME || index < 0 || index >= selectedProjects.Count)
            {
                return null;
            }
            return Path.GetFileName(selectedProjects[index]);
        }

        public static int aaApi_SelectDocumentsByProjectId(int projectId)
        {
            string folder = folderPath(projectId);
            if (folder == null)
            {
                return -1;
            }
            selectedDocuments = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            return selectedDocuments.Count;
        }

        public static int aaApi_SelectDocumentsByNameProp(int projectId, string name, string fileName, string description, string version)
        {
            string folder = folderPath(projectId);
            if (folder == null)
            {
                return -1;
            }
            // Only name is matched, against the file name, and fileName, description and version
            // are ignored. ProjectWise also filters by each of those that is given.
            selectedDocuments = Directory.GetFiles(folder).Where(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)).ToList();
            return selectedDocuments.Count;
        }

        /// <summary>
        /// Property 1 is the document id.
        /// </summary>
        public static int aaApi_GetDocumentNumericProperty(int propertyId, int index)
        {
            if (propertyId != 1 || index < 0 || index >= selectedDocuments.Count)
            {
                return 0;
            }
            return stableId(namePath(selectedDocuments[index]));
        }

        /// <summary>
        /// Property 21 is the document's file name.
        /// </summary>
        public static string aaApi_GetDocumentStringProperty(int propertyId, int index)
        {
            if (propertyId != 21 || index < 0 || index >= selectedDocuments.Count)
            {
                return null;
            }
            return Path.GetFileName(selectedDocuments[index]);
        }

        public static bool aaApi_GetDocumentNamePath2(int projectId, int documentId, bool useDescription, char separator, StringBuilder buffer, int bufferSize)
        {
            string document = documentPath(projectId, documentId);
            // useDescription is ignored, so the path is always built from folder and file names.
            // ProjectWise builds it from descriptions when that flag is true.
            return fill(buffer, bufferSize, document == null ? null : namePath(document).Replace('\\', separator));
        }

        public static bool aaApi_IsDocumentCheckedOutToMe(int projectId, int documentId, ref bool isCheckedOut)
        {
            string document = documentPath(projectId, documentId);
            if (document == null)
            {
                return false;
            }
            string[] checkout = findCheckout(document);
            isCheckedOut = checkout != null && checkout[1] == Environment.UserName;
            return true;
        }

        public static bool aaApi_CheckOutDocument(int projectId, int documentId, string workDir, StringBuilder outPath, int bufferSize)
        {
            string document = documentPath(projectId, documentId);
            if (document == null || string.IsNullOrEmpty(workDir) || findCheckout(document) != null)
            {
                return false;
            }
            string local = localCopyPath(workDir, document);
            if (!fill(outPath, bufferSize, local))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.Copy(document, local, true);
            List<string[]> checkouts = readCheckouts();
            checkouts.Add(new[] { namePath(document), Environment.UserName, local });
            writeCheckouts(checkouts);
            return true;
        }

        /// <summary>
        /// Copies the document without checking it out. A document checked out to this user keeps its
        /// local copy (it may hold edits), and that copy's path is given instead.
        /// </summary>
        public static bool aaApi_CopyOutDocument(int projectId, int documentId, string workDir, StringBuilder outPath, int bufferSize)
        {
            string document = documentPath(projectId, documentId);
            if (document == null || string.IsNullOrEmpty(workDir))
            {
                return false;
            }
            string[] checkout = findCheckout(document);
            if (checkout != null && checkout[1] == Environment.UserName && File.Exists(checkout[2]))
            {
                return fill(outPath, bufferSize, checkout[2]);
            }
            string local = localCopyPath(workDir, document);
            if (!fill(outPath, bufferSize, local))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.Copy(document, local, true);
            return true;
        }

        /// <summary>
        /// The local copy of a checked-out document.
        /// </summary>
        public static bool aaApi_GetDocumentFileName(int projectId, int documentId, StringBuilder outPath, int bufferSize)
        {
            string document = documentPath(projectId, documentId);
            string[] checkout = document == null ? null : findCheckout(document);
            return checkout != null && fill(outPath, bufferSize, checkout[2]);
        }

        public static bool aaApi_CheckInDocument(int projectId, int documentId)
        {
            string document = documentPath(projectId, documentId);
            string[] checkout = document == null ? null : findCheckout(document);
            if (checkout == null || checkout[1] != Environment.UserName || !File.Exists(checkout[2]))
            {
                return false;
            }
            File.Copy(checkout[2], document, true);
            writeCheckouts(readCheckouts().Where(p => !string.Equals(p[0], checkout[0], StringComparison.OrdinalIgnoreCase)).ToList());
            return true;
        }

        /// <summary>
        /// Selects the document's check-out location ("CO"), if it has one held by userId (-1: anyone).
        /// </summary>
        public static int aaApi_SelectLocationsByProp(int projectId, int documentId, int userId, string locationType, string node, string path)
        {
            string document = documentPath(projectId, documentId);
            if (document == null)
            {
                return -1;
            }
            string[] checkout = findCheckout(document);
            selectedLocationUsers = new List<string>();
            if (locationType == "CO" && checkout != null && (userId == -1 || stableId(checkout[1]) == userId))
            {
                selectedLocationUsers.Add(checkout[1]);
            }
            return selectedLocationUsers.Count;
        }

        /// <summary>
        /// Property 5 is the id of the user holding the location.
        /// </summary>
        public static int aaApi_GetLocationNumericProperty(int propertyId, int index)
        {
            if (propertyId != 5 || index < 0 || index >= selectedLocationUsers.Count)
            {
                return 0;
            }
            return stableId(selectedLocationUsers[index]);
        }

        /// <summary>
        /// The known users are this user and the holders of check-outs.
        /// </summary>
        public static int aaApi_SelectUser(int userId)
        {
            IEnumerable<string> users = new[] { Environment.UserName };
            if (datasource != null)
            {
                users = users.Concat(readCheckouts().Select(p => p[1]));
            }
            selectedUser = users.FirstOrDefault(u => stableId(u) == userId);
            return selectedUser == null ? 0 : 1;
        }

        /// <summary>
        /// Property 2 is the user name.
        /// </summary>
        public static string aaApi_GetUserStringProperty(int propertyId, int index)
        {
            return propertyId == 2 && index == 0 ? selectedUser : null;
        }

        /// <summary>
        /// The application id of a file extension; the document dialog filters by it.
        /// </summary>
        public static int aaApi_GetFExtensionApplication(StringBuilder extension)
        {
            string ext = "." + extension.ToString().TrimStart('.', '*');
            int id = stableId(ext);
            applicationExtensions[id] = ext;
            return id;
        }

        private class ownerWindow : IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        /// <summary>
        /// Lets the user pick a document under the datasource, starting in the given folder. Returns
        /// IDOK and the picked document's ids, or the dialog's result (0 for a file outside any folder).
        /// </summary>
        public static int aaApi_SelectDocumentDlg(IntPtr hWnd, StringBuilder title, int fileTypeCode, ref int projectId, ref int documentId)
        {
            string root = datasource;
            if (root == null)
            {
                return 0;
            }
            // The Windows open-file dialog over the local folders takes the place of ProjectWise's
            // own document selection dialog, so the user can browse to any file on disk.
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = title.ToString();
                dialog.InitialDirectory = folderPath(projectId) ?? root;
                string ext;
                dialog.Filter = applicationExtensions.TryGetValue(fileTypeCode, out ext) ? "*" + ext + "*|*" + ext + "*" : "*.*|*.*";
                DialogResult result = hWnd == IntPtr.Zero ? dialog.ShowDialog() : dialog.ShowDialog(new ownerWindow { Handle = hWnd });
                if (result != DialogResult.OK)
                {
                    return (int)result;
                }
                string picked = Path.GetFullPath(dialog.FileName);
                string folder = Path.GetDirectoryName(picked);
                if (!folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                projectId = stableId(namePath(folder));
                documentId = stableId(namePath(picked));
                return PWConstants.IDOK;
            }
        }
    }
}
