namespace SCM.WMS7.DTO.Common
{
    public class RepFunction
    {
    }
}
