using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace WelleZo
{
    /// <summary>
    /// The design agency box of a sheet's title block and the agency cells inside it. The box is
    /// worked out once, from the six agency box values of the title block item type: the distances
    /// and the size are given for the border cell at its base size (XBaseLength by YBaseLength) and
    /// are scaled by the size the border cell actually has.
    /// </summary>
    public class AgencyCellMethods
    {
        private DRange3d agencyBox;

        public string cellName { get; set; } = "";
        public DgnModel curModel { get; set; }
        public bool isValid { get; private set; }
        public List<CellHeaderElement> foundCells { get; private set; } = new List<CellHeaderElement>();

        public AgencyCellMethods()
        {
        }

        public AgencyCellMethods(string cellName, DgnModel model, Element element, IDgnECInstance instance)
        {
            this.cellName = cellName;
            curModel = model;

            double xBase, yBase, lowerX, lowerY, width, height;
            if (!readValue(instance, "XBaseLength", out xBase) || !readValue(instance, "YBaseLength", out yBase)
                || !readValue(instance, "AgencyBoxBaseLowerXDist", out lowerX) || !readValue(instance, "AgencyBoxBaseLowerYDist", out lowerY)
                || !readValue(instance, "AgencyBoxBaseWidth", out width) || !readValue(instance, "AgencyBoxBaseHeight", out height)
                || xBase <= 0 || yBase <= 0 || width <= 0 || height <= 0)
            {
                return;
            }

            // The title block item sits on an element inside the border cell; the box is measured
            // from the lower corner of that cell.
            DisplayableElement border = (element.ParentElement ?? element) as DisplayableElement;
            DRange3d borderRange;
            if (border == null || border.CalcElementRange(out borderRange) != StatusInt.Success)
            {
                return;
            }

            double xScale = borderRange.XSize / xBase;
            double yScale = borderRange.YSize / yBase;
            DPoint3d low = new DPoint3d(borderRange.Low.X + lowerX * xScale, borderRange.Low.Y + lowerY * yScale, borderRange.Low.Z);
            DPoint3d high = new DPoint3d(low.X + width * xScale, low.Y + height * yScale, borderRange.High.Z);
            agencyBox = DRange3d.FromPoints(low, high);
            isValid = agencyBox.XSize > 0 && agencyBox.YSize > 0;
        }

        private static bool readValue(IDgnECInstance instance, string accessString, out double value)
        {
            value = 0.0;
            var prop = instance.GetPropertyValue(accessString);
            return prop != null && prop.TryGetDoubleValue(out value);
        }

        /// <summary>
        /// Fills foundCells with the top-level cells of curModel whose range lies wholly inside the
        /// agency box.
        /// </summary>
        public void getCellinsideAgencyBox()
        {
            foundCells = new List<CellHeaderElement>();
            if (!isValid || curModel == null)
            {
                return;
            }

            // Allows for rounding in a cell that was scaled to fit the box exactly.
            double tolerance = 1e-6 * Math.Max(agencyBox.XSize, agencyBox.YSize);
            foreach (CellHeaderElement cell in curModel.GetElements().OfType<CellHeaderElement>())
            {
                DRange3d range;
                if (cell.CalcElementRange(out range) == StatusInt.Success
                    && range.Low.X >= agencyBox.Low.X - tolerance && range.High.X <= agencyBox.High.X + tolerance
                    && range.Low.Y >= agencyBox.Low.Y - tolerance && range.High.Y <= agencyBox.High.Y + tolerance)
                {
                    foundCells.Add(cell);
                }
            }
        }

        /// <summary>
        /// Deletes the found cells; with removeAll false the cells named cellName stay.
        /// </summary>
        public void removeAgencyCells(bool removeAll)
        {
            foreach (CellHeaderElement cell in foundCells.ToList())
            {
                if (removeAll || !isCellName(cell))
                {
                    if (cell.DeleteFromModel() == StatusInt.Success)
                    {
                        foundCells.Remove(cell);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the box of other cells and, unless cellName is already there, copies that cell from
        /// the attached cell libraries into curModel, scaled to fit the box and centred in it.
        /// </summary>
        public void placeAgencyCell()
        {
            getCellinsideAgencyBox();
            removeAgencyCells(false);
            if (!isValid || foundCells.Count > 0)
            {
                return;
            }

            CellLibraryOptions options = CellLibraryOptions.Include3d | CellLibraryOptions.Include2d |
                                         CellLibraryOptions.IncludeShared | CellLibraryOptions.IncludeAllLibraries;
            CellLibraryInfo info = new CellLibraryCollection(options).FirstOrDefault(x => string.Equals(x.Name, cellName, StringComparison.OrdinalIgnoreCase));
            if (info == null)
            {
                return;
            }

            StatusInt modelres;
            DgnModel cellModel = info.File.LoadRootModelById(out modelres, info.File.FindModelIdByName(info.Name));
            if (cellModel == null)
            {
                return;
            }

            List<Element> children = cellModel.GetElements().OfType<DisplayableElement>().Cast<Element>().ToList();
            CellHeaderElement cell = new CellHeaderElement(cellModel, info.Name, DPoint3d.Zero, DMatrix3d.Identity, children);
            DRange3d range;
            if (children.Count == 0 || cell.CalcElementRange(out range) != StatusInt.Success)
            {
                return;
            }

            // A cell that is flat in one direction is scaled by the other one.
            double scale = Math.Min(range.XSize > 0 ? agencyBox.XSize / range.XSize : double.MaxValue,
                                    range.YSize > 0 ? agencyBox.YSize / range.YSize : double.MaxValue);
            if (scale == double.MaxValue)
            {
                scale = 1.0;
            }

            DPoint3d boxCentre = new DPoint3d((agencyBox.Low.X + agencyBox.High.X) / 2, (agencyBox.Low.Y + agencyBox.High.Y) / 2, agencyBox.Low.Z);
            DPoint3d cellCentre = new DPoint3d((range.Low.X + range.High.X) / 2, (range.Low.Y + range.High.Y) / 2, range.Low.Z);
            DPoint3d translation = new DPoint3d(boxCentre.X - scale * cellCentre.X, boxCentre.Y - scale * cellCentre.Y, boxCentre.Z - scale * cellCentre.Z);
            cell.ApplyTransform(new TransformInfo(DTransform3d.FromMatrixAndTranslation(DMatrix3d.Scale(scale), translation)));

            // The copy context brings the cell into the sheet's file and adds it to the model.
            new ElementCopyContext(curModel).DoCopy(cell);
        }

        private bool isCellName(CellHeaderElement cell)
        {
            return string.Equals(cell.CellName, cellName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
