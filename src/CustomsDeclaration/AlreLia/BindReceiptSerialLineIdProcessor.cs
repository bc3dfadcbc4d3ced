/*
 * Assigns receipt line ids to a receipt's serial-number rows and records whether every serial got
 * one. Init sets the receipt id, and Execute binds first and sets the R_UDF20 flag second. The
 * expected-quantity map and the serial rows load lazily once per instance and are shared by both
 * steps, so the flag sees the line ids just assigned. Serials and receipt lines match on SKU_ID
 * plus EXTERNAL_LOT, and each serial uses up one unit of a line's expected quantity.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.SearchPlan.Core;
using SCM.WMS7.Service.Core;
using SCM.WMS7.Service.Core.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 拆装组装-绑定序列号的收货行
    /// </summary>
    public partial class BindReceiptSerialLineIdProcessor
    {
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public BindReceiptSerialLineIdProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }


        private string receiptId;


        /// <summary>
        /// Key from SKU_ID and EXTERNAL_LOT maps to LINE_ID and remaining expected quantity.
        /// BindLineId decrements these values, so the map counts what is left to bind.
        /// </summary>
        private Dictionary<string, Dictionary<decimal, decimal>> detailLotQtyMap;

        private Dictionary<string, Dictionary<decimal, decimal>> DetailLotQtyMap
        {
            get
            {
                if (detailLotQtyMap == null)
                {
                    detailLotQtyMap = repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId)
                        .GroupBy(x => new { x.SKU_ID, x.EXTERNAL_LOT })
                        .ToDictionary(
                        x => CommonMethod.GenerateUniqueKey(x.Key.SKU_ID, x.Key.EXTERNAL_LOT),
                        x => x.ToDictionary(n => n.LINE_ID, n => n.EXPECTED_QTY.Value));
                }

                return detailLotQtyMap;
            }
        }

        private List<receipt_serial_detail> receiptSerialDetail;

        private List<receipt_serial_detail> ReceiptSerialDetail => receiptSerialDetail ??= repo.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId);



        public void Init(string receiptId)
        {
            this.receiptId = receiptId;
        }

        public void Execute()
        {
            Bind();
            SetReceiptBinded();
        }

        /// <summary>
        /// 绑定
        /// </summary>
        private void Bind()
        {
            // With no receipt lines or no serial rows nothing binds, but Execute still goes on to
            // set the flag.
            if (!DetailLotQtyMap.Any() || !ReceiptSerialDetail.Any())
            {
                return;
            }

            foreach (var serails in ReceiptSerialDetail.GroupBy(x => new { x.SKU_ID, x.EXTERNAL_LOT }))
            {
                var key = CommonMethod.GenerateUniqueKey(serails.Key.SKU_ID, serails.Key.EXTERNAL_LOT);

                if (DetailLotQtyMap.ContainsKey(key))
                {
                    BindLineId(serails.ToList(), DetailLotQtyMap[key]);
                }
            }
        }

        private void BindLineId(List<receipt_serial_detail> serailDetails, Dictionary<decimal, decimal> lineQtyMap)
        {
            foreach (var serail in serailDetails)
            {
                // Takes a line that still has quantity; a key of 0 means none is left. E.g. lines
                // {1: 2, 2: 1} and four serials bind 1, 1, 2, and the fourth gets no line.
                var lineId = lineQtyMap.FirstOrDefault(x => x.Value > 0M).Key;

                if (lineId <= 0)
                {
                    // Stops only this SKU/lot group; Bind moves on to the next group.
                    return;
                }

                serail.RECEIPT_LINE_ID = lineId;

                lineQtyMap[lineId] -= 1M;
            }
        }

        /// <summary>
        /// 序列号绑定标记
        /// </summary>
        private void SetReceiptBinded()
        {
            var udf = repo.GetByID<receipt_udf>(receiptId);

            // A missing UDF, or an R_UDF20 already holding a value, is left unchanged, so the flag
            // is written at most once.
            if (udf == null || !string.IsNullOrEmpty(udf.R_UDF20))
            {
                return;
            }

            // "Y" needs at least one serial row and a positive line id on every row. A receipt
            // with no serial rows gets "N".
            udf.R_UDF20 = ReceiptSerialDetail.Any() && ReceiptSerialDetail.All(x => x.RECEIPT_LINE_ID > 0M) ? "Y" : "N";
        }
    }
}
