/*
 * Serves inventory-count (stocktake) and stock-up lookups for the warehouse service, from checking
 * a receipt's external lot through to dispatching a count to a device task and paging count
 * headers for list screens. Repositories and services are resolved from the unity container per
 * call. Query inputs (SearchParameters, QueryModel) are changed in place, by adding authorisation,
 * licence or INVCOUNT_ID conditions, before the paged or plain query runs. Results are mapped to
 * DTOs. Dispatch writes through a unit of work that is committed only after the device task has
 * been sent.
 */
using FENLARIA.WMS7.Service.Inv;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

using StringHelper = Quantum.Framework.StringCheckExtensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Eum;
using SCM.WMS7.DTO.Api.Assign;
using Quantum.FrameWorkCore.EFEx.Visitory;
using SCM.Common.Tools;

namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 调拨盘点需要基础数据

        /// <summary>
        /// 验证入库单生产批次与送货凭证码和货品是否匹置
        /// </summary>
        /// <param name="receiptId">入库单号</param>
        /// <param name="skuid"></param>
        /// <param name="sap">送货凭证码(外部批)</param>
        /// <returns></returns>
        public ResultCheckProductionBatchReceipt CheckProductionBatchReceipt(string receiptId, string skuid, string sap)
        {
            // Both flags start as "Y" and can only be turned to "N"; when sap is null or empty no
            // lot check runs and both stay "Y".
            ResultCheckProductionBatchReceipt result = new ResultCheckProductionBatchReceipt()
            {
                Is_SAP_Unanimous = "Y",
                Is_Receipt_CarryOut = "Y"
            };
            var crept = this.unity.Resolve<CrudRepositoryBase>();
            receipt receiptModel = crept.GetByID<receipt>(receiptId);
            // An unknown receipt id raises a BusinessException carrying the id in its message, so
            // callers never get a result for a receipt that does not exist.
            if (receiptModel == null)
            {
                throw new BusinessException(C.R("入库单" + receiptId + "不存在！"));
            }
            if (!string.IsNullOrEmpty(sap))
            {
                // Lots are matched on receipt, the receipt's own owner, sku, and EXTERNAL_LOT
                // equal to sap.
                var receiptDetailLots = crept.GetByQuery<receipt_detail_lot>(r => r.RECEIPT_ID == receiptId && r.OWNER_ID == receiptModel.OWNER_ID && r.SKU_ID == skuid && r.EXTERNAL_LOT == sap);
                // Execution continues after this flag is set; with no matching lots the line id
                // list below is empty, the detail query finds nothing, and Is_Receipt_CarryOut
                // also becomes "N".
                if (receiptDetailLots == null || !receiptDetailLots.Any())
                {
                    result.Is_SAP_Unanimous = "N";
                }
                var receiptDetailLineIds = receiptDetailLots.Select(s => s.LINE_ID).Distinct().ToList();
                var receiptDetails=crept.GetByQuery<receipt_detail>(r=>r.RECEIPT_ID== receiptId&&receiptDetailLineIds.Contains(r.LINE_ID));
                if (receiptDetails == null || !receiptDetails.Any()||!receiptDetails.All(s=>s.RECEIPT_STATUS_SC== ReceiptStatus.Received))
                {
                    result.Is_Receipt_CarryOut = "N";
                }
            }
            return result;
        }

        /// <summary>
        /// 搜索库存上架明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> SearchStockupDetails(SearchParameters search)
        {
            // A null search is replaced so the filter helpers below have an object to add
            // conditions to.
            if (search == null)
                search = new SearchParameters();
            var service = this.unity.Resolve<ShippingStockupService>();

            List<v_shipping_stockup_detail> model;
            // Area/location and licence conditions are added to search only when a licence option
            // exists and is enabled; they must be added before the query at the service call to
            // take effect.
            if (this.userLisenseOption != null && !this.userLisenseOption.Disabled)
            {
                var whConfigQuery = this.unity.Resolve<WHConfigQueryDTO>();
                CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_stockup_detail>(search, whConfigQuery);
                UserLisenceMethod.UserLisenceSearch<v_shipping_stockup_detail>("PK", search, whConfigQuery);
            }

            model = service.GetShippingStockupDetails(search);
            return WmsAutoMapper.Mapper.Map<List<v_shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(model);
        }

        /// <summary>
        /// 盘点定义解析
        /// </summary>
        /// <returns></returns>
        public InvCountRuleDTO GetInvCountRule(string ruleid)
        {
            var rules = this.unity.CR<CrudRepository<inv_count_rule>>();
            var ruleDetails = this.unity.CR<CrudRepository<inv_count_rule_detail>>();
            // The header is mapped first because its INVCOUNT_RULE_ID drives the detail lookup.
            var countruledto = AutoMapper.Map<inv_count_rule, InvCountRuleDTO>(rules.GetByID(ruleid), true);
            // Details are sorted by SEQ_NO ascending, so the DTO list follows the rule's sequence.
            var detail = ruleDetails.GetByQuery(s => s.INVCOUNT_RULE_ID == countruledto.INVCOUNT_RULE_ID).OrderBy(s => s.SEQ_NO).ToList();

            countruledto.InvCountRuleDetailQueryList = AutoMapper.Map<inv_count_rule_detail, InvCountRuleDetailQueryDTO>(detail, true).ToList();

            return countruledto;
        }

        /// <summary>
        /// Sends a count's LPN-bearing details of one type to a device task and returns the task
        /// id, or a message text when no detail qualifies.
        /// </summary>
        public string InvCountGrant(string invcountid, DeviceInteractiveTaskRequestDTO device, string InvCountType, string ShippingPortLoc = null)
        {
            // The unit of work is resolved first so header and detail changes and the task send
            // are committed together at the end.
            var UoW = this.unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var count = this.unity.Resolve<CrudRepository<inv_count>>();
            var countDetails = this.unity.Resolve<CrudRepository<inv_count_detail>>();
            var model = count.GetByID(invcountid);
            List<inv_count_detail> details = new List<inv_count_detail>();
            // Only "REC" and "FST" load details, each filtered on that detail type and a non-null
            // LPN_ID; any other type leaves the list empty and returns the message below.
            if (InvCountType == "REC")
                details = countDetails.GetByQuery(x => x.INVCOUNT_ID == invcountid
                                                && x.INVCOUNT_DETAIL_TYPE == "REC"
                                                && x.LPN_ID != null, true, true);
            else if (InvCountType == "FST")
                details = countDetails.GetByQuery(x => x.INVCOUNT_ID == invcountid
                                                && x.INVCOUNT_DETAIL_TYPE == "FST"
                                                && x.LPN_ID != null, true, true);

            if (details.Count == 0)
                return "为查询到符合条件的明细";
            // A given shipping port location is stamped on the header's INV_COUNT_UDF10 and on
            // every selected detail's IC_DUDF10 before sending, so it is part of the same commit.
            if (StringHelper.IsNotNullOrEmpty(ShippingPortLoc))
            {
                model.INV_COUNT_UDF10 = ShippingPortLoc;
                details.ForEach(i => i.IC_DUDF10 = ShippingPortLoc);
            }

            //合并盘点记录生成器和盘点明细记录生成器到盘点单的下发逻辑里面，并增加事务控制。
            var invCountService = unity.Resolve<DeviceInteractiveTaskBase>(Module.InventoryCount.ToString());
            // Task info is registered before SendTask, and DeviceInteractiveTaskId is read only
            // after the commit.
            invCountService.RegisterTaskInfo(device.Operation, device.Options);
            invCountService.SendTask(device.Operation, model, details);

            UoW.Commit();
            return invCountService.DeviceInteractiveTaskId;
        }

        #endregion 调拨盘点需要基础数据

        #region 盘点管理界面

        /// <summary>
        /// 获取盘点列表,盘点列表条件名称必须与InvCountDetail表明细保持一致
        /// </summary>
        /// <param name="queryParameters"></param>
        /// <returns></returns>
        public IList<InvCountEditDTO> GetInvCountList(SearchParameters queryParameters, QueryModel detailSearch = null, InvCountParamOptions options = null)
        {
            // The logged-in user's search parameter is added before any id filter is built from
            // the same QueryModel.
            AddLoggerUserSearchParameter(queryParameters, unity, true);
            var countCrept = this.unity.CR<CrudRepository<inv_count>>();
            // Each active filter appends its own INVCOUNT_ID Contains condition, so several active
            // filters narrow the result together; an empty id list returns an empty list at once
            // instead of paging.
            if (options != null && options.IsFilterByAssign)
            {
                #region 自领
                var ids = GetInvCountIdsByAssign(queryParameters.QueryModel);
                if (Common.StringHelper.IsEmpty(ids))
                    return new List<InvCountEditDTO>();
                queryParameters.QueryModel.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Method = QueryMethod.Contains, Value = ids });
                #endregion
            }

            if (options != null && options.IsFilterByAssignIncludeNoAssign)
            {
                #region 包括自领和未领
                var ids = GetInvCountIdsByAssignIncludeNoAssign(queryParameters.QueryModel);
                if (Common.StringHelper.IsEmpty(ids))
                    return new List<InvCountEditDTO>();
                queryParameters.QueryModel.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Method = QueryMethod.Contains, Value = ids });
                #endregion
            }

            // Restricts headers to those having at least one detail matching detailSearch.
            if (detailSearch != null)
            {
                #region 明细查询条件
                var ids = GetInvCountIds(queryParameters.QueryModel, detailSearch);
                if (!ids.Any())
                {
                    return new List<InvCountEditDTO>();
                }
                queryParameters.QueryModel.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Method = QueryMethod.Contains, Value = ids });
                #endregion
            }

            //PDA只能看见自己受权的

            StringBuilder countries = CommonMethod.FilterDataByUserIdentity<inv_count, inv_count>(queryParameters, MercyType.InvCount, terminal: "RF");
            // The identity-based filter for the RF terminal is passed to GetByPage as an extra
            // condition string.
            var pd = countCrept.GetByPage(queryParameters, countries.ToString(), true);

            var editList = AutoMapper.Map<inv_count, InvCountEditDTO>(pd.ToList(), true);
            // detailSearch here already holds the INVCOUNT_ID condition added by GetInvCountIds,
            // so the fill step sees the same header restriction.
            FillInvCountData(editList, detailSearch); //调用GetByPage后，不能再次使用输入参数相关的语句了

            return editList;
        }

        /// <summary>
        /// Returns ids of counts with ASSIGN_BY set whose comma-separated list names the login
        /// user; e.g. ASSIGN_BY "A,B" with user "B" matches, but "AB" does not.
        /// </summary>
        private List<string> GetInvCountIdsByAssign(QueryModel search)
        {
            var query = this.unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<inv_count>(x => !string.IsNullOrEmpty(x.ASSIGN_BY), true).Where(search);
            var list = query.Select(x => new
            {
                INVCOUNT_ID =x.INVCOUNT_ID,
                ASSIGN_BY=x.ASSIGN_BY
            }).ToList();
            if (Common.StringHelper.IsEmpty(list))
            {
                return new List<string>();
            }

            // The split runs in memory after ToList, and each entry must equal the user name
            // exactly.
            return list.Where(x => x.ASSIGN_BY.Split(',').Contains(Utility.GetLoginUser().UserName)).Select(x => x.INVCOUNT_ID).ToList();
        }

        private List<string> GetInvCountIdsByAssignIncludeNoAssign(QueryModel search)
        {
            var query = this.unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<inv_count>().Where(search);
            var list = query.Select(x => new
            {
                INVCOUNT_ID = x.INVCOUNT_ID,
                ASSIGN_BY = x.ASSIGN_BY
            }).ToList();
            if (Common.StringHelper.IsEmpty(list))
            {
                return new List<string>();
            }

            // Keeps unassigned counts (null or empty ASSIGN_BY) as well as those assigned to the
            // login user.
            return list.Where(x => string.IsNullOrEmpty(x.ASSIGN_BY) || (!string.IsNullOrEmpty(x.ASSIGN_BY) && x.ASSIGN_BY.Split(',').Contains(Utility.GetLoginUser().UserName))).Select(x => x.INVCOUNT_ID).ToList();
        }
        /// <summary>
        /// Two passes: header ids matching search, then detail rows matching detailSearch within
        /// those ids; the returned ids come from details, so a count repeats once per matching
        /// detail.
        /// </summary>
        List<string> GetInvCountIds(QueryModel search, QueryModel detailSearch)
        {
            var Service = this.unity.Resolve<CrudRepositoryBase>();

            var ids = Service.GetQueryableByQuery<inv_count>().Where(search,"").Select(x => x.INVCOUNT_ID).ToList();
            if (ids.Any())
            {
                // This adds a condition to the caller's detailSearch object, which GetInvCountList
                // later passes on to FillInvCountData.
                detailSearch.Items.Add(new ConditionItem { Field = "INVCOUNT_ID", Method = QueryMethod.Contains, Value = ids });
                ids = Service.GetQueryableByQuery<inv_count_detail>().Where(detailSearch, "").Select(x => x.INVCOUNT_ID).ToList();
            }
            return ids;
        }
        #endregion

    }
}
