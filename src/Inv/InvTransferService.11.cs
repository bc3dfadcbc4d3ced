/*
 * Handles warehouse stock transfers. The constructor takes the repository, unit of work,
 * transfer-status code setting, operation-log processor and warehouse from the work context, and
 * the methods share these as fields. The methods list stock that can still be allocated, flip the
 * EDI sync flag on transfers, save serial lines, remove a new OMS-sourced transfer once OMS
 * confirms a forced delete, build a transfer DTO from a QC record, and read and check an owner's
 * list of editable fields. Changes staged through _repo reach the database only when
 * _unitofWork.Commit runs.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.CAL;
using SCM.WMS7.Common.Enums;
using SCM.WMS7.CommonBusinessLogicHandle;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.InventoryService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>The services its fields name, from the work context (nobody wrote the constructor), as InvMoveService's.</summary>
        public InvTransferService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The status code setting is built with the TRANSFER_STATUS key and this work context.
            _sysCode = new SysCodeSetting(SysCodeSetting.TRANSFER_STATUS, unity);
            _operationLogProcessor = unity.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>();
            _wh = CommonMethod.GetWh(unity);
        }

        /// <summary>
        /// 手工分配库存: the stock rows matching the search that still have a free quantity, as
        /// the manual-allocation grid shows them.
        /// </summary>
        public List<ShippingWhDetailQueryDTO> GetAllocateInventory(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // The filter is added to the caller's own query model, so a reused searchParameters
            // object keeps the AVAILABLE_QTY > 0 condition for later calls.
            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "AVAILABLE_QTY", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThan, Value = 0 });
            var invs = _repo.GetByPage<vinventory>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<ShippingWhDetailQueryDTO>>(invs);
        }
        public void RepeatSyncMark(List<string> transferIds)
        {
            var orderInfoLists = _repo.GetByQuery<inv_transfer>(n => transferIds.Contains(n.TRANSFER_ID), true);
            // The explicit transaction wraps the unit-of-work commit, so all flag changes are kept
            // together or rolled back together.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                orderInfoLists.ForEach(f =>
                {
                    // This writes "N", the opposite of the "Y" that UpdateInvTransferEdiFlg sets.
                    f.IS_EDI_SYNC_FLG = "N";
                    f.AutoFillModelData(_unity, true, true);
                    _repo.Update(f);
                });

                // The unit of work saves inside the open transaction first. The transaction commit
                // then makes the saved rows final.
                _unitofWork.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed rollback is only logged at debug level, so the first exception is
                    // still the one thrown.
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                throw ex;
            }
            finally
            {
                // The transaction is disposed in every outcome.
                transaction.Dispose();
            }
        }

        public void UpdateInvTransferEdiFlg(List<string> transferId)
        {
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Ids that match no transfer are skipped without error. An empty list still runs
                // both commits with nothing changed.
                _repo.GetByQuery<inv_transfer>(s => transferId.Contains(s.TRANSFER_ID), true).ForEach(data =>
                {
                    data.IS_EDI_SYNC_FLG = "Y";
                    _repo.Update(data);
                });
                _unitofWork.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                throw ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        public void SaveInventoryTransferEdit(InventoryTransferSerialEditDTO inventoryTransferSerialEditDTO)
        {
            // All serial rows of the transfer are loaded so the next LINE_ID can be worked out
            // from them.
            var inv = _repo.GetByQuery<inventory_transfer_serial>(q => q.TRANSFER_ID == inventoryTransferSerialEditDTO.TRANSFER_ID);

            var invInfo = inv.FirstOrDefault(f => f.LINE_ID == inventoryTransferSerialEditDTO.LINE_ID);
            if (invInfo == null)
            {
                invInfo = new inventory_transfer_serial();
                inventoryTransferSerialEditDTO.Map(invInfo);
                invInfo.LINE_ID = (inv.Count > 0 ? inv.Max(m => m.LINE_ID) : 0) + 1;
                AutoFillModelData(invInfo);
                _repo.Insert(invInfo);
            }
            else
            {
                // An existing row is changed by mapping onto the loaded entity, with no separate
                // Update call before the commit.
                inventoryTransferSerialEditDTO.Map(invInfo);
                AutoFillModelData(invInfo);
            }
            _unitofWork.Commit();
        }

        public List<SyncResult> RemoveRetweet(string id)
        {

            List<SyncResult> result = new List<SyncResult>();
            var info = _repo.GetByID<inv_transfer>(id);
            // Only a transfer whose ORDER_FROM_SC is "FromOms" and whose TRANSFER_STATUS_SC is 10
            // goes on. Any other transfer gets an error result.
            if (info.ORDER_FROM_SC != "FromOms" || info.TRANSFER_STATUS_SC != 10 || info.ORDER_FROM_SC != "FromOms" && info.TRANSFER_STATUS_SC != 10)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("InvTransferService_00006").FormatStr(id) });
            }
            else
            {
                OMSAPIServiceProxy proxy = new OMSAPIServiceProxy(loginUser.TTID);
                // OMS is asked to force-delete its own copy, using the OMS_TRANSFER_ID stored on
                // the local header.
                var resultApi = proxy.Call<BatchArgs, BatchResults>("SCMOMSService/DeleteInvTransferForce", new BatchArgs() { Ids = new[] { info.OMS_TRANSFER_ID } });
                // Only the first OMS result is read. It counts as success when Type is true, or
                // when Type is false and Code is 602.
                if (resultApi.Result.FirstOrDefault().Type || (!resultApi.Result.FirstOrDefault().Type && resultApi.Result.FirstOrDefault().Code == 602))
                {
                    // Local rows are deleted children first: pick details, then details, then
                    // status rows, then the header.
                    _repo.Delete<inv_transfer_pick_detail>(x => x.TRANSFER_ID == id);
                    _repo.Delete<inv_transfer_detail>(x => x.TRANSFER_ID == id);
                    _repo.Delete<inv_transfer_status>(x => x.ORDER_ID == id);
                    _repo.Delete<inv_transfer>(x => x.TRANSFER_ID == id);
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                else if (!resultApi.Result.FirstOrDefault().Type)
                {
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = id + resultApi.Result.FirstOrDefault().Message,
                    });
                }

            }
            // The commit runs on every branch. The deletes are written to the database only here.
            _unitofWork.Commit();
            return result;
        }




        /// <summary>
        /// Status is always New and reason always Normal. The rest comes from the QC record and the
        /// arguments.
        /// </summary>
        public InvTransferEditDTO QcBuilderInvTransfer(qc_detail_history item, string mode, string type, string from)
        {
            return new InvTransferEditDTO
            {
                EXTERNAL_TRANSFER_ID = item.QC_ID,
                SKU_OWNER_ID = item.SKU_OWNER_ID,
                OWNER_ID = item.OWNER_ID,
                TRANSFER_MODE_SC = mode,
                TRANSFER_STATUS_SC = InvTransferStatus.New.ToString(),
                TRANSFER_REASON_SC = "Normal",
                TRANSFER_TYPE_SC = type,
                ORDER_FROM_SC = from
            };
        }

        public List<string> GetTransferControlEditFields(string ownerId)
        {
            // The SYS-10226 setting is read per owner and trimmed. A missing setting becomes an
            // empty list.
            var settingValue = CacheSysSetting.GetSettingValue(_unity, "SYS-10226", ownerId, false)?.Trim();

            if (string.IsNullOrEmpty(settingValue))
            {
                return new List<string>();
            }
            else
            {
                // Entries are split on commas and empty ones are dropped, so "A,,B" gives
                // ["A","B"]. Spaces around each name are kept.
                return settingValue.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        public void CheckTransferEditFieldExist(List<string> editFields)
        {
            // This keeps the requested names that match a public property of InvControlFieldDTO.
            var props = typeof(InvControlFieldDTO).GetProperties().Where(w => editFields.Contains(w.Name)).ToList().Select(s => s.Name).ToList();
            // Except leaves each name with no matching property, listed once. For example,
            // ["QTY","FOO"] with only a QTY property leaves ["FOO"], which is reported in the
            // exception.
            var list = editFields.Except(props);
            if (list.Any())
            {
                throw new BusinessException(C.R("InvTransferService_00007").FormatStr(list.Plain(",")));
            }
        }

        /// <summary>
        /// Transfer ID为空时赋值
        /// </summary>
        /// <param name="f"></param>
        private void SetTransferIdIfEmpty(InvTransferDetailEditDTO f)
        {
            // A detail with a null or empty TRANSFER_ID takes the TRANSFER_ID of _order. Otherwise
            // it keeps its own.
            f.TRANSFER_ID = string.IsNullOrEmpty(f.TRANSFER_ID) ? _order.TRANSFER_ID : f.TRANSFER_ID;
        }
    }
}
