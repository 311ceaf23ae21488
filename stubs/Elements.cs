// Stands in for MicroStation's element API (Bentley.DgnPlatformNET.Elements, MSElement, ElementId,
// TransformInfo, ElementCopyContext). Elements live in a DgnModel's in-memory list once added; a cell
// holds its children, which get the cell as ParentElement. A shape's range comes from its points and a
// cell's from its children; a transform moves a shape's points and a cell's children, and a copy takes
// the children and item type instances along.
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET
{
    public enum MSElementType
    {
        CellHeader = 2,
        Shape = 6,
        SharedCellDefinition = 34,
        DgnStoreHeader = 38,
        MicroStation = 66,
        ReferenceAttachment = 90,
        TableEntry = 95,
        Table = 96,
        ExtendedNonGraphics = 107
    }

    public class MSElement
    {
        protected MSElement(MSElementType type)
        {
            ElementType = type;
        }

        public MSElementType ElementType { get; }
    }

    public struct ElementId
    {
        private readonly long value;

        public ElementId(long value)
        {
            this.value = value;
        }

        public static explicit operator long(ElementId id)
        {
            return id.value;
        }
    }

    public class TransformInfo
    {
        public TransformInfo(DTransform3d transform)
        {
            Transform = transform;
        }

        internal DTransform3d Transform { get; }
    }

    public class ElementCopyContext
    {
        private readonly DgnModel destination;

        public ElementCopyContext(DgnModel destination)
        {
            this.destination = destination;
        }

        /// <summary>Adds a deep copy of source (children and item type instances too) to the destination.</summary>
        public Element DoCopy(Element source)
        {
            Element copy = source.CopyTo(destination);
            return copy.AddToModel() == StatusInt.Success ? copy : null;
        }
    }
}

namespace Bentley.DgnPlatformNET.Elements
{
    public partial class Element : MSElement
    {
        internal List<Element> children = new List<Element>();
        internal List<DgnECInstance> customItems = new List<DgnECInstance>();
        private bool inModel;

        protected Element(DgnModel model, MSElementType type) : base(type)
        {
            DgnModel = model;
        }

        public ElementId ElementId { get; private set; }
        public Element ParentElement { get; private set; }
        public DgnModel DgnModel { get; private set; }
        /// <summary>
        /// Nothing sets this in the stub, so every element reports false. In MicroStation, the
        /// property reflects the element's invisible flag.
        /// </summary>
        public bool IsInvisible { get; }

        public StatusInt AddToModel()
        {
            if (inModel || ParentElement != null || DgnModel.GetDgnFile().IsReadOnly)
            {
                return StatusInt.Error;
            }
            AssignIds(DgnModel.GetDgnFile());
            DgnModel.elements.Add(this);
            inModel = true;
            return StatusInt.Success;
        }

        public StatusInt DeleteFromModel()
        {
            if (!inModel || DgnModel.GetDgnFile().IsReadOnly)
            {
                return StatusInt.Error;
            }
            DgnModel.elements.Remove(this);
            inModel = false;
            return StatusInt.Success;
        }

        private void AssignIds(DgnFile file)
        {
            ElementId = file.NewElementId();
            children.ForEach(c => c.AssignIds(file));
        }

        /// <summary>A copy for destination that is in no model yet, with copies of children and items.</summary>
        internal Element CopyTo(DgnModel destination)
        {
            Element copy = (Element)MemberwiseClone();
            copy.DgnModel = destination;
            copy.ElementId = default(ElementId);
            copy.ParentElement = null;
            copy.inModel = false;
            copy.children = new List<Element>();
            children.ForEach(c => copy.Adopt(c.CopyTo(destination)));
            copy.customItems = new List<DgnECInstance>();
            customItems.ForEach(i => i.CopyTo(copy));
            copy.CopyGeometry();
            return copy;
        }

        /// <summary>Makes element a child of this one: a free element is taken, any other is copied.</summary>
        internal void Adopt(Element element)
        {
            Element child = element.inModel || element.ParentElement != null ? element.CopyTo(DgnModel) : element;
            child.DgnModel = DgnModel;
            child.ParentElement = this;
            children.Add(child);
        }

        internal virtual void CopyGeometry()
        {
        }
    }

    /// <summary>Range and transform of a graphic element; here: those of its children.</summary>
    public partial class DisplayableElement : Element
    {
        protected DisplayableElement(DgnModel model, MSElementType type) : base(model, type)
        {
        }

        public virtual StatusInt CalcElementRange(out DRange3d range)
        {
            range = DRange3d.NullRange;
            foreach (DisplayableElement child in children.OfType<DisplayableElement>())
            {
                DRange3d childRange;
                if (child.CalcElementRange(out childRange) == StatusInt.Success)
                {
                    range.Extend(childRange.Low);
                    range.Extend(childRange.High);
                }
            }
            return range.IsNull ? StatusInt.Error : StatusInt.Success;
        }

        public virtual StatusInt ApplyTransform(TransformInfo transform)
        {
            foreach (DisplayableElement child in children.OfType<DisplayableElement>())
            {
                child.ApplyTransform(transform);
            }
            return StatusInt.Success;
        }
    }

    public class ShapeElement : DisplayableElement
    {
        private DPoint3d[] points;

        /// <summary>The template's symbology is not modelled.</summary>
        public ShapeElement(DgnModel model, Element template, DPoint3d[] points) : base(model, MSElementType.Shape)
        {
            this.points = (DPoint3d[])points.Clone();
        }

        public override StatusInt CalcElementRange(out DRange3d range)
        {
            range = DRange3d.FromPoints(points);
            return range.IsNull ? StatusInt.Error : StatusInt.Success;
        }

        public override StatusInt ApplyTransform(TransformInfo transform)
        {
            points = points.Select(p => transform.Transform * p).ToArray();
            return StatusInt.Success;
        }

        internal override void CopyGeometry()
        {
            points = (DPoint3d[])points.Clone();
        }
    }

    public partial class CellHeaderElement : DisplayableElement
    {
        /// <summary>
        /// origin and rotation are ignored in this stub. The cell keeps no origin or orientation of
        /// its own, and only its children carry geometry. MicroStation stores both in the cell
        /// header.
        /// </summary>
        public CellHeaderElement(DgnModel model, string cellName, DPoint3d origin, DMatrix3d rotation, IList<Element> children)
            : base(model, MSElementType.CellHeader)
        {
            CellName = cellName;
            foreach (Element child in children)
            {
                Adopt(child);
            }
        }

        public string CellName { get; }
    }

    public class ExtendedNonGraphicsElement : Element
    {
        public ExtendedNonGraphicsElement(DgnModel model) : base(model, MSElementType.ExtendedNonGraphics)
        {
        }
    }
}
