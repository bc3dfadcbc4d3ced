namespace SCM.WMS7.DTO.Api.Assign
{
    public class ResultCheckProductionBatchReceipt
    {
    }
}
