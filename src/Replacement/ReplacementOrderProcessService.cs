/*
 * Creates and confirms replacement orders. The two batch methods add one detail line to an
 * existing replacement order for each receipt or shipping order passed in, and all of those source
 * rows must share one owner. Confirmation works through each replacement id on its own. It nets
 * SKU quantities by owner, SKU and property. Positive totals become a new receipt and negative
 * totals become a new shipping order, both saved in one database transaction. The order is then
 * marked confirmed and the replaced documents' statuses are updated. The working fields
 * (_replacementId, _replacementOrder, _replacementOrderDetails) are overwritten on every call, so
 * InitOrderParam must run before CheckOrder and the detail helpers.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Commands.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Replacement
{
    /// <summary>
    /// Keeps the state of the order being processed in instance fields rather than passing it
    /// between the private steps, so the order in which those steps run matters.
    /// </summary>
    public class ReplacementOrderProcessService
    {
        #region 字段定义
        IWmsWorkContext _unity;
        BaseDataServiceEx _baseDataEx;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Warehouse configuration loaded once in the constructor; it is handed to the number
        /// generator each time a receipt or shipping order id is created.
        /// </summary>
        private WHConfigQueryDTO _whModel = null;

        /// <summary>
        /// Loaded by InitOrderParam. Confirmation sets RECEIPT_ID, SHIPPING_ORDER_ID and the status
        /// on this same instance before the unit of work commits.
        /// </summary>
        private replacement_order _replacementOrder;  //替代订单
        private string _replacementId;
        /// <summary>
        /// Distinct owners of the current batch input; only BatchCheckOwner reads it.
        /// </summary>
        private List<string> _ownerIds;  //货主列表
        private IReplacementOrderService _iReplacementOrderService;  //替代订单服务
        private IReplacementOrderDetailService _iReplacementOrderDetailService;  //替代订单明细服务
        private InboundInfoService _inboundInfoService;  //入库信息服务
        private OutboundInfoService _outboundInfoService;  //出库信息服务
        private NextNumGenService _nextNumberGenService;  //单据号生成服务
        /// <summary>
        /// Filled by SearchReplacementOrderDetail. It feeds the shipping order remark and
        /// ProcessReplacementOrderDetail during confirmation.
        /// </summary>
        private List<replacement_order_detail> _replacementOrderDetails;

        /// <summary>
        /// Resolves every collaborator from the supplied work context, so each service shares
        /// whatever scope that context provides.
        /// </summary>
        public ReplacementOrderProcessService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _iReplacementOrderService = unity.Resolve<IReplacementOrderService>();
            _iReplacementOrderDetailService = unity.Resolve<IReplacementOrderDetailService>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
        }

        #endregion
        #region 批量新建
        /// <summary>
        /// Adds one REPLACEMENT_TYPE detail per receipt row, using the receipt id as RORDER_ID.
        /// Each Create call runs on its own, with no transaction around the loop.
        /// </summary>
        public void BatchCreateFromReceipts(string replacementId, string replacementType, List<VReceiptListQueryDTO> queryList)
        {
            if (queryList == null || queryList.Count == 0)
            {
                throw new BusinessException(C.R("Replacement_000565"));
            }

            // Example: rows owned by A, A and B reduce to [A, B], a count of 2, so BatchCheckOwner
            // throws before anything is written.
            _ownerIds = queryList.Select(n => n.OWNER_ID).Distinct().ToList();

            BatchCheckOwner();

            _replacementId = replacementId;

            // The order must be loaded before CheckOrder and InitOrderDetailParam, because both
            // work on the state that InitOrderParam sets.
            InitOrderParam();
            CheckOrder();

            InitOrderDetailParam();
            foreach (var item in queryList)
            {
                ReplacementOrderDetailEditDTO editDto = new ReplacementOrderDetailEditDTO()
                {
                    REPLACEMENT_TYPE = replacementType,
                    REPLACEMENT_ORDER_ID = replacementId,
                    RORDER_ID = item.RECEIPT_ID,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_RECEIPT_ID
                };
                _iReplacementOrderDetailService.Create(editDto);
            }
        }

        /// <summary>
        /// Same flow as BatchCreateFromReceipts, but RORDER_ID and EXTERNAL_ORDER_ID come from the
        /// shipping order row.
        /// </summary>
        public void BatchCreateFromShippings(string replacementId, string replacementType, List<ShippingOrderQueryDTO> queryList)
        {
            if (queryList == null || queryList.Count == 0)
            {
                throw new BusinessException(C.R("Replacement_000565"));
            }

            _ownerIds = queryList.Select(n => n.OWNER_ID).Distinct().ToList();

            BatchCheckOwner();

            _replacementId = replacementId;

            InitOrderParam();
            CheckOrder();

            InitOrderDetailParam();
            foreach (var item in queryList)
            {
                ReplacementOrderDetailEditDTO editDto = new ReplacementOrderDetailEditDTO()
                {
                    REPLACEMENT_TYPE = replacementType,
                    REPLACEMENT_ORDER_ID = replacementId,
                    RORDER_ID = item.SHIPPING_ORDER_ID,
                    EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID
                };
                _iReplacementOrderDetailService.Create(editDto);
            }
        }

        /// <summary>
        /// 检查订单
        /// </summary>
        private void CheckOrder()
        {
            // These checks act on the id and model that InitOrderParam passed to the order
            // service, and either may throw to stop the caller.
            _iReplacementOrderService.CheckExist();
            _iReplacementOrderService.CheckStatus();
        }

        /// <summary>
        /// 初始化订单参数
        /// </summary>
        private void InitOrderParam()
        {
            // The order service is given the id first so it can load the model, then given the
            // loaded model for the later checks.
            _iReplacementOrderService.SetParam(_replacementId);
            _replacementOrder = _iReplacementOrderService.GetModelById(_replacementId);
            _iReplacementOrderService.SetParam(_replacementOrder);
        }

        private void InitOrderDetailParam()
        {
            _iReplacementOrderDetailService.SetParam(_replacementId);
            _iReplacementOrderDetailService.SetOrderParam(_replacementOrder);
        }

        /// <summary>
        /// 批量新建时检查货主
        /// </summary>
        private void BatchCheckOwner()
        {
            // An empty owner list cannot reach this check, because both callers reject an empty
            // input first.
            if (_ownerIds.Count > 1)
            {
                throw new BusinessException(C.R("Replacement_000566"));
            }
        }

        #endregion

        #region 确认
        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="replacementIds"></param>
        public List<SyncResult> ReplacementOrderConfirm(List<string> replacementIds)
        {
            // Loads the SKU view rows for every requested id in one query; the loop below filters
            // them per order.
            List<vreplacement_sku_detail> replacementSkuDetails = _crud.GetByQuery<vreplacement_sku_detail>(n => replacementIds.Contains(n.REPLACEMENT_ORDER_ID));

            List<SyncResult> resultValue = new List<SyncResult>();
            List<object> resultValue1 = null;
            foreach (var replacementId in replacementIds)
            {
                _replacementId = replacementId;
                List<ReplacementSkuDetail> replacementSkuDetailList = new List<ReplacementSkuDetail>();
                // Any failure for this id, whether from a check, a save or a commit, becomes an
                // IS_OK = "N" result, so the remaining ids are still processed.
                try
                {
                    InitOrderParam();
                    CheckOrder();

                    List<vreplacement_sku_detail> currentReplacementSkuDetails = replacementSkuDetails.Where(n => n.REPLACEMENT_ORDER_ID == this._replacementId).ToList();
                    if (currentReplacementSkuDetails.Count == 0)
                    {
                        throw new BusinessException(string.Format(C.R("Replacement_000567"), this._replacementId));
                    }

                    // Nets quantities per (owner, SKU, property). Example: rows of 5 and -3 for
                    // the same key total 2 and go to the receipt list. Rows of 2 and -2 total 0
                    // and are skipped, so they produce neither document.
                    foreach (var groupSkuDetail in currentReplacementSkuDetails.GroupBy(n => (n.OWNER_ID, n.SKU_ID, n.SKU_PROPERTY)))
                    {
                        decimal totalOrderQty = groupSkuDetail.Sum(n => n.CORDER_QTY);
                        if (totalOrderQty == 0)
                        {
                            continue;
                        }

                        replacementSkuDetailList.Add(new ReplacementSkuDetail()
                        {
                            ORDER_QTY = totalOrderQty,
                            SKU_NAME = groupSkuDetail.First().SKU_NAME,
                            OWNER_ID = groupSkuDetail.Key.OWNER_ID,
                            SKU_ID = groupSkuDetail.Key.SKU_ID,
                            SKU_PROPERTY = groupSkuDetail.Key.SKU_PROPERTY
                        });
                    }
                    //替代收货
                    List<ReplacementSkuDetail> replacementReceiptSkuDetailList = replacementSkuDetailList.Where(n => n.ORDER_QTY > 0).ToList();
                    //替代发货
                    List<ReplacementSkuDetail> replacementShippingSkuDetailList = replacementSkuDetailList.Where(n => n.ORDER_QTY < 0).ToList();

                    // A single transaction covers the receipt save, the shipping save, the status
                    // change and the detail status updates, so a failure in any of them undoes all
                    // of them.
                    using var transaction = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        //生成收货单
                        if (replacementReceiptSkuDetailList.Any())
                        {
                            List<string> receiptType = new List<string>() { ReplacementType.ReplacementReceipt };
                            List<vreplacement_sku_detail> temp = currentReplacementSkuDetails.Where(n => receiptType.Contains(n.REPLACEMENT_TYPE)).OrderBy(n => n.RLINE_ID).ToList();

                            ReceiptEditDTO receiptEditDTO = new ReceiptEditDTO();
                            receipt receipt = new();
                            if (temp.Any())
                            {
                                string receiptId = temp.First().RORDER_ID;
                                receipt = _crud.GetByID<receipt>(receiptId);
                            }
                            // The receipt header copies owner, carrier and customer from the
                            // replacement order, with the SKU owner equal to the order owner.
                            receiptEditDTO.RECEIPT_TYPE_SC = "QXRKD";
                            // A fresh receipt number is generated for every confirmation that has
                            // positive quantities.
                            receiptEditDTO.RECEIPT_ID = _nextNumberGenService.GenNextNumStr("REPLACEMENT_RECEIPT",_whModel);
                            receiptEditDTO.OWNER_ID = _replacementOrder.OWNER_ID;
                            receiptEditDTO.SKU_OWNER_ID = _replacementOrder.OWNER_ID;
                            receiptEditDTO.CARRIER_ID = _replacementOrder.CARRIER_ID;
                            receiptEditDTO.CUSTOMER_ID = _replacementOrder.CUSTOMER_ID;
                            //新建收货单明细
                            foreach (ReplacementSkuDetail skuDetail in replacementReceiptSkuDetailList)
                            {
                                // Positive net quantities are used as they are, for both the
                                // original and the expected quantity.
                                ReceiptDetailEditDTO receiptDetailEditDTO = new ReceiptDetailEditDTO()
                                {
                                    RECEIPT_ID = receiptEditDTO.RECEIPT_ID,
                                    SKU_ID = skuDetail.SKU_ID,
                                    SKU_NAME = skuDetail.SKU_NAME,
                                    SKU_PROPERTY = skuDetail.SKU_PROPERTY,
                                    ORIGINAL_QTY = skuDetail.ORDER_QTY,
                                    EXPECTED_QTY = skuDetail.ORDER_QTY
                                };
                                receiptEditDTO.ReceiptDetailList.Add(receiptDetailEditDTO);
                            }

                            // 调用收货保存方法
                            List<object> param = new List<object>();
                            param.Add(receiptEditDTO);
                            // A non-empty result means the save failed. The first element is a
                            // list whose second item is the message, and the thrown exception
                            // lands in the rollback catch below.
                            resultValue1 = _inboundInfoService.SaveReceipt("", param, this._unity,null,false,null,true);
                            if (resultValue1.Count > 0)
                            {
                                List<object> tempResult = resultValue1[0] as List<object>;
                                _ = tempResult[0];
                                throw new BusinessException(tempResult[1].ToString());
                            }

                            // The new receipt id is stored on the replacement order so it is
                            // written in the same commit.
                            this._replacementOrder.RECEIPT_ID = receiptEditDTO.RECEIPT_ID;
                        }

                        //重新获取替代订单明细
                        SearchReplacementOrderDetail(new List<string>() { _replacementId });

                        //生成出库单
                        if (replacementShippingSkuDetailList.Any())
                        {
                            List<string> shippingType = new List<string>() { ReplacementType.ReplacementOrder };
                            // The contact and transport data come from the lowest-RLINE_ID
                            // replaced shipping order. First() throws when no line has this type,
                            // and the outer catch reports that as a failed result.
                            string shippingId = currentReplacementSkuDetails.Where(n => shippingType.Contains(n.REPLACEMENT_TYPE)).OrderBy(n => n.RLINE_ID).First().RORDER_ID;
                            v_shipping_list ship = _crud.GetByID<v_shipping_list>(shippingId);

                            ShippingOrderEditDTO shippingOrderEditDTO = new ShippingOrderEditDTO();
                            shippingOrderEditDTO.SHIPPING_ORDER_ID = _nextNumberGenService.GenNextNumStr("REPLACEMENT_SHIPPING",_whModel);
                            shippingOrderEditDTO.OWNER_ID = this._replacementOrder.OWNER_ID;
                            shippingOrderEditDTO.SKU_OWNER_ID = this._replacementOrder.OWNER_ID;
                            shippingOrderEditDTO.CARRIER_ID = this._replacementOrder.CARRIER_ID;
                            shippingOrderEditDTO.CUSTOMER_ID = this._replacementOrder.CUSTOMER_ID;
                            // Address, reference and zip come from the replacement order, while
                            // name, email, contact, phone and transport mode come from the
                            // replaced shipping order.
                            shippingOrderEditDTO.CUSTOMER_REF = _replacementOrder.RCUSTOMER_REF;
                            shippingOrderEditDTO.CUSTOMER_ADDRESS = _replacementOrder.RCUSTOMER_ADDRESS;
                            shippingOrderEditDTO.CUSTOMER_ZIP = _replacementOrder.RCUSTOMER_ZIP;
                            shippingOrderEditDTO.CUSTOMER_NAME = ship.CUSTOMER_NAME;
                            shippingOrderEditDTO.CUSTOMER_EMAIL = ship.CUSTOMER_EMAIL;
                            shippingOrderEditDTO.CUSTOMER_CONTACT = ship.CUSTOMER_CONTACT;
                            shippingOrderEditDTO.CUSTOMER_PHONE = ship.CUSTOMER_PHONE;
                            shippingOrderEditDTO.ORDER_TYPE_SC = "QXCKD";
                            shippingOrderEditDTO.TRANSPORT_MODE_GID = ship.TRANSPORT_MODE_GID;
                            shippingOrderEditDTO.TRANSPORT_MODE_ID = ship.TRANSPORT_MODE_ID;

                            var details = _replacementOrderDetails.Where(n => n.REPLACEMENT_ORDER_ID == _replacementId).ToList();
                            List<string> rordersList = details.Select(n => n.RORDER_ID).ToList();
                            string rordersStr = string.Join(",", rordersList);
                            // Keeps the remark within 300 characters without splitting an id.
                            // Example: a 310-character list is cut to its first 300 characters,
                            // then back to the last comma in that span.
                            if (rordersStr.Length > 300)
                            {
                                rordersStr = rordersStr.Substring(0, rordersStr.Substring(0, 300).LastIndexOf(','));
                            }
                            shippingOrderEditDTO.SO_REMARK = rordersStr;
                            //新建出库单明细
                            foreach (ReplacementSkuDetail skuDetail in replacementShippingSkuDetailList)
                            {
                                // Shipping quantities are stored as positive values, so a net
                                // total of -4 becomes an order quantity of 4.
                                decimal numberOrderQty = (-1) * skuDetail.ORDER_QTY;
                                ShippingOrderDetailEditDTO shippingOrderDetailEditDTO = new ShippingOrderDetailEditDTO()
                                {
                                    SHIPPING_ORDER_ID = shippingOrderEditDTO.SHIPPING_ORDER_ID,
                                    SKU_ID = skuDetail.SKU_ID,
                                    SKU_NAME = skuDetail.SKU_NAME,
                                    SKU_PROPERTY = skuDetail.SKU_PROPERTY,
                                    ORDER_QTY = numberOrderQty,
                                    ORIGINAL_QTY = numberOrderQty
                                };
                                shippingOrderEditDTO.ShippingOrderDetailList.Add(shippingOrderDetailEditDTO);
                            }

                            //调用出库保存方法
                            List<object> param = new List<object>();
                            param.Add(shippingOrderEditDTO);
                            // Uses the same error convention as the receipt save: any returned
                            // entry aborts this order's transaction with that message.
                            resultValue1 = _outboundInfoService.SaveShippingOrder("", param, this._unity, null, false, false, null,true);
                            if (resultValue1.Count > 0)
                            {
                                List<object> tempResult = resultValue1[0] as List<object>;
                                _ = tempResult[0];
                                throw new BusinessException(tempResult[1].ToString());
                            }

                            this._replacementOrder.SHIPPING_ORDER_ID = shippingOrderEditDTO.SHIPPING_ORDER_ID;
                        }

                        // The status and filled model data are applied to the tracked entity, so
                        // they persist only if the commit below succeeds.
                        this._replacementOrder.REPLACEMENT_ORDER_STATUS = ReplacementOrderStatus.Confirm;
                        CommonMethod.AutoFillModelData<replacement_order>(this._replacementOrder, _unity);

                        // Updates the statuses of the replaced documents. It throws when the order
                        // has no detail lines, which rolls back the new receipt and shipping order
                        // too.
                        ProcessReplacementOrderDetail();

                        // The unit of work saves its changes first, and the explicit transaction
                        // then commits them together.
                        _unitofWork.Commit(true);
                        transaction.Commit();
                        // A success result is added only after both commits have completed.
                        resultValue.Add(new SyncResult() { DATA_ID = this._replacementId, IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        // Rolls back this order's writes and rethrows, so the outer catch records
                        // the message as a failed result.
                        transaction.Rollback();
                        throw new BusinessException(ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    resultValue.Add(new SyncResult() { DATA_ID = this._replacementId, IS_OK = "N", ERROR_MSG = ex.Message});
                }
            }

            return resultValue;
        }

        #endregion

        #region 删除
        /// <summary>
        /// Removes the given detail lines of one order and adjusts the order to match, all in one
        /// transaction. Unlike confirmation, a failure here reaches the caller as a
        /// BusinessException.
        /// </summary>
        public void Delete(string replacementId, List<decimal> lineIds)
        {
            _iReplacementOrderDetailService.SetParam(replacementId);

            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                _iReplacementOrderDetailService.Delete(lineIds);
                // Runs after the delete so the order is recalculated from the detail lines that
                // remain.
                _iReplacementOrderDetailService.EditOrderByDetail();

                _unitofWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new BusinessException(ex.Message);
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 处理替代订单明细
        /// </summary>
        private void ProcessReplacementOrderDetail()
        {
            CheckReplacementOrderDetail();
            //本次替代收货的明细
            List<replacement_order_detail> replacedReceiptDetails = _replacementOrderDetails.Where(n => n.REPLACEMENT_TYPE == ReplacementType.ReplacementReceipt).ToList();
            //本次替代发货的明细
            List<replacement_order_detail> replacedOrderDetails = _replacementOrderDetails.Where(n => n.REPLACEMENT_TYPE == ReplacementType.ReplacementOrder).ToList();

            //如果是替代收货
            if (replacedReceiptDetails.Any())
            {
                // Passes the replaced receipt ids to the inbound service for its status update.
                _inboundInfoService.SonyUpdateReplacedStatus(replacedReceiptDetails.Select((n) => n.RORDER_ID).ToList());
            }
            //如果是替代发货
            if (replacedOrderDetails.Any())
            {
                var shippingOrderIds = replacedOrderDetails.Select((x) => x.RORDER_ID).ToList();
                // Passes the replaced shipping order ids, with the fixed value 200, to the
                // outbound service for its status update.
                _outboundInfoService.SonyUpdateShippingStatus(shippingOrderIds, 200);
            }
        }

        private void CheckReplacementOrderDetail()
        {
            if (!_replacementOrderDetails.Any())
            {
                throw new BusinessException(C.R("Replacement_000568"));  //该订单没有明细行，没有需要处理的订单
            }
        }

        private void SearchReplacementOrderDetail(List<string> replacementIds)
        {
            // Pages through the results until a page comes back short. Example: 2350 rows arrive
            // as 1000, 1000 and 350, and the loop stops on the third page. With exactly 2000 rows,
            // a third empty page ends it.
            int pageSize = 1000;
            SearchParameters parms = new();
            parms.PageInfo.PageSize = pageSize;
            parms.PageInfo.CurrentPage = 1;
            parms.QueryModel.Items.Add(new ConditionItem("REPLACEMENT_ORDER_ID", QueryMethod.IN, replacementIds.ToArray()));
            // The list is replaced rather than appended to, so only the ids given in this call
            // remain.
            _replacementOrderDetails = new List<replacement_order_detail>();
            List<replacement_order_detail> tempList;
            while (true)
            {
                tempList = _iReplacementOrderDetailService.Search(parms);
                _replacementOrderDetails.AddRange(tempList);
                if (tempList.Count < pageSize)
                {
                    break;
                }
                parms.PageInfo.CurrentPage++;
            }
        }

        /// <summary>
        /// Returns a single page of the SKU view for callers, with paging and filters taken as
        /// given.
        /// </summary>
        public List<vreplacement_sku_detail> SearchReplacementSkuDetail(SearchParameters searchParameters)
        {
            return _crud.GetByPage<vreplacement_sku_detail>(searchParameters).ToList();
        }
        #endregion
    }

    /// <summary>
    /// Net quantity of one owner/SKU/property group. A positive ORDER_QTY goes to the receipt and a
    /// negative one, negated, goes to the shipping order.
    /// </summary>
    public class ReplacementSkuDetail
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public decimal ORDER_QTY { get; set; }
    }
}
