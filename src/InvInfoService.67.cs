/*
 * Saves an inventory transfer order, then splits each requested detail line across the matching
 * available inventory records and saves the resulting detail lines. SaveInvTransferOrderEx writes
 * and commits the header first through the resolved unit of work. It then queries vinventory for
 * each requested line and takes TRANSFER_QTY from the matching records in query order, building
 * numbered detail lines. CheckSetLotAttr lays the request's non-empty target lot attributes over
 * each built line. Any exception is caught, and its message is shortened into TR_UDF10 of the
 * saved header.
 */
using Autofac;
using Quantum.Framework;
using Quantum.Framework.Core.BaseService;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Extended;
using SCM.Common.Model.Enum;
using SCM.Common.ConfigorationHelper;
using SCM.WMS7.CommonTool;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Dictionary;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DBTool;
using SCM.WMS7.DBTool.OutboundPlanTool;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Dictionary;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using System.Transactions;

namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
    {
        /// <summary>
        /// Returns the transfer ID with EXEC_RESULT "Y" on success, or "N" with a message. An
        /// allocation value of "Y" also confirms the transfer.
        /// </summary>
        public WebApiResult SaveInvTransferOrderEx(InvTransferEditDTO InvModelDto, IWmsWorkContext _unity, string allocation = "N")
        {
            // A null allocation becomes "N", so the later allocation.Equals call cannot throw.
            if (allocation == null) allocation = "N";
            #region 变量声明
            var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var commonMithod = _unity.Resolve<InvCommonMethod>();
            var vinventoryRES = _unity.Resolve<CrudRepository<vinventory>>();
            string TRANSFER_ID = string.Empty;
            #endregion
            #region 方法逻辑
            try
            {
                string resultMsg = SaveInvTransfer(InvModelDto, _unity, unitOfWork);

                // The header is committed before any detail is built, so the catch block can later
                // find it by TRANSFER_ID and record the error on it.
                unitOfWork.Commit();
                // The ID is read from the DTO only after SaveInvTransfer has run on it.
                TRANSFER_ID = InvModelDto.TRANSFER_ID;

                unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;


                // A message from SaveInvTransfer returns "N" without throwing, so in this case
                // TR_UDF10 is not written.
                if (!string.IsNullOrWhiteSpace(resultMsg))
                    return new WebApiResult()
                    {
                        ID = "",
                        EXEC_RESULT = "N",
                        ERROR_MSG = resultMsg
                    };
                List<InvTransferDetailEditDTO> InvModelDetailDTO = InvModelDto.InvTransferDetails;
                // Each requested line is stamped with the header ID before the details are built
                // from it.
                InvModelDetailDTO.ForEach(s => { s.TRANSFER_ID = TRANSFER_ID; });
                List<InvTransferDetailEditDTO> results = new List<InvTransferDetailEditDTO>();
                // Numbering runs across all generated lines, not per requested item. If one
                // request splits into two lines, the next request's first line gets 3.
                decimal LINE_ID = 1; //明细行号
                #region 校验
                foreach (var item in InvModelDetailDTO)
                {
                   // The record must match every from-side key, and only records with positive
                   // available quantity count. The rows are read with no tracking.
                   var query_list = unitOfWork.DataContext.vinventory.AsNoTracking().Where(a => a.KEY_LOT == item.FROM_KEY_LOT && a.SKU_PROPERTY == item.FROM_SKU_PROPERTY && a.OWNER_ID == item.OWNER_ID && a.SKU_ID == item.SKU_ID && a.LOC == item.FROM_LOC && a.LOT == item.FROM_LOT && a.LPN_ID == item.FROM_LPN_ID && a.CASE_ID == item.FROM_CASE_ID && (a.AVAILABLE_QTY > 0)).ToList();
                    // A request with no matching stock aborts the whole order at once.
                    if (query_list.Count == 0)
                    {
                        resultMsg = string.Format(C.R("InvInfoService_000460"), TRANSFER_ID);
                        throw new BusinessException(resultMsg);
                    }
                    // Example: a request for 10 with records holding 6 and 7 yields lines of 6 and
                    // 4. The loop then stops, and the remaining records are skipped.
                    foreach (var query in query_list)
                    {
                        if (item.TRANSFER_QTY <= 0)
                            break;
                        InvTransferDetailEditDTO resultItem = new InvTransferDetailEditDTO();
                        #region
                        // The order of these mappings decides which source wins for a shared
                        // field. Inventory values go into both the FROM_ and TO_ fields first. The
                        // request's target attributes and the request line itself are applied over
                        // them afterwards.
                        CommonMethod.MapData<vinventory, InvTransferDetailEditDTO>(query, resultItem, null, "FROM_", false, false, true, false);
                        CommonMethod.MapData<vinventory, InvTransferDetailEditDTO>(query, resultItem, null, "TO_", false, false, true, false);
                        CheckSetLotAttr(item, resultItem);
                        AutoMapper.Extend<InvTransferDetailEditDTO, InvTransferDetailEditDTO>(resultItem, item, "", false, null);
                        // The user-defined fields and the remark are named here explicitly for
                        // this second extend pass.
                        AutoMapper.Extend<InvTransferDetailEditDTO, InvTransferDetailEditDTO>(resultItem, item, null, false, null, new List<string>() { "TRD_UDF1", "TRD_UDF2", "TRD_UDF3", "TRD_UDF4", "TRD_UDF5", "TRD_UDF6", "TRD_UDF7", "TRD_UDF8", "TRD_UDF9", "TRD_UDF10", "TRD_REMARK" }.ToArray());
                        #endregion
                        resultItem.WH_ID = item.WH_ID;
                        resultItem.TRANSFER_ID = TRANSFER_ID;
                        resultItem.LINE_ID = LINE_ID;
                        LINE_ID++;
                        // The pack falls back in three steps: the request's TO_PACK_ID, then the
                        // request's PACK_ID, then the inventory record's PACK_ID.
                        resultItem.TO_PACK_ID = string.IsNullOrEmpty(item.TO_PACK_ID) ? (string.IsNullOrEmpty(item.PACK_ID) ? query.PACK_ID : item.PACK_ID) : item.TO_PACK_ID;
                        resultItem.TRANSFER_STATUS_SC = InvTransferStatus.New;
                        resultItem.OWNER_ID = InvModelDto.OWNER_ID;
                        resultItem.SKU_OWNER_ID = InvModelDto.SKU_OWNER_ID;
                        resultItem.SKU_ID = item.SKU_ID;
                        resultItem.SKU_NAME = query.SKU_NAME;
                        //库存小于要求 全移 扣减移库数取小
                        if (query.AVAILABLE_QTY >= item.TRANSFER_QTY)
                        {
                            // The record covers what is still needed, so this line takes all of it
                            // and the request is marked satisfied.
                            resultItem.TRANSFER_QTY = item.TRANSFER_QTY;
                            item.TRANSFER_QTY = 0;
                        }
                        else
                        {
                            // The record holds less than is needed, so this line takes all of its
                            // available quantity and the remainder carries to the next record.
                            resultItem.TRANSFER_QTY = query.AVAILABLE_QTY;
                            item.TRANSFER_QTY = item.TRANSFER_QTY - query.AVAILABLE_QTY;
                        }
                        // Lines are kept in base units, with a pack quantity of 1 and EA as both
                        // the unit and the base unit.
                        resultItem.PACK_QTY = 1;
                        resultItem.UOM_ID = "EA";
                        resultItem.EA_UOM_ID = "EA";
                        // Both lot keys come from the matched record, so the line points at the
                        // exact row that was found, not at the request's values.
                        resultItem.FROM_LOT = query.LOT;
                        resultItem.FROM_KEY_LOT = query.KEY_LOT;
                        resultItem.TO_LOT = query.LOT;
                        resultItem.TO_KEY_LOT = query.KEY_LOT;
                        // Defaults are filled and nulls converted before the line is collected for
                        // saving.
                        AutoFillModelData(resultItem);
                        CommonMethod.ConvertNULL(resultItem);
                        results.Add(resultItem);
                    }
                    // A shortfall is added per SKU rather than thrown at once, so all shortages
                    // are reported together by the check that follows.
                    if (item.TRANSFER_QTY > 0)
                        resultMsg += string.Format(C.R("InvInfoService_000461"), item.SKU_ID, item.TRANSFER_QTY);
                }
                if (!string.IsNullOrEmpty(resultMsg))
                {
                    throw new BusinessException(resultMsg);
                }

                #endregion
                #region 
                // Only lines with a positive quantity are saved.
                var Msg = SaveInvTransferInfoDetail("", results.Where(a => a.TRANSFER_QTY > 0).ToList(), _unity, null, allocation, unitOfWork, "Y", true);
                if (Msg.Any())
                {
                    // If any returned entry is not IS_OK "Y", all ERROR_MSG values are joined into
                    // a single exception.
                    if (!Msg.All(d => { return d.IS_OK.Equals("Y", StringComparison.OrdinalIgnoreCase); }))
                    {
                        throw new BusinessException(string.Join(",", Msg.Select(d => { return d.ERROR_MSG; }).ToArray()));
                    }
                }
                // With allocation "Y", the new transfer is confirmed in the same call, and its
                // errors are handled the same way.
                if (allocation.Equals("Y", StringComparison.OrdinalIgnoreCase))//自动确认
                {
                    var ret = TransferConfirm(TRANSFER_ID);
                    if (ret.Any())
                    {
                        if (!ret.All(d => { return d.IS_OK.Equals("Y", StringComparison.OrdinalIgnoreCase); }))
                        {
                            throw new BusinessException(string.Join(",", ret.Select(d => { return d.ERROR_MSG; }).ToArray()));
                        }
                    }
                }
                if (!string.IsNullOrEmpty(resultMsg))
                {
                    throw new BusinessException(resultMsg);
                }
                // The second commit persists the saved detail lines and any confirmation.
                unitOfWork.Commit();
                
                return new WebApiResult()
                {
                    ID = TRANSFER_ID,
                    EXEC_RESULT = "Y",
                    ERROR_MSG = C.R("InvInfoService_000426")
                };
                #endregion
            }
            catch (Exception ex)
            {
                // The error is written through a unit of work resolved from UnityTool's container,
                // not through _unity.
                var _uniy = UnityTool.GetUnityContainer();
                var unitOfWork1 = _uniy.Resolve<UnitOfWork<scmwmsContext>>();
                var res1 = _uniy.Resolve<CrudRepository<inv_transfer>>();
                // The header exists only if the first commit succeeded. If it did not, only the
                // error result is returned.
                var invTransfer = res1.GetByID(InvModelDto.TRANSFER_ID);
                if (invTransfer != null)
                {
                    string txt = ex.Message.ToString();
                    // Example: a 150-character message keeps its first 97 characters plus "...",
                    // which gives exactly 100.
                    if (txt.Length > 100) txt = txt.Substring(0,97) + "...";
                    invTransfer.TR_UDF10 = txt;
                    res1.Update(invTransfer);
                    unitOfWork1.Commit();
                }

                // The failure result carries no ID.
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = string.Concat(C.R("ReviewService_000049"), ":", ex.Message.ToString())
                };
            }
            #endregion
        }

        /// <summary>
        /// Only non-empty strings, and dates that are non-null and not the default DateTime,
        /// overwrite the target. Blank request fields therefore keep the values copied from
        /// inventory.
        /// </summary>
        private void CheckSetLotAttr(InvTransferDetailEditDTO from, InvTransferDetailEditDTO to)
        {
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR01)) to.TO_LOT_ATTR01 = from.TO_LOT_ATTR01;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR02)) to.TO_LOT_ATTR02 = from.TO_LOT_ATTR02;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR03)) to.TO_LOT_ATTR03 = from.TO_LOT_ATTR03;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR04)) to.TO_LOT_ATTR04 = from.TO_LOT_ATTR04;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR05)) to.TO_LOT_ATTR05 = from.TO_LOT_ATTR05;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR06)) to.TO_LOT_ATTR06 = from.TO_LOT_ATTR06;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR07)) to.TO_LOT_ATTR07 = from.TO_LOT_ATTR07;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR08)) to.TO_LOT_ATTR08 = from.TO_LOT_ATTR08;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR09)) to.TO_LOT_ATTR09 = from.TO_LOT_ATTR09;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR10)) to.TO_LOT_ATTR10 = from.TO_LOT_ATTR10;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR11)) to.TO_LOT_ATTR11 = from.TO_LOT_ATTR11;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR12)) to.TO_LOT_ATTR12 = from.TO_LOT_ATTR12;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR13)) to.TO_LOT_ATTR13 = from.TO_LOT_ATTR13;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR14)) to.TO_LOT_ATTR14 = from.TO_LOT_ATTR14;
            if (!string.IsNullOrEmpty(from.TO_LOT_ATTR15)) to.TO_LOT_ATTR15 = from.TO_LOT_ATTR15;
            if (from.TO_PRODUCE_DATE != null && from.TO_PRODUCE_DATE != new DateTime()) to.TO_PRODUCE_DATE = from.TO_PRODUCE_DATE;
            if (from.TO_RECEIPT_DATE != null && from.TO_RECEIPT_DATE != new DateTime()) to.TO_RECEIPT_DATE = from.TO_RECEIPT_DATE;
            if (!string.IsNullOrEmpty(from.TO_SKU_PROPERTY)) to.TO_SKU_PROPERTY = from.TO_SKU_PROPERTY;
            if (!string.IsNullOrEmpty(from.TO_EXTERNAL_LOT)) to.TO_EXTERNAL_LOT = from.TO_EXTERNAL_LOT;
            if (!string.IsNullOrEmpty(from.TO_PACK_ID)) to.TO_PACK_ID = from.TO_PACK_ID;
        }
    }
}
