/*
 * Declares three delegate signatures on the partial InvService, a two-flag InvOptions holder, and
 * cacheInvBaseData, which loads reference data for a list of inventory rows. SetInvBaseInfo is its
 * only public loader: it collects distinct lot ids, owner ids and owner/SKU pairs from the rows
 * and hands each set to a private loader. Lot attribute and inv_lot rows are fetched into two
 * lists that the LotDatas and InvLotDatas properties expose. Owner and SKU data go to the resolved
 * CacheOwnerInfo, and pack ids read back from the SKUs go to the resolved ISkuPackService. Each
 * loader splits inputs of more than 1000 ids into batches of 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.Cloud.IService;
using SCM.RoleManage.IService;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Statistics;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.User;
using SCM.Configration.DTO;
using SCM.Configration.IService;
using Microsoft.Extensions.Configuration;
using System.Data.Common;
using SCM.WMS7.DTO.CommonService;
using SCM.WMS7.Service.Common.ExcelTmp;
using SCM.WMS7.DTO.Delivery;
using Quantum.Applications;
using SCM.Wcs.DTO.Delivery;
using Newtonsoft.Json;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.Service.Common.OutOrder;
using SCM.WMS7.Service.Common.OutputOrder.Model;
using Quantum.Framework.WebApp;
using Dapper;
using SCM.WMS7.Service.Common.CommonService;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvService : IInvService
    {
        /// <summary>
        /// Signature only: takes a batch index, the inventory rows, an execution date string, the
        /// login user, the userssid string and the warehouse config, and returns sync results.
        /// </summary>
        private delegate List<SyncResult> BuildInvHisDelegate(int idx, List<inv_lot_loc_lpn_case> invList, string execDate, DTO_LOGIN_USER_INFO loginUser, string userssid,WHConfigQueryDTO wh);

        public delegate List<inventory_history> SaveInvDelegate(List<inv_trans> invtransList, List<inventory_history> historyList, DateTime date, string userid);

        public delegate void ExecSqlDelegate(List<inventory_history> list);
    }

    public class InvOptions
    {
        public InvOptions()
        {
        }

        public bool IsLocUnique { get; set; }
        public bool IsFullInvUdf5 { get; set; }
    }

    /// <summary>
    /// Preloads lot, owner, SKU and pack data for a set of inventory rows so later lookups hit the
    /// caches.
    /// </summary>
    public class cacheInvBaseData
    {
        List<lot_attribute> _lotDatas;
        List<inv_lot> _invLotDatas;
        CacheOwnerInfo _cacheOwnerInfo;
        ISkuPackService _packService;
        IWmsWorkContext _unity;

        /// <summary>
        /// Both collaborators are resolved once from the work context here, and the same context is
        /// kept for the lot queries, so every load of one instance goes through that context.
        /// </summary>
        public cacheInvBaseData(IWmsWorkContext unity)
        {
            _unity = unity;
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _packService = unity.Resolve<ISkuPackService>();
        }

        /// <summary>
        /// Must run before LotDatas or InvLotDatas are read, since both fields stay null until
        /// SetLotDatas assigns them. SKU keys use SKU_OWNER_ID when it is non-empty and OWNER_ID
        /// otherwise: a row with OWNER_ID "A" and SKU_OWNER_ID "B" yields the pair (B, sku), while
        /// one with an empty SKU_OWNER_ID yields (A, sku); grouping makes each pair appear once.
        /// </summary>
        public void SetInvBaseInfo(List<inv_lot_loc_lpn_case> invDatas)
        {
            SetLotDatas(invDatas.Select(s => s.LOT).Distinct().ToList());
            SetOwnerDatas(invDatas.Select(s => s.OWNER_ID).Distinct().ToList());
            SetSkuDatas(invDatas.GroupBy(g => new
            {
                OWNER_ID = string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID,
                SKU_ID = g.SKU_ID
            }).Select(s => new SkuEditDTO
            {
                OWNER_ID = s.Key.OWNER_ID,
                SKU_ID = s.Key.SKU_ID
            }).ToList());
        }

        private void SetLotDatas(List<string> lotIds)
        {
            // Both lists are replaced rather than appended to, so a second SetInvBaseInfo call
            // drops the lot results of the first.
            _lotDatas = new List<lot_attribute>();
            _invLotDatas = new List<inv_lot>();
            // Up to 1000 ids go out in one IN query; larger lists are paged. For 2500 ids, pages
            // 0, 1 and 2 take 1000, 1000 and 500 ids, then page 3 is empty and ends the loop.
            if (lotIds.Count > 1000)
            {
                int page = 0;

                while (true)
                {
                    var ids = lotIds.Skip(page * 1000).Take(1000).ToList();
                    if (!ids.Any())
                        break;
                    // The same LOT IN condition feeds both fetches, so each batch fills
                    // lot_attribute and inv_lot rows for the same lot ids.
                    List<ConditionItem> wheres3 = new List<ConditionItem>() { new ConditionItem() { Field = "LOT", Method = QueryMethod.In, Value = ids.ToArray() } };
                    _lotDatas.AddRange(CommonMethod.FetchAllData<lot_attribute>(_unity, wheres3, "LOT"));
                    _invLotDatas.AddRange(CommonMethod.FetchAllData<inv_lot>(_unity, wheres3, "LOT"));
                    page++;
                }
            }
            else
            {
                List<ConditionItem> wheres3 = new List<ConditionItem>() { new ConditionItem() { Field = "LOT", Method = QueryMethod.In, Value = lotIds.ToArray() } };
                _lotDatas.AddRange(CommonMethod.FetchAllData<lot_attribute>(_unity, wheres3, "LOT"));
                _invLotDatas.AddRange(CommonMethod.FetchAllData<inv_lot>(_unity, wheres3, "LOT"));
            }
        }

        public List<lot_attribute> LotDatas
        {
            get
            {
                return _lotDatas;
            }
        }

        public List<inv_lot> InvLotDatas
        {
            get
            {
                return _invLotDatas;
            }
        }

        private void SetOwnerDatas(List<string> ownerIds)
        {
            // Same paging as SetLotDatas, with each batch of owner ids handed to AddOwners.
            if (ownerIds.Count > 1000)
            {
                int page = 0;
                while (true)
                {

                    var ids = ownerIds.Skip(page * 1000).Take(1000).ToList();
                    if (!ids.Any())
                        break;

                    _cacheOwnerInfo.AddOwners(ids.ToArray(), false);
                    page++;
                }
            }
            else
            {
                _cacheOwnerInfo.AddOwners(ownerIds.ToArray(), false);
            }
        }

        private void SetSkuDatas(List<SkuEditDTO> skus)
        {
            // Paging here counts owner/SKU pairs, not owners, and grouping by owner happens inside
            // each page, so an owner whose pairs span two pages is processed once per page.
            if (skus.Count > 1000)
            {
                int page = 0;
                while (true)
                {
                    var ids = skus.Skip(page * 1000).Take(1000).ToList();
                    if (!ids.Any())
                        break;
                    var groups = ids.GroupBy(g => g.OWNER_ID);
                    foreach (var group in groups)
                    {
                        string owner = group.Key;
                        string[] skuids = group.Select(s => s.SKU_ID).ToArray();

                        _cacheOwnerInfo.AddSkus(owner, skuids);
                        _cacheOwnerInfo.AddSkuRules(owner, skuids);
                        _cacheOwnerInfo.AddSkuUdfs(owner, skuids);
                        _cacheOwnerInfo.AddSkuAlias(owner, skuids);

                        // GetSkus runs only after the four Add calls for this owner and these SKU
                        // ids. The distinct PACK_ID values from its result feed SetPackDatas;
                        // distinctness holds only within one owner group, so a pack shared by two
                        // owners is passed once for each.
                        var ownerSkus = _cacheOwnerInfo.GetSkus(owner, skuids);
                        SetPackDatas(ownerSkus.Select(s => s.PACK_ID).Distinct().ToList());
                    }
                    page++;
                }
            }
            else
            {
                // Same per-owner steps as the paged branch, run over the whole list at once.
                var groups = skus.GroupBy(g => g.OWNER_ID);
                foreach (var group in groups)
                {
                    string owner = group.Key;
                    string[] skuids = group.Select(s => s.SKU_ID).ToArray();

                    _cacheOwnerInfo.AddSkus(owner, skuids);
                    _cacheOwnerInfo.AddSkuRules(owner, skuids);
                    _cacheOwnerInfo.AddSkuUdfs(owner, skuids);
                    _cacheOwnerInfo.AddSkuAlias(owner, skuids);

                    var ownerSkus = _cacheOwnerInfo.GetSkus(owner, skuids);
                    SetPackDatas(ownerSkus.Select(s => s.PACK_ID).Distinct().ToList());
                }
            }
        }

        private void SetPackDatas(List<string> packIds)
        {
            // Same 1000-id batching as the other loaders, with each batch handed to Register2.
            if (packIds.Count > 1000)
            {
                int page = 0;
                while (true)
                {

                    var ids = packIds.Skip(page * 1000).Take(1000).ToList();
                    if (!ids.Any())
                        break;
                    _packService.Register2(ids);
                    page++;
                }
            }
            else
            {
                _packService.Register2(packIds);
            }

        }
    }
}
