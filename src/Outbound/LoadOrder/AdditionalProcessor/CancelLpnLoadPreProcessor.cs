/*
 * Picks out the detail lines of one load that sit on a scanned pallet id (LPN_ID), so later
 * processors can undo their loading. Init registers the load id with the shared related data and
 * keeps the pallet id. Exceute then reads the order, queries the matching lines and hands them to
 * the detail builder provider and to ProcessData, where processors given this instance read them
 * afterwards. Init must run before Exceute.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder;
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound.LoadOrder.AdditionalProcessor
{
    /// <summary>
    /// 取消lpn预处理
    /// </summary>
    public class CancelLpnLoadPreProcessor : ICommandProcessor<load_order>
    {
        private CrudRepositoryBase repo;
        private ILoadOrderRelatedData relatedData;
        /// <summary>
        /// 详情提供者
        /// </summary>
        private ILoadDetailBuilderProvide detailBuilderProvide;

        /// <summary>
        /// lpn ID 扫描
        /// </summary>
        private string lpnId;

        /// <summary>
        /// 要处理的数据
        /// </summary>
        public List<load_order_detail> ProcessData { get; private set; }

        public CancelLpnLoadPreProcessor(
            CrudRepositoryBase repo,
            ILoadOrderRelatedData relatedData,
            ILoadDetailBuilderProvide detailBuilderProvide)
        {

            this.repo = repo;
            this.relatedData = relatedData;
            this.detailBuilderProvide = detailBuilderProvide;
        }

        public void Init(string loadId, string lpnId)
        {
            relatedData.Register(loadId);
            this.lpnId = lpnId;
        }

        public void Exceute(load_order data)
        {

            // With no registered order the method returns without error, and ProcessData keeps
            // whatever it held before, or null if it was never set.
            if (relatedData.GetOrder() == null)
            {
                return;
            }

            // ProcessData is set before the check, so it holds the empty list even when the check
            // below throws.
            ProcessData = GetProcessData();

            CheckHasProcessData(ProcessData);

            detailBuilderProvide.SetProcessData(ProcessData);
        }

        /// <summary>
        /// 获取要扫描的明细
        /// </summary>
        /// <returns></returns>
        private List<load_order_detail> GetProcessData()
        {
            return repo.GetByQuery<load_order_detail>(n =>
            n.LOAD_ID == relatedData.OrderId
            &&
            n.LPN_ID == lpnId, true, false);
        }

        /// <summary>
        /// 检查是否存在结果
        /// </summary>
        /// <param name="processData"></param>
        private void CheckHasProcessData(List<load_order_detail> processData)
        {
            // An empty match fails the whole call with both ids in the message, for example a
            // pallet id that has no lines on this load.
            if (processData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有待处理明细数据"), C.R("LOAD_ID"), relatedData.OrderId, C.R("LPN_ID"), lpnId));
            }
        }
    }
}
