/*
 * Confirms manual putaways for this warehouse service. Callers can first inject receipt options
 * and a pre-pack processor, which are kept on the instance. PutawayConfirmNew locks each case, LPN
 * or receipt id under a "ManualPutaway" lock and may recalculate the quantity through the pre-pack
 * processor. It then hands the request to a container-resolved PutawayProcessService when setting
 * SYS-10204 is on, and otherwise calls another PutawayConfirm overload. The short PutawayConfirm
 * below simply forwards to PutawayConfirmNew.
 */
using Autofac;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Provider;
using Quantum.FrameWorkCore.ORM;
using Quantum.FrameWorkCore.ORM.DBAccess;
using Quantum.FrameWorkCore.Utils;
using Quantum.Framework;
using Quantum.SCM.Common;
using SCM.Common.Utils;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.Mapping;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7.DTO.Query;
using SCM.Contract.WebApi.Dto;
using SCM.Contract.WebApi.Dto.WMS;
using SCM.Contract.WebApi.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound.Putaway;
using SCM.WMS7.Service.Inbound.Receiving;
using SCM.WMS7.Service.InventoryHold;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection.Metadata;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public void SetOptions(Common.Processor.ReceiptOptions receiptOptions)
        {
            // Replaces the receipt options held by this instance; the earlier value is
            // overwritten, not merged.
            this.receiptOptions = receiptOptions;
        }

        public WebApiResult PutawayConfirm(string receiptid, string caseid, string lpnid, string ownerid, string skuid, LotAttributeDTO skulot, string actualptloc, string putawayqty, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "")
        {
            // Passes null for the suggested location and leaves lineid and options at their
            // defaults.
            return PutawayConfirmNew(receiptid, caseid, lpnid, ownerid, skuid, skulot, null, actualptloc, putawayqty, wh, externalid);
        }

        public void SetPutawayPrePackProcess(PutawayPrePackProcess putawayPrePackProcess)
        {
            // Once set, this processor rescales the quantity in every later PutawayConfirmNew call
            // and is passed on to PutawayProcessService; setting null turns both off.
            _putawayPrePackProcess = putawayPrePackProcess;
        }

        public WebApiResult PutawayConfirmNew(string receiptId, string caseId, string lpnId, string ownerId, string skuId, LotAttributeDTO skuLot, string suggestLoc, string actualptLoc, string putawayqty, SCM.RoleManage.DTO.WHConfigQueryDTO wh, string externalid = "", string lineid = "", PutawayOption options = null)
        {
            WebApiResult result = new WebApiResult();
            // Picks the first non-blank id in the order case, LPN, receipt. For example, caseId ""
            // and lpnId "L1,L2" give "L1,L2". Callers must supply at least one of the three, since
            // the split below needs a non-null target.
            string targetId = !string.IsNullOrWhiteSpace(caseId) ? caseId: !string.IsNullOrWhiteSpace(lpnId) ? lpnId: !string.IsNullOrWhiteSpace(receiptId) ? receiptId: null;
            using FunctionStatusProxyService.QuantumLockManagerProxy lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ManualPutaway");
            // Expiry and warehouse id are set once, before the loop initialises and takes the
            // locks.
            lockManager.SetExpireTime(1800000);
            lockManager.SetWhId(this.unity.GetWhGid());
            // Each comma-separated id gets its own lock on the same manager. The using declaration
            // disposes the manager when the method returns, on either branch.
            foreach (var singleTargetId in targetId.Split(","))
            {
                lockManager.Init(singleTargetId);
                lockManager.Lock();
            }
            if (_putawayPrePackProcess != null)
            {
                // The string quantity is parsed to decimal, recalculated by pack and written back
                // as a string, so both branches below see the adjusted value.
                putawayqty = _putawayPrePackProcess.RecalculateQtyByPack(putawayqty.ConvertString2Decimal()).ToString();
            }
            if (Common.Cache.CacheSysSetting.IsSettingSwitchOn(this.unity, "SYS-10204"))
            {
                try
                {
                    // An unparseable or empty quantity or line id becomes 0 rather than failing;
                    // for example, lineid "" gives LINE_ID 0.
                    var select_receipt_qty = decimal.TryParse(putawayqty, out decimal select_receipt_qty_parsed) ? select_receipt_qty_parsed : 0;
                    var select_line_id = decimal.TryParse(lineid, out decimal select_line_id_parsed) ? select_line_id_parsed : 0;
                    // A fresh service is resolved from the container on each call. It is
                    // configured with the options, parameters and pre-pack processor before
                    // PutawayConfirm runs.
                    var putawayProcess = unity.Resolve<PutawayProcessService>();
                    putawayProcess.SetOption(options);
                    putawayProcess.SetParam(new PutawayDetailQueryDTO()
                    {
                        RECEIPT_ID = receiptId,
                        CASE_ID = caseId,
                        LPN_ID = lpnId,
                        OWNER_ID = ownerId,
                        SKU_ID = skuId,
                        PUTAWAY_QTY = select_receipt_qty,
                        EXTERNAL_RECEIPT_ID = externalid,
                        LINE_ID = select_line_id
                    }, skuLot, suggestLoc, actualptLoc);
                    putawayProcess.SetPutawayPrePackProcess(_putawayPrePackProcess);
                    result = putawayProcess.PutawayConfirm();
                }
                catch (Exception ex)
                {
                    // Any exception from the process service becomes a failed result with "N" and
                    // its message instead of propagating.
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = ex.Message;
                }
                return result;
            }
            // This path receives the raw string quantity and line id, and exceptions from it are
            // not caught here.
            result = PutawayConfirm(receiptId, caseId, lpnId, ownerId, skuId, skuLot, suggestLoc, actualptLoc, putawayqty, wh, externalid, lineid, options);

            return result;
        }
    }
}
