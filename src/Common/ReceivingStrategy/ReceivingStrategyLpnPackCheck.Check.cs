/*
 * Enforces the LPN pack check receiving strategy: a received LPN that already holds stock must
 * keep that stock's pack type. Check groups the receipt lines in Data by LPN and loads
 * positive-quantity inventory for those LPNs outside excludeLocs. It then compares pack types line
 * by line and throws a BusinessException on the first mismatch. Pack ids are registered with
 * SkuPackService before GetPackType calls Init on them.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;
using WebWork;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyLpnPackCheck : ReceivingStrategyValidation
    {
        CrudRepositoryBase _repo;
        public ReceivingStrategyLpnPackCheck(IWmsWorkContext unity) : base(unity)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            skuPackService = unity.Resolve<SkuPackService>();
        }
        SkuPackService skuPackService;
        /// <summary>
        /// 策略
        /// </summary>
        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.LPNPackCheck;
        public override void Check()
        {
            if (!IsValid())
                return;

            var group = Data.Where(w => !string.IsNullOrEmpty(w.LPN_ID.GetRealString())).GroupBy(g => g.LPN_ID); // 是根据收货明细来重新分组
            var lpnids = group.Select(s => s.Key).ToList(); // LPN分组的LPNID


            // IsValid guarantees a row exists. The first row's owner is used for all lines, and
            // this call comes before the query that filters on excludeLocs.
            BuildExcludeLocs(Data.First().OWNER_ID);

            var inventories = _repo.GetQueryableByQuery<SCM.WMS7.Model.Models.vinventory>(q => lpnids.Contains(q.LPN_ID) && !excludeLocs.Contains(q.LOC) && q.INV_QTY > 0)
                .AsNoTracking().ToList(); // LPN分组的库存
            var packids = Data.Select(s => s.PACK_ID).ToList();
            packids.AddRange(inventories.Select(s => s.PACK_ID));
            // Pack ids from both receipt lines and inventory are registered in one call, before
            // any GetPackType call initializes one of them.
            skuPackService.Register(packids.Distinct().ToList());
            foreach (var g in group)
            {
                var lpnId = g.Key;
                // Only the LPN's first inventory row sets the expected pack type; LPNs with no
                // stock are skipped.
                var inv = inventories.FirstOrDefault(f => f.LPN_ID == lpnId); // 找到LPN 对应库存信息
                if (inv != null)
                {
                    var invPackType = GetPackType(inv.INV_QTY, inv.PACK_ID); // 获取该LPN 库存的量包类型

                    foreach (var p in g) // 遍历该库存 所有收货明细
                    {
                        var inPackType = GetPackType(p.RECEIVED_QTY.GetValueOrDefault(), p.PACK_ID);// 获取收货的量包类型
                        if (invPackType != inPackType) // 不一致时报错
                            throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("ReceivingStrategy_000004"),
                                lpnId, invPackType.GetDescription(), inPackType.GetDescription()));
                    }
                }
            }
        }

        /// <summary>
        /// 取得商品PackType
        /// </summary>
        /// <param name="orgQty"></param>
        /// <param name="packid"></param>
        /// <returns></returns>
        PackType GetPackType(decimal orgQty, string packid)
        {
            skuPackService.Init(packid);
            if (skuPackService.CasePack != null)
            {
                // A quantity that divides evenly by the case size is Case, e.g. 24 with PACK_QTY
                // 12. A quantity of 30 gives Piece, as does any pack without a CasePack. Zero
                // counts as Case.
                if ((orgQty % skuPackService.CasePack.PACK_QTY) == 0)
                {
                    return PackType.Case;
                }
            }
            return PackType.Piece;
        }


        bool IsValid()
        {
            return Data.Any(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString()));
        }
    }
}
