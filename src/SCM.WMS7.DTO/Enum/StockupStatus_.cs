namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a stock-up line (STOCKUP_STATUS_SC, int) as a customisation names them: generated 10
    /// and picking not complete 20 are the open lines (IN (10, 20)); picking complete but short is the picked
    /// line's 30.
    /// </summary>
    public enum StockupStatus
    {
        generated = 10,
        pickingNotComplete = 20,
        pickingCompleteButLack = 30,
    }
}
