/*
 * Sums picked quantities from the v_shipping_pick_list view, grouped by pack, order, owner, SKU
 * and LPN columns plus any extra columns the caller names, and filtered by the repository's
 * current parameters.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using Dapper;
using System.Data.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
       
        /// <summary>
        /// The group text is inserted verbatim into both SELECT and GROUP BY after TO_LPN_ID, so it
        /// must be empty or start with a comma, such as ",BATCH_NO".
        /// </summary>
        public List<v_shipping_pick_list> GetShippingPickList(WMSCrudRepository repo,string group)
        {
            // WHERE 1=1 lets the repository's filter text, joined with AND, be appended, and keeps
            // the SQL valid when that text is empty.
            string sql = @"SELECT PACK_ID,SHIPPING_ORDER_ID,OWNER_ID,SKU_ID,SKU_NAME,SUM(PICKED_QTY) AS PICKED_QTY,PACK_ID,PACK_QTY,LPN_ID,TO_LPN_ID @GROUP@
                              FROM v_shipping_pick_list WHERE 1=1 @WHERE@  
                              GROUP BY  
                              PACK_ID,SHIPPING_ORDER_ID,OWNER_ID,SKU_ID,SKU_NAME,PACK_ID,PACK_QTY,LPN_ID,TO_LPN_ID @GROUP@;".Replace(@"@WHERE@", repo.GetParamsSql(true,@" AND ")).Replace(@"@GROUP@",group);

            // The rows come straight from the repository and are returned without further
            // filtering.
            var list = repo.SqlQueryByParams<v_shipping_pick_list>(sql);
            return list;
        }
    }
}
