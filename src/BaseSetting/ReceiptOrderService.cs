using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.BaseSetting
{
    /// <summary>
    /// The suggested putaway locations of a receipt's lines: calculated by the putaway rules (as the putaway
    /// query does, without generating tasks) and saved as the lines' target location (TO_LOC).
    /// </summary>
    public class ReceiptOrderService
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private readonly Dictionary<decimal, string> locs = new Dictionary<decimal, string>();
        private receipt order;

        public ReceiptOrderService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>Works on the receipt; the locations calculated before are dropped.</summary>
        public void Init(string receiptId)
        {
            order = repo.GetByID<receipt>(receiptId);
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("RECEIPT_ID"), receiptId));
            }
            locs.Clear();
        }

        /// <summary>
        /// The location the putaway rules suggest for the line's quantity still to receive (expected less
        /// received); the rules' message is thrown when they find none.
        /// </summary>
        public string CalcLocByLineId(decimal lineId)
        {
            var detail = GetDetail(lineId);
            var putaway = SCM.WMS7.DTO.AutoMapper.Extend(new putaway_detail(), detail);
            putaway.RECEIPT_ID = order.RECEIPT_ID;
            putaway.LINE_ID = detail.LINE_ID;
            putaway.RECEIPT_LINE_ID = detail.LINE_ID;
            putaway.SKU_OWNER_ID = putaway.SKU_OWNER_ID ?? detail.OWNER_ID;
            putaway.RECEIVED_QTY = detail.EXPECTED_QTY.GetValueOrDefault() - detail.RECEIVED_QTY.GetValueOrDefault();
            putaway.FROM_TABLE = "RECEIPT_DETAIL";
            putaway.PT_STATUS_SC = PutawayStatus.New;

            var results = unity.Resolve<InboundFunction>().GeneratePutawayTask(new PutawayTaskInfo
            {
                UnityContainer = unity,
                WH = unity.GetWh(),
                Receipt_Id = order.RECEIPT_ID,
                PutawayDetailList = new List<putaway_detail> { putaway },
                PutawayTaskList = new List<putaway_task_detail>(),
                GenerateType = string.Empty,
                AllowPartPutaway = false,
                IsGenerateTask = false,
                IsCheckInv = false
            }, false);
            var failed = results.FirstOrDefault(r => r.IS_OK == "N");
            if (failed != null)
            {
                throw new BusinessException(failed.ERROR_MSG);
            }
            var loc = results.FirstOrDefault()?.OTHER_INFO;
            locs[lineId] = loc;
            return loc;
        }

        /// <summary>Saves each calculated location as its line's target location (TO_LOC).</summary>
        public void SaveLocs()
        {
            foreach (var item in locs.Where(n => !string.IsNullOrEmpty(n.Value)))
            {
                var detail = GetDetail(item.Key);
                detail.TO_LOC = item.Value;
                repo.Update(detail);
            }
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        private receipt_detail GetDetail(decimal lineId)
        {
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("RECEIPT_ID"), string.Empty));
            }
            var detail = repo.Get<receipt_detail>(d => d.RECEIPT_ID == order.RECEIPT_ID && d.LINE_ID == lineId);
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LINE_ID"), lineId));
            }
            return detail;
        }
    }
}
