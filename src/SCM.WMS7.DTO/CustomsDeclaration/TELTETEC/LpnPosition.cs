/*
 * Locates an LPN by location, corner, layer and position, all held as strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class LpnPosition
    {
        public string CORNER { get; set; }
        public string LAYER { get; set; }
        public string POSITION { get; set; }
        public string LOC { get; set; }
    }
}
