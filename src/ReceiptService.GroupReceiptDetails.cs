/*
 * Merges receipt detail rows that share the same values in the caller's group fields into one row
 * per key, and holds a small set of flags for copying order details. Each key comes from
 * CommonMethod.GenerateUniqueKey over the named fields. Each merged row takes its other fields
 * from the group's first row, sums the quantities and gathers the line IDs.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum;
using Quantum.Applications;
using Quantum.Configration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LogOuter;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 仓库作业单
    /// </summary>
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// 合并组装主-明细单
        /// </summary>
        public List<VReceiptDetailListQueryDTO> GroupReceiptDetails(List<VReceiptDetailListQueryDTO> vDetails, List<string> groupFields)
        {
            if (vDetails == null || !vDetails.Any())
            {
                // A null list comes back as null and an empty list comes back unchanged, so
                // callers still need to handle null.
                return vDetails;
            }

            //单据头
            var uniqueDetailDt = vDetails.Select(n => new { Key = CommonMethod.GenerateUniqueKey(n, groupFields.ToArray()), Obj = n }).GroupBy(n => n.Key);

            var vDetailsEx = uniqueDetailDt.Select(n =>
            {
                // Only the first row in each group supplies the fields that are not summed,
                // through Extend; values that differ in later rows of the group are dropped.
                var d = n.First().Obj;
                var rlt = new VReceiptDetailListQueryDTO();
                rlt.Extend(d);

                // Each quantity is the total over the whole group; for example, rows with
                // EXPECTED_QTY 5 and 3 give 8.
                rlt.ORIGINAL_QTY = n.Sum(m => m.Obj.ORIGINAL_QTY);
                rlt.EXPECTED_QTY = n.Sum(m => m.Obj.EXPECTED_QTY);
                rlt.ARRIVED_QTY = n.Sum(m => m.Obj.ARRIVED_QTY);
                rlt.RECEIVED_QTY = n.Sum(m => m.Obj.RECEIVED_QTY);
                rlt.PALLETIZED_QTY = n.Sum(m => m.Obj.PALLETIZED_QTY);
                rlt.PREQC_QTY = n.Sum(m => m.Obj.PREQC_QTY);
                rlt.REJECTED_QTY = n.Sum(m => m.Obj.REJECTED_QTY);
                // Repeated LINE_ID values within a group appear only once in the list.
                rlt.LINE_IDS = n.Select(p => p.Obj.LINE_ID).Distinct().ToList();
                return rlt;
            });

            // The groups appear in the order their keys first occur in vDetails.
            return vDetailsEx.ToList();
        }

        #region 复制订单明细

        /// <summary>
        /// Flags for copying order details: whether to copy either extend order ID and the line ID,
        /// and whether details that were already split may be split again.
        /// </summary>
        class CloneOptions
        {
            /// <summary>
            /// 是否克隆ExtendOrderId
            /// </summary>
            public bool CloneExtendOrderId { get; set; }

            /// <summary>
            /// 是否克隆ExtendOrderId2
            /// </summary>
            public bool CloneExtendOrderId2 { get; set; }

            /// <summary>
            /// 是否克隆LineId
            /// </summary>
            public bool CloneLineId { get; set; }

            /// <summary>
            /// 是否允许已拆分明细重复拆分
            /// </summary>
            public bool IsAllowDupliate { get; set; }
        }
        #endregion
    }
}
