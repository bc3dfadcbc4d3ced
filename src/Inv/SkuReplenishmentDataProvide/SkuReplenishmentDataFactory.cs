using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide;
/// <summary>
/// Builds replenishment data providers for the location, location usage, and location group cases.
/// </summary>
public class SkuReplenishmentDataFactory:ISkuReplenishmentDataFactory
{
    private IWmsWorkContext unity;
    private CacheSysSetting sysSetting;
    private SkuReplenishmentLocDataProvoide locDataProvoide;
    private SkuReplenishmentLocUsageDataProvide locUsageDataProvoide;
    private SkuReplenishmentLocGroupDataProvide locGroupDataProvoide;

    /// <summary>
    /// The providers the factory hands out, made over the context's repository and replenishment stock cache (none was
    /// assigned before).
    /// </summary>
    public SkuReplenishmentDataFactory(IWmsWorkContext unity)
    {
        this.unity = unity;
        this.sysSetting = unity.Resolve<CacheSysSetting>();
        var repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        var relatedData = unity.Resolve<ISkuReplenishmentInvRelatedData>();
        this.locDataProvoide = new SkuReplenishmentLocDataProvoide(repo, relatedData);
        this.locUsageDataProvoide = new SkuReplenishmentLocUsageDataProvide(repo, relatedData);
        this.locGroupDataProvoide = new SkuReplenishmentLocGroupDataProvide(repo, relatedData);
    }

    /// <summary>
    /// The provider of the rule's target, Init(skuRep) done: a fixed location (LOC), else a location group (LOC_GROUP), else a
    /// location usage (TO_LOC_USAGE) - the key each provider groups the stock by - else the default provider.
    /// </summary>
    public ISkuReplenishmentDataProvoide Create(sku_replenishment skuRep)
    {
        SkuReplenishmentDataProvoideBase provide;
        if (!string.IsNullOrEmpty(skuRep.LOC))
            provide = locDataProvoide;
        else if (!string.IsNullOrEmpty(skuRep.LOC_GROUP))
            provide = locGroupDataProvoide;
        else if (!string.IsNullOrEmpty(skuRep.TO_LOC_USAGE))
            provide = locUsageDataProvoide;
        else
            provide = new SkuReplenishmentDefaultDataProvoide(unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>(), unity.Resolve<ISkuReplenishmentInvRelatedData>());
        provide.Init(skuRep);
        return provide;
    }
}
