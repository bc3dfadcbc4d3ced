/*
 * Describes a project with entity, segment, part number prefix and seven PO prefixes.
 */
namespace SCM.WMS7.DTO.Api
{
    public class FlexProjectInfoDTO
    {
        public string ENTITY { get; set; }
        public string FLEX_PROJECT_NAME { get; set; }
        public string PART_NO_PREFIX { get; set; }
        /// <summary>
        /// The PO prefixes are separate numbered properties rather than a collection, so a caller
        /// checking them must read PO_PREFIX1 through PO_PREFIX7 one by one.
        /// </summary>
        public string PO_PREFIX1 { get; set; }
        public string PO_PREFIX2 { get; set; }
        public string PO_PREFIX3 { get; set; }
        public string PO_PREFIX4 { get; set; }
        public string PO_PREFIX5 { get; set; }
        public string PO_PREFIX6 { get; set; }
        public string PO_PREFIX7 { get; set; }
        public string SEGMENT { get; set; }
    }
}
