/*
 * Updates the distribution status of chosen lines on one receipt, and sends a batch receiving
 * request either to pallet receiving or to plain receiving. The three distribution methods share
 * one pattern. Each resolves a repository and unit of work from the warehouse container, loads the
 * receipt's detail rows, and walks a comma-separated list of line ids. For each id it records a Y
 * or N result and changes the status on the loaded row in memory, then commits once after the
 * loop. Missing lines or lines in the wrong status are reported and skipped, so they do not stop
 * the batch. The receiving method checks for pallet rows first and then delegates to one of two
 * receiving methods.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.EF.EFHelper;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Processor.OptionsProcess;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 进货单主信息(V2.22.0)主表服务相关操作实现类
    /// </summary>	
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region //SCM.WMS7.Service.Custom.临时
        /// <summary>
        /// 分配锁
        /// </summary>
        /// <returns></returns>
        public List<DTO.Other.SyncResult> DistributeLock(string receiptId, string lineIds, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // GetUnityContainer takes wh by ref, so it may replace the passed value. The
            // repository and unit of work are both resolved from the container it returns.
            var unity = UnityTool.GetUnityContainer(ref wh);
            List<DTO.Other.SyncResult> syncResultList = new List<DTO.Other.SyncResult>();
            var rep = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // All rows with this RECEIPT_ID are loaded once and matched in memory, so each
            // requested id costs no extra query.
            List<receipt_detail> receiptDetails = rep.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(receiptId));
            // Ids are split on commas without trimming or dropping empties. An empty lineIds
            // yields one empty id, and a non-numeric id makes Convert.ToDecimal throw as soon as
            // it is compared against a loaded row.
            string[] lineidss = lineIds.Split(',');
            for (int i = 0; i < lineidss.Length; i++)
            {
                string lineid = lineidss[i];
                // Ids are compared as decimals, so "7" and "7.0" find the same line.
                var detail = receiptDetails.FirstOrDefault(n => n.LINE_ID == Convert.ToDecimal(lineid));
                if (detail == null)
                {
                    // For an unknown id, the failure entry echoes the raw text from the list,
                    // because there is no row to read LINE_ID from.
                    syncResultList.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = receiptId,
                        DATA_LINE_ID = lineid.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000217")
                    });
                    continue;
                }
                // Only lines whose status is exactly 10 can be locked. A repeated id such as "3,3"
                // is locked on the first pass and rejected on the second, because by then its
                // status is 40.
                if (detail.DISTRIBUTE_STATUS_SC!= 10)
                {
                    syncResultList.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = receiptId,
                        DATA_LINE_ID = detail.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000220")
                    });
                    continue;
                }
                //锁定
                detail.DISTRIBUTE_STATUS_SC = 40;

                syncResultList.Add(new DTO.Other.SyncResult()
                {
                    DATA_ID = receiptId,
                    DATA_LINE_ID = detail.LINE_ID.ToString(),
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            // Nothing is saved per line. The status changes on the loaded rows are written only by
            // this single commit, so an exception earlier in the loop leaves none of them written.
            uow.Commit(true);
            return syncResultList;
        }

        /// <summary>
        /// 分配清除
        /// </summary>
        /// <returns></returns>
        public List<DTO.Other.SyncResult> DistributeClear(string receiptId, string lineIds, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            List<DTO.Other.SyncResult> syncResultList = new List<DTO.Other.SyncResult>();
            var rep = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            List<receipt_detail> receiptDetails = rep.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(receiptId));
            DistributeService distributeService = unity.Resolve<DistributeService>();
            // Init must be called before GetDetail. It receives the same row objects that the loop
            // below edits.
            distributeService.Init(receiptDetails, showOnlyDistributable: true);
            var distribute = distributeService.GetDetail();

            string[] lineidss = lineIds.Split(',');
            for (int i = 0; i < lineidss.Length; i++)
            {
                string lineid = lineidss[i];
                var detail = receiptDetails.FirstOrDefault(n => n.LINE_ID == Convert.ToDecimal(lineid));
                if (detail == null)
                {
                    syncResultList.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = receiptId,
                        DATA_LINE_ID = lineid.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000217")
                    });
                    continue;
                }
                // Only locked lines can be cleared. A duplicate id is rejected on its second pass,
                // because the first pass already moved the line out of Lock.
                if (detail.DISTRIBUTE_STATUS_SC != DTO.Enum.ProcessStatus.Lock)
                {
                    syncResultList.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = receiptId,
                        DATA_LINE_ID = detail.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000221")
                    });
                    continue;
                }
                //取消锁定
                detail.DISTRIBUTE_STATUS_SC = DTO.Enum.ProcessStatus.New;
                //分配了多少数量
                var dis = distribute.Where(n => detail.LINE_ID == n.LINE_ID);
                // After unlocking, the status follows from the summed DISTRIBUTED_QTY for this
                // line. With RECEIVED_QTY 100, a sum of 60 gives Processing and a sum of 100 or
                // more gives Complete. A sum of 0 or below, or no distribution rows at all, leaves
                // New.
                if (dis.Any())
                {
                    var qty = dis.Sum(n => n.DISTRIBUTED_QTY);
                    if (qty > 0)
                    {
                        if (qty >= detail.RECEIVED_QTY)
                        {
                            detail.DISTRIBUTE_STATUS_SC = DTO.Enum.ProcessStatus.Complete;
                        }
                        else
                        {
                            detail.DISTRIBUTE_STATUS_SC = DTO.Enum.ProcessStatus.Processing;
                        }
                    }
                }
                
                syncResultList.Add(new DTO.Other.SyncResult()
                {
                    DATA_ID = receiptId,
                    DATA_LINE_ID = detail.LINE_ID.ToString(),
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            // As in the lock method, every status change in the loop is written by this one
            // commit.
            uow.Commit(true);
            return syncResultList;
        }

        /// <summary>
        /// 分配状态重置
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<DTO.Other.SyncResult> DistributeStatusReply(string receiptId, string lineIds, WHConfigQueryDTO wh = null)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            List<DTO.Other.SyncResult> syncResultList = new List<DTO.Other.SyncResult>();
            var rep = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            List<receipt_detail> receiptDetails = rep.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(receiptId));
            var service = unity.Resolve<DistributeService>();
            service.Init(receiptDetails, showOnlyDistributable: true);
            var distributeDetailQueryDTOs = service.GetDetail();

            string[] lineidss = lineIds.Split(',');
            for (int i = 0; i < lineidss.Length; i++)
            {
                string lineid = lineidss[i];
                var detail = receiptDetails.FirstOrDefault(n => n.LINE_ID == Convert.ToDecimal(lineid));
                if (detail == null)
                {
                    syncResultList.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = receiptId,
                        DATA_LINE_ID = lineid.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000217")
                    });
                    continue;
                }
                // Reset is refused for lines that are locked or still New. Any other status, for
                // example Processing or Complete, is set back to New whatever quantity has been
                // distributed.
                if (detail.DISTRIBUTE_STATUS_SC == DTO.Enum.ProcessStatus.Lock || detail.DISTRIBUTE_STATUS_SC == DTO.Enum.ProcessStatus.New)
                {
                    syncResultList.Add(new DTO.Other.SyncResult()
                    {
                        DATA_ID = receiptId,
                        DATA_LINE_ID = detail.LINE_ID.ToString(),
                        IS_OK = "N",           
                        ERROR_MSG = C.R("InboundReceivingService_Check2")
                    });
                    continue;
                }
                //状态重置
                detail.DISTRIBUTE_STATUS_SC = DTO.Enum.ProcessStatus.New;

                syncResultList.Add(new DTO.Other.SyncResult()
                {
                    DATA_ID = receiptId,
                    DATA_LINE_ID = detail.LINE_ID.ToString(),
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            // One commit writes every reset made in the loop, and each rejected line keeps its
            // status.
            uow.Commit(true);
            return syncResultList;
        }
        /// <summary>
        /// 自定义批量收货窗体
        /// 有托盘明细时调用托盘批量接收，否则调用批量收货
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        public List<DTO.Other.SyncResult> CustomizationBatchReceiving(string id, string lineid, WHConfigQueryDTO wh = null)
        {
            // The using block disposes the child container it creates when either branch returns.
            using (UnityTool.GetCreateChildContainer(ref wh)) {
                var rep = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
                SearchParameters search = new SearchParameters();
                // A page size of 9999 caps how many pallet rows this check can return. Only their
                // existence and their LINE_ID values are used afterwards.
                search.PageInfo.PageSize = 9999;
                search.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "RECEIPT_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equals,
                    Value = id
                });
                // A null, empty or "0" lineid adds no line filter, so the whole receipt is
                // checked. Otherwise the ids are parsed with Decimal.Parse, empty entries are
                // dropped, and a non-numeric entry throws.
                if (!string.IsNullOrEmpty(lineid) && lineid != "0")
                {
                    var lineids = lineid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => Decimal.Parse(s)).ToArray();
                    // The parsed ids restrict the pallet rows by RECEIPT_LINE_ID.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "RECEIPT_LINE_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Include,
                        Value = lineids
                    });
                }
                var s = rep.GetByPage(search).ToList();
                // If any pallet row matches, the pallet path is taken with a null warehouse
                // argument. It receives the distinct LINE_ID values of the pallet rows themselves,
                // not the receipt line ids passed in: rows with LINE_IDs 5, 5 and 6 become "5,6".
                if (s.Count > 0) {
                    LogEx.LogInfo(String.Format(C.R("InboundInfoService_000222"), id));
                    return PalletizedBatchReceiving(id, String.Join(",", s.Select(s => s.LINE_ID).Distinct().ToArray()),null);
                }
                LogEx.LogInfo(String.Format(C.R("InboundInfoService_000223"), id));
                // With no pallet rows, plain batch receiving gets the original lineid text
                // unchanged, along with the container and the warehouse settings.
                return BatchReceiving(id, lineid, unity, wh);
            }
        }

        /// <summary>
        /// 设置IGenerateRecevingOptionsProcess实现 方便切换独立部署的vip与集成的vip选项
        /// </summary>
        /// <param name="generateRecevingOptionsProcess"></param>
        public void SetIGenerateRecevingOptionsProcess(IGenerateRecevingOptionsProcess generateRecevingOptionsProcess)
        {
            // The given implementation replaces the field value for this instance, and no null
            // check is made here.
            this.generateRecevingOptionsProcess = generateRecevingOptionsProcess;
        }

        #endregion
    }

}
