/*
 * Prepares an inventory transfer order and its new detail rows before they are saved. For an
 * existing order still in New status, AssembleInvOtransfer applies a few edited fields, copies the
 * stored order back onto the DTO and reports the highest existing detail line number. For a new
 * order it fills the mode, type and source codes from system code dictionaries, with fixed
 * fallbacks, and reports 0. AssembleInvOtransferDetails takes that number and numbers the unsaved
 * detail rows after it, so the header call has to come first.
 */
using Quantum.Framework;
using Quantum.Framework.Factory;
using Quantum.Framework.Log;
using Quantum.Framework.RabbitQueue.WorkContext;
using Quantum.Framework.ResInfo;
using Quantum.Framework.Utils;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Helpers;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Services;
using SCM.Contract.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Dynamic;

namespace SCM.WMS7.Service.Implement
{
    /// <summary>
    /// 库存移动单操作暂存区
    /// </summary>
    public class InvOtransferHandler
    {
        private readonly Quantum.Framework.IWmsWorkContext _unity;

        private readonly CrudRepository<inv_otransfer> _invOtransferCrud;

        /// <summary>
        /// Sets the work context and resolves the repository the members read (never assigned before).
        /// </summary>
        public InvOtransferHandler(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _invOtransferCrud = unity.Resolve<CrudRepository<inv_otransfer>>();
        }

        /// <summary>
        /// 装配单据头
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="maxLineId">返回行号-子表使用</param>
        /// <exception cref="BusinessException"></exception>
        public void AssembleInvOtransfer(InvOtransferEditDTO dto, out int maxLineId)
        {
            // A non-empty OTRANSFER_ID means an existing order is being edited; otherwise a new
            // order is being built and no lookup happens.
            if (!string.IsNullOrEmpty(dto.OTRANSFER_ID))
            {
                var original = _invOtransferCrud.GetByID(dto.OTRANSFER_ID);
                if (original == null)
                {
                    throw new BusinessException("DisassemblyOrderController_000001");
                }
                if (original.OTRANSFER_STATUS_SC != InvOtransferStatus.New)
                {
                    throw new BusinessException("InvCountController_000002");
                }
                maxLineId = (int)(original.inv_otransfer_detail?.Any() == true ? original.inv_otransfer_detail.Max(x => x.LINE_ID) : 0M);
                // Only ORDER_FROM_SC keeps its stored value when the DTO sends null; the next five
                // fields are overwritten even with null.
                original.ORDER_FROM_SC = dto.ORDER_FROM_SC ?? original.ORDER_FROM_SC;
                original.OTRANSFER_TYPE_SC = dto.OTRANSFER_TYPE_SC;
                original.SERVICE_TYPE = dto.SERVICE_TYPE;
                original.TO_OWNER_ID = dto.TO_OWNER_ID;
                original.OTR_UDF5 = dto.OTR_UDF5;
                original.EXTERNAL_OTRANSFER_ID2 = dto.EXTERNAL_OTRANSFER_ID2;
                // Maps the edited entity back into the same DTO, so the caller continues with the
                // stored order plus these edits.
                WmsAutoMapper.Mapper.Map<inv_otransfer, InvOtransferEditDTO>(original, dto);
                return;
            }

            maxLineId = 0;

            // The mode is always replaced by the first entry the dictionary enumerates, whatever
            // the DTO held.
            var sysOtransferModeDict = CommonMethod.GetSysCodeDictonary("OTransferMode", _unity, null);
            if (sysOtransferModeDict != null && sysOtransferModeDict.Count > 0)
            {
                dto.OTRANSFER_MODE_SC = sysOtransferModeDict.FirstOrDefault().Key;
            }
            else
            {
                dto.OTRANSFER_MODE_SC = "Normal";//异常时兜底
            }
            var sysOtransferTypeDict = CommonMethod.GetSysCodeDictonary("OTransferType", _unity, null);
            if (sysOtransferTypeDict != null && sysOtransferTypeDict.Count > 0)
            {
                // An empty or unknown type code is replaced by the dictionary's first entry; a
                // code present in the dictionary is kept.
                if (string.IsNullOrEmpty(dto.OTRANSFER_TYPE_SC) || !sysOtransferTypeDict.ContainsKey(dto.OTRANSFER_TYPE_SC))
                {
                    dto.OTRANSFER_TYPE_SC = sysOtransferTypeDict.FirstOrDefault().Key;
                }
            }
            else
            {
                // With no dictionary entries the type is forced to "Normal", even if the DTO
                // supplied another code.
                dto.OTRANSFER_TYPE_SC = "Normal";//异常时兜底
            }
            var transferFromDict = CommonMethod.GetSysCodeDictonary("TransferFrom", _unity, null);
            if (transferFromDict != null && transferFromDict.Count > 0)
            {
                // Same rule as the type: an empty or unknown source code falls back to the
                // dictionary's first entry.
                if (string.IsNullOrEmpty(dto.ORDER_FROM_SC) || !transferFromDict.ContainsKey(dto.ORDER_FROM_SC))
                {
                    dto.ORDER_FROM_SC = transferFromDict.FirstOrDefault().Key;
                }
            }
            else
            {
                dto.ORDER_FROM_SC = "FromManual";//异常时兜底
            }
        }
        
        /// <summary>
        /// 装配明细
        /// </summary>
        /// <param name="maxLineId"></param>
        /// <param name="invOtransferDetailList"></param>
        internal void AssembleInvOtransferDetails(int maxLineId, List<InvOtransferDetailEditDTO> invOtransferDetailList)
        {
            // Mutates the caller's list by removing rows that have both a line number and an order
            // id, leaving only unsaved rows to be numbered.
            invOtransferDetailList.RemoveAll(x => x.LINE_ID != 0 && !string.IsNullOrEmpty(x.OTRANSFER_ID));

            if (!invOtransferDetailList.Any())
            {
                return;
            }

            foreach (var d in invOtransferDetailList)
            {
                // Rows are numbered in list order after maxLineId; for example, maxLineId 5 and
                // three rows give 6, 7 and 8. The parameter is by value, so the caller's variable
                // does not change.
                maxLineId++;//LINE_ID为实际物理行号
                d.LINE_ID = maxLineId;
                d.OTRANSFER_STATUS_SC = 10;
                // A missing pack factor defaults to 1.
                d.PACK_FACTOR = d.PACK_FACTOR ?? 1M;
            }
        }
    }
}
