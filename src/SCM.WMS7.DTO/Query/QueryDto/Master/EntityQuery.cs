namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class EntityQuery
    {
        public string Wheres { get; set; }
    }
}
