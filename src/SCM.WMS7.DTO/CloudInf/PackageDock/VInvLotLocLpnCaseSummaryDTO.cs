namespace SCM.WMS7.DTO.CloudInf.PackageDock
{
    public class VInvLotLocLpnCaseSummaryDTO
    {
    }
}
