/*
 * Rejects a batch of shipping pick details when any detail whose PICK_UDF2 matches the value C.R
 * returns for "Processor_Distribute_000002" points to a receipt line with distribution status
 * InProgress. The untyped Valid casts its input and forwards it to the typed overload. That
 * overload filters the details, loads the referenced receipt details in one query and then checks
 * each receipt id. The first receipt line found in progress stops the batch with a
 * BusinessException.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized
{
    /// <summary>
    /// 检查要配货的入库单是否带锁
    /// </summary>
    public class DistributeLockValidation : IValidation<List<shipping_pick_detail>>
    {
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        public DistributeLockValidation(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Valid(object data)
        {
            // If the object is not a List<shipping_pick_detail>, the cast gives null and the typed
            // overload returns without checking anything.
            Valid(data as List<shipping_pick_detail>);
        }

        public void Valid(List<shipping_pick_detail> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            // Only details carrying this PICK_UDF2 value link to a receipt, so all other details
            // are dropped before any database work.
            data = data.Where(n => C.R("Processor_Distribute_000002").Equals(n.PICK_UDF2)).ToList();
            if (data == null || data.Count == 0)
            {
                return;
            }

            var receiptIDs = data.Select(n => n.PICK_UDF3).ToList();
            // A single read-only query loads the lines of every referenced receipt, so the loop
            // below filters in memory instead of querying once per receipt.
            var receiptDetails = repo.GetByQuery<receipt_detail>(n => receiptIDs.Contains(n.RECEIPT_ID),isNoTracking:true);

            foreach (var receiptID in receiptIDs)
            {
                // PICK_UDF3 holds the receipt id and PICK_UDF4 the receipt line number as text;
                // for example, "3" becomes 3m, so it can be matched against the decimal LINE_ID.
                var lineIds = data.Where(n => n.PICK_UDF3.Equals(receiptID)).Select(n => Convert.ToDecimal(n.PICK_UDF4));
                var detailItem = receiptDetails.FirstOrDefault(n => n.RECEIPT_ID.Equals(receiptID) && lineIds.Contains(n.LINE_ID) && n.DISTRIBUTE_STATUS_SC == DistributeStatus.InProgress);
                if (detailItem != null)
                {
                    // The external receipt id is shown when there is one, and the internal
                    // RECEIPT_ID is the fallback.
                    var displayReceiptID = string.IsNullOrEmpty(detailItem.EXTERNAL_RECEIPT_ID) ? detailItem.RECEIPT_ID : detailItem.EXTERNAL_RECEIPT_ID;
                    throw new BusinessException(string.Format(C.R("Processor_Validation_Customized_000005"),displayReceiptID, detailItem.SKU_ID));
                }
            }
        }
    }
}
