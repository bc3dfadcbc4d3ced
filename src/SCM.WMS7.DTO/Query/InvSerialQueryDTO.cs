namespace SCM.WMS7.DTO.Query
{
    public class InvSerialQueryDTO
    {
        public string SERIAL_FROM { get; set; }
    }
}
