/*
 * Holds settable values for a named cell: X and Y base lengths plus a box's lower offsets, width
 * and height; numbers start at zero.
 */
namespace WelleZo
{
    public class AgencyCellDefaults
    {
        public string cellName { get; set; }
        public double XBaseLength { get; set; }
        public double YBaseLength { get; set; }
        public double AgencyBoxBaseLowerXDist { get; set; }
        public double AgencyBoxBaseLowerYDist { get; set; }
        public double AgencyBoxBaseWidth { get; set; }
        public double AgencyBoxBaseHeight { get; set; }

        public AgencyCellDefaults()
        { }
    }
}
