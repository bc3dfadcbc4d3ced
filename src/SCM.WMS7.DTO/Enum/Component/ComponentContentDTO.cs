namespace SCM.WMS7.DTO.Enum.Component
{
    public class ComponentContentDTO
    {
    }
}
