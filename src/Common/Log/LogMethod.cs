using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Log
{
    /// <summary>
    /// Logs written around receipt changes.
    /// </summary>
    public static class LogMethod
    {
        /// <summary>
        /// Writes the receipt's line quantities after palletizing to the receipt's business log (the lines of the
        /// given batch only, when lot is given), as the user of the session userssid.
        /// </summary>
        public static void SyncQtyLogByPalletized(string receiptId, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            SkuQtyQueryDTO lot, string remark, string userssid)
        {
            if (!string.IsNullOrEmpty(userssid))
            {
                UserContext.SetContext(userssid);
            }
            var batchNo = lot?.BATCH_NO;
            var details = unitOfWork.DataContext.Set<receipt_detail>().AsNoTracking()
                .Where(d => d.RECEIPT_ID == receiptId && (batchNo == null || d.BATCH_NO == batchNo))
                .OrderBy(d => d.LINE_ID).ToList();
            foreach (var d in details)
            {
                LogEx.LogBusinessByID(receiptId, $"Receipt {receiptId} line {d.LINE_ID} SKU {d.SKU_ID}: expected {d.EXPECTED_QTY}, palletized {d.PALLETIZED_QTY}, received {d.RECEIVED_QTY}"
                    + (string.IsNullOrEmpty(remark) ? string.Empty : " (" + remark + ")"));
            }
        }
    }
}
