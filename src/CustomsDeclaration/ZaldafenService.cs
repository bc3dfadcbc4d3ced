using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Resources;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.FTP;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Context;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.RFIDModel;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.Api.CustomsDeclaration;
using SCM.WMS7.DTO.Enums;
using SCM.WMS7.Service.Common.EFEx;
using Microsoft.EntityFrameworkCore.Storage;
using System.Threading;
using SCM.WMS7.Service.Common.CustomerService;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 喷绘服务
    /// </summary>
    public partial class ZaldafenService:IZaldafenService, IAppService
    {
        /// <summary>
        /// 可用的工作范围
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// 存储服务
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// EF工作任务
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return _unitofWork; } }
        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get { return unitOfWorkWrap; } }
        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// 当前仓库
        /// </summary>
        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// 查询条件
        /// </summary>
        private QueryModel conditions;
        /// <summary>
        /// UDF设置
        /// </summary>
        private UDFSettingDTO _udfSetting;
        /// <summary>
        /// 排序字段名
        /// </summary>
        private string _sortField;
        /// <summary>
        /// 商品Id
        /// </summary>
        private string skuId;
        /// <summary>
        /// 登陆用户
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser { get { return Common.Utility.GetLoginUser(); } }
        /// <summary>
        /// 库存复核单类型
        /// </summary>
        private string _invcountDetailType;
        /// <summary>
        /// 盘点单ID
        /// </summary>
        private string _invcountId;
        /// <summary>
        /// 任务分配用的可用明细列表
        /// </summary>
        private List<inv_count_detail> _canInvCountTaskDatas;
        /// <summary>
        /// 库存复核单状态
        /// </summary>
        private SysCodeSetting _InvcountStatus;
        /// <summary>
        /// 库存复核单设置
        /// </summary>
        private SysCodeSetting _invcountMode;
        /// <summary>
        /// 任务是否分配
        /// </summary>
        /// <remarks>做一个标示，是用于扫描确认明细后，校验是否任务分配一致，决定是否释放为不可用</remarks>
        private bool _isTasking = false;
        /// <summary>
        /// 是否设置分配策略
        /// </summary>
        private bool _hasTaskAssignRule = false;
        /// <summary>
        /// 板Id
        /// </summary>
        private string loadId;

        private PackingOptions options = new PackingOptions();
        /// <summary>
        /// 任务分配策略Id
        /// </summary>
        private string _taskAssignRuleId;
        /// <summary>
        /// 跟踪号多货找商品逻辑,跟踪号验证
        /// </summary>
        private List<string> _trackingNoVerification;

        public ZaldafenService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _InvcountStatus = new SysCodeSetting(SysCodeSetting.INV_COUNT_STATUS, unity);
            _invcountMode = new SysCodeSetting(SysCodeSetting.INV_COUNT_MODE, unity);
        }


#if CANNOT_COMPILE // never called; it runs SearchSprayingReceiptHisotries, left out below
        /// <summary>
        /// 喷绘搜索
        /// </summary>
        public List<ReceiptQueryDTO> SearchSprayingReceipts(string externalReceiptId,string skuId=null, PageInfo pageInfo = null)
        {
            //1.先搜索出符合条件的渠道单的历史记录
            var receiptHistories = SearchSprayingReceiptHisotries(externalReceiptId,skuId);
            // Nothing matched, so the list comes back empty and the receipt and code lookups below
            // are skipped.
            if (!receiptHistories.Any()) return new List<ReceiptQueryDTO>();//未查询到符合条件的记录，返回空
            // Receipt ids are made distinct because each receipt has many history rows.
            var receiptIds = receiptHistories.Select(n => n.RECEIPT_ID).Distinct().ToList();
            var receipts = _repo.GetByIDs<v_receipt_list>(n => n.RECEIPT_ID, receiptIds, true);
            var receiptHisotryAll = _repo.GetByIDs<receipt_detail_history>(n => n.RECEIPT_ID, receiptIds, true);
            //2.查询渠道单的基本信息，并计算其累计收货数量与累计喷绘数量
            var result = new List<ReceiptQueryDTO>();
            decimal totalWh = 0;
            decimal totalSW = 0;
            AutoMapperTool.Map(receipts, result);
            var sysCodes = new List<string>() { "ReceiptStatus", "ReceiptType" };
            //重新查询所有的状态,类型的中文
            var allCodes = _repo.GetByQuery<sys_code_detail>(n => sysCodes.Contains(n.SYS_CODE_TYPE) && "Y" == n.IS_ACTIVE,
                true, false).ToList();
            foreach (var item in result)
            {
                item.RECEIPT_STATUS_SC = allCodes.FirstOrDefault(n => n.SYS_CODE == item.RECEIPT_STATUS_CODE && n.SYS_CODE_TYPE == "ReceiptStatus")?.SYS_CODE_DESCR_CH;
                item.RECEIPT_TYPE_SC = allCodes.FirstOrDefault(n => n.SYS_CODE == item.RECEIPT_TYPE_CODE && n.SYS_CODE_TYPE == "ReceiptType")?.SYS_CODE_DESCR_CH;
                // The received total in R_UDF1 covers only unmarked rows, because the histories
                // here were filtered to an empty LOT_ATTR04. When a SKU is given, it also covers
                // only that SKU.
                totalWh = receiptHistories.Where(n => n.RECEIPT_ID == item.RECEIPT_ID).Sum(n => n.RECEIVED_QTY);
                // The per-receipt total counts rows that already carry LOT_ATTR04, taken from the
                // full history of the receipt, not from the unmarked-only search. Any nonzero
                // total marks the receipt as partly done, otherwise it stays open.
                totalSW = receiptHisotryAll.Where(n => n.RECEIPT_ID == item.RECEIPT_ID && !string.IsNullOrEmpty(n.LOT_ATTR04)).Sum(n => n.RECEIVED_QTY) ?? 0;
                item.R_UDF1 =(totalWh).ToString();
                item.R_UDF2 = totalSW == 0 ? "开放" : "部分完成";

            }
            // A missing page defaults to the first 20 rows.
            if (pageInfo == null) pageInfo = new PageInfo { PageSize = 20, CurrentPage = 1 };
            // Paging is done in memory after sorting, so every matching receipt is loaded and
            // mapped first. With the default page of 20, page 3 skips 40 rows and takes the next
            // 20.
            return result.OrderByDescending(o=>o.R_UDF13).ThenBy(p=>p.CREATED_DATE).ThenBy(n=>n.R_UDF2).ThenBy(n=>n.RECEIPT_DATE).Skip(pageInfo.PageSize * (pageInfo.CurrentPage - 1)).Take(pageInfo.PageSize).ToList();
        }
#endif

#if CANNOT_COMPILE // never called; it runs SearchSprayingReceiptHisotriesById, left out below
        /// <summary>
        /// 查询单张渠道单下的喷绘商品的商品种类数
        /// </summary>
        public List<object> SearchSprayingReceiptHistories(string receiptId,string skuId)
        {
            //1.先搜索出符合条件的渠道单的历史记录
            var receiptHistories = SearchSprayingReceiptHisotriesById(receiptId,skuId);
            if (!receiptHistories.Any()) return new List<object>();//未查询到符合条件的记录，返回空
            //2.如果不存在未喷绘商品，返回空
            if(!receiptHistories.Any(n=>string.IsNullOrEmpty(n.LOT_ATTR04))) return new List<object>();
            var vendorIds = receiptHistories.Select(n => n.VENDOR_ID).Distinct().ToList();
            var vendors = _repo.GetByIDs<vendor>(n=>n.VENDOR_ID,vendorIds, false);
            // The owner comes from the first row only, so the SKU lookup assumes every row shares
            // one owner.
            var ownerId =receiptHistories.First().SKU_OWNER_ID;
            var skuInfo = _repo.GetByID<sku>(ownerId, skuId);
            //3.没有供应商Id的记录统一置为null
            receiptHistories.Where(n => string.IsNullOrEmpty(n.VENDOR_ID)).ToList().ForEach(n => { n.VENDOR_ID = null; });
            //4.分组后返回数据
            var result = receiptHistories.GroupBy(n=>new {n.RECEIPT_ID,n.SKU_ID,n.VENDOR_ID}).Select(g=>new
            {
                g.Key.RECEIPT_ID
                ,g.Key.SKU_ID
                ,SKU_NAME=string.IsNullOrEmpty(g.First().SKU_NAME)?skuInfo?.SKU_NAME:g.First().SKU_NAME
                ,g.Key.VENDOR_ID
                ,VENDOR_NAME=vendors.FirstOrDefault(n=>n.VENDOR_ID==g.Key.VENDOR_ID)?.VENDOR_NAME
                ,TOTAL_WH_QTY=g.Sum(n=>n.RECEIVED_QTY)
                ,TOTAL_SW_QTY=g.Where(n=>string.IsNullOrEmpty(n.LOT_ATTR04)).Sum(n=>n.RECEIVED_QTY)
            }).ToList<object>();
            return result;
        }
#endif

        /// <summary>
        /// 更新喷绘数量
        /// </summary>
        public void UpdateLotAttribute(string receiptId,string skuId,List<SkuSprayingInfo> skuLot)
        {
            // Locks on the receipt and SKU so two concurrent submissions cannot both pass the
            // quantity check before either one writes. The lock is released when this using block
            // ends, after the transaction has finished.
            using (var cw = QuantumLockManagerProxy.GetQuantumLockManager("Spraying", receiptId, null,
                QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId, null, null))
            {
                cw.SetWhId(_whModel.WH_GID);
                cw.Lock();
                //1.添加批属性
                var receiptHistories =
                    _repo.GetQueryableByQuery<receipt_detail_history>(n =>
                        n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && string.IsNullOrEmpty(n.LOT_ATTR04), false)
                        .ToList();
                // Nothing is left unmarked for this receipt and SKU, possibly because another call
                // has already marked it.
                if(!receiptHistories.Any()) throw new BusinessException("没有需要处理的数据");
                var invDic = new DefaultLambdaExpression<vinventory>(n =>
                    n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && string.IsNullOrEmpty(n.LOT_ATTR04));
                var totalInvQty = _repo.GetQueryableByQuery<vinventory>(invDic.GetExpression(), false).Sum(n => n.AVAILABLE_QTY);
                //2.校验喷绘数量是否一致,是更新喷绘数量
                var totalQty = skuLot.Sum(n=>n.ReceviedQty);
                // Proceeds only when the three totals agree: the unmarked received quantity in
                // history, the available unmarked stock, and the submitted quantities. For
                // example, history 10, stock 10 and submitted 6+4 passes, while stock 8 fails, so
                // no batch attributes are written for goods that have already left stock.
                if (receiptHistories.Sum(n => n.RECEIVED_QTY) != totalQty || totalInvQty!=totalQty) throw new BusinessException("喷绘数量不匹配");
                var lots = receiptHistories.Select(n => n.LOT).Distinct().ToList();
                var lotAttributes = _repo.GetByIDs<lot_attribute>(n => n.LOT, lots, false);
                //3.开启事务处理
                using (var ts = this._unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var assigned = new HashSet<receipt_detail_history>();
                        foreach (var skuInfo in skuLot)
                        {
                            // Whole history rows of the entry's vendor are given to each submitted
                            // entry until its quantity is covered; the lot attributes of those
                            // rows' lots take the same values. Every row must end up in exactly
                            // one entry and every entry must be covered exactly.
                            var remain = (decimal?)skuInfo.ReceviedQty ?? 0;
                            foreach (var rh in receiptHistories.Where(n => n.VENDOR_ID == skuInfo.SkuLot.VENDOR_ID && !assigned.Contains(n))
                                .ToList())
                            {
                                var qty = rh.RECEIVED_QTY ?? 0;
                                if (remain <= 0 || qty > remain) continue;
                                remain -= qty;
                                assigned.Add(rh);
                                rh.Extend(skuInfo.SkuLot);
                                foreach (var lo in lotAttributes.Where(n => n.LOT == rh.LOT)
                                    .ToList())
                                {
                                    lo.Extend(skuInfo.SkuLot);
                                }
                            }

                            if (remain != 0) throw new BusinessException("喷绘数量不匹配");
                        }

                        if (assigned.Count != receiptHistories.Count) throw new BusinessException("喷绘数量不匹配");

                        // Pending entity changes are saved first and the database transaction is
                        // committed after that. Saving them the other way round would leave the
                        // changes outside the transaction.
                        _unitofWork.Commit(true);
                        ts.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Tracked changes are discarded before the rollback so a later save on
                            // the same unit of work cannot write them again. A failure during
                            // cleanup is only logged, so the original exception is the one that
                            // gets rethrown.
                            _unitofWork.Reset();
                            ts.Rollback();
                        }
                        catch (Exception e)
                        {
                            LogEx.LogDebug(e.Message);
                        }

                        LogExExt.LogError(ex);
                        // Rethrowing with "throw ex" resets the exception's stack trace to this
                        // line. LogError above still records the original trace.
                        throw ex;
                    }
       
                }
            }
        }
#if CANNOT_COMPILE // called only by the uncalled SearchSprayingReceipts; the field SprayingSql (the base query of the spraying receipts, which receipts count as spraying) is written nowhere in the tree
        /// <summary>
        /// 搜索喷绘渠道单
        /// </summary>
        /// <param name="externalReceiptId">外部渠道单Id</param>
        /// <param name="skuId">商品Id</param>
        private List<ReceiptDetailHistoryQueryDTO> SearchSprayingReceiptHisotries(string externalReceiptId
            ,string skuId=null)
        {
            // An empty-string LOT_ATTR04 counts as unmarked, the same as null.
            var sql = SprayingSql + " and(rdh.`LOT_ATTR04` is null or rdh.`LOT_ATTR04` = '')";
            if (!string.IsNullOrEmpty(externalReceiptId)) sql += " and r.external_receipt_id like @externalReceiptIdLike";
            if (!string.IsNullOrEmpty(skuId)) sql += " and rdh.sku_id = @skuId";
            // The LIKE parameter is always passed, but it is only referenced when an external id
            // was given.
            return _repo.SqlQuery<ReceiptDetailHistoryQueryDTO>(sql, new { externalReceiptIdLike = $"%{externalReceiptId}%", skuId });
        }
#endif

#if CANNOT_COMPILE // called only by the uncalled SearchSprayingReceiptHistories; the field SprayingSql (the base query of the spraying receipts, which receipts count as spraying) is written nowhere in the tree
        /// <summary>
        /// 搜索喷绘渠道单
        /// </summary>
        /// <param name="receiptId">渠道单Id</param>
        /// <param name="skuId">商品Id</param>
        private List<ReceiptDetailHistoryQueryDTO> SearchSprayingReceiptHisotriesById(string receiptId, string skuId)
        {
            // Unlike the search by external id, this query does not filter on LOT_ATTR04, so the
            // caller sees both marked and unmarked rows.
            var sql = SprayingSql + " and r.receipt_id = @receiptId";
            if (!string.IsNullOrEmpty(skuId)) sql += " and rdh.sku_id = @skuId";
            return _repo.SqlQuery<ReceiptDetailHistoryQueryDTO>(sql, new { receiptId, skuId });
        }
#endif

        /// <summary>
        /// 设置动态排序字段
        /// </summary>
        /// <param name="sortField"></param>
        public void SetSortField(string sortField)
        {
            this._sortField = sortField;
        }

        /// <summary>
        /// 质检详情查询
        /// </summary>
        public List<object> ReceiptQcInfo(string receiptId, string skuId)
        {
            List<object> resultList = new List<object>();

            var receiptInfo = _repo.GetByID<receipt>(receiptId);
            // A missing receipt, or a receipt with no lines in a received status, returns null
            // instead of an empty list.
            if (receiptInfo == null)
                return null;

            var processStatus = new List<int>() { ReceiptStatus.PartReceived, ReceiptStatus.Received };
            var checkReceiptDetailSearchExp = new DefaultLambdaExpression<receipt_detail>(n => n.RECEIPT_ID == receiptId && processStatus.Contains(n.RECEIPT_STATUS_SC));
            var checkQcDetailSearchExp = new DefaultLambdaExpression<qc_detail>(n => n.RECEIPT_ID == receiptId && n.QC_STATUS_SC < QcStatus.Complete);
            //查询条件
            if (!string.IsNullOrEmpty(skuId))
            {
                // The optional SKU filter applies to both the receipt-line query and the qc-detail
                // query, so the two stay matched per SKU.
                checkReceiptDetailSearchExp.Append("SKU_ID", skuId);
                checkQcDetailSearchExp.Append("SKU_ID", skuId);
            }
            var receiptDetail = _repo.GetByQuery(checkReceiptDetailSearchExp.GetExpression(), true, false);
            if (!receiptDetail.Any())
            {
                return null;
            }
            var qcDetail = _repo.GetByQuery(checkQcDetailSearchExp.GetExpression(), true, false);

            string isSkipQc = "";
            if (!string.IsNullOrEmpty(receiptInfo.VENDOR_ID))
            {
                var vendorInfo = _repo.GetByID<vendor>(receiptInfo.VENDOR_ID);
                isSkipQc = vendorInfo?.IS_SKIP_QC;
            }
            var concessionReasonList = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "ConcessionReason" && d.IS_ACTIVE == "Y", true, false).Select(a => a.SYS_CODE_DESCR_CH).ToList();
            var damageReasonList = _repo.GetByQuery<sys_code_detail>(d => d.SYS_CODE_TYPE == "DamageReason" && d.IS_ACTIVE == "Y", true, false).Select(a => a.SYS_CODE_DESCR_CH).ToList();


            var ownerId = receiptInfo.SKU_OWNER_ID;
            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            // Loads the owner and the SKU rules for this receipt into the cache before the loop,
            // because GetSkuRule reads from that cache.
            cacheOwner.AddOwners(new string[] { ownerId }, false);
            cacheOwner.AddSkuRules(ownerId, receiptDetail.Select(n => n.SKU_ID).ToArray());


            foreach (var skIdGroup in receiptDetail.GroupBy(n => n.SKU_ID))
            {
                var skId = skIdGroup.Key;
                var skuIsQc = string.Empty;
                //如果供应商配置质检，则一定需要质检
                if (!string.IsNullOrEmpty(isSkipQc))
                {
                    // A vendor flag of Yes is copied straight into IsQc. For any other non-empty
                    // flag, and when the vendor has no flag, the SKU rule decides.
                    if (isSkipQc == YesOrNo.Yes)
                    {
                        skuIsQc = isSkipQc;
                    }
                    else
                    {
                        var skuRule = cacheOwner.GetSkuRule(ownerId, skId);
                        // The result is inverted: a SKU rule whose IS_QC is Yes gives No, while a
                        // missing rule or any other value gives Yes.
                        skuIsQc = skuRule?.IS_QC == YesOrNo.Yes ? YesOrNo.No : YesOrNo.Yes;
                    }
                }
                else
                {
                    var skuRule = cacheOwner.GetSkuRule(ownerId, skId);
                    skuIsQc = skuRule?.IS_QC == YesOrNo.Yes ? YesOrNo.No : YesOrNo.Yes;
                }

                var skuInfo = qcDetail.Where(n => n.SKU_ID == skId).ToList();
                // SKUs that have received lines but no open qc_detail are left out, so the list
                // can be empty even though receiptDetail was not.
                if (skuInfo.Any())
                {
                    // Each distinct LPN is listed once. LpnCount therefore counts pallets, not
                    // qc_detail rows; for example, three rows spread over two LPNs give 2.
                    List<string> qcLpnCodes = skuInfo.Select(n => n.LPN_ID).Distinct().ToList();

                    resultList.Add(new
                    {
                        receiptId = receiptId,
                        qcId = skuInfo.First().QC_ID,
                        skuId = skIdGroup.First().SKU_ID,
                        skuName = skIdGroup.First().SKU_NAME,
                        CheckQty = skuInfo.Sum(x => x.QC_QTY),
                        ExpectedQty = skIdGroup.Sum(x => x.EXPECTED_QTY),
                        ReceiveQty = skIdGroup.Sum(x => x.RECEIVED_QTY),
                        GoodsQty = skuInfo.Sum(x => x.QCD_QTY),
                        SkipQcQty = skuInfo.Sum(x => x.QC_SKIP_QTY),
                        SkipDetailQty = skuInfo.Sum(x => x.QCD_SKIP_QTY),
                        ConcessionReason = concessionReasonList,
                        DamageReasonList = damageReasonList,
                        IsQc = skuIsQc,
                        LpnCodes = qcLpnCodes,
                        LpnCount = qcLpnCodes.Count
                    });
                }
            }

            return resultList;
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        /// <param name="searchParameters">检索条件</param>
        /// <returns></returns>
        public bool CheckHasTaskAssignRule(SearchParameters searchParameters)
        {
            // Overwrites any paging the caller set. A single large unsorted page is enough because
            // only whether a row exists matters.
            searchParameters.PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
            {
                PageSize = 50000,
                SortField = string.Empty
            };
            // Rows beyond the 50000 page size do not affect the outcome, since any one match
            // already returns true.
            return _repo.GetByPage<task_assign_rule_detail>(searchParameters, "", false).ToList().Count > 0;
        }

        /// <summary>
        /// 搜索质检单（包含待检、质检中）
        /// </summary>
        public List<object> SearchQcOrder(string externalReceiptId, string vendorId, string skuId)
        {
            List<object> ReturnList = new List<object>();
            var baseInfoService = _unity.Resolve < BaseInfoService>();

            List<int> receiveStatusList = new List<int>() { ReceiptStatus.PartReceived, ReceiptStatus.Received };
            SearchParameters searchParameters = new SearchParameters();
            // Sets a single large page so that one call returns every matching receipt; any rows
            // beyond 9999 are cut off.
            searchParameters.PageInfo.PageSize = 9999;
            // Falls back to newest first when no sort field was set through SetSortField.
            searchParameters.PageInfo.SortField = string.IsNullOrEmpty(this._sortField) ? "CREATED_DATE DESC" : this._sortField;
            //只取这几个状态了。不要已经质检完毕的了。
            searchParameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_STATUS_SC", QueryMethod.In, receiveStatusList.ToArray()));
            //被质检的单据
            if (!string.IsNullOrEmpty(externalReceiptId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem("EXTERNAL_RECEIPT_ID", QueryMethod.EqualTo, externalReceiptId));
            }
            if (!string.IsNullOrEmpty(vendorId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem("VENDOR_ID", QueryMethod.EqualTo, vendorId));
            }

            if (!string.IsNullOrEmpty(skuId))
            {
                // When a SKU is given, only receipts that still hold an incomplete qc_detail for
                // it are kept. If none exist the In list is empty, so the page query returns
                // nothing and the method throws below.
                var receiptQcViewones = _repo.GetQueryableByQuery<qc_detail>(n => n.SKU_ID == skuId && n.QC_STATUS_SC < QcStatus.Complete, false).Select(n => n.RECEIPT_ID).Distinct().ToArray();
                searchParameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.In, receiptQcViewones));
            }
            var receiptViewones = _repo.GetByPage<v_receipt_list>(searchParameters, "", false).ToList();
            if (receiptViewones == null || !receiptViewones.Any())
            {
                throw new BusinessException("未获取到入库订单信息");
            }



            List<string> receiptIds = receiptViewones.Select(s => s.RECEIPT_ID).ToList();

            var res = new List<int>();
            //在流程进行中的立场
            res.Add(ReceiptStep.Qc);
            // Narrows the result to receipts with an unfinished QC step in their process list;
            // receipts that passed the status filter but have no such step are dropped, and
            // receiptIds is reused below for the qc lookup.
            var anyStepProcesses = _repo.GetQueryableByQuery<receipt_process_list>(a => receiptIds.Contains(a.RECEIPT_ID) && ReceiptStep.Qc == a.EXECUTE_RPSTEP_SC && a.PROCESS_STATUS < ProcessStatus.Complete, false).ToList();
            receiptIds = anyStepProcesses.Select(s => s.RECEIPT_ID).ToList();

            receiptViewones = receiptViewones.Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
            // The list can only be empty here because the QC-step filter removed every receipt, so
            // this repeats the earlier message for a different cause.
            if (receiptViewones == null || !receiptViewones.Any())
            {
                throw new BusinessException("未获取到入库订单信息");
            }

            //获取质检单信息。

            var qcs = _repo.GetQueryableByQuery<qc>(n => receiptIds.Contains(n.RECEIPT_ID) && n.QC_STATUS_SC > QcStatus.New, false);

            string qcStatusStr = string.Empty;
            foreach (var item in receiptViewones)
            {
                // A receipt shows as in inspection once any qc record for it has moved past New;
                // otherwise it is still waiting. qcs is a query, so each iteration goes back to
                // the database.
                if (qcs.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID) != null)
                {
                    qcStatusStr = "质检中";
                }
                else
                {
                    qcStatusStr = "待检";
                }

                ReturnList.Add(new
                {
                    RECEIPT_ID = item.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = item.EXTERNAL_RECEIPT_ID,
                    VENDOR_ID = item.VENDOR_ID,
                    VENDOR_NAME = item.VENDOR_NAME,
                    SKU_COUNT = item.SKU_COUNT,
                    OWNER_ID = item.OWNER_ID,
                    TOTAL_EXPECTED_QTY = item.TOTAL_EXPECTED_QTY,
                    R_UDF13 = item.R_UDF13,
                    CREATED_DATE = item.CREATED_DATE,
                    QC_STATUS=qcStatusStr
                });
            }
            return ReturnList;

        }

        /// <summary>
        /// 设置查询条件
        /// </summary>
        /// <param name="search"></param>
        public void SetCondition(QueryModel search)
        {
            this.conditions = search;
        }
    }
}
