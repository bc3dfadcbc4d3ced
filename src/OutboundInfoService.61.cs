/*
 * Builds replenishment previews for picking locations whose usable stock has fallen to the rule
 * minimum, and passes them to the inventory service to create replenishment. For each
 * replenishment rule it takes the location's available stock, subtracts the quantities held by
 * unfinished picking tasks, adds back stock tied to unconfirmed or cancelled replenishment tasks,
 * and compares the result with the location minimum. Stock rows, picking-task occupation and sku
 * rows are each fetched once up front and then filtered in memory for each rule. A failure at any
 * step is caught and recorded as a failed sync result for the wave rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Common.Json;
using Quantum.Framework.Exceptions.DataAccess;
using Quantum.Framework.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.COM.DB.DC;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Expression.Visitor;
using Quantum.FrameWorkCore.SqlAdapter;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Cloud.TMSResult;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Distribution;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Push.Platform.QM;
using SCM.WMS7.DTO.Push.Taobao.HwOut;
using SCM.WMS7.DTO.Push.ULink;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QuickOut;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.Outbound;
using SCM.WMS7.Model.DBClass;
using SCM.WMS7.Model.Filter;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Info;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region override手工生成补货

        /// <summary>
        /// 手工补货(目前用于补货预览的点击进行补货的持续生成补货任务)
        /// </summary>
        public void ManualStockUpRep(replenishment_template reptemplate, string waveId
            , List<sku_replenishment> skurepList, List<string> pickLocList, List<string> ownerids, List<string> skuids
            , IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> _unitofWork
            , Dictionary<string, decimal> replenishmentUnconfirmQtyLocMap//finish加工计划所产生的 可补已经占用需求但任务未确认/已取消的库存
            )
        {
            List<SyncResult> sresult = new List<SyncResult>();
            CrudRepository<sku> skuRepository = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<vinv_lot_loc_lpn_case> lotlocRepository = unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            WaveStockupService wvcService = new WaveStockupService(unity);
            InvInfoService invService = unity.Resolve<InvInfoService>();
            try
            {
                // Without picking locations no stock or rule can match, so nothing is loaded or
                // generated.
                if (pickLocList == null || pickLocList.Count < 1)
                    return;
                // The map gives, for each owner, the owner whose sku master data it uses. Skus are
                // loaded by these mapped ids, while the stock query below still filters by the
                // original owner ids.
                var skuOwnerMap = CommonMethod.GetSkuOwnerMap(ownerids, unity);
                var skuOwnerIds = skuOwnerMap.Values.ToList();
                List<sku> skuList = skuRepository.GetByQuery(s => skuOwnerIds.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)).ToList();

                List<ReplenishmentPreViewDTO> previewList = new List<ReplenishmentPreViewDTO>();
                var lotloclpn_List = lotlocRepository.GetByQuery(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID) && pickLocList.Contains(s.LOC)).ToList();

                // 补货预览的库存剔除已创建未完成拣货任务的的拣货任务占用库存
                var skuCalQtys = wvcService.SerStockuoDetail(ownerids, skuids, pickLocList, null, null);
                // With no stock rows at these picking locations, the stock sum is zero and the
                // minimum check still applies.
                if (lotloclpn_List != null)
                {
                    for (int i = 0; i < skurepList.Count; i++)
                    {
                        var skuRepSku = skurepList[i];
                        var _ownerid = skuRepSku.OWNER_ID;
                        var _skuid = skuRepSku.SKU_ID;
                        var _loc = skuRepSku.LOC;
                        var _locminQty = skuRepSku.LOC_MIN_QTY; //拣货位的下限数量

                        // Rules without a picking location are skipped, because stock and task
                        // occupation are matched per location.
                        if (string.IsNullOrEmpty(_loc))
                        {
                            continue;
                        }
                        else
                        {
                            //根据补货需求对库存逐一进行补货预览判定
                            decimal? _lotLocLPNtotalQty = lotloclpn_List.Where(s => s.OWNER_ID == _ownerid && s.SKU_ID == _skuid && s.LOC == _loc).Sum(q => q.AVAILABLE_QTY);

                            var stockupDetailsList = skuCalQtys.Where(s => s.OWNER_ID == _ownerid && s.SKU_ID == _skuid && s.LOC == _loc).ToList();
                            var _PreStockupQty11 = stockupDetailsList.Sum(q => q.STOCKUP_QTY);

                            // Net usable quantity: for example, 30 available minus 20 held by
                            // picking tasks, plus 5 from the unconfirmed-replenishment map, gives
                            // 15.
                            decimal? _PreStockupQty = _lotLocLPNtotalQty - _PreStockupQty11;
                            if (replenishmentUnconfirmQtyLocMap != null && replenishmentUnconfirmQtyLocMap.ContainsKey(_loc))
                                _PreStockupQty = _PreStockupQty + replenishmentUnconfirmQtyLocMap[_loc];

                            // With a minimum of 20, the 15 above qualifies, and equality also
                            // qualifies. If the minimum is null, the lifted comparison is false
                            // and no preview is made.
                            if (_PreStockupQty <= _locminQty)
                            {
                                // Falls back to the rule's own owner when that owner has no mapped
                                // sku owner.
                                var _skuOwnerId = skuOwnerMap.ContainsKey(_ownerid) ? skuOwnerMap[_ownerid] : _ownerid;
                                var sku = skuList.Where(s => s.OWNER_ID == _skuOwnerId && s.SKU_ID == _skuid).FirstOrDefault();
                                ReplenishmentPreViewDTO preViewDTO = new ReplenishmentPreViewDTO();
                                preViewDTO.WAVE_ID = waveId;
                                preViewDTO.OWNER_ID = _ownerid;
                                preViewDTO.SKU_ID = _skuid;
                                preViewDTO.SKU_NAME = sku.SKU_NAME;
                                preViewDTO.PACK_ID = sku.PACK_ID;
                                preViewDTO.SKU_REP_LINE_ID = skurepList[i].LINE_ID;
                                preViewDTO.AVAILABLE_QTY = 0;
                                preViewDTO.LOC_MIN_QTY = skurepList[i].LOC_MIN_QTY;
                                preViewDTO.LOC_MAX_QTY = skurepList[i].LOC_MAX_QTY;
                                // The requested task quantity is the location maximum itself, not
                                // the gap between current stock and the maximum.
                                preViewDTO.REP_TASK_QTY = skurepList[i].LOC_MAX_QTY;
                                preViewDTO.LOC = _loc;
                                // Each preview moves stock from storage locations to piece-picking
                                // locations.
                                preViewDTO.FROM_LOC_USAGE = "StorageLoc";
                                preViewDTO.TO_LOC_USAGE = "PieceLoc";
                                // Middle is the default. High is chosen only when picking tasks
                                // already hold stock at the location and that held quantity is at
                                // least the net quantity, e.g. 20 held against 15 net. With 10
                                // held against 40 net, the else branch keeps Middle.
                                var prity = TaskPriority.Middle;
                                if (skuCalQtys != null && skuCalQtys.Count > 0)
                                {
                                    if (_PreStockupQty11 > 0 && _PreStockupQty11 >= _PreStockupQty)
                                    {
                                        prity = TaskPriority.High;
                                    }
                                    else if (_PreStockupQty11 > 0 && _PreStockupQty11 < _PreStockupQty)
                                    {
                                        prity = TaskPriority.Middle;
                                    }
                                }

                                preViewDTO.PRIPRITY = prity;
                                previewList.Add(preViewDTO);
                            }
                        }


                    }

                }

                // Only rules that fell to or below their minimum reach the inventory service. It
                // receives the template, the context and the shared unit of work, with an empty
                // string, an empty list, a fresh log and false for the remaining arguments.
                if (previewList.Count > 0)
                {
                    //补货任务的生成,默认不选择预占补货任务,系统将明细库存进行分摊预占处理,但挑酒时才生成任务则选择预占后再进行扣库存(通过订单修改的方式进行任务的生成)
                    invService.ReplenishmentDisposeInv(previewList, reptemplate, "", new List<string>(), new replenishment_log(), unity, _unitofWork, false);
                }
            }
            catch (Exception e)
            {
                // The exception message is appended to the text C.R returns and stored under the
                // wave id with IS_OK set to N, and the method then returns normally.
                sresult.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + e.Message
                });
            }
        }
        #endregion
    }
}
