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
}
