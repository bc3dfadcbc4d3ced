namespace SCM.WMS7.DTO.Page.Query.StockPick
{
    public static class CodeMaster
    {
    }
}
