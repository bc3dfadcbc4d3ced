namespace SCM.WMS7.DTO.Report
{
    public class OmsOTransferUdfDTO
    {
    }
}
