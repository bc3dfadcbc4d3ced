/*
 * Turns a receipt into a new shipping order, and deletes shipping orders derived from a receipt,
 * as a template that subclasses fill in. CreateShippingOrder runs fixed steps: Init registers the
 * receipt id with the receipt data, and the receipt is checked. Defaults are then copied from the
 * receipt onto the DTO, an id is generated, the subclass builds the lines, the lines are checked
 * and the shipping order service saves the order. DeleteShippingOrder reuses Init and asks the
 * subclass which orders may be deleted. Receipt and its UDF row are read through RelatedData,
 * which SetRelatedData can replace.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.InboundToOuntBound
{
    /// <summary>
    /// Options for a processor; IsCopyUDF makes SetDefault copy the receipt's UDF values onto the
    /// new order.
    /// </summary>
    public class InboundToOuntBoundOptions
    {
        public bool IsCopyUDF { get; set; }
    }

    public abstract partial class InboundToOuntBoundProcessorBase : IInboundToOuntBoundProcessor, SCM.WMS7.Service.Common.DataStroage.IHasReceiptRelatedData
    {
        protected readonly Quantum.Framework.IWmsWorkContext unity;
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        private ReceiptRelatedData relatedData;
        /// <summary>
        /// Starts as the CacheReceiptRelatedData resolved in the constructor. Receipt and
        /// ReceiptUdf read whatever receipt Init registered on it.
        /// </summary>
        protected ReceiptRelatedData RelatedData => relatedData;

        private CacheOwnerInfo ownerInfo;

        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;

        protected InboundToOuntBoundProcessorBase(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.unitOfWork = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
        }

        private InboundToOuntBoundOptions options;


        /// <summary>
        /// Returns what SetOptions last set, or a default object created on first read when none
        /// was set. SetOptions(null) therefore brings back a fresh default on the next read.
        /// </summary>
        protected InboundToOuntBoundOptions Options
        {
            get
            {
                if (options == null)
                {
                    options = new InboundToOuntBoundOptions();
                }
                return options;
            }
        }

        protected string ReceiptId
        {
            get;
            set;
        }
        /// <summary>
        /// Can be null, which CheckReceiptExist tests before SetDefault and GenerateId read its
        /// fields.
        /// </summary>
        protected receipt Receipt
        {
            get
            {
                return this.RelatedData.GetOrder();
            }
        }
        protected receipt_udf ReceiptUdf
        {
            get
            {
                return this.RelatedData.GetUdf();
            }
        }

        /// <summary>
        /// Init must come first so that Receipt resolves, and the receipt checks run before any
        /// receipt field is read. The lines are checked before the service saves the order. A
        /// failing check throws BusinessException before the save call is reached.
        /// </summary>
        public string CreateShippingOrder(string receiptId, ShippingOrderEditDTO shippingOrderDTO)
        {
            this.Init(receiptId);
            this.CheckReceiptExist();
            this.CheckReceiptValid();
            this.SetDefault(shippingOrderDTO);
            // Overwrites any SHIPPING_ORDER_ID the caller passed in.
            shippingOrderDTO.SHIPPING_ORDER_ID = GenerateId();
            shippingOrderDTO.ShippingOrderDetailList = this.GenreateOrderDetails();
            this.CheckDetailsValid(shippingOrderDTO.ShippingOrderDetailList);
            this.CreateShippingOrder(shippingOrderDTO);
            return shippingOrderDTO.SHIPPING_ORDER_ID;
        }

        /// <summary>
        /// Subclasses override this to load their own data, calling base first so that ReceiptId
        /// and RelatedData are set.
        /// </summary>
        protected virtual void Init(string receiptId)
        {
            this.ReceiptId = receiptId;
            this.RelatedData.Register(receiptId);
        }

        protected abstract List<ShippingOrderDetailEditDTO> GenreateOrderDetails();
        protected virtual void CheckDetailsValid(List<ShippingOrderDetailEditDTO> details)
        {
            this.CheckHasOrderDetails(details);
        }

        /// <summary>
        /// An empty list throws a BusinessException naming the receipt; a null list throws
        /// NullReferenceException at Count.
        /// </summary>
        protected virtual void CheckHasOrderDetails(List<ShippingOrderDetailEditDTO> details)
        {
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("入库单" + ReceiptId + "没有可以生成的出库明细数据"));
            }
        }

        private string GenerateId()
        {
            // The id is the owner's SO_ALPHA_PREFIX followed by the next SHIPPING_ORDER number for
            // the current warehouse. For example, prefix "A" and number "000123" give "A000123". A
            // null prefix concatenates as empty.
            var ownerAlphaCode = this.ownerInfo.GetOwner(Receipt.OWNER_ID).SO_ALPHA_PREFIX;
            return ownerAlphaCode + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", CommonMethod.GetWh(unity));
        }
        /// <summary>
        /// Warehouse and owner always come from the receipt. The external ids, order type and order
        /// source come from the receipt, and ORDER_FROM_SC defaults to FromManual, each only when
        /// the DTO leaves it null or empty, so values set by the caller win.
        /// </summary>
        private void SetDefault(ShippingOrderEditDTO shippingOrderDTO)
        {
            shippingOrderDTO.WH_ID = Receipt.WH_ID;
            shippingOrderDTO.OWNER_ID = Receipt.OWNER_ID;
            if (string.IsNullOrEmpty(shippingOrderDTO.EXTERNAL_ORDER_ID))
            {
                shippingOrderDTO.EXTERNAL_ORDER_ID = Receipt.EXTERNAL_RECEIPT_ID;
            }
            if (string.IsNullOrEmpty(shippingOrderDTO.EXTERNAL_ORDER_ID2))
            {
                // The receipt id is kept on the order as EXTERNAL_ORDER_ID2, the field
                // CheckShippingOrderHasCreated searches by receipt id.
                shippingOrderDTO.EXTERNAL_ORDER_ID2 = Receipt.RECEIPT_ID;
            }
            if (string.IsNullOrEmpty(shippingOrderDTO.ORDER_TYPE_SC))
            {
                shippingOrderDTO.ORDER_TYPE_SC = Receipt.RECEIPT_TYPE_SC;
            }
            if (string.IsNullOrEmpty(shippingOrderDTO.ORDER_FROM_SC))
            {
                shippingOrderDTO.ORDER_FROM_SC = ReceiptFromType.FromManual;
            }
            if (string.IsNullOrEmpty(shippingOrderDTO.SHIPPING_ORDER_SOURCE_SC))
            {
                shippingOrderDTO.SHIPPING_ORDER_SOURCE_SC = Receipt.RECEIPT_ORDER_SOURCE_SC;
            }
            if (Options.IsCopyUDF)
            {
                shippingOrderDTO.Extend(ReceiptUdf, "SO_", false, "R_");
            }
        }

        /// <summary>
        /// Empty hook for subclass checks, run after the receipt is known to exist and before any
        /// defaults are set.
        /// </summary>
        protected virtual void CheckReceiptValid()
        {
        }

        /// <summary>Saves the shipping order built from the receipt, with its lines, through the shipping order service.</summary>
        protected virtual void CreateShippingOrder(ShippingOrderEditDTO shippingOrderDTO)
        {
            unity.Resolve<SCM.WMS7.Service.IService.IShippingOrderService>().CreateOrder(shippingOrderDTO);
        }

        /// <summary>
        /// Deletes the receipt's shipping orders of listKey that CheckShippingOrderValid lets go (IS_OK "Y"); returns the check's
        /// result of each of them (DATA_ID the shipping order id).
        /// </summary>
        public List<SyncResult> DeleteShippingOrder(string receiptId, List<string> listKey)
        {
            this.Init(receiptId);
            // Keeps only the checked orders named in listKey; an id in listKey that the check does
            // not return gets no result.
            var results = this.CheckShippingOrderValid().Where(n => listKey.Contains(n.DATA_ID)).ToList();
            // Only results with IS_OK "Y" are deleted; the "N" results are still returned to the
            // caller.
            var keys = results.Where(n => n.IS_OK == "Y").Select(n => new object[] { n.DATA_ID }).ToList();
            // With nothing to delete, the delete service is never resolved.
            if (keys.Count > 0)
            {
                unity.Resolve<SCM.WMS7.Service.OutboundInfoService>().DeleteShippingOrder(keys, unity, true);
            }
            return results;
        }

        /// <summary>
        /// The base returns no results, so DeleteShippingOrder deletes nothing unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual List<SyncResult> CheckShippingOrderValid()
        {
            return new List<SyncResult>();
        }
        public void SetOptions(InboundToOuntBoundOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Lets a caller share one ReceiptRelatedData with this processor. Call it before
        /// CreateShippingOrder or DeleteShippingOrder, since Init registers the receipt on
        /// whichever instance is set.
        /// </summary>
        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// Runs before SetDefault and GenerateId, which read Receipt fields with no null check of
        /// their own.
        /// </summary>
        private void CheckReceiptExist()
        {
            if (Receipt == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在或已删除"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
            }
        }

        private void CheckShippingOrderHasCreated(ShippingOrderEditDTO shippingOrderDTO)
        {
            var ex = this.repo.GetQueryableByQuery<shipping_order>(n => n.EXTERNAL_ORDER_ID2 == this.ReceiptId);
            if (!string.IsNullOrEmpty(shippingOrderDTO.EXTERNAL_ORDER_ID))
            {
                ex = ex.Where(n => n.EXTERNAL_ORDER_ID == shippingOrderDTO.EXTERNAL_ORDER_ID);
            }
            if (ex.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已生成出库单"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
            }
        }


    }
}
