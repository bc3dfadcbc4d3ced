using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Options;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ThreeCarrierInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        #region 不接货，抬出仓
#if CANNOT_COMPILE // never called; it runs GetInvList, left out below
        public void UnHoldProductInvtransfer(string lots)
        {
            List<InvTransferDataQueryDTO> invList = GetInvList(lots);

            // Every selected lot needs a receipt date, and none may be later than today. Any
            // failure aborts the whole batch before anything is saved.
            if (invList.Any(a => !a.RECEIPT_DATE.HasValue))
            {
                throw new Exception("收货日期不能为空");
            }

            if (!_invInfoService.GetReceiptDate(invList))
            {
                throw new Exception("收货日期不能大于当前日期");
            }

            List<InvTransferDetailEditDTO> invTransferDetailEdits = new List<InvTransferDetailEditDTO>();
            int Line_Id = 1;
            foreach (var item in invList)
            {
                var invTransferDetail = new InvTransferDetailEditDTO();
                invTransferDetail = CommonMethod.MapDataEX(item, invTransferDetail, "FROM_");
                invTransferDetail = CommonMethod.MapDataEX(item, invTransferDetail, "TO_");
                invTransferDetail.TO_SKU_PROPERTY = "OK";
                // The whole available quantity is moved, and the target property is set to "OK",
                // which replaces the "YQ-QC" property the query selects.
                invTransferDetail.TRANSFER_QTY = item.AVAILABLE_QTY;
                if (string.IsNullOrEmpty(invTransferDetail.FROM_LOC) || string.IsNullOrEmpty(invTransferDetail.TO_LOC))
                {
                    throw new Exception("库存批次" + invTransferDetail.FROM_LOT + "来源或目的货位为空不能保存");
                }

                if (!string.IsNullOrEmpty(invTransferDetail.FROM_LPN_ID) && string.IsNullOrEmpty(invTransferDetail.TO_LPN_ID))
                {
                    throw new Exception("库存批次" + invTransferDetail.FROM_LOT + "目的托盘号为空不能保存");
                }
                if (!string.IsNullOrEmpty(invTransferDetail.FROM_CASE_ID) && string.IsNullOrEmpty(invTransferDetail.TO_CASE_ID))
                {
                    throw new Exception("库存批次" + invTransferDetail.FROM_LOT + "目的箱号为空不能保存");
                }

                invTransferDetail.LINE_ID = Line_Id;
                Line_Id++;

                invTransferDetail = invTransferDetail.ToConvertValue(false, 5);
                // TO_LOC is forced to the staging spot after the conversion call, so the
                // conversion cannot overwrite it. The empty-location check above therefore tested
                // the mapped TO_LOC, not this value.
                invTransferDetail.TO_LOC = "DSTAGE";
                invTransferDetail.TRD_REMARK = invList.FirstOrDefault(p => p.GUID == item.GUID).LPN_REMARK;
                invTransferDetailEdits.Add(invTransferDetail);
            }
            // This guard is reached only when the query returned no stock, because every row that
            // enters the loop either is added or throws.
            if (!invTransferDetailEdits.Any())
            {
                throw new Exception("没有符合转移条件的库存");
            }
            var invModelDto = new InvTransferEditDTO();
            // The owner is taken from the first line. A batch of lots from different owners still
            // goes into one transfer under that owner.
            invModelDto.OWNER_ID = invTransferDetailEdits.First().OWNER_ID;
            invModelDto.InvTransferDetails = invTransferDetailEdits;
            InvTransferOptions options = new InvTransferOptions() { IsAllocation = true, IsCheckInv = false, IsAllowedPart = true };
            var result = _invInfoService.SaveInvTransferOrder(_unity, invModelDto, options);
            if (result.EXEC_RESULT == "N")
            {
                throw new Exception(result.ERROR_MSG);
            }
            LogEx.LogInfo("转移结果:" + JsonConvert.SerializeObject(result));
            // The transfer save runs with allocation on, so it creates pick details for this
            // TRANSFER_ID. The follow-up move reads those details, which makes the order of these
            // two calls matter.
            GenralInvMoveOrderByInvtransferPickDetail(invModelDto);
        }
#endif

        /// <summary>
        /// 根据转移下架结果执行库存移动
        /// </summary>
        /// <param name="InvModelDto"></param>
        private void GenralInvMoveOrderByInvtransferPickDetail(InvTransferEditDTO InvModelDto)
        {
            var pickList = _repo.GetByQuery<inv_transfer_pick_detail>(n => n.TRANSFER_ID == InvModelDto.TRANSFER_ID, true, true);
            if (pickList != null && pickList.Count > 0)
            {
                InvMoveDTO InvMoveInfo = new InvMoveDTO();
                InvMoveInfo.ownerid = InvModelDto.OWNER_ID;
                InvMoveInfo.moveTypeSc = "Normal";
                InvMoveInfo.invmovedetailList = new List<InvMoveDetailsDTO>();

                // Each pick detail is moved back from the transfer's target location (TO_LOC) to
                // its picked LOC, keeping the target case and pallet ids.
                pickList.ForEach(d =>
                {
                    InvMoveDetailsDTO InvMoveDetail = new InvMoveDetailsDTO();

                    InvMoveDetail.ownerid = d.OWNER_ID;
                    InvMoveDetail.skuid = d.SKU_ID;
                    InvMoveDetail.lots = new List<string>() { d.TO_LOT };
                    InvMoveDetail.fromloc = d.TO_LOC;
                    InvMoveDetail.fromlpnid = d.LPN_ID;
                    InvMoveDetail.fromcaseid = d.TO_CASE_ID;
                    InvMoveDetail.toloc = d.LOC;
                    InvMoveDetail.tocaseid = d.TO_CASE_ID;
                    InvMoveDetail.tolpnid = d.TO_LPN_ID;
                    // A pick detail with a null TRANSFER_QTY throws here.
                    InvMoveDetail.qty = d.TRANSFER_QTY.Value;
                    InvMoveInfo.invmovedetailList.Add(InvMoveDetail);
                    LogEx.LogInfo("移动明细:" + JsonConvert.SerializeObject(InvMoveDetail));
                }
                );

                // The move result is only logged. A failed move does not raise an error and does
                // not undo the transfer that was already saved.
                var res = _invInfoService.MoveListForRF(InvMoveInfo, _unity, _whModel, "N", "N", false);
                LogEx.LogInfo("移动结果:" + JsonConvert.SerializeObject(res));
            }
        }

#if CANNOT_COMPILE // called only by the uncalled UnHoldProductInvtransfer; a GetInvTransferQuery(SearchParameters) form (without a transfer id) is written nowhere in the tree
        /// <summary>
        /// 获取库存信息
        /// </summary>
        /// <param name="lots"></param>
        /// <returns></returns>
        private List<InvTransferDataQueryDTO> GetInvList(string lots)
        {
            var root = new SearchParameters();
            // The lots are a comma-separated list; a single value without commas becomes a
            // one-item list. The query returns only stock with a positive on-hand and available
            // quantity whose property is "YQ-QC".
            List<string> lotList = lots.Contains(",") ? lots.Split(',').ToList() : new List<string>() { lots };

            root.QueryModel.Items.Add(new ConditionItem
            {
                Field = "INV_QTY",
                Method = QueryMethod.GreaterThan,
                Value = 0
            });

            root.QueryModel.Items.Add(new ConditionItem
            {
                Field = "AVAILABLE_QTY",
                Method = QueryMethod.GreaterThan,
                Value = 0
            });

            root.QueryModel.Items.Add(new ConditionItem
            {
                Field = "LOT",
                Method = QueryMethod.Contains,
                Value = lotList
            });

            root.QueryModel.Items.Add(new ConditionItem
            {
                Field = "SKU_PROPERTY",
                Method = QueryMethod.Equal,
                Value = "YQ-QC"
            });

            var result = GetInvTransferQuery(root);

            return result;
        }
#endif
        #endregion

        /// <summary>
        /// 生成拣货数据
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> picks, decimal pickQty)
        {

            var resList = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var item in picks)
            {
                if (!(item.ALLOCATED_QTY <= 0))
                {
                    //如果拣货数量大于出库数量,那么出库数量肯定全部被该批次的库存拣货
                    decimal pickReqQty = Math.Min(pickQty, item.ALLOCATED_QTY.GetValueOrDefault());
                    resList.Add(item, pickReqQty);
                    //执行减少数量
                    pickQty = CommonMethod.GetDecReduce(pickQty, pickReqQty);
                    if (pickQty <= 0)
                    {
                        break;
                    }
                }
            }
            return resList;
        }
        /// <summary>
        /// 检查拣货数量
        /// </summary>
        /// <param name="waitPickQty"></param>
        /// <param name="pickQty"></param>
        private void CheckPickQty(decimal waitPickQty, decimal pickQty)
        {
            // Picking more than is waiting is rejected; picking exactly the waiting quantity is
            // allowed.
            if (pickQty > waitPickQty)
            {
                throw new Exception(string.Format("拣货数量{0}大于待拣货数量{1},请检查!", pickQty, waitPickQty));
            }
        }

        /// <summary>
        ///  快递状态
        /// </summary>
        public static Dictionary<string, string> WaybillNoStatus
        {
            // A new dictionary is built on every read, so callers can change it freely. The
            // one-digit keys are the main states, and the longer keys are sub-states listed under
            // them.
            get
            {
                return new Dictionary<string, string>()
                {
                    { "0","在途"},
                    {"1001","到达派件城市"},
                    {"1002","干线"},
                    {"1003","转递"},
                    {"1","揽收"},
                    { "101","已下单"},
                    { "102","待揽收"},
                    {"103","已揽收"},
                    {"2","疑难"},
                    { "201","超时未签收"},
                    { "202","超时未更新"},
                    {"203","拒收"},
                    {"204","派件异常"},
                    {"205","柜或驿站超时未取"},
                    {"206","无法联系"},
                    {"207","超区"},
                    {"208","滞留"},
                    {"209","破损"},
                    {"210","销单"},
                    {"3","签收"},
                    { "301","本人签收"},
                    { "302","派件异常后签收"},
                    { "303","代签"},
                    { "304","投柜或站签收"},
                    {"4","退签"},
                    {"401","已销单"},
                    {"5","派件"},
                    { "501","投柜或驿站"},
                    { "6","退回"},
                    {"7","转投"},
                    { "8","清关"},
                    {"10","待清关" },
                    {"11","清关中" },
                    {"12","已清关" },
                    {"13","清关异常" },
                    { "14","拒签"}
                };
            }
        }

        /// <summary>
        /// 保存客户账单,根据是否待对账来判断 新增或修改
        /// </summary>
        /// <param name="billCharge"></param>
        /// <param name="paymentid"></param>
        /// <param name="IsAutoAuditCredence">是否自动审核凭证</param>
        /// <returns></returns>
        public string SaveBillingPayable(BillingCharge billCharge, string paymentid, bool IsAutoAuditCredence = false)
        {
            var nowUser = _unity.Resolve<WHConfigQueryDTO>();
            string whId = CommonMethod.GetWhGid(nowUser);
            var _dal = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _nextSer = _unity.Resolve<NextNumGenService>();
            var _biling = _unity.Resolve<BillingService>();
            var _repo = _unity.Resolve<CrudRepositoryBase>();

            var _payable = new PayableInfo();
            bool IsEdit = false;


            #region 初始化 payable

            var model = new billing_payable();

            Mapper.Map(billCharge, model);
            //赋值
            model.PAYABLE_ID = _nextSer.GenNextNumStr("BILLING_PAYABLE", nowUser);
            model.INVOICE_TYPE = "10";
            //绑定初始状态
            model.STATUS = (decimal)(CommonStatus.New);
            model.PAYMENT_MODE = paymentid;
            model.WH_ID = whId;
            model.IS_EDI_SYNC_OMS = "N";
            model.TOTAL_CONTRACT_CHARGE = billCharge.TOTAL_CHARGE;
            model.TOTAL_RPAYABLE_CHARGE = billCharge.TOTAL_CHARGE;
            // An unset CONTRAST_DATE (DateTime.MinValue) falls back to the current time.
            if (billCharge.CONTRAST_DATE != DateTime.MinValue)
            {
                model.PAYABLE_DATE = billCharge.CONTRAST_DATE;
            }
            else
            {
                model.PAYABLE_DATE = DateTime.Now;
            }



            #region 初始化billing_payable_Detail
            _payable.Details = new List<billing_payable_detail>();

            if (billCharge.BillingChargeLines != null && billCharge.BillingChargeLines.Any())
            {
                decimal index = 1;
                foreach (var item in billCharge.BillingChargeLines)
                {
                    var _item = new billing_payable_detail();
                    Mapper.Map(item, _item);
                    _item.WH_ID = whId;
                    _item.PAYABLE_ID = model.PAYABLE_ID;
                    _item.LINE_ID = index;
                    _item.CONTRACT_PRICE = _item.BILLING_PRICE;
                    _item.PAYABLE_STATUS_SC = CommonStatus.New.ToString();
                    _item.ORIGINAL_BILLING_QTY = _item.BILLING_QTY ?? 0;
                    _item.CONTRACT_CHARGE = item.CHARGE;
                    _item.PAYABLE_CHARGE = item.CHARGE;
                    _item.ORIGINAL_CHARGE = item.ORIGINAL_CHARGE;
                    _item.IS_SYS = "Y";
                    _item.TIME_PERIOD = item.TIME_PERIOD;
                    //税收
                    _item.TAX_RATE = item.TAX_RATE;
                    _item.TAX_CHARGE = item.TAX_CHARGE;
                    _item.TAX_CATEGORY = item.TAX_CATEGORY;
                    _payable.Details.Add(_item);
                    index++;

                }

                #region 总计
                // The totals are computed only when there are charge lines. With no lines, these
                // fields keep whatever the mapping from billCharge put there.
                model.TOTAL_ORIGINAL_BILLING_QTY = billCharge.BillingChargeLines.Sum(n => n.BILLING_QTY);
                model.TOTAL_BILLING_QTY = model.TOTAL_ORIGINAL_BILLING_QTY;
                model.TOTAL_ORIGINAL_CHARGE = billCharge.BillingChargeLines.Sum(s => s.ORIGINAL_CHARGE);
                model.TOTAL_TAX_CHARGE = billCharge.BillingChargeLines.Sum(s => s.TAX_CHARGE);
                #endregion
            }

            _payable.Payable = model;
            #endregion  billing_payable_Detail
            #endregion

            #region 不是修改才需要初始化billing_invoice_status 修改需要时候看审核通过了
            if (!IsEdit)
            {
                var user = UserContext.GetLoginUser();

                Dictionary<string, string> dc = new ConvertSysCode().GetConvertDictionary("BillingInvoiceStatus");
                List<string> acremenEnum = new List<string>() { "10", "20", "40", "150" };
                _payable.Status = new List<billing_invoice_status>();
                foreach (var item in dc)
                {
                    // Status 15 is always left out. When the payment mode is "30", only statuses
                    // 10, 20, 40 and 150 get a row, and for any other payment mode every remaining
                    // code gets one. SEQ_NO reuses the code, so the trail sorts by its numeric
                    // value, and int.Parse throws if a key in the code table is not numeric.
                    if (item.Key != "15" && ((paymentid == "30" && acremenEnum.Contains(item.Key)) || paymentid != "30"))
                    {
                        var _status = new billing_invoice_status();
                        _status.GUID = Guid.NewGuid().ToString("N");
                        _status.WH_ID = whId;
                        _status.INVOICE_TYPE = InvoiceType.Payable;
                        _status.INVOICE_ID = model.PAYABLE_ID;
                        _status.STATUS = int.Parse(item.Key);
                        _status.STATUS_NAME = item.Value;
                        _status.SEQ_NO = int.Parse(item.Key);
                        // Only status 10, the starting step, is stamped with the current user and
                        // time. The other rows are left open for later steps.
                        if (_status.STATUS == 10)
                        {
                            _status.EXECUTE_BY = user.UserID;
                            _status.EXECUTE_DATE = DateTime.Now;
                        }
                        _payable.Status.Add(_status);
                    }
                }
            }
            #endregion

            #region 在这里使用 AutoFillModelData 方法是为了对营运应付以及子表进行 在表头插入审计人员信息
            // The audit fields must be filled before the entities are added to the context, so
            // they are included in the insert.
            AutoFillModelData(_payable.Payable);


            foreach (var item in _payable.Details)
            {
                AutoFillModelData(item);
            }

            if (!IsEdit)
            {
                foreach (var item in _payable.Status)
                {
                    AutoFillModelData(item);
                }
                _dal.DataContext.billing_payable.Add(_payable.Payable);
                _dal.DataContext.billing_payable_detail.AddRange(_payable.Details);
                _dal.DataContext.billing_invoice_status.AddRange(_payable.Status);
            }
            else
            {
                _repo.Update(_payable.Payable);
                //原来的会持续加上去当前计费对应单据还可以进行页面修改无需删除
                _dal.DataContext.billing_payable_detail.AddRange(_payable.Details);
            }
            #endregion
            //记录操作日志
            _biling.BillingOperation(model.PAYABLE_ID, OperationType.PAYABLE, C.R("VAS_000002"), C.R("TradePartner_000004"), C.R("BillingService_000132"), false, _unity);

            // The payable must be committed before auto-confirmation, because Confirm works on the
            // saved row that is reloaded below. A failed confirmation is logged as an operation
            // and swallowed, so the payable stays saved as New and its id is still returned.
            _dal.Commit();

            if (IsAutoAuditCredence)
            {
                var payableSer = new PayableService(_unity);
                try
                {
                    _repo.Reload(model);
                    payableSer.Init(model);
                    payableSer.Confirm();
                }
                catch (Exception e)
                {
                    LogEx.LogInfo(C.R("BillingService_000133:") + e.Message);
                    _biling.BillingOperation(model.PAYABLE_ID, OperationType.PAYABLE, C.R("VAS_000276"), C.R("TradePartner_000004"), string.Format(C.R("BillingService_000134"), e.Message), true, _unity);
                }
                // This entry is written even when Confirm threw just above.
                _biling.BillingOperation(model.PAYABLE_ID, OperationType.PAYABLE, C.R("VAS_000002"), C.R("TradePartner_000004"), C.R("BillingService_000135"), true, _unity);

            }
            return model.PAYABLE_ID;
        }
        /// <summary>
        /// 获取电子面单
        /// </summary>
        /// <param name="threeCarrierInterfaceDTO"></param>
        public CarrierInterfaceResponse GetWayBill(ThreeCarrierInterfaceDTO threeCarrierInterfaceDTO)
        { 
            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            cacheShippingOrderRelatedData.Register(threeCarrierInterfaceDTO.SHIPPING_ORDER_ID);
            //拿到出库单自定义信息Udf
            shipping_udf shippingUdf = cacheShippingOrderRelatedData.GetUdf();
            shipping_trade_partner tradePartner = cacheShippingOrderRelatedData.GetParter();
            shipping_order shippingOrder = cacheShippingOrderRelatedData.GetOrder();
            MultiPlatformEditDTO multiPlatformEditDTO = threeCarrierInterfaceDTO.MultiPlatformEditDto;

            //根据承运商Id拿到承运商
            var carrier = _repo.Get<carrier>(p => p.CARRIER_ID == tradePartner.CARRIER_ID);

            // An express interface set on the multi-platform data takes precedence over the
            // carrier's default interface.
            string carrierInterfaceId = !string.IsNullOrEmpty(multiPlatformEditDTO?.EXPRESS_INTERFACE) ? multiPlatformEditDTO?.EXPRESS_INTERFACE : carrier.CARRIER_INTERFACE_ID;

            //根据接口Id拿到承运商接口表信息
            var carrierInterface = _repo.Get<carrier_interface>(p => p.CARRIER_INTERFACE_ID == carrierInterfaceId); 
            //  wms返回运单
            if (!string.IsNullOrEmpty(shippingUdf?.SO_UDF26))
            {
                var shippingPackings = _repo.GetByQuery<shipping_packing_detail>(p => p.SHIPPING_ORDER_ID == threeCarrierInterfaceDTO.SHIPPING_ORDER_ID && !string.IsNullOrEmpty(p.WAYBILL_NO), true);
                int count = shippingPackings == null || !shippingPackings.Any() ? 1 : shippingPackings.Count;
                CarrierInterfaceResponse carrierInterfaceResponse = new CarrierInterfaceResponse();
                // The count is the number of existing packing rows that already carry a waybill,
                // but at least 1, and the label uses count + 1. With no such rows the sequence is
                // therefore 2, and with three rows it is 4. The second number is the order total
                // quantity rounded up, so 7.2 becomes 8.
                string waybillResult = string.Format("{0}-{1}-{2}-,{3}", shippingUdf?.SO_UDF26, count + 1, Math.Ceiling(shippingOrder.TOTAL_ORDER_QTY.GetValueOrDefault()), carrierInterface.PRINT_REPORT_ID);
                carrierInterfaceResponse.WayBillResult = new Result<string>() { flag = true, data = waybillResult };
                carrierInterfaceResponse.WayBill = waybillResult;
                carrierInterfaceResponse.CarrierInterfaceId = carrierInterfaceId;
                carrierInterfaceResponse.UdfSetingDto = new UDFSettingDTO();
                var shippingPacking = shippingPackings != null ? shippingPackings.FirstOrDefault() : null;
                carrierInterfaceResponse.UdfSetingDto.UDF1 = shippingPacking?.SPD_UDF1;
                carrierInterfaceResponse.UdfSetingDto.UDF2 = shippingPacking?.SPD_UDF2;
                carrierInterfaceResponse.UdfSetingDto.UDF3 = shippingPacking?.SPD_UDF3;
                carrierInterfaceResponse.UdfSetingDto.UDF6 = shippingPacking?.SPD_UDF6;
                carrierInterfaceResponse.UdfSetingDto.UDF7 = shippingPacking?.SPD_UDF7;
                carrierInterfaceResponse.TheMultiPlatform = multiPlatformEditDTO;
                RecordWayBillInfo(carrierInterfaceResponse, threeCarrierInterfaceDTO);
                return carrierInterfaceResponse;
            }
            else
            {
                //获取指定承运商接口处理类
                CarrierApi_JDYCCPXS api = _unity.Resolve<CarrierApi_JDYCCPXS>();
                api.Init(carrierInterfaceId, threeCarrierInterfaceDTO);
                api.SetMultiPlatform(multiPlatformEditDTO);
                //1.初始化返回结果
                CarrierInterfaceResponse carrierInterfaceResponse = new CarrierInterfaceResponse
                {
                    //2.默认取出库单自定义字段中的运单号
                    WayBill = shippingUdf?.SO_UDF25,
                    WayBillResult = new Result<string>() { flag = true }
                };
                carrierInterfaceResponse.CarrierInterfaceId = carrierInterfaceId;
                api.SetCarrierInterfaceResponse(carrierInterfaceResponse);
                //3.判断是否需要由WMS产生运单号返回给承运商
                api.CheckExist();
                //4.初始化字典可替换参数
                api.InitReplaceObjs();
                //5.开始构建方法参数
                api.BuildArgs();
                //6.调用承运商接口，获取运单号
                api.Print();
                carrierInterfaceResponse.TheMultiPlatform = multiPlatformEditDTO;
                //重写产生的运单号
                string weyBill = carrierInterfaceResponse.UdfSetingDto.UDF7;
                // This rewrite turns the carrier's raw number into "number-1-total-", for example
                // "ABC-1-8-" when the total is 7.2. The first label is always numbered 1, and the
                // raw number is then stored in SO_UDF26. A later call for the same order takes the
                // branch above, so it continues from the stored number instead of calling the
                // carrier again.
                string waybillReplace = string.Format("{0}-{1}-{2}-", weyBill, 1, Math.Ceiling(shippingOrder.TOTAL_ORDER_QTY.GetValueOrDefault()));
                carrierInterfaceResponse.WayBill = carrierInterfaceResponse.WayBill.Replace(weyBill, waybillReplace);
                carrierInterfaceResponse.WayBillResult.data = carrierInterfaceResponse.WayBillResult.data.Replace(weyBill, waybillReplace);
                RecordWayBillInfo(carrierInterfaceResponse, threeCarrierInterfaceDTO);
                _baseInfoService = _unity.Resolve<BaseInfoService>();
                _baseInfoService.UpdateShippingUdf(new List<UpdateUdfDTO>() { new UpdateUdfDTO() { OrderId = threeCarrierInterfaceDTO.SHIPPING_ORDER_ID, UDF26 = weyBill } }, true);
                return carrierInterfaceResponse;
            }
        }
        private void RecordWayBillInfo(CarrierInterfaceResponse carrierInterfaceResponse, ThreeCarrierInterfaceDTO threeCarrierInterfaceDTO)
        {
            // A null response is skipped without logging or recording anything.
            if (carrierInterfaceResponse == null)
            {
                return;
            }
            LogEx.LogInfo("订单[" + threeCarrierInterfaceDTO?.SHIPPING_ORDER_ID + "]" + "获取电子面单结果" + JsonConvert.SerializeObject(carrierInterfaceResponse));
            LogEx.LogInfo("订单[" + threeCarrierInterfaceDTO?.SHIPPING_ORDER_ID + "]" + "箱号[" + threeCarrierInterfaceDTO?.CARTON_NO + "]" + "记录打印记录开始");
            threeCarrierInterfaceService.SetParam(threeCarrierInterfaceDTO);

            threeCarrierInterfaceService.ProcessWayBillInfo(carrierInterfaceResponse, null);
            LogEx.LogInfo("订单[" + threeCarrierInterfaceDTO?.SHIPPING_ORDER_ID + "]" + "箱号[" + threeCarrierInterfaceDTO?.CARTON_NO + "]" + "记录打印记录结束");
        }

        public List<shipping_stockup_detail> GetShippingStocpUPDetailByWaveID(string WaveID, string Loc)
        {
            // Only stock-up lines in the Assigned or Picking state are returned.
            return _repo.GetByQuery<shipping_stockup_detail>(p => p.LOC == Loc && p.WAVE_ID == WaveID && new int[] { (int)ShippingStockupStatus.Assigned, (int)ShippingStockupStatus.Picking }.Contains(p.STOCKUP_STATUS_SC), true, true);
        }
    }
}
