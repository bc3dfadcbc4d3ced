/*
 * Reports, per SKU on one LPN, how many units can still be picked. Serial rows with status 10 take
 * priority. When any exist, each SKU's serial count is capped by the available quantity on its
 * case inventory rows and flagged Y. Otherwise the available case quantities alone are summed per
 * SKU and flagged N. Available means inventory minus allocated, picked, putaway, hold and takeup
 * quantities.
 */
using DapperExtensions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.Constants;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Model.Dapper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Castle.Core.Internal;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        //获取拣货LPN中可拣的商品库存
        public List<LFInvQuery> GetSkuInvByLpnData(string lpnid)
        {
            // Both queries use AsNoTracking, so the loaded rows are not change-tracked and nothing
            // here is written back.
            var unitofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Only this LPN's serials with status 10 are counted, and whether any exist decides
            // which branch runs.
            var invserials = unitofwork.DataContext.inv_serial.AsNoTracking().Where(w => w.LPN_ID == lpnid && w.SERIAL_STATUS == 10).ToList();
            if (invserials.Any())
            {
                // Only case rows with a positive available quantity are loaded, so a SKU with
                // serials but no such rows reaches the else branch below.
                var invlotlplcs = unitofwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking().Where(w => w.LPN_ID == lpnid && (w.INV_QTY - w.ALLOCATED_QTY - w.PICKED_QTY - w.PUTAWAY_QTY - w.HOLD_QTY - w.TAKEUP_QTY - 0) > 0).ToList();
                var groupskuids = invserials.GroupBy(s => s.SKU_ID);
                var outchangesku = new List<LFInvQuery>();
                foreach (var item in groupskuids)
                {
                    var invs = invlotlplcs.Where(w => w.SKU_ID == item.Key).ToList();
                    decimal skuskuty;
                    if (invs.Any())
                    {
                        skuskuty = invs.Sum(s => s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY - s.HOLD_QTY - s.TAKEUP_QTY).Value;
                        // The result is the smaller of available quantity and serial count: 5
                        // serials with 3 available gives 3, and with 7 available gives 5.
                        if (skuskuty < item.Count())
                        {
                            outchangesku.Add(new LFInvQuery()
                            { SKU_ID = item.Key, INV_QTY = skuskuty, IS_SERIAL = "Y" });
                        }
                        else
                        {
                            outchangesku.Add(new LFInvQuery()
                            { SKU_ID = item.Key, INV_QTY = item.Count(), IS_SERIAL = "Y" });
                        }
                    }
                    else
                    {
                        // Without available case rows, the serial count is reported uncapped.
                        outchangesku.Add(new LFInvQuery()
                        { SKU_ID = item.Key, INV_QTY = item.Count(), IS_SERIAL = "Y" });
                    }
                }
                return outchangesku;
            }
            else
            {
                // This uses the same availability filter as the serial branch, but here each SKU's
                // summed quantity is reported directly because there is no serial count to cap it.
                var invlotlplcs = unitofwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking().Where(w => w.LPN_ID == lpnid && (w.INV_QTY - w.ALLOCATED_QTY - w.PICKED_QTY - w.PUTAWAY_QTY - w.HOLD_QTY - w.TAKEUP_QTY - 0) > 0).ToList();
                if (invlotlplcs.Any())
                {
                    var groupskuids = invlotlplcs.GroupBy(s => s.SKU_ID);
                    var outchangesku = new List<LFInvQuery>();
                    foreach (var item in groupskuids)
                    {
                        decimal skuskuty;
                        skuskuty = item.Sum(s => s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY - s.HOLD_QTY - s.TAKEUP_QTY).Value;
                        outchangesku.Add(new LFInvQuery()
                        { SKU_ID = item.Key, INV_QTY = skuskuty, IS_SERIAL = "N" });
                    }
                    return outchangesku;
                }
                // An LPN with neither matching serials nor available case rows yields an empty
                // list, not null.
                return new List<LFInvQuery>();
            }
        }
    }
}
