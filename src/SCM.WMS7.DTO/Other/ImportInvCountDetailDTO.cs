/*
 * One imported count line: a location and SKU id pair.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ImportInvCountDetailDTO
    {
        public string LOC { get; set; }
        public string SKU_ID { get; set; }
    }
}
