namespace SCM.WMS7.DTO.Remote.Base
{
    public class AreaInfo
    {
    }
}
