using System;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.StandIns;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.SDTaskService.SDTaskHandlerService.Receive
{
    /// <summary>
    /// Builds the receiving feedback of the interface from the received data, in the given work context.
    /// </summary>
    public class SDReceiveService
    {
        private readonly IWmsWorkContext unity;

        public SDReceiveService(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// Builds and hands over the feedback of <paramref name="key"/> ("&lt;TYPE&gt;-&lt;receipt id&gt;", e.g.
        /// "INVADJ-R001" after a receipt's quantities change): the receipt's current lines (line, SKU, expected and
        /// received quantity), sent to the interface (the outside system's stand-in, SuiteStore). Gives back what was sent.
        /// </summary>
        public SuiteSentData SendData(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("SDReceiveService.SendData: no key", nameof(key));
            }
            var dash = key.IndexOf('-');
            var type = dash > 0 ? key.Substring(0, dash) : key;
            var receiptId = dash > 0 ? key.Substring(dash + 1) : key;
            var details = unity.Resolve<CrudRepositoryBase>()
                .GetByQuery<receipt_detail>(d => d.RECEIPT_ID == receiptId, true, true)
                .OrderBy(d => d.RECEIPT_LINE_ID)
                .Select(d => new { d.RECEIPT_ID, d.RECEIPT_LINE_ID, d.SKU_ID, d.EXPECTED_QTY, d.RECEIVED_QTY })
                .ToList();
            var sent = new SuiteSentData
            {
                System = "SD",
                Action = type,
                Address = key,
                Data = new { Key = key, ReceiptId = receiptId, Details = details },
                Time = DateTime.Now,
            };
            SuiteStore.Put(sent);
            return sent;
        }
    }
}
