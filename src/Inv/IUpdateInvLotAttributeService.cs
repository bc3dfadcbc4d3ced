using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Models = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Init must run with all three arguments before Process, since without receipt details there
    /// is nothing to process.
    /// </summary>
    interface IUpdateInvLotAttributeService
    {
        /// <summary>
        /// 处理
        /// </summary>
        void Process();

        /// <summary>
        /// 初始化
        /// <para>连收货单详情都不指定就没办法执行处理了</para>
        /// </summary>
        /// <param name="lots">必填</param>
        /// <param name="receiptId">必填</param>
        /// <param name="lotAttrDTO">必填</param>
        void Init(List<string> lots, string receiptId, LotAttributeDTO lotAttrDTO);

        /// <summary>
        /// 设置数据 可选择是否设置匹配数据
        /// </summary>
        /// <param name="invTransList"></param>
        /// <param name="lotAttributes"></param>
        /// <param name="histories"></param>
        /// <param name="putawayDetails"></param>
        /// <param name="putawayTaskDetails"></param>
        void SetData(List<Models.inv_trans> invTransList, List<Models.lot_attribute> lotAttributes,
            List<Models.receipt_detail_history> histories, List<Models.putaway_detail> putawayDetails,
            List<Models.putaway_task_detail> putawayTaskDetails);
    }
}
