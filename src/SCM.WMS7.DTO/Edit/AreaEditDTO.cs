namespace SCM.WMS7.DTO.Edit
{
    public class AreaEditDTO
    {
        public string AREA_ID { get; set; }
    }
}
