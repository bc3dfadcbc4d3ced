namespace SCM.WMS7.DTO.QueryInfo
{
    public class WaybillResponse
    {
    }
}
