/*
 * Sheet holds one sheet model: where its file is, in ProjectWise or on disk, the folder and
 * discipline it is filtered by, its title block values and item type instance, its Field list and
 * its agency box. It is plain data with no change notifications, so the window filters it again
 * through Items.Refresh.
 */
using System.Collections.Generic;
using Bentley.DgnPlatformNET;

namespace WelleZo
{
    public class Sheet
    {
        public string propFilePath { get; set; } = "";
        public string propFileName { get; set; } = "";
        public string propModelName { get; set; } = "";
        public int propModelID { get; set; }
        /// <summary>
        /// -1 for a local file, otherwise the ProjectWise document and folder ids.
        /// </summary>
        public int propFileID { get; set; } = -1;
        /// <summary>
        /// Stays -1 unless set, as propFileID does.
        /// </summary>
        public int propFolderID { get; set; } = -1;
        public string propLocalPath { get; set; } = "";
        public string propFolder { get; set; } = "";
        public string propDiscipline { get; set; } = "";
        public string propSheetName { get; set; } = "";
        public string propSheetNumber { get; set; } = "";
        public string propSheetTitle { get; set; } = "";
        /// <summary>
        /// Read by the window's sheet filter; only sheets with this set are listed.
        /// </summary>
        public bool propShowinWindow { get; set; }
        public bool propVerified { get; set; }
        public bool propLocked { get; set; }
        public ElementId propEleID { get; set; }
        public string propitemTypeInstanceID { get; set; } = "";
        public string propcellName { get; set; } = "";
        /// <summary>
        /// Starts empty, never null; propscaleField and propsheetRangeField start null.
        /// </summary>
        public List<Field> propFields { get; set; } = new List<Field>();
        public Field propscaleField { get; set; }
        public Field propsheetRangeField { get; set; }
        /// <summary>
        /// Null until set; AgencyCellMethods.isValid tells whether its box could be worked out.
        /// </summary>
        public AgencyCellMethods propAgencyCellInfo { get; set; }

        public Sheet()
        {
        }
    }
}
