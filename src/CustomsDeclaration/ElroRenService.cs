/*
 * Takes in external sales shipping orders, saving each header and its detail lines through the
 * base-info service and reporting one result per order, and answers order-cancel and stock-level
 * queries. It picks by scanned serial numbers under a lock and a database transaction, and
 * receives serials against receipt detail lines. The repository, unit of work and work context
 * come in through the constructor, and the helper processors are resolved from the work context
 * there. Receiving needs SetReceivingDatas to store the rows before ExecuteReceiving validates
 * them, resolves locations and spreads quantities over receipt details inside one transaction.
 * Picking reuses one PickProcessor that is reset and configured step by step before each run.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Dapper;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Lib.IocContainer;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Expansion;
using SCM.Contract.Cloud;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DAO.Repository;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Bar;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.TransferManagement;
using SCM.WMS7.Service.Parameter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ElroRenService : BaseService, IElroRenService
    {
        #region 属性

        /// <summary>
        /// Its DataContext opens the transactions in ProcessData and ExecuteReceiving, and its
        /// Commit(true) calls run while those transactions are open.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Resolves the helper processors in the constructor and supplies the warehouse id for the
        /// pick lock.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Serves every read, batch insert and update in this class.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ElroRenService(UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unitofWork = unitofWork;
            this._unity = unity;
            this._repo = repo;
            // The helpers are resolved here and held for the life of this service, so state a call
            // leaves in them carries over unless reset, as ProcessData does with ResetDetailInfo.
            this._baseInfoService = unity.Resolve<BaseInfoService>();
            this._pickProc = unity.Resolve<PickProcessor>();
            this._inboundfunction = unity.Resolve<InboundFunction>();
            this._receivingProcessor = unity.Resolve<ReceivingProcessor>();
        }

        private readonly BaseInfoService _baseInfoService;


        /// <summary>
        /// Shared by every pick call; its detail, options and SQL text are set per run in
        /// ProcessData.
        /// </summary>
        private PickProcessor _pickProc;


        /// <summary>
        /// Rows waiting to be received; null until SetReceivingDatas runs, which
        /// CheckReceivingDatas rejects. Their LOC and RECEIVED_QTY values are changed in place
        /// during receiving.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> _receivingDatas;
        private readonly InboundFunction _inboundfunction;
        private ReceivingProcessor _receivingProcessor;

        #endregion


        #region 出库



        /// <summary>
        /// 销售出库订单
        /// </summary>
        /// <param name="saleShippingOrders"></param>
        /// <returns></returns>
        public List<SalesShippingOrderDTO> SalesShippingOrder(List<SaleShippingOrder> saleShippingOrders)
        {
            // Holds one entry per input order, or two when a saved order later throws; it is
            // returned empty when the input list is empty.
            List<SalesShippingOrderDTO> salesShippingResult = new List<SalesShippingOrderDTO> { };
            // An empty list skips all work and returns the empty result; a null list throws here.
            if (saleShippingOrders.Count > 0)
            {
                var sovAlarms = saleShippingOrders.Select(x => x.shippingOrderEditDTO);
                // Every incoming external order id, checked against stored orders in one query
                // below.
                List<string> externalOrderIds = sovAlarms.Select(x => x.EXTERNAL_ORDER_ID).ToList();
                //外部订单编码已经存在 留下来 判断哪个单号已经存在
                List<v_shipping_list> v_Shipping_List = _repo.GetByQuery<v_shipping_list>(x => externalOrderIds.Contains(x.EXTERNAL_ORDER_ID) && x.SO_UDF19 == "IMS").ToList();
                // Starts empty so that, when no stored order matches, every incoming id passes the
                // filter below.
                List<string> exitShippingOrderIds = new List<string>();
                if (v_Shipping_List.Any())
                {
                    //存在
                    exitShippingOrderIds = v_Shipping_List.Select(x => x.EXTERNAL_ORDER_ID).ToList();
                }
                // Holds the incoming ids not yet stored, which are the ones to create. Example:
                // incoming A, B, C with B already stored under "IMS" gives A, C. Only stored rows
                // whose SO_UDF19 is "IMS" count as existing.
                List<string> exitExternalOrderIds = externalOrderIds.Where(x => !exitShippingOrderIds.Contains(x)).ToList();


                foreach (var saleShippingOrder in saleShippingOrders)
                {
                    var shippingOrderEditDTO = saleShippingOrder.shippingOrderEditDTO;
                    // Ids found in the list are saved; the rest are reported as 重复提交 without any
                    // write.
                    if (exitExternalOrderIds.Contains(shippingOrderEditDTO.EXTERNAL_ORDER_ID))
                    {
                        //不存在
                        List<ShippingOrderDetailEditDTO> shippingOrderDetailEditDTOs = saleShippingOrder.shippingOrderDetailEditDTOs;
                        // Each order has its own try, so one failing order adds a false entry and
                        // the loop goes on to the next order.
                        try
                        {
                            //1.插入订单表 
                            shippingOrderEditDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            shippingOrderEditDTO.IS_ACTIVE = ActiveType.Y.ToString();
                            var extSM2 = new List<object> { shippingOrderEditDTO };
                            // The result entry and the detail lines below read SHIPPING_ORDER_ID
                            // after this save, using it as the parent key.
                            _baseInfoService.Save("SHIPPING_ORDER", extSM2);


                            // A success entry carries the stored order id so the caller can map
                            // its external code to it.
                            salesShippingResult.Add(new SalesShippingOrderDTO
                            {
                                shipments_order_code = shippingOrderEditDTO.EXTERNAL_ORDER_ID,
                                Id = shippingOrderEditDTO.SHIPPING_ORDER_ID,
                                Type = true
                            });

                            //明细操作
                            var details = shippingOrderDetailEditDTOs;
                            if (details.Count() > 0)
                            {
                                //2.插入明细
                                List<object> objeect = new List<object>();
                                foreach (var x in details)
                                {
                                    // Each line takes the parent's order id and owner, so it
                                    // belongs to the header saved above.
                                    x.SHIPPING_ORDER_ID = shippingOrderEditDTO.SHIPPING_ORDER_ID;
                                    x.OWNER_ID = shippingOrderEditDTO.OWNER_ID;
                                    objeect.Add(x);

                                    _baseInfoService.Save("SHIPPING_ORDER_DETAIL", objeect);
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            // Failure entries have no Id; the message is the fixed prefix followed
                            // by the exception text.
                            salesShippingResult.Add(new SalesShippingOrderDTO
                            {
                                shipments_order_code = shippingOrderEditDTO.EXTERNAL_ORDER_ID,
                                Type = false,
                                Message = "添加出库单错误" + e.Message
                            });
                        }
                    }
                    else
                    {
                        //存在
                        salesShippingResult.Add(new SalesShippingOrderDTO
                        {
                            shipments_order_code = shippingOrderEditDTO.EXTERNAL_ORDER_ID,
                            Type = false,
                            Message = "重复提交"
                        });
                    }
                }
            }
            return salesShippingResult;
        }


        /// <summary>
        /// 销售出库出库
        /// </summary>
        /// <param name="saleShippingOrders"></param>
        /// <returns></returns>
        public List<SalesShippingOrderDTO> SalesShippingOutStock(List<SaleShippingOrder> saleShippingOrders)
        {
            // Same save path as SalesShippingOrder but with no check against stored orders, so
            // every input order is written.
            List<SalesShippingOrderDTO> salesShippingResult = new List<SalesShippingOrderDTO> { };
            if (salesShippingResult != null)
            {
                // An empty input returns an empty result; a null input throws here.
                if (saleShippingOrders.Count > 0)
                {
                    foreach (var saleShippingOrder in saleShippingOrders)
                    {
                        var shippingOrderEditDTO = saleShippingOrder.shippingOrderEditDTO;
                        List<ShippingOrderDetailEditDTO> shippingOrderDetailEditDTOs = saleShippingOrder.shippingOrderDetailEditDTOs;
                        // Per-order try: a failure records a false entry and the remaining orders
                        // are still processed.
                        try
                        {
                            //1.插入订单表 
                            shippingOrderEditDTO.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            shippingOrderEditDTO.IS_ACTIVE = ActiveType.Y.ToString();
                            var extSM2 = new List<object> { shippingOrderEditDTO };
                            _baseInfoService.Save("SHIPPING_ORDER", extSM2);

                            // Recorded right after the header save, carrying the stored
                            // SHIPPING_ORDER_ID.
                            salesShippingResult.Add(new SalesShippingOrderDTO
                            {
                                shipments_order_code = shippingOrderEditDTO.EXTERNAL_ORDER_ID,
                                Id = shippingOrderEditDTO.SHIPPING_ORDER_ID,
                                Type = true
                            });

                            //明细操作
                            var details = shippingOrderDetailEditDTOs;
                            // Unlike SalesShippingOrder, a null detail list is skipped here
                            // instead of throwing.
                            if (details != null && details.Count() > 0)
                            {
                                //2.插入明细
                                List<object> objeect = new List<object>();
                                foreach (var x in details)
                                {
                                    // Lines inherit the header's order id and owner before saving.
                                    x.SHIPPING_ORDER_ID = shippingOrderEditDTO.SHIPPING_ORDER_ID;
                                    x.OWNER_ID = shippingOrderEditDTO.OWNER_ID;
                                    objeect.Add(x);
                                    _baseInfoService.Save("SHIPPING_ORDER_DETAIL", objeect);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Failure entry carries only the external code and the exception text.
                            salesShippingResult.Add(new SalesShippingOrderDTO
                            {
                                shipments_order_code = shippingOrderEditDTO.EXTERNAL_ORDER_ID,
                                Type = false,
                                Message = "添加出库单错误" + e.Message
                            });
                        }
                    }
                }
            }
            return salesShippingResult;
        }

        /// <summary>
        /// 检查订单是否取消
        /// </summary>
        /// <param name="shipmentsInFormHeaderId">表头ID</param>
        /// <param name="shipmentsOrderCode">外部订单编码</param>
        /// <param name="docId">订单类型</param>
        /// <param name="shipOrgCode">委托方ID</param>
        /// <returns></returns>
        public ApiResult CheckShippingOrderIsCanle(string shipmentsInFormHeaderId, string shipmentsOrderCode,
           string docId, string shipOrgCode, string ims)
        {
            // Looks up the one order matching header id, external code, order type, owner and
            // source tag, and reads the first match's IS_CANCEL flag.
            string isCanle = _repo.GetByQuery<v_shipping_list>(s => s.SO_UDF1 == shipmentsInFormHeaderId && s.EXTERNAL_ORDER_ID == shipmentsOrderCode
            && s.ORDER_TYPE_SC == docId && s.OWNER_ID == shipOrgCode && s.SO_UDF19 == ims).FirstOrDefault()?.IS_CANCEL;
            // Success only when the flag is set to a value other than "N". Example: "Y" gives code
            // 0 and "OK"; "N" gives 99 and "fail"; no row or an empty flag gives 99 and "未查找到订单".
            if (string.IsNullOrEmpty(isCanle) || isCanle == "N")
            {
                return new ApiResult()
                {
                    resultCode = 99,
                    flag = false,
                    msg = string.IsNullOrEmpty(isCanle) ? "未查找到订单" : "fail"
                };
            }
            return new ApiResult()
            {
                resultCode = 0,
                flag = true,
                msg = "OK"
            };
        }

        /// <summary>
        /// 库存信息库存信息接口---ElroRen
        /// </summary>
        /// <param name="inventoryId">仓库ID</param>
        /// <param name="skuId">sku+条形码</param>
        /// <param name="skuProperty">批次号</param>
        /// <returns></returns>
        /// <summary>
        /// The SKU and batch (SKU_PROPERTY) filters on the stock, each only when given.
        /// </summary>
        private DefaultLambdaExpression<vinventory> GetLambda(string skuId, string skuProperty)
        {
            // Starts from an always-true condition, so with neither filter given every stock row
            // passes.
            var lambda = new DefaultLambdaExpression<vinventory>(n => true);
            if (!string.IsNullOrEmpty(skuId))
            {
                // Each filter is added only for a non-empty argument, so null and "" both mean no
                // filter.
                lambda.Append(nameof(vinventory.SKU_ID), skuId);
            }
            if (!string.IsNullOrEmpty(skuProperty))
            {
                lambda.Append(nameof(vinventory.SKU_PROPERTY), skuProperty);
            }
            return lambda;
        }

        /// <summary>
        /// Despite its name, inventoryId is matched against OWNER_ID, and FactoryId against
        /// LOT_ATTR01, on both stock and open-order rows.
        /// </summary>
        public ApiResult<object> GetInvBySkuAndOwner(string inventoryId, string skuId, string skuProperty, string FactoryId)
        {
            var inv = new List<object>();
            // Kept as a query until ToList, so the optional SKU and batch filters are combined
            // with the owner and factory filters.
            var data = _repo.GetQueryableByQuery<vinventory>(x => x.OWNER_ID == inventoryId && x.LOT_ATTR01 == FactoryId).Where(GetLambda(skuId, skuProperty).GetExpression());

            
            var listData = data.ToList();

            // One output row per batch, SKU and owner; the rows for different locations or lots
            // are summed together.
            var invGroup = listData.GroupBy(g => new { g.SKU_PROPERTY, g.SKU_ID, g.OWNER_ID });
            List<string> packIds = listData.Select(s => s.PACK_ID).Distinct().ToList();

            // No stock rows means no pack ids, and the method returns empty data with flag and
            // resultCode left at their defaults.
            if (packIds==null|| packIds.Count<1)
            {
                return new ApiResult<object> { data = inv };
            }

            // Open demand: ORDER_QTY of shipping details with status 10, summed per owner+SKU key.
            // The key has no batch, so each batch of a SKU is reduced by the whole open quantity.
            var detailDatas = _repo.GetByQuery<v_shipping_detail_list>(p => p.OWNER_ID == inventoryId && p.LOT_ATTR01 == FactoryId && p.ORDER_STATUS_SC == 10).GroupBy(g => CommonMethod.GenerateUniqueKey(g.OWNER_ID,g.SKU_ID)).ToDictionary(k => k.Key, v => v.Sum(s => s.ORDER_QTY));

            // Level-1 pack details supply the unit for each pack in the result.
            var packDatas = _repo.GetByQuery<pack_detail>(p => p.PACK_LEVEL == "1" && packIds.Contains(p.PACK_ID));

            foreach (var invItem in invGroup)
            {
                // The unit comes from the first stock row's pack in the group.
                var uom = packDatas.Where(s => s.PACK_ID == invItem.FirstOrDefault()?.PACK_ID).FirstOrDefault().UOM_ID;
                // Zero when the owner+SKU has no open order lines.
                decimal? orderQty = detailDatas.ContainsKey(CommonMethod.GenerateUniqueKey(invItem.Key.OWNER_ID, invItem.Key.SKU_ID)) ? detailDatas[CommonMethod.GenerateUniqueKey(invItem.Key.OWNER_ID, invItem.Key.SKU_ID)] : 0;
                // Example: two rows with available 60 and 40, inventory 70 and 50, hold 20, and
                // open orders 30 give SINGLE_COUNT 70 and PACK_COUNT 100.
                inv.Add(new
                {
                    SKU = invItem.FirstOrDefault()?.SKU_ID,
                    SINGLE_COUNT = invItem.Sum(s => s.AVAILABLE_QTY) - orderQty,
                    PACK_COUNT = invItem.Sum(s => s.INV_QTY) - invItem.Sum(s => s.HOLD_QTY),
                    UNIT = uom,
                    BATCH_NUM = invItem.FirstOrDefault()?.SKU_PROPERTY,
                    FACTORY_TYPE = invItem.FirstOrDefault()?.OWNER_ID
                });
            }
            return new ApiResult<object> { data = inv, resultCode = 0, flag = true };
        }


        /// <summary>
        /// 通过单号号获取单据详情
        /// </summary>
        /// <param name="ShippingOrderIds">出库单主单RID</param>
        /// <returns></returns>
        public List<shipping_order_detail> SearchShippingDetails(List<string> ShippingOrderIds)
        {
            // Returns every detail line of the listed orders; an empty id list returns an empty
            // list.
            var list = _repo.GetByQuery<shipping_order_detail>(x => ShippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).ToList();
            return list;
        }

        /// <summary>
        /// 检查最新的订单
        /// </summary>
        /// <param name="exteralorderIds">外部订单编码</param>
        /// <returns></returns>
        public List<string> SearchShippingLastByOrderDate(string exteralorderIds)
        {
            // No date ordering is applied; the list repeats the given id once per stored order
            // that has it, or is empty when there is none.
            List<string> listOrderIds = _repo.GetByQuery<shipping_order>(x => exteralorderIds == x.EXTERNAL_ORDER_ID).Select(x => x.EXTERNAL_ORDER_ID).ToList();
            return listOrderIds;
        }

        /// <summary>
        /// 通过箱码获取
        /// </summary>
        /// <param name="Lpn_Case_SerialNo">箱码</param>
        /// <param name="Pickid">拣货ID</param>
        /// <param name="SkuId">SKUId</param>
        public List<InvSerialQueryDTO> GetInvSerialQueryList(
            string Lpn_Case_SerialNo,
            string Pickid,
            string SkuId,
            out string BarcodeType)
        {
            // The scanned code is tried as LPN first, then carton number, case id and serial
            // number, always limited to the SKU and status New. The first column that matches wins
            // and sets BarcodeType.
            List<inv_serial> invSerialList = _repo.GetByQuery<inv_serial>(x => x.LPN_ID == Lpn_Case_SerialNo && x.SKU_ID == SkuId && x.SERIAL_STATUS == InvSerialStatus.New).ToList();
            if (invSerialList.Any())
            {
                CheckNormalStatus(invSerialList);
                BarcodeType = ReceivingBarcodeType.LPN_ID.ToString();
                return WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>
                    (invSerialList);
            }
            invSerialList = _repo.GetByQuery<inv_serial>(x => x.CARTON_NUMBER == Lpn_Case_SerialNo && x.SKU_ID == SkuId && x.SERIAL_STATUS == InvSerialStatus.New).ToList();
            if (invSerialList.Any())
            {
                CheckNormalStatus(invSerialList);
                BarcodeType = ReceivingBarcodeType.CARTON_NUMBER.ToString();
                return WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>
                    (invSerialList);
            }
            invSerialList = _repo.GetByQuery<inv_serial>(x => x.CASE_ID == Lpn_Case_SerialNo && x.SKU_ID == SkuId && x.SERIAL_STATUS == InvSerialStatus.New).ToList();
            if (invSerialList.Any())
            {
                CheckNormalStatus(invSerialList);
                BarcodeType = ReceivingBarcodeType.CASE_ID.ToString();
                return WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>
                    (invSerialList);
            }
            invSerialList = _repo.GetByQuery<inv_serial>(x => x.SERIAL_NO == Lpn_Case_SerialNo && x.SKU_ID == SkuId && x.SERIAL_STATUS == InvSerialStatus.New).ToList();
            if (invSerialList.Any())
            {
                CheckNormalStatus(invSerialList);
                BarcodeType = ReceivingBarcodeType.SERIAL_NO.ToString();
                return WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>
                    (invSerialList);
            }
            // Nothing matched in any column: empty type and empty list, with no exception.
            BarcodeType = "";
            return new List<InvSerialQueryDTO>();
        }
        /// <summary>
        /// Throws when any serial is not exactly New; an empty list passes.
        /// </summary>
        public void CheckNormalStatus(List<inv_serial> invserials)
        {
            if (invserials.Any(x => x.SERIAL_STATUS != InvSerialStatus.New))
            {
                throw new BusinessException(C.R("该会员码非正常状态，不允许拣货！"));
            }
        }

        /// <summary>
        /// 通过序列号拣货
        /// </summary>
        /// <param name="SerialNos"></param>
        /// <param name="unity"></param>
        /// <param name="ShippingOrderId"></param>
        /// <param name="PickId"></param>
        /// <param name="RealPickCount"></param>
        /// <returns></returns>
        public string ProcessData(
            List<string> SerialNos,
            IWmsWorkContext unity,
            string ShippingOrderId, string PickId, decimal RealPickCount, bool IsMemberCode)
        {
            // An empty string means the pick succeeded; otherwise it holds the failure message.
            string res = string.Empty;
            // The lock is keyed by pick id and created before the try, so the finally releases it
            // on every path.
            var locks = QuantumLockManagerProxy.GetQuantumLockManager("Pick", PickId);
            try
            {
                var pickdetail = _repo.GetByID<shipping_pick_detail>(PickId);
                List<shipping_pick_detail> pickDetails = new List<shipping_pick_detail> { pickdetail };
                var shippingOrder = _repo.GetByID<shipping_order>(ShippingOrderId);
                // The order line is found by the order id plus the pick detail's ORDER_LINE_ID.
                var orderDetail = _repo.GetByID<shipping_order_detail>(ShippingOrderId, pickdetail.ORDER_LINE_ID);
                // The pick reloads the detail but does not check whether the order was cancelled.
                var option = new ShippingOrderOptions() { IsNotReloadDetail = false, IsNotCheckOrderCancel = true };
                var pickList = new List<shipping_pick_detail>();
                Dictionary<shipping_order_detail, decimal> orderDetailDatas = new Dictionary<shipping_order_detail, decimal>();
                //先锁住整个部分
                locks.SetWhId(CommonMethod.GetWhGid(_unity));
                locks.Lock();
                // The unit-of-work commits below run while this ReadCommitted transaction is open;
                // only s1.Commit finishes the work, and the catch rolls it back.
                using (var s1 = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    List<string> listSqlStr = new List<string>();
                    try
                    {
                        // Member codes first record shipping serial history and tie the serials to
                        // the order; other picks go straight to the processor.
                        if (IsMemberCode) //如果是会员码
                        {
                            if (SerialNos == null)
                            {
                                // Returning here leaves the using block, which disposes the
                                // transaction without committing it.
                                return Quantum.FrameWorkCore.WebUI.C.R("拣货失败,序列号为空");
                            }

                            // Serials are loaded by number alone, with no SKU or status filter;
                            // CheckNormalStatus then rejects any serial that is not New.
                            List<inv_serial> InvSerialList = _repo.GetByQuery<inv_serial>(x => SerialNos.Contains(x.SERIAL_NO)).ToList();
                            if (InvSerialList == null || !InvSerialList.Any())
                            {
                                return Quantum.FrameWorkCore.WebUI.C.R("拣货失败,未查询到序列号信息!");
                            }
                            CheckNormalStatus(InvSerialList);

                            List<ShippingSerialDetailHistoryQueryDTO> ShippingDetailHistoryList = new List<ShippingSerialDetailHistoryQueryDTO>();
                            InvSerialList.ForEach(item =>
                            {
                                ShippingDetailHistoryList.Add(
                                    new ShippingSerialDetailHistoryQueryDTO()
                                    {
                                        SERIAL_GUID = Guid.NewGuid().ToString(),
                                        WH_ID = item.WH_ID,
                                        SHIPPING_ORDER_ID = ShippingOrderId,
                                        ORDER_LINE_ID = InvSerialList.IndexOf(item) + 1,
                                        SERIAL_NO = item.SERIAL_NO,
                                        OWNER_ID = item.OWNER_ID,
                                        SKU_ID = item.SKU_ID,
                                        SKU_NAME = item.SKU_NAME,
                                        CARTON_NUMBER = item.CARTON_NUMBER,
                                        LPN_ID = item.LPN_ID,
                                        CASE_ID = item.CASE_ID,
                                        LOC = item.LOC,
                                        SKU_PROPERTY = item.SKU_PROPERTY,
                                        EXTERNAL_LOT = item.EXTERNAL_LOT,
                                        VENDOR_ID = item.VENDOR_ID,
                                        RECEIPT_ID = item.RECEIPT_ID,
                                        RECEIPT_LINE_ID = Convert.ToDecimal(item.RECEIPT_LINE_ID),
                                        PRODUCE_DATE = item.PRODUCE_DATE,
                                        EXPIRE_DATE = item.EXPIRE_DATE,
                                        LOT = item.LOT,
                                        KEY_LOT = item.KEY_LOT,
                                        LOT_ATTR01 = item.LOT_ATTR01,
                                        LOT_ATTR02 = item.LOT_ATTR02,
                                        LOT_ATTR03 = item.LOT_ATTR03,
                                        LOT_ATTR04 = item.LOT_ATTR04,
                                        LOT_ATTR05 = item.LOT_ATTR05,
                                        LOT_ATTR06 = item.LOT_ATTR06,
                                        LOT_ATTR07 = item.LOT_ATTR07,
                                        LOT_ATTR08 = item.LOT_ATTR08,
                                        LOT_ATTR09 = item.LOT_ATTR09,
                                        LOT_ATTR10 = item.LOT_ATTR10,
                                        LOT_ATTR11 = item.LOT_ATTR11,
                                        LOT_ATTR12 = item.LOT_ATTR12,
                                        LOT_ATTR13 = item.LOT_ATTR13,
                                        LOT_ATTR14 = item.LOT_ATTR14,
                                        LOT_ATTR15 = item.LOT_ATTR15,
                                        SSHD_UDF1 = item.SERIAL_UDF1,
                                        SSHD_UDF2 = item.SERIAL_UDF2,
                                        SSHD_UDF3 = item.SERIAL_UDF3,
                                        SSHD_UDF4 = item.SERIAL_UDF4,
                                        SSHD_UDF5 = item.SERIAL_UDF5,
                                        SSHD_UDF6 = item.SERIAL_UDF6,
                                        SSHD_UDF7 = item.SERIAL_UDF7,
                                        SSHD_UDF8 = item.SERIAL_UDF8,
                                        SSHD_UDF9 = item.SERIAL_UDF9,
                                        SSHD_UDF10 = item.SERIAL_UDF10,
                                        SHIPPING_SERIAL_STATUS = 10,
                                        ORIGINAL_SERIAL_NO = item.SERIAL_NO,
                                        PACK_QTY = item.PACK_QTY,
                                        FROM_SERIAL_NO = item.FROM_SERIAL_NO
                                    }
                                    );
                            });

                            // Mapped to entities so the audit fields can be filled before the
                            // batch insert.
                            var data = WmsAutoMapper.Mapper.Map<List<ShippingSerialDetailHistoryQueryDTO>, List<shipping_serial_detail_history>>
                            (ShippingDetailHistoryList);

                            foreach (shipping_serial_detail_history x in data)
                            {
                                CommonMethod.AutoFillModelData<shipping_serial_detail_history>(x, unity);
                            }

                            //插入出库序列号历史表
                            _repo.BatchInsert<shipping_serial_detail_history>(data.ToArray());

                            // Status 50 marks the serials as taken by this pick's order and line;
                            // the change is written by the commit that follows.
                            InvSerialList.ForEach(f =>
                            {
                                f.SERIAL_STATUS = 50;
                                f.SHIPPING_ORDER_ID = pickdetail.SHIPPING_ORDER_ID;
                                f.ORDER_LINE_ID = pickdetail.ORDER_LINE_ID;
                                CommonMethod.AutoFillModelData<inv_serial>(f, unity);
                            });
                            _unitofWork.Commit(true);
                        }

                        // Clears detail state left in the shared processor by an earlier pick.
                        _pickProc.ResetDetailInfo();

                        var details = new Dictionary<shipping_pick_detail, decimal>();
                        // The actual picked quantity, which may differ from the planned one, is
                        // keyed by its pick detail.
                        details.Add(pickdetail, RealPickCount);

                        // The processor must get its order, detail, pick rows, quantities and
                        // options before ManualExceute, in this order.
                        _pickProc.SetProcessData(shippingOrder, orderDetail, pickDetails, true, false, true, false, true); //修改拣货部分
                        _pickProc.SetPickDetails(details);
                        _pickProc.UpdateWave = false;
                        _pickProc.HasStockup = false;
                        _pickProc.SetOptions(option);
                        _pickProc.IgnoreStatus();
                        _pickProc.ManualExceute(pickDetails, false, null, false);
                        pickList.AddRange(pickDetails);

                        // After execution the processor's Detail is the order line it worked on,
                        // paired with the picked quantity for the status pass below.
                        orderDetailDatas.Add(_pickProc.Detail, RealPickCount);
                        // SQL text from the processor is collected only when it produced some.
                        if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                        {
                            listSqlStr.Add(_pickProc.ExecSqlStr);
                        }

                        _unitofWork.Commit(true);

                        // Second pass per touched order line: status and order totals are
                        // recalculated from a freshly set processor state, committing after each.
                        foreach (var item in orderDetailDatas)
                        {
                            _pickProc.SkipStep = null;
                            _pickProc.SetProcessData(null, item.Key, null, ismulexecSql: false, true); //修改拣货部分
                            _pickProc.AllDetailStatus = null;
                            _pickProc.UpdateOrderStatus2();
                            _pickProc.UpdateOrderInfo(item.Value);
                            _unitofWork.Commit(true);
                        }

                        s1.Commit();
                    }
                    catch (Exception ex)
                    {
                        // On failure the transaction is rolled back and the error text is
                        // returned; if the rollback itself throws, its message is returned
                        // instead.
                        try
                        {
                            s1.Rollback();
                            res = ex.Message;
                        }
                        catch (Exception ex2)
                        {
                            res = ex2.Message;
                        }
                    }
                }

            }
            finally
            {
                // Runs on every exit, including the early returns inside the transaction.
                locks?.Dispose();
            }
            return res;
        }

        #endregion

        #region 入库


        /// <summary>
        /// Must run before ExecuteReceiving; the list is kept as given, and receiving changes its
        /// rows' LOC and RECEIVED_QTY.
        /// </summary>
        public void SetReceivingDatas(List<ReceiptDetailHistoryEditDTO> datas)
        {
            this._receivingDatas = datas;
        }

        private void CheckReceivingDatas()
        {
            // Rules in order: a non-empty list, then every row needs a receipt id, SKU, location
            // and serial number and a quantity above 0. The first broken rule throws.
            if (_receivingDatas == null || !_receivingDatas.Any())
            {
                throw new BusinessException(C.R("收货信息不能为空"));
            }
            if (_receivingDatas.Any(a => string.IsNullOrEmpty(a.RECEIPT_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000157"));
            }
            if (_receivingDatas.Any(a => string.IsNullOrEmpty(a.SKU_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000158"));
            }
            if (_receivingDatas.Any(a => string.IsNullOrEmpty(a.LOC)))
            {
                throw new BusinessException(C.R("收货货位不能为空"));
            }
            if (_receivingDatas.Any(a => string.IsNullOrEmpty(a.SERIAL_NO)))
            {
                throw new BusinessException(C.R("收货序列号不能为空"));
            }
            if (_receivingDatas.Any(a => a.RECEIVED_QTY <= 0))
            {
                throw new BusinessException(C.R("收货数量必须大于0"));
            }
        }
        private void CheckReceivingToLoc()
        {
            // Each distinct location must exist, or the missing names are listed in the exception.
            var locs = _receivingDatas.Select(s => s.LOC).Distinct().ToList();
            var locDatas = _repo.GetByQuery<location>(q => locs.Contains(q.LOC));
            if (locDatas.Count != locs.Count)
            {
                // Missing names are found by an upper-case comparison, so a differently cased
                // location is not reported as missing.
                var nowLocs = locDatas.Select(s => s.LOC.ToUpper()).ToList();
                var notExistsLocList = locs.Where(w => !nowLocs.Contains(w.ToUpper())).ToList();
                throw new BusinessException("货位：" + string.Join(",", notExistsLocList) + ",不存在");
            }
            // Each row's location is rewritten to the stored spelling, for example "a01" becomes
            // "A01"; later steps use that value.
            _receivingDatas.ForEach(f =>
            {
                f.LOC = locDatas.First(f1 => f1.LOC.ToUpper() == f.LOC.ToUpper()).LOC;
            });
        }

        /// <summary>
        /// Validation and location checks run before any query or transaction, so bad input writes
        /// nothing.
        /// </summary>
        public void ExecuteReceiving()
        {
            CheckReceivingDatas();
            CheckReceivingToLoc();

            var receiptIds = _receivingDatas.GroupBy(g => g.RECEIPT_ID).Select(s => s.Key).ToList();

            //查询主单数据
            var receipt = _repo.GetByQuery<receipt>(q => receiptIds.Contains(q.RECEIPT_ID));

            // Details are fetched for every receipt id and SKU in one query, then paired by
            // receipt and SKU in the loop below.
            var receiptDetailSkuIds = _receivingDatas.Select(s => s.SKU_ID).Distinct().ToList();
            //查询入库明细数据
            var conditionParams = new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field="RECEIPT_ID",
                        Method=QueryMethod.In,
                        Value=receiptIds.ToArray()
                    },
                    new ConditionItem()
                    {
                        Field="SKU_ID",
                        Method=QueryMethod.In,
                        Value=receiptDetailSkuIds.ToArray()
                    }
                }
            };
            var receiptDetails = _repo.GetQueryableByQuery<receipt_detail>(q => true).Where(conditionParams).ToList();

            var serialNos = _receivingDatas.Select(s => s.SERIAL_NO).ToList();
            //查询会员码数据
            var serialDatas = _repo.GetByQuery<inv_serial>(q => serialNos.Contains(q.SERIAL_NO) || serialNos.Contains(q.CARTON_NUMBER));
            // Any serial already past New stops the whole receiving before the transaction opens.
            CheckInvSerialStatus(serialDatas);
            // One transaction covers every receipt in the batch, so a failure in any receipt rolls
            // back all of them.
            using (var s1 = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var item in _receivingDatas.GroupBy(g => g.RECEIPT_ID))
                    {
                        // A receipt id with no stored header aborts the batch.
                        if (receipt.FirstOrDefault(w => w.RECEIPT_ID == item.Key) == null)
                        {
                            throw new BusinessException("订单:" + item.Key + "信息不存在或已删除");
                        }
                        foreach (var skuitem in item.GroupBy(g => g.SKU_ID))
                        {
                            // A SKU with no detail line on its receipt is skipped without an
                            // error.
                            var details = receiptDetails.Where(w => w.RECEIPT_ID == item.Key && w.SKU_ID == skuitem.Key).ToList();
                            //执行具体的单条收货信息
                            if (details.Any())
                            {
                                DetailReceiving(details, skuitem.ToList(), serialDatas);
                            }
                        }
                    }
                    //这里提交
                    s1.Commit();
                }
                catch (Exception ex)
                {
                    // A rollback failure is only logged, and the original exception is rethrown to
                    // the caller.
                    try
                    {
                        s1.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }

        #region 通用

        /// <summary>
        /// Returns one page of serials and throws when any of them is past New.
        /// </summary>
        public List<InvSerialQueryDTO> GetInvSerialQuery(SearchParameters searchParameter)
        {
            List<inv_serial> InvSerial = _repo.GetByPage<inv_serial>(searchParameter).ToList();
            CheckInvSerialStatus(InvSerial);
            return WmsAutoMapper.Mapper.Map<List<inv_serial>, List<InvSerialQueryDTO>>
            (InvSerial);
        }
        public void CheckInvSerialStatus(List<inv_serial> InvSerialQueryDTOs)
        {
            // Rejects statuses above New; unlike CheckNormalStatus, statuses at or below New pass.
            if (InvSerialQueryDTOs.Any(x => x.SERIAL_STATUS > InvSerialStatus.New))
            {
                throw new BusinessException(C.R("该会员码不是待收货、正常状态，不允许收货！"));
            }
        }

        #endregion

        /// <summary>
        /// 执行具体的入库入库
        /// </summary>
        /// <param name="details"></param>
        /// <param name="receivingDatas"></param>
        private void DetailReceiving(List<receipt_detail> details, List<ReceiptDetailHistoryEditDTO> receivingDatas,
            List<inv_serial> serialDatas)
        {
            // The caller groups by receipt and SKU, so every detail here shares this receipt id.
            var receiptId = details.First().RECEIPT_ID;
            var lineids = details.Select(s => s.LINE_ID).ToList();
            // Each detail line needs a lot row with its LINE_ID; the First call below throws when
            // one is missing.
            var lotDatas = _repo.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == receiptId && lineids.Contains(q.LINE_ID));
            foreach (var detailitem in details)
            {
                // Quantity still expected on this line; a fully received line is skipped.
                var expectLeftQty = CommonMethod.GetDecReduce(detailitem.EXPECTED_QTY, detailitem.RECEIVED_QTY); //期望数量
                if (expectLeftQty == 0) { continue; }
                List<ReceiptDetailHistoryEditDTO> insertReceivingDatas = new List<ReceiptDetailHistoryEditDTO>();

                // The filter is re-run on each outer pass, so rows used up by an earlier detail
                // line drop out.
                var skuitems = receivingDatas.Where(w => w.RECEIVED_QTY > 0);
                foreach (var skuitem in skuitems)
                {
                    // The copy carries the quantity booked to this line, while the original keeps
                    // the remainder for later lines.
                    var skuitemCopy = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(skuitem);
                    //如果期望数量和收货数量一样
                    //如果收货数量小于期望数量那么就收取收货数量 在clone一个对象 减去对应的数量
                    if (expectLeftQty > skuitem.RECEIVED_QTY)
                    {
                        skuitemCopy.RECEIVED_QTY = skuitem.RECEIVED_QTY;
                        expectLeftQty = CommonMethod.GetDecReduce(expectLeftQty, skuitem.RECEIVED_QTY);
                        skuitem.RECEIVED_QTY = 0;
                    }
                    else
                    {
                        skuitemCopy.RECEIVED_QTY = expectLeftQty;
                        skuitem.RECEIVED_QTY = CommonMethod.GetDecReduce(skuitem.RECEIVED_QTY, expectLeftQty);
                        expectLeftQty = 0;
                    }

                    //响应对象赋值
                    insertReceivingDatas.Add(GenerateRecevingByDetail(detailitem, lotDatas.First(f => f.LINE_ID == detailitem.LINE_ID), skuitemCopy, serialDatas));
                    if (expectLeftQty == 0) { break; }
                }
                // One processor run per detail line, with every piece booked to it.
                _receivingProcessor.SetProcessData(detailitem, null, null, true);
                _receivingProcessor.Exceute(insertReceivingDatas);
            }
        }

        private ReceiptDetailHistoryEditDTO GenerateRecevingByDetail(receipt_detail detail, receipt_detail_lot lotData,
            ReceiptDetailHistoryEditDTO skuItem, List<inv_serial> serialDatas)
        {
            // The base history row is built from the detail line and its lot row.
            var receiving = _inboundfunction.GenerateReceiptDetailHistory(detail, lotData);
            // Every serial matching the scanned code, by serial or carton, takes the row's LPN,
            // location and batch.
            var seriallist = serialDatas.Where(w => w.SERIAL_NO == skuItem.SERIAL_NO || w.CARTON_NUMBER == skuItem.SERIAL_NO).ToList();
            if (seriallist.Any())
            {
                seriallist.ForEach(f =>
                {
                    f.LPN_ID = skuItem.LPN_ID;
                    f.LOC = skuItem.LOC;
                    f.SKU_PROPERTY = skuItem.SKU_PROPERTY;
                });
            }
            // The first matching serial feeds the history row and is tied to this receipt line
            // with status New.
            var serialData = serialDatas.FirstOrDefault(f => f.SERIAL_NO == skuItem.SERIAL_NO || f.CARTON_NUMBER == skuItem.SERIAL_NO);
            if (serialData != null)
            {
                // Extend is applied with the serial first and the scanned row last.
                receiving.Extend(serialData);
                serialData.RECEIPT_ID = detail.RECEIPT_ID;
                serialData.RECEIPT_LINE_ID = detail.LINE_ID;
                serialData.LOT_ATTR01 = receiving.LOT_ATTR01;
                serialData.UPDATED_BY = Utility.GetLoginUser().UserID;
                serialData.UPDATED_DATE = DateTime.Now;
                serialData.SERIAL_STATUS = InvSerialStatus.New; //下个状态正常
                // The update runs inside the caller's receiving transaction.
                _repo.Update(serialData);
            }
            receiving.Extend(skuItem);
            return receiving;
        }

        #endregion
    }
}
