namespace SCM.WMS7.DTO.Query
{
    public class PrintPointQueryDTO
    {
        public string PRINT_POINT_ID { get; set; }
    }
}
