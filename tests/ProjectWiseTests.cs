/*
 * Checks that getlocalpathviaCopyout gives an empty string when the document its ids name is gone
 * from the datasource. The constructor builds a datasource folder under a unique temporary root,
 * points the datasource and work directory variables at it and resolves the folder and document
 * ids; Dispose unsets both variables and deletes the tree.
 */
using System;
using System.IO;
using ODOTPWWrappers;
using WelleZo;
using Xunit;

namespace WelleZo.Tests
{
    public class ProjectWiseTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "pwtests" + Guid.NewGuid().ToString("N"));
        private readonly byte[] content = { 1, 2, 3, 250 };
        private readonly int folderId;
        private readonly int docId;

        public ProjectWiseTests()
        {
            string folder = Path.Combine(root, "datasource", "Projects", "Workset1", "Eng", "Roadway");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "sheet.dgn"), content);
            Environment.SetEnvironmentVariable("PW_DATASOURCE", Path.Combine(root, "datasource"));
            Environment.SetEnvironmentVariable("PW_WORKDIR", Path.Combine(root, "work"));

            folderId = PWWrappers.aaApi_GetProjectIdByNamePath(@"Projects\Workset1\Eng\Roadway\");
            Assert.Equal(1, PWWrappers.aaApi_SelectDocumentsByNameProp(folderId, "sheet.dgn", null, null, null));
            // Row 0, column 0 of the selection just made holds the document id.
            docId = PWWrappers.aaApi_GetDocumentNumericProperty(1, 0);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PW_DATASOURCE", null);
            Environment.SetEnvironmentVariable("PW_WORKDIR", null);
            Directory.Delete(root, true);
        }

        [Fact]
        public void CopyoutOfUnknownDocumentGivesEmpty()
        {
            // The file is deleted only after both ids were resolved, so the ids stay valid while
            // the document itself is gone.
            File.Delete(Path.Combine(root, "datasource", "Projects", "Workset1", "Eng", "Roadway", "sheet.dgn"));

            Assert.Equal("", Methods.getlocalpathviaCopyout(folderId, docId));
        }
    }
}
