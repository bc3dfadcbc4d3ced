/*
 * Marks, resets and re-sends the EDI sync flag on receipt detail history rows, and also maps
 * receipt line UOM ids and applies owner edit controls. SetEDIFlag sets the flag to "Y",
 * InterfaceErrorReset sets it back to "N", and InterfaceSyncReset runs SaveInterfaceSyncReset on
 * each line through CommonMethod.ThreadExecLimit. Each of these first gets the warehouse's
 * container from UnityTool.GetUnityContainer. Writes go through a unit of work inside an explicit
 * database transaction, and a receipt operation log entry is written before commit.
 * InitOwnerRpSetting stores the owner's edit rule in RpSettingControl, and CheckEditControl does
 * nothing until that field is set.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebApp.ControllerEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        public void SetEDIFlag(string receiptId, List<string> guids, WHConfigQueryDTO wh)
        {
            // The container is also stored in the unity field, so instance helpers called later,
            // such as AutoFillModelData or UsingWhUomId, work against this warehouse's container.
            var unityContainer = this.unity = UnityTool.GetUnityContainer(ref wh);
            var keyUserService = unityContainer.Resolve<InboundCommonMethod>();
            var _unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var _repo = unityContainer.Resolve<CrudRepositoryBase>();
            var receipt = _repo.GetByID<receipt>(receiptId);
            CheckExist(receipt, receiptId);

            // The query returns only rows that belong to this receipt, so a GUID from another
            // receipt counts as missing in the check below.
            var rdhs = _repo.GetByQuery<receipt_detail_history>(n =>
                n.RECEIPT_ID == receipt.RECEIPT_ID && guids.Contains(n.GUID));
            CheckDetailHistoryExist(receipt, rdhs, guids);

            // The flag changes, the operation log and the unit-of-work commit all share this one
            // transaction, so a failure in any of them undoes all of them.
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var detailHistory in rdhs)
                {
                    detailHistory.IS_EDI_SYNC_FLG = "Y";
                    AutoFillModelData(detailHistory);
                }
                keyUserService.ReceiptOperationNew(receipt.RECEIPT_ID, "",
                    "WMS7BaseController_000054", "", "API_TAG_SYN", unityContainer, _unitOfWork);
                _unitOfWork.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // A failed rollback is logged at debug level only. The original exception is then
                // logged and rethrown with its stack trace kept.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    LogEx.LogDebug(rollbackEx.Message);
                }
                LogEx.LogError(ex);
                throw;
            }
        }

        private void CheckExist(receipt order, string receiptId)
        {
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或已删除"), C.R("RECEIPT_ID"), receiptId));
            }
        }

        private void CheckDetailHistoryExist(receipt receipt, List<receipt_detail_history> rdhs, List<string> guids)
        {
            // The check compares counts, not values. A repeated GUID also makes the counts differ:
            // for example, [a,a] matches one row, so this throws even though nothing is missing,
            // and the missing list printed is empty.
            if (rdhs.Count != guids.Count)
            {

                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]数据不存在或已删除"),
                    C.R("RECEIPT_ID"), receipt.RECEIPT_ID, C.R("RECEIPT_LINE_ID"),
                    guids.Except(rdhs.Select(n => n.GUID)).ToList().Plain()));
            }
        }

        /// <summary>
        /// 接口批量SO数据重发(自有)
        /// </summary>
        /// <param name="id">订单号</param>
        /// <param name="lineids">lineguid</param>
        public List<SyncResult> InterfaceSyncReset(string id, string lineids, WHConfigQueryDTO wh = null)
        {
            // The container is only fetched here. Each worker call to SaveInterfaceSyncReset
            // resolves its own container from the same wh.
            UnityTool.GetUnityContainer(ref wh);
            List<SyncResult> resultlist = new List<SyncResult>();
            var lineGuids = lineids.Split(',');
            if (lineGuids != null &&lineGuids.Length>0)
            {
                List<object> listthread = new List<object>();
                List<SaveWHDelegate> listdele = new List<SaveWHDelegate>();
                Array.ForEach(lineGuids, line =>
                {
                    SaveWHDelegate dele = SaveInterfaceSyncReset;
                    listthread.Add(line);
                    listdele.Add(dele);
                });
                // Each line GUID string becomes one work item. The login user and session ID are
                // passed to SaveInterfaceSyncReset, and it stamps UPDATED_BY from that user.
                resultlist = CommonMethod
                        .ThreadExecLimit<string>(listthread).GetResult((item, index) => (SaveInterfaceSyncReset(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh)));
            }
            return resultlist;
        }

        /// <summary>
        /// 接口批量WH数据重发(自有)
        /// </summary>
        /// <param name="id">订单号</param>
        /// <param name="lineids">lineguid</param>
        public List<SyncResult> InterfaceErrorReset(string id, string lineids, WHConfigQueryDTO wh = null)
        {
            var unityContainer = this.unity = UnityTool.GetUnityContainer(ref wh);
            var _unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var _repo = unityContainer.Resolve<CrudRepositoryBase>();
            List<SyncResult> resultlist = new List<SyncResult>();
            var keyUserService = unityContainer.Resolve<InboundCommonMethod>();
            var lineGuids = lineids.Split(',');

            // Unlike SetEDIFlag, this method does not rethrow. Any failure, including the business
            // checks below, is rolled back and returned as a single result with IS_OK "N" and the
            // exception message.
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                var rec_detail_hisotry =
                    _repo.GetByQuery<receipt_detail_history>(q => q.RECEIPT_ID == id && lineGuids.Contains(q.GUID));
                // Together with the next check, only rows whose flag is neither "N" nor "Y" get
                // past this point. Any row holding either value rejects the whole batch.
                if (rec_detail_hisotry.Any(a => a.IS_EDI_SYNC_FLG == "N"))
                {
                    throw new BusinessException(C.R("HAVE_ERROR_UNSYNC_DATA"));
                }

                if (rec_detail_hisotry.Any(a => a.IS_EDI_SYNC_FLG == "Y"))
                {
                    throw new BusinessException(C.R("HAVE_ERROR_SYNC_DATA"));
                }

                var line_nos = new List<decimal>();
                rec_detail_hisotry.ForEach(f =>
                {
                    f.IS_EDI_SYNC_FLG = "N";
                    AutoFillModelData(f, unity);

                    _repo.Update(f);
                    line_nos.Add(f.RECEIPT_LINE_ID);
                });
                keyUserService.ReceiptOperationNew(id, "", "API_ERROR_RESET", "【{1}({2})】",
                    "LINE_ID," + string.Join(",", line_nos), unity, _unitOfWork);

                _unitOfWork.Commit();
                transaction.Commit();
                // On success the list holds one result for the whole batch, not one per line.
                resultlist.Add(new SyncResult() { IS_OK = "Y" });
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    LogEx.LogDebug(rollbackEx.Message);
                }
                resultlist.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
            }

            return resultlist;
        }

        /// <summary>
        /// 手动重发
        /// </summary>
        private List<SyncResult> SaveInterfaceSyncReset(object lineGuids, DTO_LOGIN_USER_INFO user, string userSessionID, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> resultlist = new List<SyncResult>();
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var keyUserService = unityContainer.Resolve<InboundCommonMethod>();
            var _unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var _repo = unityContainer.Resolve<CrudRepository<receipt_detail_history>>();
            foreach (var guid in lineGuids as List<string>)
            {
                // Each GUID gets its own transaction, so an earlier line that has already
                // committed stays committed when a later line fails.
                using (var transaction = _unitOfWork.DataContext.Database.BeginTransaction())
                {
                    var rec_detail_hisotry = _repo.GetByID(guid);
                    try
                    {
                        // If the GUID is not found, `continue` leaves the using block. The
                        // transaction is disposed without a commit, and no result is added for
                        // that GUID.
                        if (rec_detail_hisotry == null)
                        {
                            continue;
                        }
                        rec_detail_hisotry.IS_EDI_SYNC_FLG = "N";
                        rec_detail_hisotry.UPDATED_BY = user.UserID;
                        rec_detail_hisotry.UPDATED_DATE = DateTime.Now;

                        keyUserService.ReceiptOperationNew(rec_detail_hisotry.RECEIPT_ID, "", "API_SYN_RESET", "{1} 【{2} {3}】",
                            "API_SYN_RESET,LINE_ID," + rec_detail_hisotry.RECEIPT_LINE_ID.ToString(), unityContainer, _unitOfWork);

                        _unitOfWork.Commit();
                        transaction.Commit();

                        resultlist.Add(new SyncResult()
                        {
                            WH_ID = rec_detail_hisotry.WH_ID,
                            DATA_ID = rec_detail_hisotry.RECEIPT_ID,
                            DATA_LINE_ID = rec_detail_hisotry.RECEIPT_LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });
                    }
                    catch (Exception ex)
                    {
                        // The result keeps the row's keys, so the caller can see which line
                        // failed. The row cannot be null here, because the null case has already
                        // been skipped above.
                        transaction.Rollback();
                        resultlist.Add(new SyncResult()
                        {
                            WH_ID = rec_detail_hisotry.WH_ID,
                            DATA_ID = rec_detail_hisotry.RECEIPT_ID,
                            DATA_LINE_ID = rec_detail_hisotry.RECEIPT_LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000327") + ":{1}!", rec_detail_hisotry.RECEIPT_ID, ex.Message)
                        });
                    }
                }

            }

            return resultlist;
        }

        public void UsingWhUomId(ReceiptEditDTO receipt)
        {
            // A null receipt or a null detail list is left unchanged.
            if (receipt == null || receipt.ReceiptDetailList == null)
            {
                return;
            }

            // Only lines with both a PACK_ID and a UOM_ID are sent to the lookup. Other lines keep
            // their UOM_ID as it is.
            List<ReceiptDetailEditDTO> packDetails = receipt.ReceiptDetailList
                .Where(n => !string.IsNullOrEmpty(n.PACK_ID) && !string.IsNullOrEmpty(n.UOM_ID)).ToList();
            if (packDetails.Count > 0)
            {
                // The dictionary is keyed by the detail object itself, so each info object stays
                // paired with its own line even if two lines share the same pack and UOM.
                var packDict1 = packDetails.ToDictionary(n => n, n => new PackDetailPrimaryInfo()
                {
                    PACK_ID = n.PACK_ID,
                    UOM_ID = n.UOM_ID,
                });

                // This uses the unity field, so a container must already be assigned on this
                // instance.
                unity.Resolve<IBaseInfoService>().UsingWhUomId(packDict1.Values.ToList());

                // Copies each info object's UOM_ID back onto its line, so any change the base-info
                // service makes to those objects reaches the receipt lines.
                foreach (var group in packDict1)
                {
                    group.Key.UOM_ID = group.Value.UOM_ID;
                }
            }
        }

        private void InitOwnerRpSetting(IWmsWorkContext unity, string ownerId, string orderType, string orderFrom, bool IsOrderInsert = false)
        {
            if (IsOrderInsert)
            {
                //新增时，默认是可编辑的
                return;
            }
            // Takes the first owner setting whose RECEIPT_TYPE_SC matches the order type. If no
            // setting matches, RpSettingControl is left unchanged.
            var rpSetting = unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>()
                .GetOwnerRpSettings(ownerId).FirstOrDefault(p => p.RECEIPT_TYPE_SC == orderType);
            if (rpSetting == null)
            {
                return;
            }
            // The control list is comma-separated integers, for example "1,3" gives [1,3]. An
            // empty value gives an empty list, and a non-numeric item makes Convert.ToInt32 throw.
            var omsEditControlList = string.IsNullOrEmpty(rpSetting.OMS_EDIT_CONTROL)
                ? new List<int>()
                : rpSetting.OMS_EDIT_CONTROL.Split(',').ToList().ConvertAll(p => Convert.ToInt32(p));
            var ediEditControlList = string.IsNullOrEmpty(rpSetting.EDI_EDIT_CONTROL)
               ? new List<int>()
               : rpSetting.EDI_EDIT_CONTROL.Split(',').ToList().ConvertAll(p => Convert.ToInt32(p));
            List<int> editControl = null;
            // orderFrom is compared with the enum member names. Any other value leaves editControl
            // null, so RpSettingControl keeps whatever value it had before.
            if (orderFrom == EnumOmsOrderFrom.FromOms.ToString())
            {
                editControl = omsEditControlList;
            }
            else if (orderFrom == EnumOmsOrderFrom.FromEdi.ToString())
            {
                editControl = ediEditControlList;
            }
            if (editControl != null)
            {
                // CheckEditControl reads this object by its member names: Setting, OwnerId,
                // OrderType and OrderFrom.
                RpSettingControl = new { Setting = editControl, OwnerId = ownerId, OrderType = orderType, OrderFrom = orderFrom };
            }
        }

        private void CheckEditControl(EnumEditControl editControl, ReceiptDetailEditDTO oldModel = null, ReceiptDetailEditDTO newModel = null)
        {
            // Without an earlier InitOwnerRpSetting that set this field, no edit control is
            // applied. An empty Setting list is still passed on to EditControl.
            if (RpSettingControl != null)
            {
                EditControl(RpSettingControl.Setting, RpSettingControl.OwnerId,
                    RpSettingControl.OrderType, RpSettingControl.OrderFrom,
                    editControl, oldModel, newModel);
            }
        }
    }
}
