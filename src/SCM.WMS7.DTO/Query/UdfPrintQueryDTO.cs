/*
 * Carries only a UDF_PRINT_ID string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class UdfPrintQueryDTO
    {
        public string UDF_PRINT_ID { get; set; }
    }
}
