namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeOrderFilterEditDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string OPERATOR { get; set; }
    }
}
