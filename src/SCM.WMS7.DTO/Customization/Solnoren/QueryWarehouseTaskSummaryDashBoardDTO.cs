namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class QueryWarehouseTaskSummaryDashBoardDTO
    {
    }
}
