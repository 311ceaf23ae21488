/*
 * A GenericAction describing a sheet range with alignment names, titles, a boundary count,
 * validity and type; its strings start empty, not null.
 */
namespace WelleZo
{
    public class SheetRangeAction : GenericAction
    {
        public string propstartStation { get; set; } = "";
        public string propendStation { get; set; } = "";
        public string propAlignName { get; set; } = "";
        public string propAlignProfileName { get; set; } = "";
        public string propTitle { get; set; } = "";
        public string propSubTitle1 { get; set; } = "";
        public SheetRangeAction() : base()
        {
        }
        /// <summary>
        /// Numeric stations are set independently of the station strings; nothing here keeps them
        /// in step.
        /// </summary>
        public double propstartStationdbl { get; set; }
        public double propendStationdbl { get; set; }
        public int propNumberCombinedBoundaries { get; set; }
        public bool propisValid { get; set; }
        public NBType proptype { get; set; }

    }
}
