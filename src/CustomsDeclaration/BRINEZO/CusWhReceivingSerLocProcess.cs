/*
 * Assigns receiving locations to receipt detail history rows by matching each receipt's customer
 * and the rows' LOT_ATTR01 against active locations. Execute loads the trade partners of the
 * receipts in the batch and passes those with a customer id to CusWhReceivingDataMethod. That
 * method loads the candidate locations in one query, sets LOC for each receipt and lot group, and
 * runs the inbound location check on every changed row. A failed check throws a BusinessException
 * and stops the batch, and Valid does no work.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CommandArgs;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConvertValue;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO
{
    internal partial class CusWhReceivingSerLocProcess : SCM.WMS7.Service.Common.ApplicationService.ICustomizeReceivingProcess
    {
        /// <summary>
        /// 单元池
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 仓储
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CusWhReceivingSerLocProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this.repo = repo;
        }

        public void Execute(List<SCM.WMS7.Model.Models.receipt_detail_history> data)
        {
            // A null or empty batch is left unchanged and no query runs.
            if (data == null || !data.Any())
            {
                return;
            }
            var receiptIds = data.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // Partners are read for all receipts in the batch in one query, and the call blocks
            // until the asynchronous query finishes.
            var receiptTradePartnerData = repo.GetByQueryAsync<receipt_trade_partner>(q => receiptIds.Contains(q.RECEIPT_ID)).Result;
            // Partners without a customer id are dropped, so a receipt that has only such partners
            // gets no location.
            CusWhReceivingDataMethod(receiptTradePartnerData.Where(w => !string.IsNullOrWhiteSpace(w.CUSTOMER_ID)).ToList(), data);
        }

        private void CusWhReceivingDataMethod(List<receipt_trade_partner> receiptTradePartnerDatas, List<receipt_detail_history> rDatas)
        {
            // With no customer partner at all no location can match, so every row keeps its
            // current LOC.
            if (!receiptTradePartnerDatas.Any())
            {
                return;
            }
            var customerids = receiptTradePartnerDatas.Select(s => s.CUSTOMER_ID).Distinct().ToList();
            var lotAttr01s = rDatas.Select(s => s.LOT_ATTR01).Distinct().RemoveNull().ToList();
            // One query fetches every active location whose LOCATION_UDF2 is one of the customers
            // and whose LOCATION_UDF3 is one of the lot values; the loop below only filters this
            // list in memory.
            var locationDatas = repo.GetByQueryAsync<location>(q => customerids.Contains(q.LOCATION_UDF2) && lotAttr01s.Contains(q.LOCATION_UDF3) && q.IS_ACTIVE == "Y").Result;
            // Example: rows (R1, A), (R1, A) and (R1, B) form two groups; if R1's customer is C1
            // and only the location (C1, A, L1) exists, both A rows get LOC L1 and the B row is
            // left as it was.
            foreach (var item in rDatas.GroupBy(g => new { g.RECEIPT_ID, g.LOT_ATTR01 }))
            {
                // Groups whose receipt has no customer partner get a null id and match no
                // location; with several partners the first one found decides.
                var customerid = receiptTradePartnerDatas.FirstOrDefault(f => f.RECEIPT_ID == item.Key.RECEIPT_ID)?.CUSTOMER_ID;
                var lotAttr01 = item.Key.LOT_ATTR01;
                // When several locations share the same customer and lot value, the first one
                // returned is used.
                var locationData = locationDatas.FirstOrDefault(f => f.LOCATION_UDF2 == customerid && f.LOCATION_UDF3 == lotAttr01);
                if (locationData != null)
                {
                    item.ToList().ForEach(f =>
                    {
                        // LOC is set before the check, so the validator sees the detail with its
                        // new location; a failure leaves rows handled earlier already changed.
                        f.LOC = locationData.LOC;
                        LocValidate(f, locationData);
                    });
                }
            }
        }

        /// <summary>
        /// Has no body: this process adds no checks of its own before receiving.
        /// </summary>
        public void Valid(List<receipt_detail_history> data)
        {
        }

        /// <summary>
        /// Checks the new location with the receiving location rules; a message stops the receiving.
        /// </summary>
        private void LocValidate(receipt_detail_history detail, location locationData)
        {
            // InboundFunction is resolved from the work context on each call, and a null or empty
            // message means the location passed.
            var msg = _unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>().LocValidate(detail, locationData);
            if (!string.IsNullOrEmpty(msg))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(msg);
            }
        }
    }
}
