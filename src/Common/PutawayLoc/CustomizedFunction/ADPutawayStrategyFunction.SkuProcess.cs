using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public partial class ADPutawayStrategyFunction
    {
        /// <summary>
        /// Holds what one putaway works with: the context, its repository, the SKU with its barcode row (the
        /// temperature requirement B_UDF15), the putaway line and quantity; no location matched yet.
        /// </summary>
        void Init(IWmsWorkContext unity, sku sku, putaway_detail putawayDetail, decimal putawayQty)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _sku = sku;
            _putawayDetail = putawayDetail;
            _putawayQty = putawayQty;
            _locIds = new List<string>();
            _skuBarcode = _repo.Get<sku_barcode>(x => x.OWNER_ID == sku.OWNER_ID && x.SKU_ID == sku.SKU_ID);
        }

        /// <summary>
        /// 箱货: the first box location of the temperature area (by logical location) with room for the putaway
        /// volume, trying the locations that already hold this SKU before the others.
        /// </summary>
        void BoxSkuProcess()
        {
            var allLocations = GetBoxLocations();
            var locIds = allLocations.Select(x => x.LOC).ToList();
            var locInvs = GetLocInvs(locIds);
            var skuLocIds = locInvs.Where(x => x.SKU_ID == _sku.SKU_ID).Select(x => x.LOC).Distinct().ToList();
            if (!TryAddLoc(skuLocIds, locInvs, allLocations))
            {
                TryAddLoc(locIds, locInvs, allLocations);
            }
        }

        /// <summary>
        /// 瓶装货: the first location (by logical location) of the temperature area's route groups whose floor
        /// (length x width) still has room for the bottles standing on their smallest face; stock already there
        /// takes its SKUs' smallest face per piece.
        /// </summary>
        void bottleSkuProcess()
        {
            var locations = GetBottleLocations(GetRouteIds());
            var locInvs = GetLocInvs(locations.Select(x => x.LOC).ToList());
            var skus = _repo.GetByIDs<sku>(x => x.SKU_ID, locInvs.Select(x => x.SKU_ID).Distinct().ToList());
            var needArea = GetSkuMinArea() * _putawayQty;
            foreach (var location in locations.OrderBy(x => x.PK_LOGICAL_LOC))
            {
                decimal usedArea = 0;
                foreach (var locInv in locInvs.Where(x => x.LOC == location.LOC))
                {
                    var invSku = skus.Find(x => x.OWNER_ID == locInv.OWNER_ID && x.SKU_ID == locInv.SKU_ID);
                    if (invSku != null)
                    {
                        usedArea += System.Math.Min(System.Math.Min(CommonMethod.GetDecValue(invSku.LENGTH * invSku.WIDTH), CommonMethod.GetDecValue(invSku.LENGTH * invSku.HEIGHT)), CommonMethod.GetDecValue(invSku.WIDTH * invSku.HEIGHT)) * locInv.INV_QTY;
                    }
                }
                if (CommonMethod.GetDecValue(location.LENGTH * location.WIDTH) - usedArea >= needArea)
                {
                    _locIds.Add(location.LOC);
                    return;
                }
            }
        }

        /// <summary>The stock on the given locations.</summary>
        List<vinventory> GetLocInvs(List<string> locIds)
        {
            return _repo.GetByQuery<vinventory>(x => locIds.Contains(x.LOC) && x.INV_QTY > 0);
        }
    }
}
