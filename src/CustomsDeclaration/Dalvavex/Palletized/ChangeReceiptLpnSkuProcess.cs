using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicModelProvider;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.TT;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Hook;
using System.Linq.Expressions;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Palletized
{
    /// <summary>
    /// 修改入库明细
    /// </summary>
    public partial class ChangeReceiptLpnSkuProcess : AppServiceBase
    {

        private SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData _relatedData;

        private ReceivingProcessor _processor;

        private PalletizedProcessor _pallProcessor;

        private CrudRepositoryBase _repo;

        public ChangeReceiptLpnSkuProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
            this._processor = unity.Resolve<ReceivingProcessor>();
            this._pallProcessor = unity.Resolve<PalletizedProcessor>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }



        private string _fromReceiptId;

        private decimal _fromLineId;

        private List<string> _fromLpnLineIds;

        private string _toReceiptId;

        private decimal _toLineId;

        private string _toSkuId;

        private decimal _changeqty;


        /// <summary>
        /// Copies the request into fields; dto.LPN_LINE_ID is split on commas with empty entries
        /// dropped, so "a,,b" yields two ids. The source line id is filled later by CheckReceipt.
        /// </summary>
        public void Init(ChangeSkuEditDTO dto)
        {
            _fromReceiptId = dto.FROM_RECEIPT_ID;
            _toReceiptId = dto.TO_RECEIPT_ID;
            _fromLpnLineIds = dto.LPN_LINE_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            _toLineId = dto.TO_LINE_ID;

            _changeqty = dto.CHANGE_QTY;
            _toSkuId = dto.TO_SKU_ID;
        }

        /// <summary>
        /// 预加载缓存
        /// </summary>
        private void PreLoad()
        {
            // Both receipts are loaded in one fill so the later Register calls for source and
            // target can be served from the same cache.
            _relatedData.Fill(receiptIds: new List<string>() { _fromReceiptId, _toReceiptId });
        }

        /// <summary>
        /// 入库计划检查
        /// </summary>
        private void CheckReceipt()
        {
            // Register selects which receipt GetOrder and GetDetails answer for, so the source
            // checks must run before the target is registered.
            _relatedData.Register(_fromReceiptId);
            receipt fromReceipt = _relatedData.GetOrder();
            List<receipt_detail_lpn> rdls = _relatedData.GetRDLs(_fromLpnLineIds);
            if (fromReceipt == null)
            {
                throw new BusinessException($"源入库计划{_fromReceiptId}不存在或已删除");
            }

            if (fromReceipt.RECEIPT_STATUS_SC == ReceiptStatus.Closed)
            {
                throw new BusinessException($"源入库计划{_fromReceiptId}已关闭");
            }

            // All chosen pallet lines must belong to one receipt line, because only a single
            // source line id is kept.
            if (rdls.Select(x => x.RECEIPT_LINE_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"修改货品不能同时选择多行不同的入库明细");
            }

            // With one distinct receipt line proven above, the first pallet line's RECEIPT_LINE_ID
            // stands for all of them.
            _fromLineId = rdls.FirstOrDefault().RECEIPT_LINE_ID;


            // Registering the target switches the cache context, so every GetOrder and GetDetails
            // call after this reads the target receipt.
            _relatedData.Register(_toReceiptId, x => x.RECEIPT_STATUS_SC != ReceiptStatus.Closed);
            receipt toReceipt = _relatedData.GetOrder();
            List<receipt_detail> toDetails = _relatedData.GetDetails();

            if (toReceipt == null)
            {
                throw new BusinessException($"目标入库计划{_toReceiptId}不存在或已删除");
            }

            if (toReceipt.RECEIPT_STATUS_SC == ReceiptStatus.Closed)
            {
                throw new BusinessException($"目标入库计划{_toReceiptId}已关闭");
            }

            // The target product must map to at most one receipt line so the moved quantity has a
            // single destination line.
            if (toDetails.Where(x => x.SKU_ID == _toSkuId).Distinct().Count() > 1)
            {
                throw new BusinessException($"目标入库计划{_toReceiptId}货品{_toSkuId}存在多条入库明细");
            }


            // Compared after both lookups, so a missing receipt is reported before a same-receipt
            // error.
            if (_fromReceiptId.Equals(_toReceiptId))
            {
                throw new BusinessException($"源入库计划{_fromReceiptId}不能与目标计划{_toReceiptId}相同");
            }

            if (!fromReceipt.OWNER_ID.Equals(toReceipt.OWNER_ID))
            {
                throw new BusinessException($"源入库计划{_fromReceiptId}与目标入库计划{_toReceiptId}货主不一致");
            }

        }



        /// <summary>
        /// 取消上架
        /// </summary>
        private void CancelReceiving(List<receipt_detail_history> historys)
        {
            if (historys.IsEmpty())
            {
                return;
            }
            _processor.Init(_relatedData.OrderId);
            _processor.SetCancelProcessData(historys);
            _processor.Cancel(_relatedData.OrderId);
        }

        /// <summary>
        /// 取消码盘
        /// </summary>
        private void CancelPalletized(List<receipt_detail_lpn> lpnDetails)
        {

            if (lpnDetails.IsEmpty())
            {
                return;
            }

            _pallProcessor.Init(_relatedData.OrderId);
            _pallProcessor.SetCancelProcessData(lpnDetails);
            _pallProcessor.Cancel(_relatedData.OrderId);

            //清除托盘
            List<string> lpnIds = lpnDetails.Select(x => x.LPN_ID).ToList();
            _repo.GetByIDs<lpn>(n => n.LPN_ID, lpnIds).ForEach(l => { l.INV_QTY = 0; });
        }



        /// <summary>
        /// 补充托盘明细  包括执行上架记录  入库托盘也补充好
        /// </summary>
        private void FullLpnDetails(List<ReceiptDetailLpnEditDTO> newLpnDetailDTOs, receipt_detail toDetail)
        {
            foreach (var dto in newLpnDetailDTOs)
            {
                dto.RECEIPT_ID = toDetail.RECEIPT_ID;
                dto.SKU_ID = toDetail.SKU_ID;
                dto.SKU_NAME = toDetail.SKU_NAME;
                dto.RECEIPT_LINE_ID = toDetail.LINE_ID;
                dto.LINE_ID = "";
                //临时间
                dto.EXPECTED_QTY = dto.PALLETIZED_QTY = _changeqty;
                dto.IS_RECEIVED = "N";
                dto.RECEIVED_BY = null;
                dto.RECEIVED_DATE = null;
                dto.PACK_ID = toDetail.PACK_ID;
                dto.UOM_ID = toDetail.UOM_ID;
                dto.EA_UOM_ID = toDetail.EA_UOM_ID;
                dto.ResetRecordInfo();
            }
        }

        /// <summary>
        /// 补充收货明细
        /// </summary>

        private void FullReceiptDetailHistorys(List<ReceiptDetailHistoryEditDTO> newRdhDTOs, receipt_detail toDetail, List<receipt_detail_lpn> newLpnDetails)
        {
            foreach (var detail in newRdhDTOs)
            {
                var lpn = newLpnDetails.FirstOrDefault(x => x.RDL_UDF10 == detail.RDH_UDF10);
                detail.RECEIPT_ID = toDetail.RECEIPT_ID;
                detail.RECEIPT_LINE_ID = toDetail.LINE_ID;
                detail.RDL_LINE_ID = lpn.LINE_ID;
                detail.SKU_ID = toDetail.SKU_ID;
                detail.SKU_NAME = toDetail.SKU_NAME;
                detail.GUID = null;
                detail.RDH_UDF10 = null;
                //临时间
                detail.EXPECTED_QTY = _changeqty;
                detail.RECEIVED_QTY = _changeqty;
                detail.ResetRecordInfo();

                detail.PACK_ID = toDetail.PACK_ID;
                detail.UOM_ID = toDetail.UOM_ID;
                detail.EA_UOM_ID = toDetail.EA_UOM_ID;
                //自动重新上架上架
                lpn.IS_RECEIVED = "Y";
                lpn.RDL_UDF10 = null;

            }

        }

        /// <summary>
        /// 生成新的历史
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenNewReceiveHistoryDTO(List<receipt_detail_history> historys)
        {
            // Copies the histories and detaches them from the source receipt by clearing line ids
            // and GUID so they save as new rows.
            var newDtos = SCM.WMS7.Service.WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<ReceiptDetailHistoryEditDTO>>(historys);
            foreach (var dto in newDtos)
            {
                dto.ResetRecordInfo();
                dto.RDL_LINE_ID = "";
                dto.RECEIPT_LINE_ID = 0;
                dto.GUID = "";
                dto.RECEIPT_ID = _toReceiptId;

            }
            // The mapped list above is what this method returns.
            return newDtos;
        }




        /// <summary>
        /// 码盘 
        /// </summary>

        private List<receipt_detail_lpn> ManualPalletized(List<ReceiptDetailLpnEditDTO> rdls)
        {
            _pallProcessor.Init(_relatedData.OrderId);
            _pallProcessor.ResetIsCancel();
            _pallProcessor.SetProcessData(rdls);
            _pallProcessor.Exceute(_relatedData.OrderId);

            return _pallProcessor.Data;
        }


        /// <summary>
        /// 自动收货
        /// </summary>

        private void ManualReceiving(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            if (rdhs.IsEmpty())
            {
                return;
            }

            _processor.Init(_relatedData.OrderId);
            _processor.ResetIsCancel();
            _processor.SetProcessData(rdhs);
            _processor.Exceute(_relatedData.OrderId);
        }


#if CANNOT_COMPILE // private, never called; CancelFromReceiptWork is written nowhere in the tree
        private void OldMethod()
        {
            // Runs CancelFromReceiptWork asynchronously inside a warehouse task context.
            new TaskContextWithWh(Unity).RunAsync(new Action<IWmsWorkContext>(CancelFromReceiptWork));
        }
#endif

    }
}
