/*
 * Rewrites the expected quantities and UDF fields of an open inbound receipt, found by external
 * receipt id and type, from a ReceiptEditDTO. SaveReceiptHS validates the input with
 * CheckOrderKeys, takes a lock keyed by the external receipt id, and runs all writes inside
 * AppServiceCommon.Commit. Inside, it touches the receipt row, registers the receipt in a
 * CacheReceiptRelatedData instance that carries header and detail state through the later steps,
 * loads the detail rows named by the request's line ids, updates each one, and finally recomputes
 * the receipt's progress.
 */
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.Security;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonMethod;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AdvancedQuery;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Extend;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Tms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Transactions;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Edit.CommonEnum;
using SCM.WMS7.DTO.QueryVM;
using SCM.WMS7.MVC.Authorities;
using SCM.WMS7.Service.Admin;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.LocTransfer;
using SCM.WMS7.Setting;
using static SCM.WMS7.Service.Common.CommonMethod;
using Quantum;
using Quantum.Applications.Logs;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models.Ext;
using SCM.WMS7.Service.Feature.Outbound;
using SCM.WMS7.DTO.CustomsDeclaration.TALDEVAN;
using SCM.WMS7.Service.Cache.V2;
using SCM.WMS7.Service.Cache.V3;
using SCM.WMS7.Service.Cache.V6;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Data;
using SCM.WMS7.Service.GateSchedule;
using SCM.WMS7.Service.IO;
using SCM.WMS7.Service.LiqMisc;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Request;
using SCM.WMS7.Service.Wml.RaltavioZPKService;
using Quantum.Applications.Cache;
using Quantum.FrameWorkCore.CommonMethod.Basic;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class TaldevanService : AppServiceBase
    {
        private CrudRepositoryBase repo;

        public TaldevanService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The CRUD repository comes from the work context passed to the base class.
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        private void CheckOrderKeys(ReceiptEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.RECEIPT_TYPE_SC))
            {
                throw new BusinessException(C.R("RECEIPT_TYPE_SC") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrWhiteSpace(data.EXTERNAL_RECEIPT_ID))
            {
                throw new BusinessException(C.R("EXTERNAL_RECEIPT_ID") + C.R("IS_NOT_NULL"));
            }

            // A null or empty line list skips the line checks, so a header-only request passes.
            // Otherwise every line needs EXTERNAL_LINE_ID and EXPECTED_QTY above zero.
            if (data.ReceiptDetailList != null && data.ReceiptDetailList.Any())
            {
                if (data.ReceiptDetailList.Any(a => a.EXTERNAL_LINE_ID <= 0))
                {
                    throw new BusinessException(C.R("EXTERNAL_LINE_ID") + C.R("IS_NOT_NULL"));
                }
                if (data.ReceiptDetailList.Any(a => a.EXPECTED_QTY <= 0))
                {
                    throw new BusinessException(C.R("RECEIPT") + C.R("数量必须大于0"));
                }
            }
        }

        /// <summary>
        /// 已发货修改收货量
        /// </summary>
        /// <param name="data"></param>
        public void SaveReceiptHS(ReceiptEditDTO data)
        {
            CheckOrderKeys(data);
            // The lock name is the operation plus the external receipt id, with the receipt type
            // passed as extra info. The warehouse id is set before Lock() is called.
            using (var functionStatusProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager($"SaveReceiptHS", $"{data.EXTERNAL_RECEIPT_ID}", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, otherInfoStr: data.RECEIPT_TYPE_SC))
            {
                functionStatusProxy.SetWhId(CommonMethod.GetWhGid(Unity));
                functionStatusProxy.Lock();
                AppServiceCommon.Commit(() =>
                {
                    var status = new List<int> { CommonStatus.Closed, CommonStatus.Cancelled };
                    // Closed and Cancelled receipts are excluded, and .Result waits synchronously
                    // for the query. No open match ends the call with an error.
                    var receipt = repo.GetAsync<receipt>(q => q.EXTERNAL_RECEIPT_ID == data.EXTERNAL_RECEIPT_ID && q.RECEIPT_TYPE_SC == data.RECEIPT_TYPE_SC && !status.Contains(q.RECEIPT_STATUS_SC)).Result;
                    if (receipt == null)
                    {
                        throw new BusinessException(C.R("没有符合条件的入库单信息"));
                    }

                    // Backslashes and single quotes are doubled so the id can sit inside the
                    // single-quoted SQL literal below, for example a'b becomes a''b.
                    var receiptId = receipt.RECEIPT_ID?.Replace("\\", "\\\\").Replace("'", "''");
                    // nameof(receipt) yields "receipt", which is the table name used in the
                    // statement. This header row is written before any detail change.
                    repo.ExecuteSqlCommand($"UPDATE {nameof(receipt)} SET UPDATED_DATE = NOW() WHERE RECEIPT_ID = '{receiptId}'");
                    var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
                    var inboundMethod = Unity.Resolve<InboundCommonMethod>();
                    // Binds the cache to this receipt, and the UDF, detail and OrderId calls on
                    // relatedData below follow it.
                    relatedData.Register(receipt.RECEIPT_ID);
                    #region Udf
                    // The name filter limits Extend to receipt_udf properties starting with R_UDF
                    // or R_REMARK.
                    relatedData.GetUdf().Extend(data, null, false, null, typeof(receipt_udf).GetProperties().Where(w => w.Name.StartsWith("R_UDF") || w.Name.StartsWith("R_REMARK")).Select(s => s.Name).ToArray());
                    #endregion
                    #region Detail
                    if (data.ReceiptDetailList != null && data.ReceiptDetailList.Any())
                    {
                        // Duplicate line ids in the request collapse here, and at the per-line
                        // lookup below the first request entry for an id wins.
                        var extLineIds = data.ReceiptDetailList.Select(s => s.EXTERNAL_LINE_ID).Distinct().ToList();
                        relatedData.ResetDetails();
                        relatedData.AttachDetails(repo.GetByQueryAsync<receipt_detail>(q => q.RECEIPT_ID == relatedData.OrderId && extLineIds.Contains(q.EXTERNAL_LINE_ID), true).Result);
                        var tempLineIds = relatedData.GetDetails().Select(s => s.EXTERNAL_LINE_ID).Distinct().ToList();

                        if (extLineIds.Count != tempLineIds.Count)
                        {
                            throw new BusinessException($"没有符合条件的明细信息，订单:{data.EXTERNAL_RECEIPT_ID},行号:{string.Join(",", extLineIds.Where(w => !tempLineIds.Contains(w)).ToArray())}");
                        }
                        foreach (var item in relatedData.GetDetails())
                        {
                            var detail = data.ReceiptDetailList.FirstOrDefault(f => f.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID);
                            if (detail != null)
                            {
                                // Lowering expected below what is already received is rejected.
                                // For example, received 8 with new expected 5 fails, while equal
                                // values pass.
                                if (item.RECEIVED_QTY > detail.EXPECTED_QTY)
                                {
                                    throw new BusinessException(string.Format("订单:{0},行号:{1}收货量大于修改量,收货量：{2}，修改量：{3}", data.EXTERNAL_RECEIPT_ID, detail.EXTERNAL_LINE_ID, item.RECEIVED_QTY.ToString(), detail.EXPECTED_QTY));
                                }
                                item.EXPECTED_QTY = detail.EXPECTED_QTY;
                                // The status is computed after the new EXPECTED_QTY is assigned,
                                // with the modified item passed in.
                                item.RECEIPT_STATUS_SC = inboundMethod.GetReceiptDetailStatus(item.RECEIPT_ID, item.LINE_ID, Unity, item);
                                item.AutoFillModelData(Unity, true);
                                // The line UDFs are filled from the same request object, limited
                                // to properties starting with RD_UDF or RD_REMARK.
                                relatedData.GetDetailUdf(item.LINE_ID).Extend(data, null, false, null, typeof(receipt_detail_udf).GetProperties().Where(w => w.Name.StartsWith("RD_UDF") || w.Name.StartsWith("RD_REMARK")).Select(s => s.Name).ToArray());
                            }
                        }
                    }
                    #endregion
                    // Runs once after all lines are updated, recomputing progress for the whole
                    // receipt.
                    inboundMethod.UpdateReceiptProcess(receipt.RECEIPT_ID, Unity);
                }, this);
            }
        }

    }
}
