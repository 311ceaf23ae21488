/*
 * Tests how getInitialFile splits a path below the workset folder into engineering folder and
 * discipline, for a local file and for one copied out of a datasource, and how getSheetModelNames
 * lists sheet models and reads file properties. The datasource test builds its own temporary tree
 * and resets its variables in finally, so both are removed even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using ODOTPWWrappers;
using Xunit;

namespace WelleZo.Tests
{
    public class WorksetTests
    {
        [Fact]
        public void LocalFileSplitsIntoEngFolderAndDiscipline()
        {
            Globals.PIDFolderPath = @"C:\Work\Workset1\";

            // Below the workset folder the first directory is the engineering folder and every
            // further directory joins the discipline: Eng\Roadway gives Roadway,
            // Eng\Structures\Br1 gives Structures\Br1; the file name is in neither.
            InitialFile roadway = Methods.getInitialFile(@"C:\Work\Workset1\Eng\Roadway\plan.dgn", -1, -1);
            InitialFile bridge = Methods.getInitialFile(@"C:\Work\Workset1\Eng\Structures\Br1\deck.dgn", -1, -1);

            Assert.Equal(new[] { "Eng", "Roadway", @"C:\Work\Workset1\Eng\Roadway\plan.dgn" }, new[] { roadway.engfolder, roadway.discipline, roadway.localpath });
            Assert.Equal(new[] { "Eng", @"Structures\Br1" }, new[] { bridge.engfolder, bridge.discipline });
        }

        [Fact]
        public void ProjectWiseFileIsCopiedOutAndSplitBelowTheWorksetFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "worksettests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "datasource", "Projects", "Workset1", "Eng", "Roadway"));
            File.WriteAllText(Path.Combine(root, "datasource", "Projects", "Workset1", "Eng", "Roadway", "plan.dgn"), "dgn");
            Environment.SetEnvironmentVariable("PW_DATASOURCE", Path.Combine(root, "datasource"));
            Environment.SetEnvironmentVariable("PW_WORKDIR", Path.Combine(root, "work"));
            try
            {
                // Here the path is a datasource name path, so the workset is named by
                // Globals.PIDFolder rather than PIDFolderPath.
                Globals.PIDFolder = @"Projects\Workset1\";
                int folderId = PWWrappers.aaApi_GetProjectIdByNamePath(@"Projects\Workset1\Eng\Roadway");
                PWWrappers.aaApi_SelectDocumentsByNameProp(folderId, "plan.dgn", null, null, null);

                InitialFile initialFile = Methods.getInitialFile(@"Projects\Workset1\Eng\Roadway\plan.dgn", folderId, PWWrappers.aaApi_GetDocumentNumericProperty(1, 0));

                // The local path must be a copied-out file whose content matches the datasource
                // file.
                Assert.Equal("dgn", File.ReadAllText(initialFile.localpath));
                Assert.Equal(new[] { "Eng", "Roadway" }, new[] { initialFile.engfolder, initialFile.discipline });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PW_DATASOURCE", null);
                Environment.SetEnvironmentVariable("PW_WORKDIR", null);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void OnlySheetModelsAreFoundWithTheFileTitleAndCommentsAndAnUnknownFileGivesNull()
        {
            DgnFile file = new DgnFile("workset-sheets.dgn");
            DgnModelStatus status;
            // The design model is a normal model and must be left out; the two sheets are expected
            // in creation order.
            file.CreateNewModel(out status, "Design", DgnModelType.Normal, true, null);
            file.CreateNewModel(out status, "Plan 1", DgnModelType.Sheet, false, null);
            file.CreateNewModel(out status, "Plan 2", DgnModelType.Sheet, false, null);
            IDgnECInstance fileProperties = DgnECManager.Manager.GetFileProperties(file, ECQueryProcessFlags.SearchAllClasses).First();
            fileProperties.SetAsString("Title", "Main Street");
            fileProperties.SetAsString("Comments", "Phase 1");
            // WriteChanges stores Title and Comments in the file, where getSheetModelNames reads
            // them back through its out parameters.
            fileProperties.WriteChanges();
            string title;
            string comments;

            Assert.Equal(new[] { "Plan 1", "Plan 2" }, Methods.getSheetModelNames("workset-sheets.dgn", out title, out comments));
            Assert.Equal(new[] { "Main Street", "Phase 1" }, new[] { title, comments });
            // A file name that cannot be found gives null instead of a list.
            Assert.Null(Methods.getSheetModelNames("not-there.dgn", out title, out comments));
        }
    }
}
