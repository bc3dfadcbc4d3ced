namespace SCM.WMS7.DTO.Undefined
{
    public class AllocatedApiDTO
    {
    }
}
