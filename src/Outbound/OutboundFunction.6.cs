/*
 * Holds two shared helpers: one removes from a candidate inventory list the rows already present
 * in the _inventories field, the other blocks a pick record flagged as shipped.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.QueryBuilder;
using SCM.WMS7.Contract;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Contract.Services;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.ComminucationData.Request;
using SCM.TMS7.DTO.ComminucationData.Response;
using SCM.TMS7.DTO.ComminucationData;
using SCM.WMS7.DTO.Response.Excel;
using SCM.WMS7.Enum;
using SCM.WMS7.Enum.Message;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Service.Common;
namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction:BaseService
    {
        #region 共用

        /// <summary>
        /// A row matches only when LOT, LOC, LPN_ID and CASE_ID all agree, so a row with the same
        /// lot and location but another case stays.
        /// </summary>
        private void FilterAllocatedInvsForMoreAllocateRule(List<vinventory> invList)
        {
            if (!_inventories.Any())
            {
                return;
            }
            // Matches are gathered first and removed after the loop, since changing invList during
            // the foreach would throw.
            var sameInvs = new List<vinventory>();
            foreach (var inv in invList)
            {
                if (_inventories.Any(n => n.LOT == inv.LOT && n.LOC == inv.LOC && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID))
                {
                    sameInvs.Add(inv);
                }
            }
            invList.RemoveAll(sameInvs);
        }

        private void CheckIsShipping(shipping_pick_detail pickInfo)
        {
            // PICK_UDF10 holds the status name as text, so null or any other value passes without
            // error.
            if (OrderStatus.Shipped.ToString() == pickInfo.PICK_UDF10)
            {
                throw new BusinessException(C.R("正在发货"));
            }
        }

        #endregion 共用
    }
}
