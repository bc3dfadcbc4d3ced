/*
 * Maps a property name to a StartIndex and Length, which together give a substring position.
 */
namespace SCM.WMS7.DTO.Api.DALVAVEX
{
    public class BarcodeAnalysisEntity
    {
        public int Length { get; set; }
        public string PropertyName { get; set; }
        public int StartIndex { get; set; }
    }
}
