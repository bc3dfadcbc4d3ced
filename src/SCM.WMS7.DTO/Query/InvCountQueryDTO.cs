namespace SCM.WMS7.DTO.Query
{
    public class InvCountQueryDTO
    {
        public string INVCOUNT_ID { get; set; }
    }
}
