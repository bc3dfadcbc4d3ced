namespace SCM.WMS7.DTO.SysMgr
{
    public class InvCountScanDataModel
    {
    }
}
