/*
 * Cancels picks for a shipping order box by box, and checks and reads pick details, receipt
 * billing state and inspection saves for the same service. CancelPick loads the matching pick rows
 * once and groups them by outer case. It cancels each inner pack, or the whole case, through the
 * private overload in a child work context built from the warehouse config. A failing case is
 * logged and reported without stopping the other cases. SaveInitialInspect takes a lock on the
 * receipt, runs its three save steps and then commits.
 */
using SCM.WMS7.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.ExceptionEx;
using SCM.Contract.Log;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.FTPInfo;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Tools;
using SCMCommon.DATTool;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {

        #region 拣货

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="id">单号</param>
        /// <param name="lineIds"></param>
        /// <param name="pickids"></param>
        /// <returns>取消结果</returns>
        public List<SyncResult> CancelPick(string id, List<decimal> lineIds, List<string> pickids)
        {
            List<SyncResult> result = new List<SyncResult>();
            bool isSendMail = false;
            // The base query covers every pick row of the order; the optional filters below only
            // narrow it.
            IQueryable<shipping_pick_detail> queryable = _repo.GetQueryableByQuery<shipping_pick_detail>(s => s.SHIPPING_ORDER_ID == id);

            if (!lineIds.IsEmpty())
                queryable = queryable.Where(w => lineIds.Contains(w.ORDER_LINE_ID.Value));

            // With explicit pick ids the rows are taken as given; otherwise only rows with
            // PICKED_QTY above zero are cancelled, so unpicked rows of the chosen lines are
            // skipped.
            if (!pickids.IsEmpty())
                queryable = queryable.Where(w => pickids.Contains(w.PICK_ID));
            else
                queryable = queryable.Where(w => w.PICKED_QTY > 0);


            // This throws before any cancel runs, so an empty selection is an exception rather
            // than an empty result list.
            if (queryable.Any() == false)
                throw new BusinessException("没有符合条件的拣货明细");

            // Only the case, pick id, line id and inner-pack columns are loaded, because grouping
            // and the cancel call need nothing else.
            var pickDetails = queryable.Select(s => new
            {
                s.CASE_ID,// 箱号 
                s.PICK_ID,
                s.ORDER_LINE_ID,
                s.PICK_UDF3,// 拣货⾏备注3（内包装）
            }).ToList();

            // The warehouse config is resolved once and reused to create a fresh child container
            // for each cancel unit.
            WHConfigQueryDTO whConfig = unity.Resolve<WHConfigQueryDTO>();

            //根据外层箱汇总
            foreach (var group in pickDetails.GroupBy(g => g.CASE_ID).ToArray())//按箱顺序
            {
                try
                {
                    // A case is either fully split into inner packs or not split at all. For
                    // example, a case with rows "A", "A" and "" is rejected, and the catch below
                    // records it as failed while the other cases go on.
                    if (group.Any(a => !string.IsNullOrEmpty(a.PICK_UDF3)))//箱下存在维护内箱
                    {
                        if (group.Any(a => string.IsNullOrEmpty(a.PICK_UDF3)))//箱下存在不维护内箱
                        {
                            throw new BusinessException($"数据有误！箱:" + group.Key + ",存在未维护的内包装");
                        }

                        // Each distinct inner pack gets its own call and child context. For
                        // example, case C1 with packs A (2 rows) and B (1 row) makes two cancel
                        // calls.
                        foreach (var iGrouping in group.ToList().GroupBy(s => s.PICK_UDF3))//按内箱顺序
                        {
                            using (IWorkContextScope childContainer = UnityTool.GetCreateChildContainer(whConfig))
                            {
                                var shippingunitywork = childContainer.WorkContext as IWmsWorkContext;
                                List<string> pickIdList = iGrouping.Select(s => s.PICK_ID).ToList();
                                // ORDER_LINE_ID.Value throws when a row has no line id, and that
                                // exception is caught as a failure of this case.
                                List<decimal> lineIdList = iGrouping.Select(s => s.ORDER_LINE_ID.Value).Distinct().ToList();
                                CancelPick(id, true, lineIdList, pickIdList, shippingunitywork);
                            }

                        }
                    }
                    else
                    {
                        //不维护内箱
                        if (group.Key.CheckIsNull())
                            throw new BusinessException($"数据有误！未维护箱");

                        // Without inner packs, all rows of the case are cancelled in one call
                        // inside one child context.
                        using (IWorkContextScope childContainer = UnityTool.GetCreateChildContainer(whConfig))
                        {
                            var shippingunitywork = childContainer.WorkContext as IWmsWorkContext;
                            List<string> pickIdList = group.Select(s => s.PICK_ID).ToList();
                            List<decimal> lineIdList = group.Select(s => s.ORDER_LINE_ID.Value).Distinct().ToList();
                            CancelPick(id, false, lineIdList, pickIdList, shippingunitywork);
                        }
                    }

                    // Only the first successful case adds a "Y" entry. With three cases where the
                    // second fails, the result is [Y, N].
                    if (!isSendMail)
                    {
                        isSendMail = true;
                        result.Add(new SyncResult() { IS_OK = "Y" });
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and recorded with the order id and message, and the
                    // loop moves on to the next case.
                    LogExExt.LogFullException($"取消拣货失败", ex);
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = id,
                        DATA_LINE_ID = string.Join(",", group),
                        ERROR_MSG = ex.Message
                    });
                }
            }

            // Per-case failures never surface as exceptions here, so callers must read IS_OK on
            // each entry.
            return result;
        }

        /// <summary>
        /// Cancels the given picks of the order in the box's own work context
        /// (OutboundInfoService.DetailCancelPick); the first failure is thrown, so the box is reported
        /// as failed. Whether the box is split into inner packs does not change the cancel.
        /// </summary>
        private void CancelPick(string id, bool isInnerCase, List<decimal> lineIds, List<string> pickIds, IWmsWorkContext workContext)
        {
            // A null result list leaves fail null, so nothing is thrown.
            var results = workContext.Resolve<OutboundInfoService>().DetailCancelPick(pickIds, workContext);
            var fail = results?.FirstOrDefault(n => n.IS_OK == "N");
            if (fail != null)
            {
                throw new BusinessException(fail.ERROR_MSG);
            }
        }

        /// <summary>
        /// Rejects a partial selection: selected pick rows may not leave other rows of the same
        /// inner pack, or of the same case when it has no inner packs, unselected.
        /// </summary>
        public void CheckDetailCancelPickMsg(string orderId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            IQueryable<shipping_pick_detail> queryable = _repo.GetQueryableByQuery<shipping_pick_detail>(o => o.SHIPPING_ORDER_ID == orderId);
            if (!lineIds.IsEmpty())
                queryable = queryable.Where(w => lineIds.Contains(w.ORDER_LINE_ID.Value));
            if (!pickIds.IsEmpty())
                queryable = queryable.Where(w => pickIds.Contains(w.PICK_ID));

            var pickDetails = queryable.Select(s => new
            {
                s.CASE_ID,
                s.PICK_ID,
                s.PICK_UDF3
            }).ToList();
            // Rows with the same CASE_ID are grouped, so a case seen on several selected rows is
            // checked only once.
            var caseGroup = pickDetails.GroupBy(g => g.CASE_ID);
            var pickIdList = pickDetails.Select(g => g.PICK_ID).ToList();
            var caseIds = caseGroup.Select(s => s.Key).ToList();
            // These are the rows in the same cases that were not selected; this query is not
            // limited to orderId, so same-id cases of other orders count too.
            var details = _repo.GetQueryableByQuery<shipping_pick_detail>(g => caseIds.Contains(g.CASE_ID) && !pickIdList.Contains(g.PICK_ID)).ToList();
            foreach (var pickDetail in caseGroup)
            {
                if (pickDetail.Any(a => !string.IsNullOrEmpty(a.PICK_UDF3)))
                {
                    // Every inner pack of the selected rows is checked against the unselected rows.
                    foreach (var innerCase in pickDetail.Where(a => !string.IsNullOrEmpty(a.PICK_UDF3)).Select(s => s.PICK_UDF3).Distinct())
                        if (details.Any(w => w.PICK_UDF3 == innerCase))
                            throw new BusinessException($"明细取消拣货，内包装:{innerCase} 存在多条未选中");
                }
                else
                {
                    // For example, case C1 holds p1 and p2 and only p1 is selected; p2 is in
                    // details, so this throws.
                    if (details.Any(w => w.CASE_ID == pickDetail.Key))
                        throw new BusinessException($"明细取消拣货，箱号:{pickDetail.Key} 存在多条未选中");
                }
            }
        }

        /// <summary>
        /// 获取相应的拣货明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        protected List<shipping_pick_detail> GetShippingPickDetailByLineIds(string orderId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            IQueryable<shipping_pick_detail> queryable = _repo.GetQueryableByQuery<shipping_pick_detail>(a => a.SHIPPING_ORDER_ID == orderId);
            // The dynamic filter is built only when a list is given; null or empty lists add no
            // condition.
            if (pickIds != null || lineIds != null)
            {
                var exp = new DefaultLambdaExpression<shipping_pick_detail>();
                if (lineIds != null && lineIds.Count > 0)
                {
                    // The same ids are matched against both ORDER_LINE_ID (as nullable) and
                    // LINE_ID within one built expression.
                    exp.Contains("ORDER_LINE_ID", lineIds.Cast<decimal?>().ToArray());
                    exp.Contains("LINE_ID", lineIds.ToArray());
                }

                if (pickIds != null && pickIds.Count > 0)
                {
                    exp.Contains("PICK_ID", pickIds.ToArray());
                }
                // If no condition was added, every pick row of the order is returned.
                if (exp.HasExpression())
                {
                    var lambda = exp.GetExpression();
                    queryable = queryable.Where(lambda);
                }
            }
            return queryable.ToList();
        }

        #endregion

        /// <summary>
        /// 校验收货单明细是否被btb使用并且已导出格式
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private bool CheckBillingReceviableDetailExist(receipt receipt, ref string errMsg)
        {
            // A receipt without EXTERNAL_RECEIPT_ID is never treated as billed.
            if (!string.IsNullOrEmpty(receipt.EXTERNAL_RECEIPT_ID))
            {
                // One receivable detail is looked up by the external receipt id as its billing
                // level value.
                billing_receivable_detail billingReceivableDetail = _repo.Get<billing_receivable_detail>(b => b.BILLING_LEVEL_VALUE_ID == receipt.EXTERNAL_RECEIPT_ID);
                //当存在应收信息且当前应收的计费层为收货单时
                if (billingReceivableDetail != null)
                {
                    //存储费且导出格式
                    if (_repo.Get<billing_receivable>(g => g.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && g.RECEIVABLE_ID == billingReceivableDetail.RECEIVABLE_ID) != null
                        && !string.IsNullOrEmpty(billingReceivableDetail.BILLING_LEVEL_FILED) && !string.IsNullOrEmpty(billingReceivableDetail.BILLING_LEVEL_VALUE_ID))
                    {
                        // The message is assembled from resource keys through R(), and true tells
                        // the caller the receipt is already billed.
                        errMsg = ("EXTERNAL_RECEIPT_ID".R() + ":" + billingReceivableDetail.BILLING_LEVEL_VALUE_ID + "ReceivingController_000025".R()).R();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 检查字符串是否存在
        /// </summary>
        /// <param name="name">提示名字</param>
        /// <param name="str">字符串</param>
        /// <exception cref="BusinessException"></exception>
        public void CheckStrExsit(string name, string str)
        {
            // Any value that CheckIsNull treats as null fails, with the given name in the message.
            if (str.CheckIsNull())
                throw new BusinessException($"{name}:值不能为空");
        }
        /// <summary>
        /// 检查对象是否存在
        /// </summary>
        /// <param name="name">提示名字</param>
        /// <param name="val">对象</param>
        /// <exception cref="BusinessException"></exception>
        private void CheckObjExist(string name, object val)
        {
            // Only a null reference fails here; empty collections or default values pass.
            if (val == null)
                throw new BusinessException($"{name}:未获取到数据");
        }

        /// <summary>
        /// 保存点验信息
        /// </summary>
        /// <param name="editDTO"></param>
        public void SaveInitialInspect(InitialInspectEditDTO editDTO)
        {
            // The lock is keyed by receipt id with the NoWait condition, and `using var` keeps it
            // until the method ends, after the commit.
            using var _ = QuantumLockManagerProxy.GetQuantumLockManager("InitialInspect", editDTO.ReceiptId, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
            // The warehouse id is set on the lock before Lock is called.
            _.SetWhId(CommonMethod.GetWhGid(unity));
            _.Lock();
            // All lines of the receipt are loaded, because the receive-quantity step works on
            // every line, not just the chosen SKU.
            List<receipt_detail> details = _repo.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == editDTO.ReceiptId);
            IEnumerable<receipt_detail> rdetail = details.Where(x => x.SKU_ID == editDTO.SkuId);
            if (!rdetail.Any())
                throw new BusinessException("入库单不存在该货品".R());
            // Reject quantities go only to the lines of the SKU, while equipment details attach to
            // its first matching line.
            SaveRejectQty(editDTO, rdetail);
            SaveReceiveQty(editDTO, details);
            SaveReceiptEquipmentDetail(editDTO, rdetail.First());
            // The single Commit comes after all three save steps, so an exception in any of them
            // skips it.
            _unitOfWork.Commit(true);
        }

    }
}
