/*
 * Nests YesOrNo inside CodeMaster, so the flag is reached as CodeMaster.YesOrNo.Y; only Y is
 * defined.
 */
namespace SCM.WMS7.DTO.Page.Query.StockPick
{
    public static class CodeMaster
    {
        public static class YesOrNo
        {
            public const string Y = "Y";
        }
    }
}
