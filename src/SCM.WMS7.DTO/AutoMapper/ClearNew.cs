namespace SCM.WMS7.DTO.AutoMapper
{
    public class ClearNew
    {
    }
}
