/*
 * Carries a print point's id and name, both as text.
 */
namespace SCM.WMS7.DTO.Query
{
    public class PrintPointQueryDTO
    {
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
    }
}
