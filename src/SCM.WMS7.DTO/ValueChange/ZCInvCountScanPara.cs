namespace SCM.WMS7.DTO.ValueChange
{
    public class ZCInvCountScanPara
    {
    }
}
