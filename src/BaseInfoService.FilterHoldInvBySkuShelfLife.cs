/*
 * Narrows a list of held inventory rows in place, keeping only rows whose owner and SKU have a
 * sku_rule with IS_SHELF_LIFE set to "Y"; rules are loaded with one repository query per owner.
 */
using Dapper;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Request;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.UnityDS.BaseInfo;
using SCM.WMS7.DTO.UnityDS.Inventory;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service

{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>



        /// 根据效期规则过滤库存



        /// </summary>



        private void FilterHoldInvBySkuShelfLife(List<vinventory> invs, IWmsWorkContext unity)

        {

            // Groups by owner despite the variable name, so each group produces one rule query
            // scoped to that owner.
            var skus = invs.GroupBy(n => n.OWNER_ID);

            var repo = unity.Resolve<CrudRepositoryBase>();

            foreach (var sku in skus)

            {

                var skuIds = sku.Select(n => n.SKU_ID).ToList();

                var ownerId = sku.Key;

                // Fetches the rules for every SKU in this owner's group in one query instead of
                // one query per row.
                var skuRules = repo.GetByQuery<sku_rule>(n => n.OWNER_ID == ownerId

                && skuIds.Contains(n.SKU_ID));

                foreach (var inv in sku)

                {

                    var rule = skuRules.FirstOrDefault(n => n.OWNER_ID == inv.OWNER_ID

                            && n.SKU_ID == inv.SKU_ID);

                    // A row with no matching rule, or whose rule has any value other than "Y"
                    // (null included), is removed from the caller's list.
                    if (rule == null || rule.IS_SHELF_LIFE != "Y") invs.Remove(inv);

                }

            }

        }



    }

}
