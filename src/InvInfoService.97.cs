/*
 * Two private helpers of InvInfoService guard and follow up inventory moves.
 * CjbMoveStockupOccupancyCheck compares the moved inventory rows with stockup detail rows that
 * share owner, SKU and location, and throws a BusinessException on the first match when a system
 * setting switch is on. GenralInvTransfer opens a child work context. If the inventory module's
 * setting allows SKU property changes, it calls GenerateInvTransfer for each pick whose target
 * location has a LOC_FLAG that differs from the move detail's SKU_PROPERTY.
 */
using Autofac;
using Quantum.Framework;
using Quantum.Framework.Core.Assert;
using Quantum.Framework.DataAccess.Sqlbuilder;
using Quantum.Framework.Log;
using Quantum.Framework.WebApp.Lock;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CoreEx;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WorkContextEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Cache;
using SCM.WMS7.Cache.ICache;
using SCM.WMS7.Cloud.Token;
using SCM.WMS7.DTO.Basicdata;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Form;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Stock;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Tms7;
using SCM.WMS7.Tms7.ITms7;
using SCM.WMS7.Unims7;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SysModule = SCM.WMS7.DTO.Enum.SysModule;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        private void CjbMoveStockupOccupancyCheck(IWmsWorkContext unity, List<InvQueryDTO> invDatas)
        {
            // When the switch is off, no check runs and no query is made.
            bool isOn = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-lorrovex-10007", null, false);
            if (!isOn) return;
            var repository = unity.Resolve<CrudRepositoryBase>();
            var ownerIds = invDatas.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuids = invDatas.Select(s => s.SKU_ID).Distinct().ToList();
            var locs = invDatas.Select(s => s.LOC).Distinct().ToList();
            // Only stockup details in these two statuses count as holding the stock.
            var status = new List<int>()
            {
               (int)ShippingStockupDetailStatus.备货中,
               (int)ShippingStockupDetailStatus.待发运
            };
            // The three Contains filters are applied independently, so a detail can match keys
            // taken from different rows; the exact owner, SKU and location match is done per group
            // below.
            var stockUpDetails = _repo.GetByQuery<shipping_stockup_detail>(q => ownerIds.Contains(q.OWNER_ID)
                          && skuids.Contains(q.SKU_ID)
                          && locs.Contains(q.LOC)
                          && status.Contains(q.STOCKUP_STATUS_SC)
                          , true, true);
            var invGroups = invDatas.GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.LOC });
            foreach (var item in invGroups)
            {
                // Groups with no matching detail pass. The first matching group throws, so later
                // groups are never examined.
                if (!stockUpDetails.Any(a => a.OWNER_ID == item.Key.OWNER_ID && a.SKU_ID == item.Key.SKU_ID && a.LOC == item.Key.LOC)) continue;
                string errMsg = string.Empty;
                // Pallet ids are named only when every row in the group has an LPN_ID. Case ids
                // are named when every row has a CASE_ID. Otherwise only the location and SKU are
                // named. For example, two rows with LPN_ID P1 list "P1" once.
                if (!item.Any(a => CommonMethod.CheckIsNull(a.LPN_ID)))
                {
                    var lis = item.Select(s => s.LPN_ID).Distinct().ToList();
                    errMsg = $"货位：{item.Key.LOC},货品：{item.Key.SKU_ID},托盘：{string.Join(",", lis.ToArray())},已被备货占用，不能移动!";
                }
                else if (!item.Any(a => CommonMethod.CheckIsNull(a.CASE_ID)))
                {
                    var lis = item.Select(s => s.CASE_ID).Distinct().ToList();
                    errMsg = $"货位：{item.Key.LOC},货品：{item.Key.SKU_ID},箱号：{string.Join(",", lis.ToArray())},已被备货占用，不能移动!";
                }
                else
                {
                    errMsg = $"货位：{item.Key.LOC},货品：{item.Key.SKU_ID},已被备货占用，不能移动!";
                }
                throw new BusinessException(errMsg);
            }
        }

        private void GenralInvTransfer(List<inv_move_pick_detail> picks)
        {
            RoleManage.DTO.WHConfigQueryDTO wh = new WHConfigQueryDTO();
            IWmsWorkContext unity;
            UnitOfWork<scmwmsContext> _unitofWork;
            // wh is passed by ref, so the call may fill it in.
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                unity = scope.WorkContext as IWmsWorkContext;
                // Returning here still disposes the scope through the using block.
                if (!CommonMethod.IsChangeSkuPropertyBySysSetting(SysModule.Module.库内, unity, null)) return;
                _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                picks.ForEach(item =>
                {
                    var locEntity = _repo.Get<location>(d => d.LOC == item.TO_LOC, false);
                    // An unknown TO_LOC or a location with an empty flag produces no transfer.
                    if (locEntity != null && !string.IsNullOrEmpty(locEntity.LOC_FLAG) && locEntity.LOC_FLAG != item.inv_move_detail.SKU_PROPERTY)
                    {
                        GenerateInvTransfer(item, unity, _unitofWork, locEntity);
                    }
                });
            }
        }

    }
}
