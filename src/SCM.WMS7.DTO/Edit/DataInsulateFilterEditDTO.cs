namespace SCM.WMS7.DTO.Edit
{
    public class DataInsulateFilterEditDTO
    {
        public string FIELD { get; set; }
        public string GROUPS { get; set; }
        public string QUERY_METHOD { get; set; }
    }
}
