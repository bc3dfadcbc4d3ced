namespace SCM.WMS7.DTO.Api.JalvaviaFdc
{
    public class StockupTaskDetailDTO
    {
    }
}
