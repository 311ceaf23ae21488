using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WelleZo
{
    public static class Globals
    {
        /// <summary>
        /// The running log of every job; the window clears it when a job starts and shows it.
        /// </summary>
        public static string strResultsList = "";
        /// <summary>
        /// The sheet and field lists are made on first use, so that the other members can be read
        /// where WPF, which Field needs, does not load.
        /// </summary>
        private static ObservableCollection<Sheet> sheetList;
        private static ObservableCollection<Field> fieldList;
        public static ObservableCollection<Sheet> SheetList => sheetList ?? (sheetList = new ObservableCollection<Sheet>());
        public static ObservableCollection<Field> FieldList
        {
            get { return fieldList ?? (fieldList = new ObservableCollection<Field>()); }
            set { fieldList = value; }
        }
        public static List<string> EngFolders = new List<string>() { "All" };
        public static List<string> DisciplineFolders = new List<string>() { "All" };
        public static List<InitialFile> IntitialFileList = new List<InitialFile>();
        public static List<string> AgencyCells = new List<string>();

        public static bool isPW = false;
        public static long SessionPointer;
        public static int PIDFolderID = -1;
        /// <summary>
        /// The workset folder, in ProjectWise and on disk; both end in a backslash.
        /// </summary>
        public static string PIDFolder = "";
        public static string PIDFolderPath = "";
        public static string ExcelprogID = "Excel.Application";
        public static bool calcSheetRangesScalesRefresh = true;
        public static bool boolSheetRangeincludeAlignTitle = true;

        public static string strItemTypeLib = "";
        public const string strKeyText = "Sheet";
        public const string strSheetNumITProp = "Sheet Number";
        public const string strSheetTitle1ITProp = "Sheet Title 1";
        public const string strSheetTitle2ITProp = "Sheet Title 2";
        public const string strSheetTitle3ITProp = "Sheet Title 3";
        public const string strScale2ITProp = "Scale 2";
        public const string strScale3ITProp = "Scale 3";
        public const string strScale4ITProp = "Scale 4";
        public const string strSheetRangeITProp = "Sheet Range";
        public const string strSheetRangeAlignmentITProp = "Sheet Range Alignment";
        public const string strAlignmentNameITLib = "Alignment";
        public const string strAlignmentNameITName = "AlignmentName";
        public const string strAlignmentNameITProp = "CommonName";
    }
}
