/*
 * Declares the stock-up counterpart of the pick split contract: Split takes one shipping order
 * detail plus a list of stock-up detail query DTOs, and returns a list of stock-up detail query
 * DTOs.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Quantum.Commons.Extend;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.ConvertValue;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Generator;
using SCM.WMS7.Service.Common.LPNOperation;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Splitter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// Shares IAllocateDataSplitProcess as its base with IShippingPickDetailSplitProcess, so code
    /// that holds the base type can hold either one.
    /// </summary>
    public interface IShippingStockupSplitProcess : IAllocateDataSplitProcess
    {
        /// <summary>
        /// 拆分数据
        /// </summary>
        List<ShippingStockupDetailQueryDTO> Split(shipping_order_detail detail, List<ShippingStockupDetailQueryDTO> spds);
    }
}
