/*
 * Pushes inbound receipts and their detail lines to one or more WCS systems, each defined as a
 * code detail of type "WCSSystem" whose SCD_UDF1 holds the endpoint URL. Callers call Prepare once
 * with all receipt ids and system ids, then Init and Execute for each receipt in turn. Execute
 * validates the receipt, posts one JSON body to every requested system not already listed in the
 * receipt's R_UDF18, writes the systems pushed so far back to R_UDF18 as a comma list, and then
 * throws one combined error if any push failed.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api.Mitano;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ThreeCarrierInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mitano
{
    /// <summary>
    /// 同步订单至WCS
    /// </summary>
    public class SyncReceiptToWCSProcess
    {

        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private CrudRepositoryBase repo;

        /// <summary>
        /// Warehouse config resolved from the context; only its WH_ID is used, in the request body.
        /// </summary>
        private WHConfigQueryDTO wh;

        public SyncReceiptToWCSProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            repo = unity.Resolve<CrudRepositoryBase>();
            wh = unity.Resolve<WHConfigQueryDTO>();
        }
        private List<string> systemIds;

        /// <summary>
        /// Loaded once by Prepare and shared by every later Init call.
        /// </summary>
        private List<v_receipt_list> receipts;
        private List<v_receipt_detail_list> allDetails;
        private List<sys_code_detail> systems;

        /// <summary>
        /// Per-receipt state; Init replaces it, and it is null when the id was not among those
        /// given to Prepare.
        /// </summary>
        private v_receipt_list receipt;
        private List<v_receipt_detail_list> receiptDetails;
        private List<string> synchedSystems;
        /// <summary>
        /// Parsed lazily from R_UDF18 on first access after Init, e.g. "A,B" gives ["A","B"].
        /// PushData appends to this list, so it ends up as the recorded systems plus the ones
        /// pushed in this run.
        /// </summary>
        private List<string> SynchedSystems
        {
            get
            {
                if (synchedSystems == null)
                {
                    if (!string.IsNullOrWhiteSpace(receipt.R_UDF18))
                    {
                        synchedSystems = receipt.R_UDF18.Split(",").ToList();
                    }
                    else
                    {
                        synchedSystems = new List<string>();
                    }
                }
                return synchedSystems;
            }
        }

        /// <summary>
        /// Throws before any receipt is handled if a requested system code is missing or a found
        /// system has no URL.
        /// </summary>
        public void Prepare(List<string> receiptIds, List<string> systemIds)
        {
            this.systemIds = systemIds;

            receipts = repo.GetByQuery<v_receipt_list>(x => receiptIds.Contains(x.RECEIPT_ID), true);
            allDetails = repo.GetByQuery<v_receipt_detail_list>(x => receiptIds.Contains(x.RECEIPT_ID), true);

            systems = repo.GetByQuery<sys_code_detail>(x => x.SYS_CODE_TYPE == "WCSSystem" && systemIds.Contains(x.SYS_CODE), true);
            CheckSystemExist();
            CheckSystemUrlExist();
        }

        public void Init(string receiptId)
        {
            receipt = receipts.Find(x => x.RECEIPT_ID == receiptId);
            receiptDetails = allDetails.Where(x => x.RECEIPT_ID == receiptId).ToList();
            // Clears the cached list so the next access parses the new receipt's R_UDF18.
            synchedSystems = null;
        }

        /// <summary>
        /// Successes are committed before failures are thrown, so a later retry skips the systems
        /// that already succeeded.
        /// </summary>
        public void Execute()
        {
            CheckExist();
            CheckDetailExist();
            CheckStatusIsNew();
            CheckIsSynched();
            var result = Sync();
            if (result.Any(x => x.IS_OK == "Y"))
            {
                RecordSystems();
            }
            if (result.Any(x => x.IS_OK == "N"))
            {
                var msgs = result.Where(x => x.IS_OK == "N").Select(x => x.ERROR_MSG).ToList();
                throw new BusinessException(string.Join(",", msgs));
            }
        }

        private List<SyncResult> Sync()
        {
            var resultList = new List<SyncResult>();
            // Built once and sent unchanged to every system.
            var requestStr = GetRequstData();
            foreach (var item in systems)
            {
                try
                {
                    // An already-recorded system adds no result, so it counts as neither success
                    // nor failure.
                    if (SynchedSystems.Contains(item.SYS_CODE))
                    {
                        continue;
                    }
                    PushData(item.SYS_CODE, item.SCD_UDF1, requestStr);
                    resultList.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    // Each failure is caught here so the remaining systems are still tried.
                    LogExExt.LogFullException("同步系统" + item.SYS_CODE + "失败", ex);
                    resultList.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = "同步系统" + item.SYS_CODE + "失败," + ex.Message
                    });
                }
            }
            return resultList;
        }

        private void PushData(string system, string url, string requestData)
        {
            LogEx.LogInfo("同步系统" + system + ",Url:" + url + ",Request:" + requestData);
            var respone = HttpRequestHelper.GetWebResponse(url, requestData);
            LogEx.LogInfo("同步系统" + system + ",Response:" + respone);
            // A stateCode of "0" means success; any other value throws errMsg, which Sync turns
            // into an "N" result.
            var result = JsonConvert.DeserializeObject<WcsResult>(respone);
            if (result.stateCode != "0")
            {
                throw new BusinessException(result.errMsg);
            }
            // Recorded only after the WCS accepted the push.
            SynchedSystems.Add(system);
        }

        private void RecordSystems()
        {
            // Runs only after at least one push succeeded, so the property has already filled
            // synchedSystems by this point.
            var receiptUdf = repo.GetByID<receipt_udf>(receipt.RECEIPT_ID);
            receiptUdf.R_UDF18 = string.Join(",", synchedSystems);
            unitOfWork.Commit();
        }

        private string GetRequstData()
        {
            var data = new
            {
                wh_id = wh.WH_ID,
                receipt_id = receipt.RECEIPT_ID,
                external_receipt_id = receipt.EXTERNAL_RECEIPT_ID,
                external_receipt_id2 = receipt.EXTERNAL_RECEIPT_ID2,
                details = receiptDetails.Select(x => new
                {
                    sku_id = x.SKU_ID,
                    sku_name = x.SKU_NAME,
                    color = x.LOT_ATTR05,
                    line_id = x.LINE_ID,
                    pack_id = x.PACK_ID,
                    uom_id = x.UOM_ID,
                    qty = x.EXPECTED_QTY,
                    produce_date = x.PRODUCE_DATE,
                    expiry_date = x.EXPIRE_DATE,
                    order_date = x.CREATED_DATE
                }).ToList()
            };
            return JsonConvert.JsonSerializer(data, false);
        }

        private void CheckExist()
        {
            if (receipt == null)
            {
                throw new BusinessException(C.R("订单不存在"));
            }
        }

        private void CheckDetailExist()
        {
            if (!receiptDetails.Any())
            {
                throw new BusinessException(C.R("订单明细不存在"));
            }
        }

        private void CheckSystemExist()
        {
            // Example: systemIds ["A","B"] with only A defined under WCSSystem throws a message
            // naming B.
            var notFoundSystems = systemIds.Where(x => !systems.Exists(n => n.SYS_CODE == x)).ToList();
            if (notFoundSystems.Any())
            {
                throw new BusinessException(C.R("系统" + string.Join(",", notFoundSystems) + "不存在，请检查系统代码WCSSystem"));
            }
        }


        private void CheckSystemUrlExist()
        {
            // Any system without a URL blocks the whole batch, not only that system.
            if (systems.Exists(x => string.IsNullOrWhiteSpace(x.SCD_UDF1)))
            {
                throw new BusinessException(C.R("系统URL没有设置，请检查系统代码WCSSystem"));
            }
        }

        private void CheckStatusIsNew()
        {
            // Only receipts in New status may be pushed.
            if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(C.R("订单不是开放状态"));
            }
        }

        private void CheckIsSynched()
        {
            // Example: systemIds ["A","B"] and R_UDF18 "A" leaves ["B"], so the check passes; if
            // every requested system is already recorded, it throws.
            var needList = systemIds.Except(SynchedSystems).ToList();
            if (!needList.Any())
            {
                throw new BusinessException(C.R("订单已完成推送"));
            }
        }
    }
}
