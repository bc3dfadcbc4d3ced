/*
 * Receives a transfer order pushed from WMS and saves it in stages. First the header is saved and
 * committed. Then the details are built, either with or without an inventory check, and saved;
 * they may also be allocated and confirmed before a second commit, and the order may then be
 * closed. Business failures come back as a WebApiResult with EXEC_RESULT "N". Any other exception
 * is caught, and its message is written onto the stored header's TR_UDF10 through a unit of work
 * resolved from a different container. Success returns the transfer ID with EXEC_RESULT "Y".
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Page;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Cache;
using SCM.Contract.Configration.IService;
using System.Runtime.Remoting;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Quantum.Bees.Core.Utilities;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Rcv;
using SCM.WMS7.Service.Tools;
using Z.EntityFramework.Plus;
using CommonM = SCM.WMS7.Service.Common;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExtendNETCore;
using SCM.Contract.ConvertValue;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Loc;


namespace SCM.WMS7.Service
{
    public partial class InvInfoService: BaseService, IOutboundInfoService
    {
        #region 调拨单
        /// <summary>
        /// 接收WMS推送过来的调拨单
        /// </summary>
        public WebApiResult SaveInvTransferOrder(IWmsWorkContext _unity, InvTransferEditDTO InvModelDto, InvTransferOptions options)
        {
            var uow = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            var svc = _unity.Resolve<InvCommonMethod>();
            var repoVInv = _unity.Resolve<CrudRepository<vinventory>>();
            var id = string.Empty;

            try
            {
                #region 插入
                if (InvModelDto.InvTransferDetails != null && InvModelDto.InvTransferDetails.Any())
                {
                    // The header total becomes the sum of the detail TRANSFER_QTY values; when the
                    // details are null or empty, the total sent in the DTO is kept.
                    InvModelDto.TOTAL_TRANSFER_QTY = InvModelDto.InvTransferDetails.Sum(s => s.TRANSFER_QTY);
                }
                #endregion
                // A non-empty return string is the header save's error message.
                var reuslt = SaveInvTransfer(InvModelDto, _unity, uow);
                // This commit runs before the error check below, so TRANSFER_ID, read next, is
                // whatever the header save left on the DTO.
                uow.Commit(true);
                id = InvModelDto.TRANSFER_ID;
                // From here on, the context no longer scans tracked entities for changes
                // automatically.
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                #region 保存明细
                if (!string.IsNullOrWhiteSpace(reuslt))
                {
                    return new WebApiResult
                    {
                        ID = "",
                        EXEC_RESULT = "N",
                        ERROR_MSG = (reuslt)
                    };
                }
                var NewInvModelDtoDetail = InvModelDto.InvTransferDetails;
                // Every detail is stamped with the header ID; null details throw here and end in
                // the catch block.
                NewInvModelDtoDetail.ForEach(s => s.TRANSFER_ID = id);
                var allInvmodeldetailsResults = new List<InvTransferDetailEditDTO>();
                // IsCheckInv picks the detail builder that works against inventory; the other
                // builder also receives IsCopyFromToEnabled.
                if (options.IsCheckInv)
                {
                    allInvmodeldetailsResults = SetInvTransferDetailList(_unity, InvModelDto, NewInvModelDtoDetail, reuslt, id);
                }
                else
                {
                    allInvmodeldetailsResults = SetInvTransferDetailListNoInv(_unity, InvModelDto, NewInvModelDtoDetail, reuslt, id, Convert.ToBoolean(options?.IsCopyFromToEnabled));
                }

                // Only lines with a positive TRANSFER_QTY are saved, and IsAllocation is passed on
                // as "Y" or "N".
                var results = SaveInvTransferInfoDetail("", allInvmodeldetailsResults.Where(a => a.TRANSFER_QTY > 0).ToList(), _unity, null, options.IsAllocation?"Y":"N", uow, "Y", options.IsCheckInv, options.IsAllowedPart);
                // Unless partial saves are allowed, any result whose IS_OK is not "Y"
                // (case-insensitive) aborts the save with every error message joined by commas;
                // for example, failures "A" and "B" give "A,B".
                if (!StringHelper.IsEmpty(results) && !options.IsAllowedPart)
                    if (!results.All(d => d.IS_OK.Equals("Y", StringComparison.OrdinalIgnoreCase)))
                        throw new BusinessException(string.Join(",", results.Select(d => d.ERROR_MSG).ToArray()));
                
                if (options.IsAllocation)
                {
                    // Confirmation runs only when this transfer has a pick detail with
                    // TRANSFER_STATUS_SC equal to 10.
                    if (_repo.GetQueryableByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == id && x.TRANSFER_STATUS_SC == 10, false).Any())
                    {
                        var checkResults = TransferConfirm(id);
                        if (checkResults.Any())
                        {
                            if (!checkResults.All(d => d.IS_OK.Equals("Y", StringComparison.OrdinalIgnoreCase)))
                                throw new BusinessException(string.Join(",", checkResults.Select(d => d.ERROR_MSG).ToArray()));
                        }
                    }
                }
                // Persists the details and any confirmation made above.
                uow.Commit(true);
                #endregion

                #region 关闭调拨单
                if (options.IsClosed)
                {
                    try
                    {
                        var invTransferSvc = _unity.Resolve<InvTransferAppService>();
                        // The status check is switched off so the order can be closed whatever its
                        // current status.
                        invTransferSvc.SetOptions(new InvTransferServiceOptions() { IsIgnoreStatusCheck = true });
                        invTransferSvc.CloseTransfer(id);
                    }
                    catch (Exception eX)
                    {
                        // Header and details are already committed at this point, so this failure
                        // still returns the transfer ID.
                        return new WebApiResult
                        {
                            ID = id,
                            EXEC_RESULT = "N",
                            ERROR_MSG = (eX.Message)
                        };
                    }
                }
                #endregion

                return new WebApiResult
                {
                    ID = id,
                    EXEC_RESULT = "Y",
                    ERROR_MSG = (C.R("InvInfoService_000426"))
                };
            }
            catch (Exception ex)
            {
                var svcUnityContainer = Tools.UnityTool.GetUnityContainer();
                var uowtmp = svcUnityContainer.Resolve<UnitOfWork<scmwmsContext>>();
                var creptmp = svcUnityContainer.Resolve<CrudRepository<inv_transfer>>();
                // When no header was stored under this ID, the error is only returned and nothing
                // is recorded.
                var h = creptmp.GetByID(InvModelDto.TRANSFER_ID);
                if (h != null)
                {
                    var tr_udf10 = ex.Message.ToString();
                    // Messages are capped at 100 characters; a 150-character message keeps its
                    // first 97 characters plus "...".
                    if (tr_udf10.Length > 100)
                    {
                        tr_udf10 = tr_udf10.Substring(0, 97) + "...";
                    }
                    h.TR_UDF10 = tr_udf10;
                    creptmp.Update(h);
                    uowtmp.Commit(true);
                }
                // This failure result carries no ID.
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = (C.R("ReviewService_000049") + ":" + ex.Message.ToString())
                };
            }
        }
        #endregion
    }
}
