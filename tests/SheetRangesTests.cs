/*
 * Tests getSheetRanges, which turns the civil named boundaries on a sheet's attachments into
 * SheetRangeAction entries. Each test attaches boundaries to the sheet through separate drawing
 * models, using alignments whose elements live in the design model, then checks type order,
 * titles, station text, merging of duplicates and the result for a boundary with no alignment.
 * xUnit creates a fresh instance, and so a fresh file, for each test.
 */
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using WelleZo;
using Xunit;

namespace WelleZo.Tests
{
    public class SheetRangesTests
    {
        private readonly DgnFile file = new DgnFile("SheetRangesTests.dgn");
        private readonly DgnModel sheetModel;
        private readonly DgnModel designModel;

        public SheetRangesTests()
        {
            DgnModelStatus status;
            sheetModel = file.CreateNewModel(out status, "Sheet 1", DgnModelType.Sheet, false, null);
            designModel = file.CreateNewModel(out status, "Design", DgnModelType.Normal, true, null);
        }

        private Alignment alignment(string name)
        {
            // The alignment's element sits in the design model so an item type instance can be
            // attached to it in the common name test.
            return new Alignment() { Name = name, Element = new ExtendedNonGraphicsElement(designModel) };
        }

        private void attachBoundary(NamedBoundaryType type, Alignment alignment, double start, double end)
        {
            DgnModelStatus status;
            // Naming the drawing by attachment count plus one keeps names unique: the first
            // boundary gets Drawing 1, the second Drawing 2.
            string drawingName = "Drawing " + (sheetModel.GetDgnAttachments().Count() + 1);
            file.CreateNewModel(out status, drawingName, DgnModelType.Drawing, false, null);
            DgnAttachment attachment = sheetModel.CreateDgnAttachment("", drawingName);
            new CivilNamedBoundary(attachment, type) { Alignment = alignment, StartStation = start, EndStation = end };
        }

        private SheetRangeAction[] ranges()
        {
            // Results come back untyped and are cast, so an entry of any other type would throw
            // here.
            return Methods.getSheetRanges(sheetModel, file).Cast<SheetRangeAction>().ToArray();
        }

        [Fact]
        public void PlanAndProfileBoundariesGiveTheRangesVerifySheetMatches()
        {
            Alignment cl = alignment("CL");
            attachBoundary(NamedBoundaryType.Plan, cl, 1000, 2000);
            attachBoundary(NamedBoundaryType.Profile, cl, 1000, 2000);

            SheetRangeAction[] found = ranges();

            Assert.Equal(2, found.Length);
            Assert.Equal(new[] { NBType.Plan, NBType.Profile }, found.Select(r => r.proptype).ToArray());
            // Stations are written as hundreds plus remainder: 1000 becomes 10+00 and 2000 becomes
            // 20+00.
            Assert.Equal("STA. 10+00 TO STA.20+00", found[0].propSubTitle1);
            Assert.Equal("Plan - CL", found[0].propTitle);
            Assert.Equal("Profile - CL", found[1].propTitle);
            Assert.True(found.All(r => r.propisValid && r.propstartStationdbl == 1000 && r.propendStationdbl == 2000));
            // The same range under Plan and Profile must still give separate entries with distinct
            // display strings.
            Assert.NotEqual(found[0].propDisplayString, found[1].propDisplayString);
        }

        [Fact]
        public void ItemTypeCommonNameWinsOverAlignmentName()
        {
            Alignment cl = alignment("CL");
            ItemTypeLibrary library = new ItemTypeLibrary(Globals.strAlignmentNameITLib, file, false);
            library.AddItemType(Globals.strAlignmentNameITName).AddProperty(Globals.strAlignmentNameITProp);
            library.Write();
            new DgnECInstance(cl.Element, library.GetItemTypeByName(Globals.strAlignmentNameITName))
                .SetAsString(Globals.strAlignmentNameITProp, " Main Street ");
            attachBoundary(NamedBoundaryType.Plan, cl, 1000, 2000);

            SheetRangeAction range = ranges().Single();

            // The trimmed item type value replaces the alignment name CL in both the name and the
            // title.
            Assert.Equal("Main Street", range.propAlignName);
            Assert.Equal("Plan - Main Street", range.propTitle);
        }

        [Fact]
        public void TwoAttachmentsOfTheSameRangeGiveOneActionCountingTwo()
        {
            Alignment cl = alignment("CL");
            attachBoundary(NamedBoundaryType.Plan, cl, 1000, 1234.5);
            attachBoundary(NamedBoundaryType.Plan, cl, 1000, 1234.5);

            SheetRangeAction range = ranges().Single();

            // Same alignment, type and stations merge into one entry counting both boundaries;
            // 1234.5 shows as 12+34.50, with two decimals on the remainder.
            Assert.Equal(2, range.propNumberCombinedBoundaries);
            Assert.Equal("STA. 10+00 TO STA.12+34.50", range.propSubTitle1);
        }

        [Fact]
        public void BoundaryWithoutAlignmentGivesAnInvalidActionKeepingItsType()
        {
            attachBoundary(NamedBoundaryType.Profile, null, 1000, 2000);

            SheetRangeAction range = ranges().Single();

            // With no alignment the entry is marked invalid yet keeps its boundary type, and its
            // name and both stations read Failed.
            Assert.False(range.propisValid);
            Assert.Equal(NBType.Profile, range.proptype);
            Assert.Equal(new[] { "Failed", "Failed", "Failed" }, new[] { range.propAlignName, range.propstartStation, range.propendStation });
        }
    }
}
