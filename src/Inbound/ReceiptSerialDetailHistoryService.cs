using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using WebUI = Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 入库单序列号历史服务, the receipt counterpart of ShippingSerialDetailHistoryService.
    /// </summary>
    public class ReceiptSerialDetailHistoryService : IReceiptSerialDetailHistoryService
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase crud;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// The record that CheckStatus and Edit work on, set by SetParam.
        /// </summary>
        private receipt_serial_detail_history serialHistory;

        public ReceiptSerialDetailHistoryService(IWmsWorkContext unity)
        {
            this.unity = unity;
            crud = unity.Resolve<CrudRepositoryBase>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// Checks run before the DTO is copied onto the tracked record, so a failed check leaves it
        /// unchanged. An edited serial is marked for EDI sync again.
        /// </summary>
        public void Edit(ReceiptSerialDetailHistoryEditDTO serialHistoryModel)
        {
            SetParam(GetModelByGuid(serialHistoryModel.SERIAL_GUID));
            CheckExist();
            CheckStatus();
            CheckSerailNo(serialHistoryModel);
            WmsAutoMapper.Mapper.Map(serialHistoryModel, serialHistory);
            CommonMethod.AutoFillModelData(serialHistory, unity, autoCreated: false);
            serialHistory.IS_EDI_SYNC_FLG = "N";
            unitOfWorkWrap.Update(serialHistory);
            unitOfWorkWrap.Commit();
        }

        public List<receipt_serial_detail_history> Search(SearchParameters searchParameters)
        {
            return crud.GetByPage<receipt_serial_detail_history>(searchParameters).ToList();
        }

        public receipt_serial_detail_history GetModelByGuid(string guid)
        {
            return crud.GetByID<receipt_serial_detail_history>(guid);
        }

        public receipt_serial_detail_history GetModelBySerailNo(string serialNo)
        {
            return crud.Get<receipt_serial_detail_history>(n => n.SERIAL_NO == serialNo);
        }

        public void SetParam(receipt_serial_detail_history serialHistory)
        {
            this.serialHistory = serialHistory;
        }

        /// <summary>
        /// Only a serial that is not received yet (status New) may be changed.
        /// </summary>
        public void CheckStatus()
        {
            if (serialHistory.RECEIPT_SERIAL_STATUS != ReceiptSerialStatus.New)
            {
                throw new BusinessException(string.Format(WebUI.C.R("非[{0}]状态不允许进行此操作"), WebUI.C.R("新建")));
            }
        }

        /// <summary>
        /// Each id is checked, deleted and committed on its own; a failure is recorded with its
        /// message and the loop goes on.
        /// </summary>
        public List<SyncResult> DeleteByIds(List<string> ids)
        {
            var results = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    SetParam(GetModelByGuid(id));
                    CheckExist();
                    CheckStatus();
                    unitOfWorkWrap.Delete(serialHistory);
                    unitOfWorkWrap.Commit();
                    results.Add(new SyncResult() { DATA_ID = id, IS_OK = SyncResult.IS_OK_Y });
                }
                catch (Exception ex)
                {
                    results.Add(new SyncResult() { DATA_ID = id, IS_OK = SyncResult.IS_OK_N, ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        private void CheckExist()
        {
            if (serialHistory == null)
            {
                throw new BusinessException(WebUI.C.R("数据不存在或已删除"));
            }
        }

        /// <summary>
        /// A changed serial number must not already be held in inventory as New by the same owner
        /// and sku.
        /// </summary>
        private void CheckSerailNo(ReceiptSerialDetailHistoryEditDTO serialHistoryModel)
        {
            if (serialHistory.SERIAL_NO == serialHistoryModel.SERIAL_NO)
            {
                return;
            }
            var invSerial = crud.Get<inv_serial>(n => n.SERIAL_NO == serialHistoryModel.SERIAL_NO);
            if (invSerial != null && invSerial.OWNER_ID == serialHistoryModel.OWNER_ID && invSerial.SKU_ID == serialHistoryModel.SKU_ID && invSerial.SERIAL_STATUS == InvSerialStatus.New)
            {
                throw new BusinessException(string.Format(WebUI.C.R("{0}[{1}]已存在"), WebUI.C.R("SERIAL_NO"), serialHistoryModel.SERIAL_NO));
            }
        }
    }
}
