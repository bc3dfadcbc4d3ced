namespace SCM.WMS7.DTO.Business
{
    public class PieceStockupExceedByLocInfoDTO
    {
    }
}
