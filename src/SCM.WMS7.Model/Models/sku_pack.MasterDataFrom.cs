namespace SCM.WMS7.Model.Models
{
    /// <summary>sku_pack is master data that MasterDataSyncProcessor synchronises.</summary>
    public partial class sku_pack : SCM.WMS7.Model.MasterDataFrom.IMasterDataFrom
    {
    }
}
