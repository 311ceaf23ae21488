// Stands in for the part of the OpenRoads Designer civil SDK (Bentley.CifNET.GeometryModel.SDK) that reads a
// sheet's station ranges: the civil named boundaries (plan, profile, cross section) that a sheet's DGN
// attachments are clipped by, each with its alignment and start and end stations. A boundary is tied to the
// attachment it clips when it is created, as the drawing production tools record it in the DGN file.
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.CifNET.GeometryModel.SDK
{
    public class Alignment
    {
        public string Name { get; set; } = "";
        public Element Element { get; set; }
    }

    public enum NamedBoundaryType
    {
        Plan,
        Profile,
        CrossSection
    }

    public class CivilNamedBoundary
    {
        /// <summary>A boundary clipping attachment (one per attachment; a later one replaces it).</summary>
        public CivilNamedBoundary(Bentley.DgnPlatformNET.DgnAttachment attachment, NamedBoundaryType boundaryType)
        {
            BoundaryType = boundaryType;
            attachment.civilNamedBoundary = this;
        }

        public NamedBoundaryType BoundaryType { get; }

        /// <summary>Null when the boundary's alignment is gone (deleted, or its reference not found).</summary>
        public Alignment Alignment { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }

        /// <summary>The boundary the attachment is clipped by, or null.</summary>
        public static CivilNamedBoundary GetFromDgnAttachment(Bentley.DgnPlatformNET.DgnAttachment attachment)
        {
            return attachment.civilNamedBoundary;
        }
    }
}

namespace Bentley.DgnPlatformNET
{
    public partial class DgnAttachment
    {
        internal CivilNamedBoundary civilNamedBoundary;
    }
}
