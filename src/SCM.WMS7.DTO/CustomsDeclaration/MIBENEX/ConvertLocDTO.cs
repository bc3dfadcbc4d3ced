/*
 * A target location string with a nullable quantity to convert.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class ConvertLocDTO
    {
        public string CONVERT_LOC { get; set; }
        public decimal? CONVERT_QTY { get; set; }
    }
}
