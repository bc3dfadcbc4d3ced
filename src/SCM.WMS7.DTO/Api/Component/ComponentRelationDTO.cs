namespace SCM.WMS7.DTO.Api.Component
{
    public class ComponentRelationDTO
    {
    }
}
