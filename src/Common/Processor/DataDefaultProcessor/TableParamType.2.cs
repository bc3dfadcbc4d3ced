/*
 * Lists the kinds of key a table parameter can use, including combination, detail, Sku and Lpn
 * variants.
 */
namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public enum TableParamType
    {
        SkuMorePrimarykey,
        DetailMorePrimarykey,
        Primarykey,
        CombinationPrimarykey,
        CombinationDetailPrimarykey,
        LpnPrimarykey
    }
}
