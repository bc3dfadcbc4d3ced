namespace SCM.WMS7.DTO.Api.Component
{
    public class ComponentRelationDTO
    {
        public string ChildComponents { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
    }
}
