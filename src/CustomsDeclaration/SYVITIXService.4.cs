/*
 * Serves warehouse and billing operations: it reads shipping, inventory, SKU and billing-statement
 * data through the repository, then either returns projections or builds DTOs and entities and
 * saves them. Collaborator services are resolved from the work context at call time and given the
 * DTOs built here. Billing pay statements pass through a sequence kept in their user-defined
 * fields: InvoiceInputView checks them and SaveInvoiceInput fills them, PaymentProcess checks the
 * filled values, and PayApplication marks the statements as applied. Most write methods end with a
 * commit, but SaveBillingPayableDetail and SaveSkuReplenishment do not commit themselves, so their
 * changes rely on a later commit.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Services.Database;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Dto;
using Quantum.FrameWorkCore.BaseClass.Service.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Attribute;
using Quantum.FrameWorkCore.CommonModels.WmsModels;
using Quantum.FrameWorkCore.CommonServices;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Extend;
using SCM.Contract.Cloud;
using SCM.Contract.Configration;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Dis;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Qurey;
using SCM.WMS7.DTO.SearchParameters;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Async;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CommonBase;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.FileProcess;
using SCM.WMS7.Service.Common.FileProcess.Interface;
using SCM.WMS7.Service.Common.FileProcess.SqlParse;
using SCM.WMS7.Service.Common.Grpc;
using SCM.WMS7.Service.Common.Platform;
using SCM.WMS7.Service.Common.ValidateRule;
using SCM.WMS7.Service.Common.WaveRule;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebBff;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class SYVITIXService : BaseService, ICBDService, IAppService
    {
        /// <summary>
        /// Work context used to resolve services on demand and to supply the logged-in user.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Repository used for every read here and for the updates made to billing statements.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;

        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        /// <summary>
        /// Read on each access from the work context; PutawayConfirmInvHold stamps its user ID as
        /// the hold author.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => _unity.LoginUser;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitofWorkWrap;
        /// <summary>
        /// Returns distinct customer location rows for shipping lines that are stocked up but not
        /// yet fully allocated, picked or shipped, optionally narrowed to one wave and to orders
        /// that pass a SKU filter.
        /// </summary>
        public List<object> GetCustomerCityAndCounties(string waveTemplateName, SearchParameters searchParam, QueryModel skuFilterQueryModel)
        {
            // Only partially or fully stocked-up lines qualify; orders already shipped, allocated,
            // picked, closed or cancelled are excluded below.
            var stockupStatus = new List<int> { OrderStockupStatus.PartStockup, OrderStockupStatus.Stockup };
            var validOrderStatus = new List<int> { OrderStatus.Shipped, OrderStatus.Allocated, OrderStatus.Picked, CommonStatus.Closed, CommonStatus.Cancelled };

            // Must run before the Where below because it appends the wave condition to
            // searchParam.QueryModel; it changes the caller's object, so calling again with the
            // same searchParam appends a second equal condition.
            FullWaveIdQuery(waveTemplateName, searchParam);
            //Order ID
            var shippingLists = _repo.GetQueryableByQuery<v_shipping_list>(p => stockupStatus.Contains(p.STOCKUP_STATUS_SC) && !validOrderStatus.Contains(p.ORDER_STATUS_SC) && p.TOTAL_STOCKUP_QTY > p.TOTAL_ALLOCATED_QTY + p.TOTAL_PICKED_QTY + p.TOTAL_SHIPPED_QTY).Where(searchParam.QueryModel, "").ToList();

            // With no SKU filter, or no matching lines, the list is used unfiltered; otherwise
            // lines whose order ID FilterOrderIds does not return are removed.
            if (skuFilterQueryModel != null && shippingLists != null && shippingLists.Any())
            {
                var orderIds = shippingLists.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                List<string> newOrderIds = FilterOrderIds(orderIds, skuFilterQueryModel);
                shippingLists = shippingLists.Where(p => newOrderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            }

            // Anonymous types compare by all their properties, so Distinct removes rows only when
            // city, county, customer ID, name and SO_UDF20 all match.
            var queryResult = shippingLists.Select(p => new { p.CUSTOMER_CITY, p.CUSTOMER_COUNTY, p.CUSTOMER_ID, p.CUSTOMER_NAME, p.SO_UDF20 }).Distinct().Cast<object>().ToList();

            return queryResult;
        }

        /// <summary>
        /// Adds an equality condition on WAVE_ID for the given name; a null or empty name leaves
        /// the query model unchanged.
        /// </summary>
        private void FullWaveIdQuery(string waveTemplateName, SearchParameters searchParam)
        {
            if (string.IsNullOrEmpty(waveTemplateName)) return;

            searchParam.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = QueryMethod.Equal, Value = waveTemplateName });
        }





        /// <summary>
        /// Places an inventory hold on the stock moved by a putaway task whose SKU property is
        /// "HOLD"; a missing task or any other property returns without changes.
        /// </summary>
        public void PutawayConfirmInvHold(string guid)
        {
            var task = _repo.Get<putaway_task_detail>(p => p.GUID == guid);
            if (task == null)
            {
                return;
            }
            if (task.SKU_PROPERTY != "HOLD")
            {
                return;
            }

            var invHoldService = _unity.Resolve<InvHoldService>();

            var hold = new InvHoldEditDTO();

            hold.KEY_LOT = task.TO_KEY_LOT;
            hold.LOT = task.TO_LOT;
            hold.LOC = task.TO_LOC;
            // When an inventory row matches the task's target location, lot, LPN and case, the
            // hold uses the task's LPN; otherwise LPN_ID is set to the target location code.
            if (_repo.Get<vinventory>(p => p.LOC == task.TO_LOC && p.LOT == task.TO_LOT && p.LPN_ID == task.TO_LPN_ID && p.CASE_ID == task.TO_CASE_ID) != null)
            {
                hold.LPN_ID = task.TO_LPN_ID;
            }
            else
            {
                hold.LPN_ID = task.TO_LOC;

            }
            hold.CASE_ID = task.TO_CASE_ID;
            hold.OWNER_ID = task.OWNER_ID;
            hold.SKU_OWNER_ID = task.SKU_OWNER_ID;
            hold.SKU_ID = task.SKU_ID;
            hold.SKU_NAME = task.SKU_NAME;
            hold.HOLD_BY = LoginUser.UserID;
            hold.HOLD_DATE = DateTime.Now;
            hold.CREATE_MODE = "FromSystem";
            // HOLD_QTY takes the putaway quantity as it is, while AVAILABLE_QTY replaces a null
            // quantity with zero.
            hold.HOLD_QTY = task.PUTAWAY_QTY;
            hold.AVAILABLE_QTY = task.PUTAWAY_QTY.GetValueOrDefault();

            hold.HOLD_STATUS_SC = HoldStatus.IsHold;
            hold.IS_EDI_SYNC_FLG = FlagIsOrNo.N;
            // The identity is the current time to the second, so two holds created within the same
            // second get the same value.
            hold.HOLD_IDENTITY = DateTime.Now.ToString("yyyyMMddHHmmss");
            hold.HOLD_REASON_SC = "新品冻结";
            // The hold is executed before the commit below, so its changes are saved together in
            // that commit.
            invHoldService.ExecuteHold(new List<InvHoldEditDTO> { hold });

            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 保存应付账单
        /// </summary>
        /// <param name="billingPayableDto"></param>
        /// <returns></returns>
        public string SaveBillingPayable(BillingPayableAdjustDTO billingPayableDto)
        {
            // SetIsCommit(false) is called before the header save; the only commit in this method
            // follows the detail inserts, so header and detail rows are committed together.
            var billingEditService = _unity.Resolve<BillingService>();
            billingEditService.SetIsCommit(false);
            var invoiceId = billingEditService.SavePayableAjust(billingPayableDto, "");
            // Receives the invoice ID returned by the header save, so the header must be saved
            // before the details.
            SaveBillingPayableDetail(invoiceId, billingPayableDto.BillingPayableDetailList);
            UnitOfWorkWrap.Commit();
            return invoiceId;
        }
        /// <summary>
        /// 保存应付发票明细
        /// </summary>
        /// <param name="invoiceId"></param>
        /// <param name="details"></param>
        public void SaveBillingPayableDetail(string invoiceId, List<BillingPayableDetailEditDTO> details)
        {
            // Null or empty detail lists add nothing.
            if (details == null || !details.Any())
            {
                return;
            }
            // Line numbers start at 1 and follow list order: three details get LINE_ID 1, 2 and 3.
            decimal row = 1;
            foreach (var detail in details)
            {
                var model = new billing_payable_detail();
                // Mapping runs first, so the fields set after it replace any mapped values for ID,
                // line, status and system flag.
                WmsAutoMapper.Mapper.Map(detail, model);
                model.PAYABLE_ID = invoiceId;
                model.LINE_ID = row;
                model.PAYABLE_STATUS_SC = CommonStatus.New.ToString();
                // The original quantity is copied from the quantity just mapped from the DTO.
                model.ORIGINAL_BILLING_QTY = model.BILLING_QTY;
                model.IS_SYS = IsOrNo.Y;
                AutoFillModelData(model);
                // Rows are only added to the unit of work here; the caller's commit saves them.
                _unitofWorkWrap.Insert(model);
                row++;
            }
        }
        // 添加动碰
        public void SaveSkuReplenishment(string ownerId, string skuId)
        {
            const decimal noCaseTo = decimal.One;
            var skuInfo = _repo.Get<sku>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            skuInfo.CheckExists(Tips.未找到指定的对象, "");
            // An existing replenishment row for the same owner and SKU makes the call return
            // early, so calling twice adds only one.
            if (_repo.Get<sku_replenishment>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId) != null)
            { return; }
            var skuPackService = _unity.Resolve<ISkuPackService>();
            // Register2 is called for the SKU's pack before Init reads that pack below.
            skuPackService.Register2(new List<string> { skuInfo.PACK_ID });
            var skuReplenishmentEditDto = new SkuReplenishmentEditDTO();
            skuReplenishmentEditDto.OWNER_ID = ownerId;
            skuReplenishmentEditDto.SKU_ID = skuId;
            skuReplenishmentEditDto.ROTATION_RULE_ID = "STD";
            skuReplenishmentEditDto.FROM_LOC_USAGE = "StorageLoc";
            skuReplenishmentEditDto.TO_LOC_USAGE = "PieceLoc";
            skuReplenishmentEditDto.LOC = "BH";
            skuReplenishmentEditDto.LOC_MIN_QTY = decimal.Zero;
            skuReplenishmentEditDto.LOC_MAX_QTY = decimal.Zero;
            skuReplenishmentEditDto.IS_ACTIVE = FlagIsOrNo.Y;
            skuPackService.Init(skuInfo.PACK_ID);
            // A missing case pack, or one with quantity 0 or 1, uses level and bound unit "1"; any
            // other size, such as 12, uses "3".
            if (skuPackService.CasePack == null || skuPackService.CasePack.PACK_QTY == 0 || skuPackService.CasePack.PACK_QTY == noCaseTo)
            {
                skuReplenishmentEditDto.REPLENISHMEN_LEVEL = "1";
                skuReplenishmentEditDto.TOP_BOTTON_BOUND_UOM_ID = "1";
            }
            else
            {
                skuReplenishmentEditDto.REPLENISHMEN_LEVEL = "3";
                skuReplenishmentEditDto.TOP_BOTTON_BOUND_UOM_ID = "3";
            }
            // The result list reports one entry per DTO; a null result is not checked further.
            var syncResultList = _unity.Resolve<BaseInfoService>().SaveSkuReplenishment(null, new List<SkuReplenishmentEditDTO>() { skuReplenishmentEditDto }, false, _unity);
            if (syncResultList != null)
            {
                if (syncResultList.Any(p => p.IS_OK == FlagIsOrNo.N))
                {
                    // Only the first failed entry's message is raised, with an empty message if
                    // that entry has none.
                    throw new BusinessException(C.R(syncResultList.FirstOrDefault(p => p.IS_OK == FlagIsOrNo.N)?.ERROR_MSG ?? ""));
                }
            }
        }
        /// <summary>
        /// 修改出库单可重复打印送货单
        /// </summary>
        /// <param name="orderIds"></param>
        public void UpdateShippingOrderRebackOmsFlag(List<string> orderIds)
        {
            var shippingOrders = _repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, orderIds);
            // An exception is raised only when none of the IDs is found; if some are missing, the
            // found orders are still updated.
            if (!shippingOrders.Any())
            {
                throw new BusinessException(string.Join(",", orderIds) + ",数据不存在或已删除");
            }
            //修改出库单可重复打印送货单
            shippingOrders.ForEach(n => { n.IS_INVOICE_PRINT = FlagIsOrNo.Y; });
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 付款流程申请
        /// </summary>
        /// <param name="ids"></param>
        public void PaymentProcess(string ids)
        {
            // Splitting "A,B" gives the IDs A and B; any ID that does not exist is simply absent
            // from the query result.
            var statementIds = ids.Split(',').ToList();
            var statement = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            //状态是批准状态 
            if (statement.Where(x => x.STATEMENT_STATUS != (int)CommonStatus.Approved).ToList().Any())
            {
                throw new BusinessException(C.R("对账单状态需要是批准状态才能发起付款流程申请"));
            }
            //付款信息相同
            if (statement.Select(x => CommonMethod.GenerateUniqueKey(x.O_BPS_UDF1, x.O_BPS_UDF2, x.O_BPS_UDF3, x.O_BPS_UDF4, x.O_BPS_UDF5)).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(C.R("对账单对应的付款信息不相同，无法同时发起付款流程申请"));
            }
            foreach (var item in statement)
            {
                //是否存在发票号，有的向下执性
                if (string.IsNullOrWhiteSpace(item.O_BPS_UDF14))
                {
                    throw new BusinessException(C.R("存在发票号的对账单才能发起付款申请"));
                }
                //标记状态
                if (item.O_BPS_UDF15 != "预制发票已经过账成功" && item.O_BPS_UDF13 != "预制发票已生成")
                {
                    throw new BusinessException(C.R("已标记状态的对账单才能发起付款申请"));
                }
                //发起付款流程申请状态
                if (item.O_BPS_UDF16 == "B")
                {
                    throw new BusinessException(C.R(item.STATEMENT_ID + "已发送申请，请重新选择"));
                }
                if (item.O_BPS_UDF16 == "已发起OA付款流程")
                {
                    throw new BusinessException(C.R(item.STATEMENT_ID + "已发起OA付款流程，请重新选择"));
                }

            }
        }
        /// <summary>
        /// 付款流程申请
        /// </summary>
        /// <param name="ids"></param>
        public void PayApplication(string ids)
        {
            SaveMessage(ids);
            var statementIds = ids.Split(',').ToList();
            var statement = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            foreach (var item in statement)
            {

                item.O_BPS_UDF16 = "B";
                _repo.Update(item);
            }
            _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
        }
        /// <summary>
        /// 付款流程消息推送
        /// </summary>
        /// <param name="statementIds"></param>
        private void SaveMessage(string statementIds)
        {
            // The full comma-separated ID string goes into a single DTO's STATEMENT_ID rather than
            // one DTO per statement.
            var messageTool = _unity.Resolve<MessageTool>();

            var dto = new BillingPayStatementEditDTO { STATEMENT_ID = statementIds, WH_ID = CommonMethod.GetWhGid(_unity) };
            messageTool.SaveUdfPostEventLog("对账单付款流程申请", dto: dto);
        }

        /// <summary>
        /// 发票录入页面
        /// </summary>
        /// <returns></returns>
        public InvoiceInputEditDto InvoiceInputView(string ids)
        {
            var statementIds = ids.Split(',').ToList();
            var statement = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            // Every matched statement must be in Submitted status; an empty match skips all
            // checks.
            if (statement.Where(x => x.STATEMENT_STATUS != (int)CommonStatus.Submitted).ToList().Any())
            {
                throw new BusinessException(C.R("提交状态才允许生成预制发票的操作"));
            }
            foreach (var item in statement)
            {
                if (item.O_BPS_UDF11 != "SAP系统K类采购订单已自动收货")
                {
                    throw new BusinessException(C.R("K类采购订单同步标识未标记"));
                }
                if (string.IsNullOrWhiteSpace(item.O_BPS_UDF12))
                {
                    throw new BusinessException(C.R("K类采购订单号为空"));
                }
                //预制发票过帐状态
                if ((!string.IsNullOrWhiteSpace(item.O_BPS_UDF15)) && item.O_BPS_UDF15 != "预制发票过账失败")
                {
                    throw new BusinessException(C.R("预制发票过账状态不满足"));
                }
                //预制发票生成状态
                if (!string.IsNullOrWhiteSpace(item.O_BPS_UDF13) && item.O_BPS_UDF13 != "预制发票生成失败")
                {
                    throw new BusinessException(C.R("预制发票过账状态不满足"));
                }
            }
            var whConfigFamily = CommonMethod.GetWHConfigByWHGID(CommonMethod.GetWhGid(_unity));
            // The vendor ID comes from UDF10 of the current warehouse's configuration.
            var vendgid = whConfigFamily.WHCONFIGUDF10;
            var vendorInfo = _repo.GetByID<vendor>(vendgid);
            var InvoiceInput = new InvoiceInputEditDto
            {
                INVOICE_TITLE = vendorInfo.VENDOR_UDF3,
                VENDOR_NAME = vendorInfo.VENDOR_NAME,
                PAYEE = vendorInfo.VENDOR_UDF1,
                PAYEE_ACCOUNT = vendorInfo.ACCOUNT_NUMBER,
                BANKNAME = vendorInfo.BANK_OF_ACCOUNT,
                PAYEE_BANK_CODE = vendorInfo.VENDOR_UDF2,
                INVOICE_RATE = vendorInfo.VENDOR_UDF5,
            };
            return InvoiceInput;

        }
        /// <summary>
        /// 发票录入页面保存
        /// </summary>
        /// <param name="invoiceInputEdit"></param>
        public void SaveInvoiceInput(string ids, InvoiceInputEditDto invoiceInputEdit)
        {
            var statementIds = ids.Split(',').ToList();
            var statement = _repo.GetByQuery<billing_pay_statement>(s => statementIds.Contains(s.STATEMENT_ID));
            foreach (var item in statement)
            {
                item.O_BPS_UDF6 = invoiceInputEdit.INVOICE_MONEY;
                item.O_BPS_UDF7 = invoiceInputEdit.InvoiceRemarks;
                item.O_BPS_UDF8 = invoiceInputEdit.INVOICE_RATE;
                item.O_BPS_UDF9 = invoiceInputEdit.INVOICE_TAX;
                item.INVOICE_TITLE = invoiceInputEdit.INVOICE_TITLE;
                item.INVOICE_NO = invoiceInputEdit.INVOICE_NO;
                // These five payee fields make up the key PaymentProcess compares across
                // statements.
                item.O_BPS_UDF1 = invoiceInputEdit.VENDOR_NAME;
                item.O_BPS_UDF2 = invoiceInputEdit.PAYEE;
                item.O_BPS_UDF3 = invoiceInputEdit.PAYEE_ACCOUNT;
                item.O_BPS_UDF4 = invoiceInputEdit.BANKNAME;
                item.O_BPS_UDF5 = invoiceInputEdit.PAYEE_BANK_CODE;
                item.O_BPS_UDF13 = "B";
                _repo.Update(item);
            }
            var messageTool = _unity.Resolve<MessageTool>();

            var dto = new BillingPayStatementEditDTO { STATEMENT_ID = ids, WH_ID = CommonMethod.GetWhGid(_unity) };
            messageTool.SaveUdfPostEventLog("发票信息维护", dto: dto);

            _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
        }
    }
}
