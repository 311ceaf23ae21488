/*
 * Tests AgencyCellMethods on a sheet model that holds a title block shape inside a scaled border
 * cell, plus two cells: one inside the agency box and one outside it. The title block carries a
 * TitleBlock item whose properties give the box. xUnit makes a new instance for each test, so the
 * constructor rebuilds the file, the sheet and the item every time. AgencyCell builds the object
 * and runs getCellinsideAgencyBox, so foundCells is filled before a test reads it. The tests cover
 * removing the cells in the box, placing a library cell fitted into the box, and rejecting a
 * missing box value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Xunit;

namespace WelleZo.Tests
{
    public class AgencyCellMethodsTests
    {
        /// <summary>
        /// A fresh GUID gives each test instance its own folder, so the files of one test never
        /// collide with those of another.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agency" + Guid.NewGuid().ToString("N"));
        private readonly DgnModel sheet;
        private readonly ShapeElement titleBlock;
        private readonly DgnECInstance item;

        // A border cell of base size 100 x 50 placed at twice that size with its lower corner at
        // (10, 20). The agency box values 80, 5, 15, 10 then give the box (170, 30) - (200, 50).
        public AgencyCellMethodsTests()
        {
            DgnFile file = new DgnFile(Path.Combine(dir, "sheet.dgn"));
            sheet = file.CreateNewModel(out _, "Sheet", DgnModelType.Sheet, false, null);
            ItemTypeLibrary library = new ItemTypeLibrary("Sheets", file, false);
            ItemType titleType = library.AddItemType("TitleBlock");
            string[] names = { "XBaseLength", "YBaseLength", "AgencyBoxBaseLowerXDist", "AgencyBoxBaseLowerYDist", "AgencyBoxBaseWidth", "AgencyBoxBaseHeight" };
            string[] values = { "100", "50", "80", "5", "15", "10" };
            // Every property has to exist on the item type before the library is written;
            // otherwise the SetAsString calls below would have nothing to set.
            names.ToList().ForEach(n => titleType.AddProperty(n));
            library.Write();

            titleBlock = Rectangle(sheet, 0, 0, 100, 50);
            CellHeaderElement border = new CellHeaderElement(sheet, "BORDER_A", DPoint3d.Zero, DMatrix3d.Identity, new List<Element> { titleBlock });
            // The transform maps each point p to 2p + (10, 20), so the title block (0, 0)-(100,
            // 50) ends up at (10, 20)-(210, 120). The box then follows: 10 + 2·80 = 170, 20 + 2·5
            // = 30, 170 + 2·15 = 200 and 30 + 2·10 = 50.
            border.ApplyTransform(new TransformInfo(DTransform3d.FromMatrixAndTranslation(DMatrix3d.Scale(2), new DPoint3d(10, 20, 0))));
            border.AddToModel();
            item = new DgnECInstance(titleBlock, titleType);
            for (int i = 0; i < names.Length; i++)
            {
                item.SetAsString(names[i], values[i]);
            }

            // AGENCY_A, at (175, 35)-(185, 45), lies wholly inside the box (170, 30)-(200, 50).
            // AGENCY_C, at (20, 30)-(30, 40), lies outside it, so only AGENCY_A should be found.
            PlaceCell(sheet, "AGENCY_A", 175, 35, 185, 45);
            PlaceCell(sheet, "AGENCY_C", 20, 30, 30, 40);
        }

        private static ShapeElement Rectangle(DgnModel model, double x1, double y1, double x2, double y2)
        {
            return new ShapeElement(model, null, new[] { new DPoint3d(x1, y1, 0), new DPoint3d(x2, y1, 0), new DPoint3d(x2, y2, 0), new DPoint3d(x1, y2, 0) });
        }

        private static void PlaceCell(DgnModel model, string name, double x1, double y1, double x2, double y2)
        {
            new CellHeaderElement(model, name, DPoint3d.Zero, DMatrix3d.Identity, new List<Element> { Rectangle(model, x1, y1, x2, y2) }).AddToModel();
        }

        // Built and then prepared as updateItemType does.
        private AgencyCellMethods AgencyCell(string value)
        {
            AgencyCellMethods agency = new AgencyCellMethods(value, sheet, titleBlock, item);
            agency.curModel = sheet;
            agency.cellName = value;
            agency.getCellinsideAgencyBox();
            return agency;
        }

        private static List<string> Names(AgencyCellMethods agency)
        {
            return agency.foundCells.Select(c => c.CellName).ToList();
        }

        [Fact]
        public void FindsOnlyCellsInsideBoxAndRemoveEmptiesIt()
        {
            AgencyCellMethods agency = AgencyCell("REMOVE");
            Assert.True(agency.isValid);
            Assert.Equal(new[] { "AGENCY_A" }, Names(agency));

            // The search runs again after the removal so that foundCells reflects the model as it
            // now stands, not the list from before.
            agency.removeAgencyCells(true);
            agency.getCellinsideAgencyBox();

            Assert.Empty(agency.foundCells);
            // The cell outside the box must survive the removal.
            Assert.Contains(sheet.GetElements(), e => (e as CellHeaderElement)?.CellName == "AGENCY_C");
        }

        [Fact]
        public void PlacesLibraryCellFittedInBoxInsteadOfOthers()
        {
            DgnFile cells = new DgnFile(Path.Combine(dir, "agency.cel"));
            DgnModel cellModel = cells.CreateNewModel(out _, "AGENCY_B", DgnModelType.Normal, false, null);
            Rectangle(cellModel, 0, 0, 40, 20).AddToModel();
            // Points MS_CELLLIST at the library that holds the model AGENCY_B. The finally block
            // clears the variable, so later tests in the same process do not see it.
            Environment.SetEnvironmentVariable("MS_CELLLIST", cells.GetFileName());
            try
            {
                AgencyCellMethods agency = AgencyCell("AGENCY_B");
                agency.placeAgencyCell();
                agency.getCellinsideAgencyBox();

                Assert.Equal(new[] { "AGENCY_B" }, Names(agency));
                DRange3d range;
                agency.foundCells[0].CalcElementRange(out range);
                // The 40 × 20 library cell is scaled by 30/40 = 0.75 to 30 × 15, which fills the
                // 30-wide box. It is centred in the 20-high box: 30 + (20 − 15)/2 = 32.5 and 47.5.
                // Rounding to 6 places absorbs floating-point error from the transforms.
                Assert.Equal(new[] { 170, 32.5, 200, 47.5 }, new[] { range.Low.X, range.Low.Y, range.High.X, range.High.Y }.Select(v => Math.Round(v, 6)));
                Assert.DoesNotContain(sheet.GetElements(), e => (e as CellHeaderElement)?.CellName == "AGENCY_A");
            }
            finally
            {
                Environment.SetEnvironmentVariable("MS_CELLLIST", null);
            }
        }

        [Fact]
        public void MissingBoxValueIsNotValid()
        {
            // An empty string for a single box value is enough for the constructor to report
            // isValid as false.
            item.SetAsString("AgencyBoxBaseLowerYDist", "");

            Assert.False(new AgencyCellMethods("AGENCY_B", sheet, titleBlock, item).isValid);
        }
    }
}
