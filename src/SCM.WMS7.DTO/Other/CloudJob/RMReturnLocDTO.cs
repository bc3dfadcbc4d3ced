namespace SCM.WMS7.DTO.Other.CloudJob
{
    public class RMReturnLocDTO
    {
    }
}
