namespace SCM.WMS7.DTO.Enum
{
    public enum StockupStatus
    {
        pickingNotComplete,
        generated,
        pickingCompleteButLack,
    }
}
