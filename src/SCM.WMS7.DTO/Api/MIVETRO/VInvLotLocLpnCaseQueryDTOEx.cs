namespace SCM.WMS7.DTO.Api.MIVETRO
{
    public class VInvLotLocLpnCaseQueryDTOEx
    {
    }
}
