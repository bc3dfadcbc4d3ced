/*
 * Records a receiving exception against an inbound receipt line as an abnormal work order. A
 * caller passes the receipt id, line id and exception data to Init, then calls Exceute. Exceute
 * checks that the receipt view exists, reuses or creates the order header, adds one detail line,
 * and then marks the receipt and its line. All steps share the lazily loaded receipt view. OrderId
 * carries the header id from CreateOrder to the later steps and out to the caller.
 */
using System;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 条码语音-收货异常接口 异常流程
    /// </summary>
    public class GKCreateAbnormalProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public GKCreateAbnormalProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
            this.abnormalWorkOrderService = unity.Resolve<IAbnormalWorkOrderService>();
        }
        private IAbnormalWorkOrderService abnormalWorkOrderService;
        private string receiptId;
        private decimal lineId;
        private GKAbnormalDTO abnormalDTO;
        private v_receipt_list vreceipt;

        public void Init(string receiptId, decimal lineId, GKAbnormalDTO abnormalDTO)
        {
            this.receiptId = receiptId;
            this.lineId = lineId;
            this.abnormalDTO = abnormalDTO;
        }

        /// <summary>
        /// Loads the receipt view on first use and caches it. A null result is not cached, so each
        /// access queries again until a row is found.
        /// </summary>
        private v_receipt_list VReceipt
        {
            get
            {
                if (vreceipt == null)
                {
                    vreceipt = repo.Get<v_receipt_list>(x => x.RECEIPT_ID == receiptId);
                }
                return vreceipt;
            }
        }

        /// <summary>
        /// 异常单ID
        /// </summary>
        public string OrderId { get; private set; }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            // CheckReceiptExist runs first so later steps can dereference VReceipt. CreateOrder
            // must come before CreateOrderDetail and SetReceiptAbnormal, because both read
            // OrderId.
            CheckReceiptExist();
            CreateOrder();
            CreateOrderDetail();
            SetReceiptAbnormal();
        }

        private void CreateOrder()
        {
            // If the receipt's R_UDF18 is already set, that value is reused as the order id, so
            // further exceptions on the receipt add lines to one order. SetReceiptAbnormal stores
            // new ids in the receipt_udf column of the same name.
            if (!string.IsNullOrEmpty(VReceipt.R_UDF18))
            {
                OrderId = VReceipt.R_UDF18;
                return;
            }
            // vreceipt can be read directly here because the VReceipt access above has already
            // filled it.
            OrderId = abnormalWorkOrderService.Create(new AbnormalWorkOrderEditDTO
            {
                BUSINESS_MODULE = BusinessModule.Receipt,
                SOURCE_ORDER_ID = receiptId,
                SOURCE_EXTERNAL_ID = vreceipt.EXTERNAL_RECEIPT_ID,
                ABNORMAL_REASON = abnormalDTO.Reason,
                AO_UDF1 = vreceipt.CUSTOMER_NAME,
            });
        }

        private void CreateOrderDetail()
        {
            // The lot and SKU rows may be missing. The null-conditional reads below then leave the
            // name and lot fields null instead of failing.
            var rdlot = repo.GetByID<receipt_detail_lot>(receiptId, lineId);
            var skuModel = repo.GetByID<sku>(VReceipt.OWNER_ID, abnormalDTO.SkuId);
            var maxLineId = repo
                .GetQueryableByQuery<abnormal_work_order_detail>(x => x.ABNORMAL_WORK_ORDER_ID == OrderId)
                .OrderByDescending(x => x.LINE_ID).FirstOrDefault()?.LINE_ID;
            var detail = new AbnormalWorkOrderDetailEditDTO
            {
                ABNORMAL_WORK_ORDER_ID = OrderId,
                LINE_ID = maxLineId.GetValueOrDefault() + 1,
                OWNER_ID = VReceipt.OWNER_ID,
                OWNER_NAME = VReceipt.OWNER_NAME,
                SKU_ID = abnormalDTO.SkuId,
                SKU_NAME = skuModel?.SKU_NAME,
                ABNORMAL_QTY = abnormalDTO.Qty,
                ABNORMAL_OBJECT = AbnormalObject.Customer,
                ABNORMAL_OBJECT_ID = VReceipt.CUSTOMER_ID,
                ABNORMAL_OBJECT_NAME = VReceipt.CUSTOMER_NAME,
                AOD_UDF1 = skuModel?.SKU_NAME2,
                AOD_UDF2 = Convert.ToString(rdlot?.PRODUCE_DATE),
                AOD_UDF3 = Convert.ToString(rdlot?.EXPIRE_DATE),
                AOD_UDF4 = rdlot?.EXTERNAL_LOT,
                AOD_UDF5 = rdlot?.LOT_ATTR09,
                AOD_UDF6 = abnormalDTO.SerialNo
            };
            abnormalWorkOrderService.CreateDetail(detail);
        }

        /// <summary>
        /// Stamps the order id on the receipt-level UDF row and flags the line's UDF row with Y.
        /// Either row is skipped without error if it is absent.
        /// </summary>
        private void SetReceiptAbnormal()
        {
            var receiptUDF = repo.GetByID<receipt_udf>(receiptId);
            if (receiptUDF != null)
            {
                receiptUDF.R_UDF18 = OrderId;
            }
            var receiptDetailUDF = repo.GetByID<receipt_detail_udf>(receiptId, lineId);
            if (receiptDetailUDF != null)
            {
                receiptDetailUDF.RD_UDF4 = "Y";
            }
        }

        private void CheckReceiptExist()
        {
            if (VReceipt == null)
            {
                throw new BusinessException("入库单" + receiptId + "不存在");
            }
        }
    }
}
