/*
 * Holds state for adding to shipping order lines during picking: the work context given to the
 * constructor, a Data map from each pick detail to a decimal, and a list of line ids to close.
 * InitCloseLineIds sets that list, and Data is set from outside through its public setter.
 */
using Dapper;
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Enum;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.UntityExtend;
using SCM.WMS7.Service.DeliveryOrder;
using SCM.WMS7.Service.DeliveryOrder.Req;
using SCM.WMS7.Service.DeliveryOrder.Rsp;
using SCM.WMS7.Service.Service.FrontWindow;
using SCM.WMS7.Service.Service.Pick;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.Stock.Impl;
using SCM.WMS7.Service.Stock.Req;
using SCM.WMS7.Service.Stock.Rsp;
using SCM.WMS7.Service.Stock.Rsp.Allow;
using SCM.WMS7.Service.Stock.Apply;
using SCM.WMS7.Service.Stock.Apply.Req;
using SCM.WMS7.Service.Stock.Apply.Rsp;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.DTO.DetailQuery;

namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    /// <summary>
    /// 出库订单行增加
    /// </summary>
    public class CloseOrderDetailAdditionProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        IWmsWorkContext unity;

        public CloseOrderDetailAdditionProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The dictionary uses pick detail objects as keys, so lookups depend on how
        /// shipping_pick_detail defines equality.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        List<decimal> closeLineIds;
        /// <summary>
        /// Keeps the caller's list reference rather than a copy, so later changes by the caller
        /// show up here.
        /// </summary>
        public void InitCloseLineIds(List<decimal> lineIds)
        {
            this.closeLineIds = lineIds;
        }
  
    }
}
