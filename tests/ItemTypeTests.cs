/*
 * Tests for the Methods helpers that read sheet scales, item type values, agency cell defaults and
 * item type libraries named by configuration. Each test builds DgnFile objects with models,
 * elements and item type libraries, sets any configuration variable involved, calls one method and
 * checks its result. SheetLibrary supplies the same library layout to three tests, and Dispose
 * unsets the two list variables after each test so a later test does not see files named by an
 * earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Xunit;

namespace WelleZo.Tests
{
    public class ItemTypeTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MS_CELLLIST", null);
            Environment.SetEnvironmentVariable("MS_DGNLIBLIST", null);
        }

        /// <summary>
        /// Every model made here is a sheet model, even the one named Design; the creation status
        /// is not checked.
        /// </summary>
        private static DgnModel NewModel(DgnFile file, string name)
        {
            DgnModelStatus status;
            return file.CreateNewModel(out status, name, DgnModelType.Sheet, false, null);
        }

        private static ShapeElement NewShape(DgnModel model)
        {
            ShapeElement shape = new ShapeElement(model, null, new[] { new DPoint3d(0, 0, 0), new DPoint3d(1, 0, 0), new DPoint3d(1, 1, 0) });
            shape.AddToModel();
            return shape;
        }

        /// <summary>
        /// Builds library ODOT with a decoy type Other ahead of TitleBlockSheet. Only SheetNumber
        /// gets a label, so getallprops is expected to show "Sheet Number" for it, the bare names
        /// for the other two, and nothing from Other. Write stores the library in the file so
        /// lookups by name can find it.
        /// </summary>
        private static ItemTypeLibrary SheetLibrary(DgnFile file)
        {
            ItemTypeLibrary library = new ItemTypeLibrary("ODOT", file, false);
            library.AddItemType("Other").AddProperty("Unrelated");
            ItemType sheetItem = library.AddItemType("TitleBlockSheet");
            sheetItem.AddProperty("SheetNumber").Label = "Sheet Number";
            sheetItem.AddProperty("XBaseLength");
            sheetItem.AddProperty("YBaseLength");
            library.Write();
            return library;
        }

        [Fact]
        public void SheetScalesListAnnotationScaleFirstThenAttachmentScalesOnce()
        {
            DgnFile file = new DgnFile("scales.dgn");
            DgnModel sheet = NewModel(file, "Sheet");
            NewModel(file, "Design");
            ModelInfo info = sheet.GetModelInfo();
            info.AnnotationScaleFactor = 20;
            sheet.SetModelInfo(info);
            // Worked example: annotation scale 20 comes first as 1:20; 0.025 is 1/40 and gives
            // 1:40; 1/40.2 must round to that same 1:40; 0.05 is 1/20, already listed; so two
            // strings remain.
            sheet.CreateDgnAttachment("", "Design").DisplayScale = 0.025;
            sheet.CreateDgnAttachment("", "Design").DisplayScale = 1 / 40.2;
            sheet.CreateDgnAttachment("", "Design").DisplayScale = 0.05;

            List<string> scales = Methods.getSheetScales(sheet).Select(x => x.propDisplayString).ToList();

            Assert.Equal(new[] { "1:20", "1:40" }, scales);
        }

        [Fact]
        public void CommonNameIsTrimmedAndNullWithoutItemOrValue()
        {
            DgnFile file = new DgnFile("align.dgn");
            DgnModel model = NewModel(file, "Design");
            ItemTypeLibrary library = new ItemTypeLibrary(Globals.strAlignmentNameITLib, file, false);
            library.AddItemType(Globals.strAlignmentNameITName).AddProperty(Globals.strAlignmentNameITProp);
            library.Write();
            ItemType alignmentItem = ItemTypeLibrary.FindByName(Globals.strAlignmentNameITLib, file).GetItemTypeByName(Globals.strAlignmentNameITName);
            ShapeElement named = NewShape(model);
            // Surrounding spaces in the stored value are expected to be trimmed.
            new DgnECInstance(named, alignmentItem).SetAsString(Globals.strAlignmentNameITProp, "  CL Main ");
            ShapeElement empty = NewShape(model);
            // An instance with no value set must give null, just like the bare shape with no
            // instance at all.
            new DgnECInstance(empty, alignmentItem);

            Assert.Equal("CL Main", Methods.getITCommonName(named));
            Assert.Null(Methods.getITCommonName(empty));
            Assert.Null(Methods.getITCommonName(NewShape(model)));
        }

        [Fact]
        public void AgencyDefaultsComeFromBorderCellsWithMissingValuesLeftAtZero()
        {
            DgnFile cellLib = new DgnFile("cells.cel");
            ItemType sheetItem = SheetLibrary(cellLib).GetItemTypeByName("TitleBlockSheet");
            // Only BORDER_A is expected back, so the AGENCY_1 cell must yield no entry.
            // YBaseLength is never set and AgencyBoxBaseWidth is not in the library, so both stay
            // 0.
            new DgnECInstance(NewShape(NewModel(cellLib, "BORDER_A")), sheetItem).SetAsString("XBaseLength", "34");
            new DgnECInstance(NewShape(NewModel(cellLib, "AGENCY_1")), sheetItem).SetAsString("XBaseLength", "5");
            Environment.SetEnvironmentVariable("MS_CELLLIST", "cells.cel");

            List<AgencyCellDefaults> defaults = Methods.getAgencyCellDefaultValues();

            AgencyCellDefaults border = Assert.Single(defaults);
            Assert.Equal("BORDER_A", border.cellName);
            Assert.Equal(34, border.XBaseLength);
            Assert.Equal(0, border.YBaseLength);
            Assert.Equal(0, border.AgencyBoxBaseWidth);
        }

        [Fact]
        public void ItemTypeLibraryIsCopiedFromDgnLibIntoFileOnlyWhenFound()
        {
            SheetLibrary(new DgnFile("standards.dgnlib"));
            Environment.SetEnvironmentVariable("MS_DGNLIBLIST", "standards.dgnlib");
            DgnFile target = new DgnFile("target.dgn");

            // The text after the tilde names the library to find in the listed dgnlib; Missing is
            // not there, so nothing may be added to the target.
            Environment.SetEnvironmentVariable("SOLRIMEX_SheetItemTypesInfo", "x~Missing");
            Methods.updateItemTypeLibInFile(target);
            Assert.Null(ItemTypeLibrary.FindByName("Missing", target));

            Environment.SetEnvironmentVariable("SOLRIMEX_SheetItemTypesInfo", "x~ODOT");
            // A name that exists copies both item types, decoy included, in their original order.
            Methods.updateItemTypeLibInFile(target);
            Assert.Equal(new[] { "Other", "TitleBlockSheet" }, ItemTypeLibrary.FindByName("ODOT", target).ItemTypes.Select(x => x.Name));
            Environment.SetEnvironmentVariable("SOLRIMEX_SheetItemTypesInfo", null);
        }

        [Fact]
        public void AllPropsAreTheFixedHeadingsThenTheSheetItemTypeLabels()
        {
            SheetLibrary(new DgnFile("standards.dgnlib"));
            Environment.SetEnvironmentVariable("MS_DGNLIBLIST", "standards.dgnlib");
            Globals.strItemTypeLib = "ODOT";

            // Four fixed headings come first, then each TitleBlockSheet property as its label if
            // set, else its name; Globals.strItemTypeLib selects the library.
            Assert.Equal(new[] { "File Name", "Model Name", "Title Property", "Comments Property", "Sheet Number", "XBaseLength", "YBaseLength" },
                         Methods.getallprops());
        }
    }
}
