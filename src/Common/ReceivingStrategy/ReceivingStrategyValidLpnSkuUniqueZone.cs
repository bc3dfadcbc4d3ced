/*
 * Refuses receiving when the SKUs put on one LPN map to different storage zones, or when their
 * zone differs from that of the stock already on the LPN. Each Check first runs AddData, which
 * appends the current Data to the collected rows and loads stock, once per LPN across calls, for
 * LPNs seen for the first time. Stock at excluded locations is left out. Zones come from
 * CacheOwnerInfo.GetSkuRule, after AddData has called CacheOutboundSkuInfos for each owner's SKUs.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 入库的sku+lpn在同一个储区中校验的验证模式
    /// </summary>
    public class ReceivingStrategyValidLpnSkuUniqueZone : ReceivingStrategyValidation
    {
        public ReceivingStrategyValidLpnSkuUniqueZone(IWmsWorkContext unity) : base(unity)
        {
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
            // The LPNs, receiving rows and stock the checks gather across calls (AddData adds to them).
            this._lpnIds = new List<string>();
            this._rdhs = new List<receipt_detail_history>();
            this._invs = new List<vinventory>();
        }

        private CacheOwnerInfo _ownerInfo;
        private List<string> _lpnIds;
        private List<receipt_detail_history> _rdhs;
        private List<vinventory> _invs;

        public override DTO.Enum.ReceivingStrategy Strategy => SCM.WMS7.DTO.Enum.ReceivingStrategy.ValidLpnSkuUniqueZone;


        private void AddData()
        {
            // Rows without an LPN take no part in this check.
            var lpnIds = this.Data.Where(x => !CommonMethod.CheckIsNull(x.LPN_ID)).Select(x => x.LPN_ID).Distinct().ToList();
            // Drops LPNs already queried in an earlier call, so their stock is not loaded or added
            // twice.
            lpnIds = lpnIds.Except(_lpnIds).ToList();
            if (!StringHelper.IsEmpty(lpnIds))
            {
                //排除库位
                BuildExcludeLocs(this.Data.First().OWNER_ID);
                _lpnIds.AddRange(lpnIds);
                //检查当前库存中是否存在
                _invs.AddRange(repository.GetByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID) && !excludeLocs.Contains(x.LOC), true).ToList());
            }
            // Rows are appended on every call, so earlier calls' rows are checked again. Repeated
            // rows do not change the distinct zone count.
            _rdhs.AddRange(this.Data);
            //获取物料的储区
            foreach (var item in _rdhs.GroupBy(x => x.OWNER_ID))
            {
                _ownerInfo.CacheOutboundSkuInfos(item.Key, item.Select(x => x.SKU_ID).Distinct().ToArray());
            }
        }

        public override void Check()
        {
            AddData();
            foreach (var g in _rdhs.Where(x => !CommonMethod.CheckIsNull(x.LPN_ID)).GroupBy(x => x.LPN_ID))
            {
                // Throws when the rows on this LPN already span more than one zone.
                var rdhUniqueZone = GetUniqueZone(g.ToList());
                var invList = _invs.Where(y => y.LPN_ID == g.Key).ToList();
                if (!StringHelper.IsEmpty(invList))
                {
                    // Only the first stock record's SKU decides the stock zone. A null zone on
                    // both sides counts as equal. Example: rows on P1 for SKU A in zone Z1 and
                    // stock on P1 for SKU B in zone Z2 throws.
                    var invUniqueZone = _ownerInfo.GetSkuRule(invList.FirstOrDefault().OWNER_ID, invList.FirstOrDefault().SKU_ID)?.ZONE_ID;
                    if (rdhUniqueZone != invUniqueZone)
                    {
                        throw new BusinessException("不同储区的物料不能收货到同一托盘！");
                    }
                }
            }
        }

        private string GetUniqueZone(List<receipt_detail_history> rdhs)
        {
            // A SKU with no rule maps to null, which counts as its own zone. For example, Z1 plus
            // null gives 2 zones and throws.
            var ids = rdhs.GroupBy(x => x.OWNER_ID).SelectMany(x => x.Select(y => y.SKU_ID).Distinct().ToList().Select(z => _ownerInfo.GetSkuRule(x.Key, z)?.ZONE_ID).ToList()).Distinct();
            if (ids.Count() > 1)
            {
                throw new BusinessException("不同储区的物料不能收货到同一托盘！");
            }
            return ids.FirstOrDefault();
        }


    }
}
