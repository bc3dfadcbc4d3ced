/*
 * Recomputes the pallet arrangement for a wave's case-mode stockup lines, but only when the wave
 * template turns on LPN split. It finds the customers behind the given orders and resolves the
 * template's container, whose weight and volume limits replace the customer's own pallet limits.
 * For each customer, the locations of its eligible lines are grouped by location group. Each group
 * starts with one empty pallet that has a newly generated container number, and that group's
 * lines, sorted by location, go to RecStockup with that pallet list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.Common;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.Contract.RoleManage.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models.Custom;
using SCM.Contract.Message.IService;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.AdHoc;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 波次开始生成备货单明细

        /// <summary>
        /// 重算备货单明细
        /// </summary>
        public void RecalculationStockupDetail(wave_template wavetemp,string waveId,List<string> orderIds)
        {
            // Any value other than exactly "Y", including null or empty, returns at once and
            // changes nothing.
            if (string.IsNullOrEmpty(wavetemp.IS_LPN_SPLIT) || wavetemp.IS_LPN_SPLIT != "Y")
            {
                return;
            }

            // An empty orderIds list finds no partner rows and no customers, so the loop below
            // does nothing.
            List<shipping_trade_partner> orderInfo = _repo.GetByQuery<shipping_trade_partner>(s => orderIds.Contains(s.SHIPPING_ORDER_ID), true);
            List<string> custids = new List<string>();
            if (orderInfo != null && orderInfo.Count > 0)
            {
                // Distinct is used so that a customer with several orders is processed once, with
                // all of its orders gathered together in the loop.
                custids = orderInfo.Select(s => s.CUSTOMER_ID).Distinct().ToList();
            }
            List<customer> custdata = _repo.GetByQuery<customer>(s => custids.Contains(s.CUSTOMER_ID), true);
            container container = null;
            //容器
            if (!string.IsNullOrEmpty(wavetemp.CONTAINER_ID))
            {
                //容器
                container = _repo.GetByID<container>(wavetemp.CONTAINER_ID);
                // A template that names a container which cannot be loaded stops the whole
                // recalculation before any customer is processed.
                if (container == null)
                    throw new ArgumentNullException("containerData", C.R("Outbound_000515"));
            }
            foreach (customer cust in custdata)
            {
                // This narrows the lines to the orders of the current customer, so pallets are
                // never shared between customers.
                List<string> custOrderid = orderInfo.Where(s => s.CUSTOMER_ID == cust.CUSTOMER_ID).Select(q => q.SHIPPING_ORDER_ID).ToList();
                // Only lines in CASE mode or with no mode are picked up, and lines whose
                // RELEASE_STATUS is "20" are left out.
                List<shipping_stockup_detail> allStockupDetail = _repo.GetByQuery<shipping_stockup_detail>(s => custOrderid.Contains(s.SHIPPING_ORDER_ID) &&
                                                                                                                    (s.STOCKUP_MODE == "CASE" || s.STOCKUP_MODE == null || string.IsNullOrEmpty(s.STOCKUP_MODE)) &&
                                                                                                                    s.RELEASE_STATUS != "20", true).ToList();
                if (allStockupDetail != null && allStockupDetail.Count >= 1)
                {
                    List<string> stLocids = allStockupDetail.Select(s => s.LOC).ToList();
                    List<location> locdata = _repo.GetByQuery<location>(s => stLocids.Contains(s.LOC), true);

                    Dictionary<string, List<string>> locGroup = new Dictionary<string, List<string>>();
                    foreach (location loc in locdata)
                    {
                        // Every location without a group falls into one shared bucket named
                        // "StorageLoc". For example, A in group G1 plus B and C with no group
                        // gives {G1:[A], StorageLoc:[B,C]}.
                        if (string.IsNullOrWhiteSpace(loc.LOC_GROUP))
                        {
                            string locGroupKey = "StorageLoc"; //设定名称
                            if (locGroup.ContainsKey(locGroupKey))
                            {
                                locGroup[locGroupKey].Add(loc.LOC);
                            }
                            else
                            {
                                List<string> locGroupItem = new List<string> { loc.LOC };
                                locGroup.Add(locGroupKey, locGroupItem);
                            }
                        }
                        else
                        {
                            if (locGroup.ContainsKey(loc.LOC_GROUP))
                            {
                                locGroup[loc.LOC_GROUP].Add(loc.LOC);
                            }
                            else
                            {
                                List<string> locGroupItem = new List<string> { loc.LOC };
                                locGroup.Add(loc.LOC_GROUP, locGroupItem);
                            }
                        }
                    }
                    if (locGroup != null && locGroup.Count >= 1)
                    {
                        foreach (KeyValuePair<string, List<string>> item in locGroup)
                        {
                            // The pallet list is created fresh for each group, so lines from
                            // different location groups are never put on the same pallet list.
                            List<StockupPalletArrange> allPallet = new List<StockupPalletArrange>();
                            StockupPalletArrange pallet = new StockupPalletArrange();
                            pallet.WAVE_ID = waveId;
                            pallet.CUSTOMER_ID = cust.CUSTOMER_ID;
                            //使用外箱
                            if (!string.IsNullOrEmpty(wavetemp.CONTAINER_ID) && container != null)
                            {
                                pallet.PALLET_WEIGHT_LIMIT = CommonMethod.GetDecValue(container.CONTAINER_WEIGHT_LIMIT);
                                pallet.PALLET_VOLUME_LIMIT = CommonMethod.GetDecValue(container.CONTAINER_VOLUME_LIMIT);
                            }
                            else
                            {
                                pallet.PALLET_WEIGHT_LIMIT = CommonMethod.GetDecValue(cust.PALLET_WEIGHT_LIMIT);
                                pallet.PALLET_VOLUME_LIMIT = CommonMethod.GetDecValue(cust.PALLET_VOLUME_LIMIT);
                            }
                            // Each location group uses up one number from the "SHIPPING_CONTAINER"
                            // sequence.
                            pallet.TO_LPN_ID = _genService.GenNextNumStr("SHIPPING_CONTAINER", null);//容器ID
                            // The group key is stored on the pallet, and it is "StorageLoc" for
                            // locations that have no group.
                            pallet.LOGICAL_LOC_PK = item.Key;//逻辑货位
                            // The pallet starts with zero volume and weight and is not full, so
                            // the first line is measured against the full limits.
                            pallet.LPN_VOLUME = 0;
                            pallet.LPN_WEIGHT = 0;
                            pallet.FULL = "N";
                            allPallet.Add(pallet);
                            List<string> stLocs = item.Value;
                            // A stockup line whose LOC has no matching location record falls into
                            // no group and is not passed on. Ordering by LOC hands the lines over
                            // one location at a time.
                            List<shipping_stockup_detail> orderStockupDetail = allStockupDetail.Where(d => stLocs.Contains(d.LOC))
                                                                                               .OrderBy(o => o.LOC)
                                                                                               .ToList();
                            if (orderStockupDetail != null && orderStockupDetail.Count >= 1)
                            {
                                //安排栈板
                                this.RecStockup(wavetemp, allPallet, cust.CUSTOMER_ID, orderStockupDetail);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
