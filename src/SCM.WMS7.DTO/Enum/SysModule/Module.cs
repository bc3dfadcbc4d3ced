namespace SCM.WMS7.DTO.Enum.SysModule
{
    public class Module
    {
    }
}
