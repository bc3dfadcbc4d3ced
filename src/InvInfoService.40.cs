/*
 * Imports counted quantities for inventory count lines and checks them for differences.
 * SaveImportInvCountDetail updates an existing count line or appends a new one, then commits.
 * After that it moves the count header and a status-task row forward. A released header goes to
 * in-counting, and the counted status is set once no line of the imported type is still New. The
 * detail type "REC" swaps all three statuses used for their recount versions, and failures come
 * back as SyncResult entries instead of being thrown.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.ExceptionHandling;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InvCount;
using SCM.WMS7.DTO.InvInfo;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CrossDomain;
using SCM.WMS7.Service.EventInter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.RuleLine;
using SCM.WMS7.Service.Transaction;
using SCM.WMS7.Service.Transaction.Count;
using SCM.WMS7.Service.Transaction.Import;
using SCM.WMS7.Service.Validator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region Keep
        /// <summary>
        /// Returns an empty string when the stored case quantity matches the whole cases derived
        /// from units, otherwise a formatted message naming LINE_ID and SKU_ID.
        /// </summary>
        private string checkInvCountDetail(InvCountDetailQueryDTO detailDTO)
        {
            StringBuilder sb = new StringBuilder();
            // Both sides are truncated, so only whole cases are compared: a quotient of 2.08 and
            // an INV_CASE_QTY of 2.5 both become 2 and pass.
            if (Math.Truncate(detailDTO.INV_CASE_QTY) != Math.Truncate(CommonMethod.GetDecDivide(detailDTO.INV_QTY, detailDTO.CASE_LEVEL_QTY)))
                sb.Append(string.Format(C.R("InvInfoService_000527"), detailDTO.LINE_ID, detailDTO.SKU_ID));
            return sb.ToString();
        }

        /// <summary>
        /// 导入盘点明细（初盘、复盘）
        /// </summary>
        private List<SyncResult> SaveImportInvCountDetail(IWmsWorkContext unity,InvCountDetailQueryDTO detailDTO, string detailType, import_setting importsetting = null)
        {
            // Stays empty on success; holds a single failed SyncResult when any step inside the
            // try throws.
            List<SyncResult> synclist = new List<SyncResult>();

            // The unit of work and repositories come from the caller's context, so both commits
            // below go through that context.
            var uw = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var invCountRepository = unity.Resolve<CrudRepository<inv_count>>();
            var invCountDetailRepository = unity.Resolve<CrudRepository<inv_count_detail>>();
            var invCountStatusRepository = unity.Resolve<CrudRepository<inv_count_status>>();

            // Defaults are the first-count statuses used for the line, the released header and the
            // header being counted.
            int countStatus = DTO.Enum.InvCountStatus.Counted;
            int RCStatus = DTO.Enum.InvCountStatus.CReleased;
            int InCountingStatus = DTO.Enum.InvCountStatus.InCounting;

            // Only the exact value "REC" selects the recount statuses; any other detail type,
            // including null, keeps the first-count ones.
            if (detailType == "REC")
            {
                countStatus = DTO.Enum.InvCountStatus.Recounted;
                RCStatus = DTO.Enum.InvCountStatus.RCReleased;
                InCountingStatus = DTO.Enum.InvCountStatus.InRecounting;
            }

            try
            {
                // The line is looked up by count id and line id; a hit is updated in place, a miss
                // becomes a new added line.
                var oldData = invCountDetailRepository.GetByID(detailDTO.INVCOUNT_ID, detailDTO.LINE_ID);

                if (oldData != null)
                {
                    // User-defined IC_DUDF properties are matched by name; null or empty imported
                    // values are skipped so stored values stay, and others are stored as strings.
                    var itemList = typeof(InvCountDetailQueryDTO).GetProperties().Where(pj => pj.Name.StartsWith("IC_DUDF")).ToList();
                    var detailPropertyList = typeof(inv_count_detail).GetProperties().Where(pj => pj.Name.StartsWith("IC_DUDF")).ToList();
                    foreach (var item in itemList)
                    {
                        var val = item.GetValue(detailDTO, null);
                        if (val != null && val.ToString() != string.Empty)
                        {
                            var pro = detailPropertyList.FirstOrDefault(f => f.Name == item.Name);
                            if (pro != null)
                            {
                                pro.SetValue(oldData, val.ToString());
                            }
                        }
                    }
                    oldData.COUNT_QTY = detailDTO.COUNT_QTY;
                    oldData.DIFF_QTY = detailDTO.DIFF_QTY;
                    // A non-zero imported DIFF_QTY decides the count: with INV_QTY 10 and DIFF_QTY
                    // -3, COUNT_QTY becomes 7 whatever was imported; with DIFF_QTY 0 and COUNT_QTY
                    // 12, DIFF_QTY becomes 2.
                    if (oldData.DIFF_QTY != 0)
                        oldData.COUNT_QTY = oldData.INV_QTY + detailDTO.DIFF_QTY;
                    else
                        oldData.DIFF_QTY = detailDTO.COUNT_QTY - oldData.INV_QTY;
                    oldData.IS_DIFF = detailDTO.COUNT_QTY == oldData.INV_QTY ? "N" : "Y";
                    oldData.COUNTED_BY = detailDTO.COUNTED_BY;
                    oldData.COUNTED_DATE = detailDTO.COUNTED_DATE;
                    oldData.CASE_LEVEL_QTY = detailDTO.CASE_LEVEL_QTY;
                    // Case quantities are whole cases of the stored units, e.g. COUNT_QTY 25 with
                    // CASE_LEVEL_QTY 12 gives 2.
                    oldData.COUNT_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(oldData.COUNT_QTY, oldData.CASE_LEVEL_QTY));
                    oldData.ADJ_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(oldData.DIFF_QTY, oldData.CASE_LEVEL_QTY));
                    oldData.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(oldData.INV_QTY, oldData.CASE_LEVEL_QTY));

                    // Moving the line off New status is what the completion check below looks for.
                    oldData.INVCOUNT_STATUS_SC = countStatus;
                    this.AutoFillModelData(oldData, true);
                    this.UpdateInvCountDetail(oldData);
                }
                else
                {
                    // A line missing from the count is recorded as an added line flagged as a
                    // difference.
                    inv_count_detail detailModel = new inv_count_detail();
                    WmsAutoMapper.Mapper.Map(detailDTO, detailModel);
                    var dataList = invCountDetailRepository.GetByQuery(x => x.INVCOUNT_ID == detailModel.INVCOUNT_ID);
                    detailModel.LINE_ID = dataList == null || dataList.Count == 0 ? 0 : dataList.FirstOrDefault(x => x.LINE_ID == dataList.Max(xx => xx.LINE_ID)).LINE_ID + 1;
                    // An added line has no book quantity, so the whole counted amount is the
                    // difference.
                    detailModel.DIFF_QTY = detailModel.COUNT_QTY;
                    // As in the update branch, this case quantity is truncated to whole cases.
                    detailModel.ADJ_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(detailModel.DIFF_QTY, detailModel.CASE_LEVEL_QTY));
                    detailModel.IS_ADD = "Y";
                    detailModel.IS_DIFF = "Y";
                    detailModel.IS_WITHOUT_OVERAGE = "Y";
                    detailModel.INVCOUNT_DETAIL_TYPE = detailType;
                    detailModel.INVCOUNT_STATUS_SC = countStatus;
                    this.AutoFillModelData(detailModel, true);
                    this.CreateInvCountDetail(new List<inv_count_detail> { detailModel });
                }

                // The line change is committed before the header logic runs, so it stays stored
                // even when a later step throws and the call reports a failure.
                uw.Commit();

                //更新invcount状态
                inv_count dataModel = invCountRepository.GetByID(detailDTO.INVCOUNT_ID);
                // Only a header still in the released status moves to in-counting, and the start
                // time is stamped on the status row for this count.
                if (dataModel.INVCOUNT_STATUS_SC == RCStatus)
                {
                    //重盘已发布时插入的CompleteTask数据执行开始时间
                    var completeTaskData = invCountStatusRepository.GetByQuery(q => q.ORDER_ID == detailDTO.INVCOUNT_ID && q.STATUS == countStatus).ToList()[0];
                    completeTaskData.EXECUTE_B_DATE = DateTime.Now;
                    this.AutoFillModelData(completeTaskData, true);
                    invCountStatusRepository.Update(completeTaskData);
                    dataModel.INVCOUNT_STATUS_SC = InCountingStatus;
                    this.AutoFillModelData(dataModel, true);
                    this.UpdateInvCount(dataModel);
                }
                //判断导入盘点明细是否已完成
                var importDetail = invCountDetailRepository.GetByQuery(q => q.INVCOUNT_ID == detailDTO.INVCOUNT_ID && q.INVCOUNT_DETAIL_TYPE == detailType);
                // When no line of this type is still New, the end time goes on the same status row
                // and the header takes the counted status; with a single-line count, both this and
                // the released branch above run in one call, ending at counted.
                if (importDetail.FindAll(q => q.INVCOUNT_STATUS_SC == DTO.Enum.InvCountStatus.New).Count == 0)
                {
                    //插入CompleteTask数据执行结束时间
                    var completeTaskData = invCountStatusRepository.GetByQuery(q => q.ORDER_ID == detailDTO.INVCOUNT_ID && q.STATUS == countStatus).ToList()[0];
                    completeTaskData.EXECUTE_E_DATE = DateTime.Now;
                    this.AutoFillModelData(completeTaskData, true);
                    invCountStatusRepository.Update(completeTaskData);
                    dataModel.INVCOUNT_STATUS_SC = countStatus;
                    this.AutoFillModelData(dataModel, true);
                    this.UpdateInvCount(dataModel);
                }
                //记录操作日志
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = detailDTO.INVCOUNT_ID,
                    OperationModule = OperationModule.COUNT,
                    Operation = OperationLog.Operation.ImportDetail
                });

                // The second commit stores the header, status-row and log changes made after the
                // first commit.
                unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, together with the count id and line id taken
                // from the input.
                synclist.Add(new SyncResult()
                {
                    DATA_ID = detailDTO.INVCOUNT_ID,
                    DATA_LINE_ID = detailDTO.LINE_ID.ToString(),
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
            }

            return synclist;
        }

        /// <summary>
        /// 是否存在差异
        /// </summary>
        /// <param name="invCountId"></param>
        /// <returns></returns>
        public bool HasIntCountDifference(string invCountId, string invCountType)
        {
            // A count with no lines of the given type yields false; otherwise any quantity
            // mismatch or IS_DIFF of "Y" counts as a difference.
            bool hasDifference = _inv_count_detailRepository.GetByQuery(n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_DETAIL_TYPE==invCountType)
                    .Any(n => n.INV_QTY != n.COUNT_QTY || n.IS_DIFF == "Y");
            return hasDifference;
        } 
        #endregion

        /// <summary>
        /// Takes no argument and only ever sets the flag to true on this service instance.
        /// </summary>
        public void AllowInvCountAfterREC()
        {
            isAllowInvCountAfterREC = true;
        }
    }
}
