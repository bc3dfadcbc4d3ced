namespace SCM.WMS7.Service.Process
{
    public class ORPS_GUID
    {
    }
}
