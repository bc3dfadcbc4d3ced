/*
 * Runs quality checks on inbound QC detail lines, either for a comma-separated list of QC orders
 * (Qc) or for chosen lines of one order (DetailQc). Both take a distributed lock named "OneKeyQc"
 * and load only lines in New or Processing status. They group those lines by SKU, run SaveQcInfo
 * on each group through MultiTaskFactory, then call UpdateQcStatus to roll up the order status.
 * Errors raised inside the locked try block become SyncResult rows with IS_OK "N"; DetailQc folds
 * those rows into one summary string. A sub-config flag decides how receipts in putaway status 20
 * are held back from Qc.
 */
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Applications.Cloud;
using Quantum.Applications.Configration;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.DataAccess;
using Quantum.Framework.Field;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CustomAttribute;
using Quantum.FrameWorkCore.DDD;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Basis;
using SCM.WMS7.DTO.Count;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.General;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Vas;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Basis;
using SCM.WMS7.Service.Basis.Label;
using SCM.WMS7.Service.Basis.LabelNew;
using SCM.WMS7.Service.Basis.Report;
using SCM.WMS7.Service.Basis.Report.CustomizeReport;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Device;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.BackToLineOut;
using SCM.WMS7.Service.Outbound.Call;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic;
using System.Linq.Expressions;
using System.Timers;
using Com.Cet.Electrans.Utilities;
using Dapper;
using FileHelpers;
using log4net;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.DependencyInjection;
using Remotion.Linq.Collections;
using SCM.WMS7.Service.CustomerPort;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.FileHelp;
using Remotion.Collections;
using SCM.WMS7.Service.Ftp;
using Quantum.Framework.Network.Ftp;
using SCM.WMS7.DTO.Basis.WHDevice;
using SCM.WMS7.DTO.Vas.Enum;
using SCM.WMS7.Service.Tools.Flexsim;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.ControlHost.Request;
using SCM.WMS7.DTO.ControlHost;
using SCM.WMS7.Service.ControlHost;
using SCM.Cloud;
using SCM.Contract.Cloud.Service.ISerive;
using System.Data.Common;
using Dapper.Contrib.Extensions;
using SCM.WMS7.DTO.Enum.Material;
using SCM.WMS7.DTO.Transactions;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WebWork.DTO;
using SCM.WMS7.Service.Coupling;
using Remotion.Linq.Parsing.Structure.IntermediateModel;
using System.Runtime.CompilerServices;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Outbound;
using SCM.CommonModule.Basis;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 根据QC单号集合批量进行质检
        /// </summary>
        /// <param name="qcids"></param>
        /// <returns></returns>
        public List<SyncResult> Qc(string qcids)
        {
            #region  初始化
            // Every repository, the InboundFunction helper and the warehouse config come from the
            // same work context that UnityTool returns.
            IWmsWorkContext container = UnityTool.GetUnityContainer();
            CrudRepository<qc_detail> qcRepository = container.Resolve<CrudRepository<qc_detail>>();
            CrudRepository<receipt> receiptResultRepository = container.Resolve<CrudRepository<receipt>>();
            InboundFunction inboundFunction = container.Resolve<InboundFunction>();
            UnitOfWork<scmwmsContext> unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase baseRepository = container.Resolve<CrudRepositoryBase>();
            var resultList = new List<SyncResult>();
            var tempList = new List<SyncResult>();
            string strResult = string.Empty;
            // Empty entries are dropped, so "QC1,,QC2" gives ["QC1","QC2"]. Duplicates are kept,
            // so "QC1,QC1" also calls UpdateQcStatus twice further down.
            List<string> listKey = qcids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s).ToList();

            // Each requested QC id becomes an OrderDetailAction, so one lock covers every order in
            // the request.
            List<OrderDetailAction> lAction = listKey.Select(x => new OrderDetailAction { OrderId = x }).ToList();
            #endregion

            #region 分布式锁
            // DetailQc uses the same lock name, so both entry points go through one lock manager
            // name. The manager is disposed when the using block ends.
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("OneKeyQc", lAction))
            {
                var whconfig = container.Resolve<WHConfigQueryDTO>();
                quantumLockManager.SetWhId(whconfig.WH_GID);
                // The warehouse id and expiry are set on the manager before Lock() is called.
                // Lock() sits outside the try, so a failure to lock reaches the caller instead of
                // becoming a result row.
                quantumLockManager.SetExpireTime(3600000);
                quantumLockManager.Lock();

                try
                {
                    #region 请求参数校验
                    // IDs with no New or Processing lines are skipped without a message of their
                    // own.
                    List<qc_detail> qcDetails = qcRepository.GetByQuery(q => listKey.Contains(q.QC_ID) && (q.QC_STATUS_SC == QcStatus.New || q.QC_STATUS_SC == QcStatus.Processing));
                    if (qcDetails == null || qcDetails.Count <= 0)
                    {
                        // If nothing is eligible, one failure row is returned with the raw qcids
                        // string as DATA_ID.
                        strResult = C.R("InboundInfoService_000258"/*没有查到可以进行质检的明细*/);
                        resultList.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = qcids,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = strResult
                        });
                        return resultList;
                    }
                    // Each receipt is loaded once, even when several QC lines point to it.
                    var receiptids = qcDetails.Select(x => x.RECEIPT_ID).Distinct().ToList();
                    var AllReceipts = receiptResultRepository.GetByIDs(x => x.RECEIPT_ID, receiptids);

                    List<string> FilterReceiptids = new List<string>();
                    foreach (var ritem in AllReceipts)
                    {
                        // Only putaway status 20 is checked here. Receipts in any other status
                        // pass through unchanged.
                        switch (ritem.PT_STATUS_SC)
                        {
                            case 20://上架中部分质检的情况
                                // With the flag set to "Y", a status-20 receipt is blocked only
                                // when one of its linked putaway task details has status other
                                // than 30. Without the flag, every status-20 receipt is blocked.
                                if (IsPartReceiptPutawayConfirmOneKeyQc(container))
                                {
                                    var curQcDetailDic = qcDetails.Where(p => p.RECEIPT_ID == ritem.RECEIPT_ID).ToList();
                                    var putawayTaskGuids = curQcDetailDic.Select(p => p.RECEIVED_ID).Distinct().ToList();
                                    // A QC line's RECEIVED_ID is matched against the GUID of a
                                    // putaway task detail, which limits the check to tasks created
                                    // from these QC lines.
                                    var putawayTaskDetailList = baseRepository.GetByQuery<putaway_task_detail>(p => p.RECEIPT_ID == ritem.RECEIPT_ID && putawayTaskGuids.Contains(p.GUID) && p.PT_STATUS_SC != 30, true);

                                    if (putawayTaskDetailList != null && putawayTaskDetailList.Any())
                                    {
                                        // All matched details share ritem.RECEIPT_ID, so this adds
                                        // that one receipt id.
                                        FilterReceiptids.AddRange(putawayTaskDetailList.Select(p => p.RECEIPT_ID).Distinct().ToList());
                                        // One error row is written per blocked receipt, under the
                                        // first QC id found for it, even when several QC orders
                                        // share that receipt.
                                        var tempQC = qcDetails.FirstOrDefault(x => x.RECEIPT_ID == ritem.RECEIPT_ID);
                                        tempList.Add(new SyncResult()
                                        {
                                            WH_ID = ritem.WH_ID,
                                            DATA_ID = tempQC.QC_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = C.R("质检单对应的入库单正在上架中，无法一键质检"),
                                        });
                                    }
                                }
                                else
                                {
                                    FilterReceiptids.Add(ritem.RECEIPT_ID);
                                    var tempQC = qcDetails.FirstOrDefault(x => x.RECEIPT_ID == ritem.RECEIPT_ID);
                                    tempList.Add(new SyncResult()
                                    {
                                        WH_ID = ritem.WH_ID,
                                        DATA_ID = tempQC.QC_ID,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("质检单对应的入库单正在上架中，无法一键质检"),
                                    });
                                }
                                break;
                            default:
                                break;

                        }
                    }
                    if (FilterReceiptids.Any())
                    {
                        // All QC lines of blocked receipts are dropped before any quality check is
                        // saved.
                        qcDetails = qcDetails.Where(x => !FilterReceiptids.Contains(x.RECEIPT_ID)).ToList();
                    }
                    if (!qcDetails.Any())
                    {
                        // If every line was blocked, only the blocked-receipt rows come back. For
                        // example, "A,B" on two status-20 receipts returns two "N" rows and saves
                        // nothing.
                        return tempList;
                    }

                    List<string> listSkuID = qcDetails.Select(s => s.SKU_ID).Distinct().ToList();

                    // Only the first remaining line's OWNER_ID is passed. Any exception raised by
                    // the check is caught below and becomes a result row.
                    CheckSkuStatesEnabel(listSkuID, qcDetails.FirstOrDefault()?.OWNER_ID);
                    #endregion

                    #region 待质检的商品汇总校验

                    var tempQcDetail = qcDetails;

                    List<SaveQcDelegate> delegates = new List<SaveQcDelegate>();
                    List<object> items = new List<object>();
                    List<IAsyncResult> results = new List<IAsyncResult>();
                    if (listSkuID.Count > 0)
                    {
                        foreach (var item in listSkuID)
                        {
                            // QC_ID + LINE_ID is compared as a string, not a number. For example,
                            // "Q1"+"9"="Q19" sorts ahead of "Q1"+"10"="Q110" in descending order.
                            var qclist = tempQcDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.QC_ID + o.LINE_ID).ToList();
                            SaveQcDelegate del = new SaveQcDelegate(SaveQcInfo);
                            items.Add(qclist);
                            delegates.Add(del);
                        }
                        // Each SKU group, a List<qc_detail>, is handed to SaveQcInfo together with
                        // the current user, the session id and the warehouse config. The rows
                        // returned replace resultList.
                        resultList = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<qc_detail>(items, true, 0), (item, i) => SaveQcInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), whconfig), null);
                    }
                    // The roll-up runs for every requested id, including ones that were filtered
                    // out or had no eligible lines. Any text it returns is appended to strResult.
                    foreach (var single in listKey)
                    {
                        strResult += inboundFunction.UpdateQcStatus(single, null, false, true);
                    }
                    // A non-empty strResult means at least one status update reported a problem.
                    // All such problems are reported in one combined row.
                    if (!string.IsNullOrEmpty(strResult))
                    {
                        resultList.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = qcids,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000273"/*;更新质检单状态异常*/) + "," + C.R("VAS_000274"/*请求参数*/) + ":" + strResult
                        });
                    }
                    #endregion
                }
                catch (Exception myE)
                {
                    // Rows already collected are kept. The exception adds one more failure row
                    // that carries the whole qcids string.
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = qcids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000021") + ":" + myE.Message
                    });
                }
                // Blocked-receipt rows are appended after the QC results, also when the try block
                // failed.
                if (tempList.Any())
                    resultList.AddRange(tempList);
            }
            #endregion

            return resultList;
        }

        /// <summary>
        /// 上架一键确认 质检部分商品时按钮判断
        /// </summary>
        /// <param name="unity"></param>
        /// <returns></returns>
        private bool IsPartReceiptPutawayConfirmOneKeyQc(IWmsWorkContext unity)
        {
            // Only an exact "Y" turns the behaviour on. A null value, "y" or any other value
            // yields false.
            var resStr = CommonMethod.GetSubConfig(unity, "IsPartReceiptPutawayConfirmOneKeyQc");
            if ("Y" == resStr)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Runs quality checks on selected lines of one QC order and returns a summary string. An
        /// empty string means no failure rows were produced. Each line id must parse as a decimal:
        /// a bad id throws FormatException before the lock is taken, and that exception is not
        /// caught here.
        /// </summary>
        public string DetailQc(string qcid, List<string> lineids)
        {
            #region  初始化
            IWmsWorkContext container = UnityTool.GetUnityContainer();
            CrudRepository<qc_detail> qcRepository = container.Resolve<CrudRepository<qc_detail>>();
            InboundFunction inboundFunction = container.Resolve<InboundFunction>();
            UnitOfWork<scmwmsContext> unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            List<SyncResult> resultList = new List<SyncResult>();
            List<decimal> listKey = lineids.Select(s => decimal.Parse(s)).ToList();
            #endregion

            #region 分布式锁
            // Unlike Qc, no order list is passed here. Each line is locked separately in the loop
            // below.
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("OneKeyQc"))
            {
                var whconfig = container.Resolve<WHConfigQueryDTO>();
                quantumLockManager.SetWhId(whconfig.WH_GID);
                foreach (decimal qcItemID in listKey)
                {
                    // Each line is locked with the key qcid plus line id before the next line is
                    // set up. These calls are outside the try, so a lock failure reaches the
                    // caller.
                    quantumLockManager.Init(qcid, qcItemID, QuantumLockManagerProxy.LockCondition.NoWait);
                    quantumLockManager.Lock();
                }
                try
                {
                    #region 请求参数校验

                    // Lines that are not New or Processing are left out, even when the caller
                    // asked for them.
                    var tempQcDetail = qcRepository.GetByQuery(q =>
                         q.QC_ID == qcid && listKey.Contains(q.LINE_ID)
                         && (q.QC_STATUS_SC == QcStatus.New || q.QC_STATUS_SC == QcStatus.Processing));


                    // An empty result throws BusinessException. The catch below turns it into an
                    // order-level failure row.
                    CheckQcDetailExist(tempQcDetail);

                    List<string> listSkuID = tempQcDetail.Select(s => s.SKU_ID).Distinct().ToList();
                    #endregion

                    #region 待质检的商品汇总校验

                    List<SaveQcDelegate> delegates = new List<SaveQcDelegate>();
                    List<object> items = new List<object>();
                    List<IAsyncResult> results = new List<IAsyncResult>();
                    if (listSkuID.Count > 0)
                    {
                        foreach (var item in listSkuID)
                        {
                            var qclist = tempQcDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.QC_ID + o.LINE_ID).ToList();
                            SaveQcDelegate del = new SaveQcDelegate(SaveQcInfo);
                            items.Add(qclist);
                            delegates.Add(del);
                        }
                        resultList = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<qc_detail>(items, true, 0), (item, i) => SaveQcInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), whconfig), null);
                    }

                    // The status roll-up runs once for the single order, whatever the SKU groups
                    // returned.
                    var strResult = inboundFunction.UpdateQcStatus(qcid, null, false, true);

                    if (!string.IsNullOrEmpty(strResult))
                    {
                        resultList.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = qcid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000273"/*;更新质检单状态异常*/) + "," + C.R("VAS_000274"/*请求参数*/) + ":" + strResult
                        });
                    }

                    #endregion
                }
                catch (Exception myE)
                {
                    resultList.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = qcid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000021") + ":" + myE.Message
                    });
                }

                // Failure rows are split into line-level rows (DATA_LINE_ID set) and order-level
                // rows (DATA_LINE_ID empty).
                List<SyncResult> lineIDList = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
                List<SyncResult> lineIDList_Y = resultList.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();

                if (lineIDList.Count > 0)
                {
                    List<SyncResult> lineIDList_Y2 = resultList.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();

                    // The format arguments are: total rows minus order-level failures, successful
                    // line rows, failed line rows, and the messages. Line messages come first,
                    // then order messages, joined with no separator between the two groups. For
                    // example, 3 "Y" lines, 1 "N" line and 1 order-level "N" give 4, 3, 1.
                    return string.Format(C.R("InboundInfoService_000259"),
                        resultList.Count - lineIDList_Y.Count, lineIDList_Y2.Count, lineIDList.Count, string.Join(";", lineIDList.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", lineIDList_Y.Select(s => s.ERROR_MSG).ToArray()));
                }

                if (lineIDList_Y.Count > 0)
                {
                    // With no line-level failures, only the order-level messages are returned,
                    // joined by ";".
                    return string.Join(";", lineIDList_Y.Select(s => s.ERROR_MSG).ToArray());
                }
            }
            #endregion

            return "";
        }

        /// <summary>
        /// 检查qcDetail是否存在
        /// </summary>
        /// <param name="tempQcDetail"></param>
        private void CheckQcDetailExist(List<qc_detail> tempQcDetail)
        {
            // The check uses the IsEmpty extension and throws a localized BusinessException, so
            // callers inside a try block report it as a failure row.
            if (tempQcDetail.IsEmpty())
            {
                throw new BusinessException(C.R("Inbound_001111"/*质检单不存在或者已经完成对应的商品*/));
            }
        }
        /// <summary>
        /// 检查qcDetail History是否存在
        /// </summary>
        /// <param name="tempQcDetail"></param>
        private void CheckQcHistoryDetailExist(List<qc_detail_history> tempQcDetail)
        {
            // Same check as CheckQcDetailExist, but for history rows, with its own message key.
            if (tempQcDetail.IsEmpty())
            {
                throw new BusinessException(C.R("Inbound_001112"/*质检单不存在或者已经完成对应的商品*/));
            }
        }
    }
}
