/*
 * Declares a split contract for shipping pick rows on top of IAllocateDataSplitProcess: Split
 * takes one shipping order detail and a list of pick detail query DTOs, and returns a list of the
 * same DTO type.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public interface IShippingPickDetailSplitProcess : IAllocateDataSplitProcess
    {
        /// <summary>
        /// 拆分数据
        /// </summary>
        List<ShippingPickDetailQueryDTO> Split(shipping_order_detail detail, List<ShippingPickDetailQueryDTO> spds);
    }
}
