using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.BaseInfo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Concrete;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BaseInfo;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Concrete;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.JsonCommonTool.Model;
using SCM.WMS7.Service.Tools.Operator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
#if CANNOT_COMPILE // nothing calls it; CheckOwnerInv and AddDiscountFeedReceiveDetail are written nowhere
        /// <summary>
        /// 保用费用信息
        /// </summary>
        public CostInfoEditDTO serEquipmentCharge(string Guid, string receivablePayableid, ref string message, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool IsCashChangeToWaitingPay = false)
        {
            var recList = new List<SyncResult>();
            var maid = UserContext.GetUserSessionID();
            IWmsWorkContext wContext = UnityTool.GetUnityContainer(ref wh);
            //通用仓储
            var CostItemRepository = wContext.Resolve<CrudRepositoryBase>();
            //订单仓储
            CrudRepository<shipping_order> repo_shippingorder = wContext.Resolve<CrudRepository<shipping_order>>();
            //拣货明细仓储
            CrudRepository<shipping_pick_detail> repo_pick_detail = wContext.Resolve<CrudRepository<shipping_pick_detail>>();
            //装车明细
            CrudRepository<shipping_equipment_detail> repo_equipment_detail = wContext.Resolve<CrudRepository<shipping_equipment_detail>>();
            //应收应付
            CrudRepository<billing_receivable> repo_receivableMaster = wContext.Resolve<CrudRepository<billing_receivable>>();
            CrudRepository<billing_receivable_detail> repo_receivableDetail = wContext.Resolve<CrudRepository<billing_receivable_detail>>();

            billing_receivable billingreceMode = new billing_receivable();

            BillingService billingService = wContext.Resolve<BillingService>();

            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            UnitOfWork<scmwmsContext> db = wContext.Resolve<UnitOfWork<scmwmsContext>>();

            CostInfoEditDTO costInfoDto = new CostInfoEditDTO();
            BillingChargeParameters parm = new BillingChargeParameters
            {
                IsVoucherPersistence = true,
                IsTakeOne = true
            };
            parm.IsCashChangeToWaitingPay = IsCashChangeToWaitingPay;
            string outbondid = string.Empty;
            decimal cargoQty = 0;
            string undf7 = string.Empty;
            try
            {
                List<shipping_equipment_detail> equipmentDetail = repo_equipment_detail.GetByQuery(s => s.GUID == Guid, true, false);
                if (equipmentDetail != null
                    && equipmentDetail.Count > 0)
                {
                    // Only lines not yet marked IS_BILLING = "Y" are built fresh; if every
                    // matching line is already billed, the else branch reloads the existing
                    // receivable instead of charging again.
                    List<shipping_equipment_detail> equipmentDetailbuild = equipmentDetail.Where(s => s.IS_BILLING != "Y").ToList();
                    if (equipmentDetailbuild != null
                        && equipmentDetailbuild.Count > 0)
                    {
                        // Only the first unbilled line is charged, even if the query returns
                        // several rows for the same GUID.
                        shipping_equipment_detail ed = equipmentDetailbuild[0];
                        #region 检查货主库存量
                        CheckOwnerInv(wContext, ed.SHIPPING_ORDER_ID, ref message);

                        cargoQty = CommonMethod.GetDecValue(ed.TOTAL_PACKAGE);

                        if (ed.EQIPMENT_STATUS == OrderEquipmentStatus.CostCheck.ToString())//已计费
                        {

                            throw new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000295"), ed.EQUIPMENT_NO)));
                        }
                        ShippingOrderEditDTO shippingOrderDto = GetShippingOrder(ed.SHIPPING_ORDER_ID);
                        // Other loaded lines of the same order, excluding this one; only lines
                        // with status 23 or above are kept. Convert.ToInt32 throws on a
                        // non-numeric or null status, and the outer catch turns that into a
                        // business error.
                        List<shipping_equipment_detail> feeuipmentDetail = repo_equipment_detail.GetByQuery(s => s.SHIPPING_ORDER_ID == shippingOrderDto.SHIPPING_ORDER_ID
                                                                                            && s.GUID != Guid, true, false);
                        if (feeuipmentDetail != null
                            && feeuipmentDetail.Count > 0)
                        {
                            feeuipmentDetail = feeuipmentDetail.Where(s => Convert.ToInt32(s.EQIPMENT_STATUS) >= 23).ToList();
                        }
                        #endregion
                        // Billing is allowed when the order is still Allocated, or when at least
                        // one other line of the order has already reached status 23 or above;
                        // otherwise the order status name is reported.
                        if ((feeuipmentDetail == null || feeuipmentDetail.Count == 0)
                            && shippingOrderDto.ORDER_STATUS_SC != OrderStatus.Allocated.ToString())
                        {
                            SysCodeSetting s = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, null);
                            throw new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000296"), s.GetDetailName(shippingOrderDto.ORDER_STATUS_SC))));
                        }

                        outbondid = shippingOrderDto.OUTBOUND_ID;
                        //组装单据
                        RateContractType type = new RateContractType();
                        type.BusinessType = BillBusinessType.Outbound;
                        type.TypeSC = BillObjectType.Owner;
                        type.ObjectId = shippingOrderDto.SKU_OWNER_ID;
                        type.ReceiveType = ReceivableType.Receivable;
                        PriceMethodPara methodPara = new PriceMethodPara();
                        // Charges are priced from the pick list view for this order, restricted to
                        // pick rows whose PICK_UDF3 equals this line's id.
                        methodPara.PrimaryName = "SHIPPING_ORDER_ID";
                        methodPara.PrimaryValue = shippingOrderDto.SHIPPING_ORDER_ID;
                        methodPara.TableName = "v_shipping_pick_list";
                        methodPara.LineFieldName = "PICK_UDF3";
                        methodPara.LineFieldValue = ed.LINE_ID.ToString();
                        methodPara.TypeSC = BillObjectType.Owner;
                        methodPara.ObjectId = shippingOrderDto.OWNER_ID;
                        owner ownerModel = CostItemRepository.GetByID<owner>(methodPara.ObjectId);
                        if (ownerModel != null)
                        {
                            methodPara.ObjectName = ownerModel.OWNER_NAME;
                        }
                        parm.TimePeriod = DateTime.Now;

                        billingService.BuildBillCharge<ShippingOrderEditDTO>(wContext, type, methodPara,
                           shippingOrderDto, shippingOrderDto.EXTERNAL_ORDER_ID, shippingOrderDto.SERVICE_TYPE, parm, wh);

                        //封装返回数据
                        if (!string.IsNullOrEmpty(parm.OutReceivableId)
                             && parm.ReceivableType == ReceivableType.Receivable)
                        {
                            billingreceMode = parm.ReceivableInfo.Receivable;
                            List<billing_receivable_detail> detailList = parm.ReceivableInfo.Details;
                            costInfoDto.COST_INFO_QUERY_LIST = WmsAutoMapper.Mapper.Map<List<billing_receivable_detail>, List<CostInfoQueryDTO>>(detailList);
                            // The receivable's UDF fields tie it back to this line: UDF1 line id,
                            // UDF2 equipment number, UDF3 line GUID, UDF9 charge object, UDF6
                            // caller's receivable/payable id.
                            billingreceMode.RECEIVABLE_UDF1 = ed.LINE_ID.ToString();
                            billingreceMode.RECEIVABLE_UDF2 = ed.EQUIPMENT_NO;
                            billingreceMode.RECEIVABLE_UDF3 = ed.GUID;
                            billingreceMode.RECEIVABLE_UDF9 = type.ObjectId;
                            billingreceMode.RECEIVABLE_UDF6 = receivablePayableid;
                            // A new invoice serial number is drawn from the sequence on every
                            // fresh build, so each build consumes a number.
                            billingreceMode.RECEIVABLE_UDF7 = NextNumGenService.GetInstance().GenNextNumStr("INVOICE_SERIAL_NUMBER", wh);
                            costInfoDto.ReceivableInfo = parm.ReceivableInfo;
                            costInfoDto.RECEIVABLE_PAYABLE_ID = receivablePayableid;

                        }
                        // Write-back happens whenever a receivable id came out, even if the
                        // receivable type was not Receivable, so the line is marked billed and
                        // moved to PartCostCheck and cannot be charged twice through the first
                        // branch.
                        if (!string.IsNullOrEmpty(parm.OutReceivableId))
                        {
                            //回写应收应付ID
                            ed.IS_BILLING = "Y";
                            // UDF1 stores the receivable id that the reload branch later reads;
                            // UDF2 keeps the caller's receivable/payable id.
                            ed.SHIPPING_EQUIPMENT_UDF1 = parm.OutReceivableId;
                            ed.SHIPPING_EQUIPMENT_UDF2 = receivablePayableid;
                            ed.UPDATED_DATE = DateTime.Now;
                            ed.UPDATED_BY = userInfo.UserID;
                            ed.EQIPMENT_STATUS = OrderEquipmentStatus.PartCostCheck.ToString();
                            repo_equipment_detail.Update(ed);
                            undf7 = ed.SHIPPING_EQUIPMENT_UDF7;
                        }
                        this.ShippingOrderOperationNew(shippingOrderDto.SHIPPING_ORDER_ID, "OutboundInfoService_000285", "{1},{2}", string.Format("{0},{1}",
                                "OutboundInfoService_000395",
                                parm.ReceivableType == ReceivableType.Receivable ? "Processor_BillingVoucher_000012" : "Processor_BillingVoucher_000027"), "SHIPPING_ORDER");
                    }
                    else
                    {
                        if (equipmentDetail.Count > 0)
                        {
                            shipping_equipment_detail ed = equipmentDetail[0];
                            #region 检查货主库存量
                            CheckOwnerInv(wContext, ed.SHIPPING_ORDER_ID, ref message);
                            #endregion

                            shipping_order shippingOrderModle = repo_shippingorder.GetByID(ed.SHIPPING_ORDER_ID);
                            // SHIPPING_EQUIPMENT_UDF1 holds the receivable id written back when
                            // the line was first billed; a null result here makes the next line
                            // throw, which surfaces as a wrapped business error.
                            billingreceMode = repo_receivableMaster.GetByID(ed.SHIPPING_EQUIPMENT_UDF1);

                            costInfoDto.RECEIVABLE_PAYABLE_ID = billingreceMode.RECEIVABLE_UDF6;
                            List<billing_receivable_detail> detailList = repo_receivableDetail.GetByQuery(q => q.RECEIVABLE_ID == billingreceMode.RECEIVABLE_ID, true, false);
                            costInfoDto.COST_INFO_QUERY_LIST = WmsAutoMapper.Mapper.Map<List<billing_receivable_detail>, List<CostInfoQueryDTO>>(detailList);
                            cargoQty = CommonMethod.GetDecValue(ed.TOTAL_PACKAGE);
                            outbondid = shippingOrderModle.OUTBOUND_ID;


                            // Only lines in status 20 or 22 get OutReceivableId set from the
                            // stored receivable; any other status leaves it empty, so the check
                            // below throws for an already-billed line in another state.
                            if (new List<string> { "20", "22" }.Contains(ed.EQIPMENT_STATUS))
                            {
                                parm.OutReceivableId = billingreceMode.RECEIVABLE_ID;
                                costInfoDto.ReceivableInfo = new ReceivableInfo { Receivable = billingreceMode, Details = detailList };
                            }
                            undf7 = ed.SHIPPING_EQUIPMENT_UDF7;
                        }
                    }
                    //校验
                    if (string.IsNullOrEmpty(parm.OutReceivableId))
                    {
                        throw new BusinessException(C.R("OutboundInfoService_000298") +
                            string.Format(C.R("OutboundInfoService_000299"), string.Join(",", parm.TransactionIds.ToArray())));
                    }
                    // Assigning to the lambda parameter f does not replace the list element, so a
                    // converted copy from ToConvertValue is discarded unless it returns the same
                    // instance; TAX_CATEGORY_DESCR is set on whichever object f refers to.
                    costInfoDto.COST_INFO_QUERY_LIST.ForEach(f =>
                    {
                        if (f.IS_SYS == "Y")
                        {
                            f = f.ToConvertValue<CostInfoQueryDTO>(true);
                        }
                        if (f.TAX_CATEGORY == "10")
                        {
                            f.TAX_CATEGORY_DESCR = "增值税";
                        }
                    });

                    costInfoDto.ORDER_ID = billingreceMode.BILLING_ORDER_ID;
                    costInfoDto.BILL_ID = billingreceMode.RECEIVABLE_ID;
                    costInfoDto.BILL_TYPE = parm.ReceivableType;
                    costInfoDto.BILL_TYPE_DESCR = parm.ReceivableType == ReceivableType.Receivable ? C.R("应收") : C.R("应付");
                    costInfoDto.PAYMENT_MODE = billingreceMode.PAYMENT_MODE;
                    var d = ConvertValueRegister.ResolveConvertValue<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>().GetConvertDictionary("PayMethod");
                    costInfoDto.PAYMENT_MODE_DESCR = d.ContainsKey(billingreceMode.PAYMENT_MODE) ? d[billingreceMode.PAYMENT_MODE] : billingreceMode.PAYMENT_MODE;
                    costInfoDto.OMS_ID = outbondid;
                    costInfoDto.BILL_TOTAL = billingreceMode.TOTAL_RECEIVABLE_CHARGE.ToString();
                    costInfoDto.COST_QTY = cargoQty.ToString();
                    costInfoDto.CHARGE_OBJECT_ID = billingreceMode.CHARGE_OBJECT_ID;
                    costInfoDto.CHARGE_OBJECT_NAME = billingreceMode.CHARGE_OBJECT_NAME;
                    costInfoDto.BILLING_BUSINESS_TYPE_SC = billingreceMode.BILLING_BUSINESS_TYPE_SC;
                    costInfoDto.GUID = Guid;
                    costInfoDto.BILL_UDF9 = billingreceMode.RECEIVABLE_UDF9;
                    costInfoDto.INVOICE_NUMBER = billingreceMode.INVOICE_NO;
                }

                // Runs even when no equipment row matched the GUID; then COST_INFO_QUERY_LIST is
                // whatever the new DTO holds.
                if (CheckNeedAddDiscount(costInfoDto.COST_INFO_QUERY_LIST, undf7))
                {
                    AddDiscountFeedReceiveDetail(costInfoDto.BILL_ID, costInfoDto.COST_INFO_QUERY_LIST);
                    // Details are reread after the discount row is added, and the bill total is
                    // recomputed as the sum of the detail charges rather than the receivable's
                    // stored total.
                    var detailList = repo_receivableDetail.GetByQuery(q => q.RECEIVABLE_ID == billingreceMode.RECEIVABLE_ID, true, false);
                    costInfoDto.COST_INFO_QUERY_LIST = WmsAutoMapper.Mapper.Map<List<billing_receivable_detail>, List<CostInfoQueryDTO>>(detailList);
                    costInfoDto.BILL_TOTAL = detailList.Sum(c => c.RECEIVABLE_CHARGE).ToString();
                }

                // DISCOUNT_AMOUNT sums price times quantity over rows not flagged as system rows,
                // whether IS_SYS is stored as "Y" or as "是"; for example rows of 10 × 2 and 5 × 1
                // give 25.
                costInfoDto.DISCOUNT_AMOUNT = costInfoDto.COST_INFO_QUERY_LIST.Where(c => c.IS_SYS != "Y" && c.IS_SYS != "是").Sum(c => c.BILLING_PRICE * c.BILLING_QTY).ToString();
            }
            catch (Exception ex)
            {
                // Every failure, including business exceptions thrown above, is rewrapped with a
                // common prefix, so callers see only BusinessException.
                throw new BusinessException(C.R("OutboundInfoService_000300") + ex.Message);
            }

            return costInfoDto;
        }
#endif

        #region 折扣行添加
        /// <summary>The charge type of the discount row (优惠费用), the value initDiscountAmount uses too.</summary>
        private const string chargType = "优惠费用";

        /// <summary>
        /// A discount row is added only when none of type chargType exists yet, the line's UDF7
        /// flag is exactly "Y", and the configured discount value is positive.
        /// </summary>
        private bool CheckNeedAddDiscount(List<CostInfoQueryDTO> list, string udf7)
        {
            var result = false;
            if (list.Any(c => c.CHARGE_TYPE_SC == chargType))
            {
                return result;
            }
            if (string.IsNullOrEmpty(udf7))
            {
                return result;
            }
            if (GetSettingValue() > 0 && udf7 == "Y")
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Reads discount setting SYS-ZC-00010. Blank yields 0, which disables discounts; a
        /// non-numeric value or one above 1 throws. For example "0.1" gives 0.1, and "1.5" throws.
        /// </summary>
        public decimal GetSettingValue()
        {
            string value = CacheSysSetting.GetSettingValue(_unity, "SYS-ZC-00010", null, false);

            decimal decValue = new decimal();
            // value.Trim() throws if the cache returns null rather than an empty string.
            if (!string.IsNullOrEmpty(value.Trim()))
            {
                if (!decimal.TryParse(value, out decValue))
                {
                    throw new BusinessException("系统设置SYS-ZC-00010折扣值维护有误");
                }

                if (decValue > 1)
                {
                    throw new BusinessException("系统设置SYS-ZC-00010折扣值维护有误");
                }
            }

            return decValue;
        }

        /// <summary>
        /// Sets discount flags from UDF7: empty means amount "0"; "Y" with an existing priced
        /// discount row uses its price times quantity and marks it contained, otherwise asks for
        /// calculation; any other value leaves both flags false.
        /// </summary>
        private void initDiscountAmount(CostInfoEditDTO costDto, string udf7)
        {
            costDto.IS_NEED_CALCULATE_DISCOUNT = false;
            costDto.IS_CONTAIN_DISCOUNT = false;
            string chargType = "优惠费用";
            if (string.IsNullOrEmpty(udf7))
            {
                costDto.DISCOUNT_AMOUNT = "0";
                return;
            }
            var disdto = costDto.COST_INFO_QUERY_LIST.FirstOrDefault(c => c.CHARGE_TYPE_SC == chargType);
            if (udf7 == "Y")
            {
                if (disdto != null && disdto.BILLING_PRICE != null)
                {
                    costDto.DISCOUNT_AMOUNT = (disdto.BILLING_PRICE * disdto.BILLING_QTY).ToString();
                    costDto.IS_CONTAIN_DISCOUNT = true;
                }
                else
                {
                    costDto.IS_NEED_CALCULATE_DISCOUNT = true;
                }
            }
        }
        #endregion
    }
}
