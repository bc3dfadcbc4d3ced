/*
 * Holds the two load order text fields LOAD_UDF1 and LOAD_UDF2.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LoadOrderNoticeCabinetEditDTO
    {
        public string LOAD_UDF1 { get; set; }
        public string LOAD_UDF2 { get; set; }
    }
}
