/*
 * An internal contract. Init takes a list of lot ids, one receipt id and the new lot attributes,
 * and Process takes no arguments. SetData can supply trans, lot, history, putaway and task rows.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 更新Inv表信息
    /// </summary>
    internal interface IUpdateInvLotAttributeService
    {
        /// <summary>
        /// 基于修改条件修改Inv表信息，同时修改
        /// </summary>
        void Process();

        /// <summary>
        /// lots is a list of strings, while receiptId and lotAttrDTO are single values shared by
        /// every lot in that list.
        /// </summary>
        void Init(List<string> lots, string receiptId, LotAttributeDTO lotAttrDTO);

        /// <summary>
        /// 假如修改Inv表时上下文没有这些数据则调用此方法设置数据源
        /// 如条码Inv修改管理，上下文没有相应单证主档信息
        /// </summary>
        void SetData(
            List<inv_trans> invTransList,
           List<lot_attribute> lotAttributes,
           List<receipt_detail_history> histories,
            List<putaway_detail> putawayDetails,
            List<putaway_task_detail> putawayTaskDetails);
    }
}
