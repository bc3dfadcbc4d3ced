/*
 * Carries a list of shipping order IDs; the constructor starts it empty, and because the setter is
 * private, callers can add to or clear that one list but cannot replace it.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using SCM.WMS7.DAO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Dictionary;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using System.Data.SqlClient;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    /// <summary>
    /// 出库订单信息
    /// </summary>
    public class ShippingOrderDataInfo
    {
        public List<string> ShippingOrderIds { get; private set; }

        public ShippingOrderDataInfo()
        {
            this.ShippingOrderIds = new List<string>();
        }
    }
}
