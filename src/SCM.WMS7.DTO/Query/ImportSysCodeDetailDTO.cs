/*
 * Holds one system code entry for import: code type and code, CH and EN descriptions, sequence
 * number, active flag and five user fields.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ImportSysCodeDetailDTO
    {
        public string IS_ACTIVE { get; set; }
        public string SCD_UDF1 { get; set; }
        public string SCD_UDF2 { get; set; }
        public string SCD_UDF3 { get; set; }
        public string SCD_UDF4 { get; set; }
        public string SCD_UDF5 { get; set; }
        /// <summary>
        /// SEQ_NO is a non-nullable decimal, so it is 0 on a new instance.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string SYS_CODE { get; set; }
        public string SYS_CODE_DETAIL_DESCR_CH { get; set; }
        public string SYS_CODE_DETAIL_DESCR_EN { get; set; }
        public string SYS_CODE_TYPE { get; set; }
    }
}
