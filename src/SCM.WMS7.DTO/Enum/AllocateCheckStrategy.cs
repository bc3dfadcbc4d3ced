namespace SCM.WMS7.DTO.Enum
{
    public class AllocateCheckStrategy
    {
    }
}
