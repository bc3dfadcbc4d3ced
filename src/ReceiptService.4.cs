/*
 * Part of the receipt service that copies receipt lines, replaces BOM parent lines with their
 * component lines, and recomputes line totals. CloneDetail builds a fresh, unreceived line from an
 * existing one and appends the line, lot and UDF rows to caller-owned lists without saving them.
 * DisassemblyBom validates the requested lines, builds component lines, then deletes the originals
 * and saves the new lines inside one database transaction. The two Calc helpers fill derived
 * totals on loaded entities in place. Most methods read the state that Init loads: _order, Details
 * and DetailLots.
 */
using Quantum.FrameWorkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Applications.Job;
using Quantum.Applications.Mixed;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.HandlingObject;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.FiledPropertySelector;
using SCM.WMS7.Service.Framework;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        /// <summary>
        /// Copies one receipt line into the target order, merging its lot and UDF data into a
        /// single edit DTO first. The lot and UDF rows are looked up in the loaded DetailLots and
        /// DetailUdfs by _order.RECEIPT_ID and the source LINE_ID. Nothing is persisted here.
        /// </summary>
        private void CloneDetail(CloneOptions options, receipt order, receipt_detail detail, List<receipt_detail> details, List<receipt_detail_lot> detailLots, List<receipt_detail_udf> detailUdfs, List<lpn> lpns)
        {

            //- 复制
            ReceiptDetailEditDTO model = new ReceiptDetailEditDTO();
            WmsAutoMapper.Mapper.Map(detail, model);
            WmsAutoMapper.Mapper.Map(DetailLots.FirstOrDefault(n => n.RECEIPT_ID == _order.RECEIPT_ID && n.LINE_ID == detail.LINE_ID), model);
            WmsAutoMapper.Mapper.Map(DetailUdfs.FirstOrDefault(n => n.RECEIPT_ID == _order.RECEIPT_ID && n.LINE_ID == detail.LINE_ID), model);
            // The copy belongs to the target order, so the receipt id is switched before the DTO
            // is mapped into the new entities.
            model.RECEIPT_ID = order.RECEIPT_ID;

            var item = new receipt_detail();
            WmsAutoMapper.Mapper.Map(model, item);


            item.RECEIPT_STATUS_SC = ReceiptStatus.New;

            if (!options.CloneLineId)
            {
                item.LINE_ID = details.Count + 1;
            }

            // Receiving progress is cleared so the copy starts as an unreceived line.
            item.PALLETIZED_QTY = 0;
            item.RECEIVED_QTY = 0;
            item.REJECTED_QTY = 0;
            item.PREQC_QTY = 0;
            item.CASE_ID = string.Empty;
            item.RECEIPT_DATE = null;

            _baseDataEx.AutoFillModelData(item, true);
            details.Add(item);

            receipt_detail_lot detailLot = new receipt_detail_lot();
            WmsAutoMapper.Mapper.Map(model, detailLot);

            // Lot attributes are reset to the inbound defaults for this owner and SKU, over the
            // values that were mapped from the source lot.
            CommonMethod.SetLotAttrDefault(_unity, detailLot, "IN", item.SKU_OWNER_ID, item.OWNER_ID, item.SKU_ID);

            detailLot.IS_CHECK_MUSTLOT = YesOrNo.Yes;  // 自动生成的明细行的是否检查必填项字段改为Y 

            _baseDataEx.AutoFillModelData(detailLot, true);
            detailLots.Add(detailLot);

            // The UDF row is filled only from the mapped DTO, with no default step.
            receipt_detail_udf detailUdf = new receipt_detail_udf();
            WmsAutoMapper.Mapper.Map(model, detailUdf);
            _baseDataEx.AutoFillModelData(detailUdf, true);
            detailUdfs.Add(detailUdf);
        }

        /// <summary>
        /// Replaces each requested line with the component lines of its SKU's BOM. It returns one
        /// failure entry per rejected line, followed by a final success entry. The success entry is
        /// added even when every line was rejected.
        /// </summary>
        public List<SyncResult> DisassemblyBom(string id, List<decimal> lineIds)
        {
            var service = _unity.Resolve<InboundInfoService>();
            Init(id);
            List<SyncResult> result = new List<SyncResult>();
            var orderDetails = Details;
            var orderDetailLots = DetailLots;

            // Requires the order to have at least one line. The highest existing LINE_ID seeds the
            // numbering for extra component lines.
            var maxLineId = orderDetails.OrderByDescending(rd => rd.LINE_ID).FirstOrDefault().LINE_ID;


            var ownerIds = orderDetails.Select(r => r.OWNER_ID).Distinct().ToList();
            var skuIds = orderDetails.Select(r => r.SKU_ID).Distinct().ToList();

            // BOMs, their details, the component SKUs and the level-1 pack rows are each loaded in
            // one query up front, and then searched in memory per line.
            var boms = _repo.GetByQuery<bom>(r => ownerIds.Contains(r.OWNER_ID) && skuIds.Contains(r.SKU_ID));

            var setting = CacheMethod.GetSetting("SYS-10180", null, _unity);

            var bomIds = boms.Select(b => b.BOM_ID).Distinct().ToList();
            var bomDetails = _repo.GetByQuery<bom_detail>(r => bomIds.Contains(r.BOM_ID));

            var bomSkuIds = bomDetails.Select(b => b.SKU_ID).Distinct().ToList();
            var bomSkus = _repo.GetByQuery<sku>(s => bomSkuIds.Contains(s.SKU_ID));

            var bomPackIds = bomSkus.Select(b => b.PACK_ID).Distinct().ToList();
            var bomPackDetails = _repo.GetByQuery<pack_detail>(pd => bomPackIds.Contains(pd.PACK_ID) && pd.PACK_LEVEL == "1");

            var insertModels = new List<ReceiptDetailEditDTO>();
            List<decimal> errorLineIds = new List<decimal>();


            using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    List<decimal> deleteLineIds = new List<decimal>();
                    foreach (var item in lineIds)
                    {
                        var detail = orderDetails.FirstOrDefault(r => item == r.LINE_ID);
                        // When setting SYS-10180 is Y, each found line's SKU must have a BOM whose
                        // SPLIT_CONTORL contains "10". Otherwise the exception aborts the whole
                        // call and rolls back, instead of rejecting just this line.
                        if (detail != null && setting != null && setting.VALUE == YesOrNo.Yes)
                        {
                            var Bom_DnLot_Order = boms.FindAll(d => detail.SKU_ID == d.SKU_ID && !string.IsNullOrEmpty(d.SPLIT_CONTORL) && d.SPLIT_CONTORL.Contains("10"));
                            if (Bom_DnLot_Order == null || Bom_DnLot_Order.Any() == false)
                            {
                                throw new Exception(C.R("ReceiptService_Check1"));
                            }
                        }

                        // The lot row is checked before the detail row, so a line id missing from
                        // both is reported with the lot message.
                        var lot = orderDetailLots.FirstOrDefault(r => item == r.LINE_ID);

                        if (lot == null)
                        {
                            result.Add(new SyncResult { IS_OK = YesOrNo.No, ERROR_MSG = string.Format(C.R("ReceiptService_Check2"), item), DATA_LINE_ID = item.ToString() });
                            errorLineIds.Add(item);
                            continue;
                        }

                        if (detail == null)
                        {
                            result.Add(new SyncResult { IS_OK = YesOrNo.No, ERROR_MSG = string.Format(C.R("Inbound_000185"), item), DATA_LINE_ID = item.ToString() });
                            errorLineIds.Add(item);
                            continue;
                        }

                        if (detail.RECEIPT_STATUS_SC != ReceiptStatus.New)
                        {
                            result.Add(new SyncResult { IS_OK = YesOrNo.No, ERROR_MSG = string.Format(C.R("Inbound_000186"), item), DATA_LINE_ID = item.ToString() });
                            errorLineIds.Add(item);
                            continue;
                        }


                        var bomOrder = boms.Find(b => b.SKU_ID == detail.SKU_ID && detail.OWNER_ID == b.OWNER_ID);

                        if (bomOrder == null)
                        {
                            result.Add(new SyncResult { IS_OK = YesOrNo.No, ERROR_MSG = string.Format(C.R("Inbound_000187"), detail.SKU_ID), DATA_LINE_ID = item.ToString() });
                            errorLineIds.Add(item);
                            continue;
                        }

                        var disassemblyBomDetails = bomDetails.FindAll(b => b.BOM_ID == bomOrder.BOM_ID);

                        if (disassemblyBomDetails == null || disassemblyBomDetails.Any() == false)
                        {
                            result.Add(new SyncResult { IS_OK = YesOrNo.No, ERROR_MSG = string.Format(C.R("Inbound_000188"), detail.SKU_ID), DATA_LINE_ID = item.ToString() });
                            errorLineIds.Add(item);
                            continue;
                        }

                        // The line is queued for deletion only after every per-line check has
                        // passed. Later failures in the component loop throw instead of skipping
                        // the line.
                        deleteLineIds.Add(item);
                        var expectedQty = detail.EXPECTED_QTY ?? 0;

                        var isUserDefaultLineId = true;

                        var disassemblyEntities = new List<ReceiptDetailEditDTO>();
                        foreach (var disassemblyBomDetail in disassemblyBomDetails)
                        {
                            var inserModel = new ReceiptDetailEditDTO();

                            var bomSku = bomSkus.FirstOrDefault(b => b.SKU_ID == disassemblyBomDetail.SKU_ID && b.OWNER_ID == disassemblyBomDetail.OWNER_ID);

                            if (bomSku == null)
                            {
                                // A missing SKU or pack for any component fails the whole call,
                                // not just this line.
                                throw new BusinessException(string.Format(C.R("Inbound_000189"), item));
                            }

                            // The pack comes from the sku row whose SKU_ID and OWNER_ID match the
                            // BOM detail's SKU_ID and OWNER_ID. Only level "1" pack rows were
                            // loaded.
                            var pack = bomPackDetails.FirstOrDefault(b => b.PACK_ID == bomSku.PACK_ID);

                            if (pack == null)
                            {
                                throw new BusinessException(string.Format(C.R("Inbound_000190"), item));
                            }

                            if (isUserDefaultLineId)
                            {
                                inserModel.LINE_ID = item;
                                isUserDefaultLineId = false;
                            }
                            else
                            {
                                maxLineId = maxLineId + 1;
                                inserModel.LINE_ID = maxLineId;
                            }

                            inserModel.RECEIPT_ID = id;
                            inserModel.SKU_ID = disassemblyBomDetail.COMPONENT_SKU_ID;
                            inserModel.SKU_NAME = disassemblyBomDetail.COMPONENT_SKU_NAME;
                            inserModel.OWNER_ID = disassemblyBomDetail.OWNER_ID;
                            inserModel.SKU_OWNER_ID = disassemblyBomDetail.OWNER_ID;
                            // Component quantity is the parent's expected quantity times the BOM
                            // quantity. For example, 5 × 2 gives 10. A null parent quantity counts
                            // as 0.
                            inserModel.EXPECTED_QTY = expectedQty * disassemblyBomDetail.BOM_QTY;
                            inserModel.PACK_ID = pack.PACK_ID;
                            inserModel.UOM_ID = pack.UOM_ID;
                            inserModel.EA_UOM_ID = pack.UOM_ID;
                            inserModel.PACK_QTY = pack.PACK_QTY;
                            inserModel.RECEIPT_STATUS_SC = "10";
                            inserModel.DISTRIBUTE_STATUS_SC = 10;//把状态改成新建

                            _baseDataEx.AutoFillModelData(inserModel, true);//设置创建时间等字段

                            // Components inherit the SKU property of the original line's lot row.
                            inserModel.SKU_PROPERTY = lot.SKU_PROPERTY;
                            disassemblyEntities.Add(inserModel);

                        }

                        if (disassemblyEntities.Any())
                        {
                            insertModels.AddRange(disassemblyEntities);
                        }

                    }
                    if (deleteLineIds.Any())
                    {
                        //计算qty
                        var deleteEntities = orderDetails.Where(r => deleteLineIds.Contains(r.LINE_ID)).ToList();
                        if (deleteEntities.Any())
                        {
                            // Header totals drop the deleted lines' quantity, weights and volume,
                            // with nulls counted as 0.
                            _order.TOTAL_EXPECTED_QTY = _order.TOTAL_EXPECTED_QTY - deleteEntities.Sum(c => c.EXPECTED_QTY ?? 0);
                            _order.TOTAL_GROSS_WGT = _order.TOTAL_GROSS_WGT - deleteEntities.Sum(c => c.TOTAL_GROSS_WGT ?? 0);
                            _order.TOTAL_NET_WGT = _order.TOTAL_NET_WGT - deleteEntities.Sum(c => c.TOTAL_NET_WGT ?? 0);
                            _order.TOTAL_VOLUME = _order.TOTAL_VOLUME - deleteEntities.Sum(c => c.TOTAL_VOLUME ?? 0);
                            _baseDataEx.AutoFillModelData(_order, true);
                            _repo.Update(_order);
                        }
                        //删除原有明细
                        _repo.Delete<receipt_detail>(rd => rd.RECEIPT_ID == id && deleteLineIds.Contains(rd.LINE_ID));
                        _repo.Delete<receipt_detail_lot>(rd => rd.RECEIPT_ID == id && deleteLineIds.Contains(rd.LINE_ID));
                        _repo.Delete<receipt_detail_udf>(rd => rd.RECEIPT_ID == id && deleteLineIds.Contains(rd.LINE_ID));

                        _unitofWork.Commit();
                    }

                    _unitofWork.Commit();
                    //插入新增明细

                    if (insertModels.Any())
                    {
                        // Any entry returned by SaveReceiptDetail is treated as an error. Only the
                        // first one is reported, built from the last element of that entry cast as
                        // List<object>. The thrown exception rolls back everything, including the
                        // deletions.
                        var retuns = service.SaveReceiptDetail("", insertModels.ToList<object>(), _order, _unity, _unitofWork, null, IsOrderInsert: false);

                        if (retuns.Any())
                        {
                            var errors = retuns.Select(s => string.Format(C.R("Inbound_000191"), id, (s as List<object>).Last().ToString())).ToList<string>();
                            throw new Exception(string.Format(C.R("Inbound_000192"), errors.FirstOrDefault()));
                        }
                    }

                    _unitofWork.Commit();

                    service.SkuCountByDetails = true;
                    // With SkuCountByDetails set, the order's SKU count is recalculated from its
                    // lines after the insert.
                    service.UpdateReceiptSkuCount(_order.RECEIPT_ID, _unity, this._unitofWork);

                    _unitofWork.Commit();
                    // The unit-of-work commits all run inside this transaction, so the changes
                    // become durable only here.
                    dbContextTransaction.Commit();
                    result.Add(new SyncResult { IS_OK = YesOrNo.Yes, ERROR_MSG = C.R("Inbound_000193"), DATA_LINE_ID = "" });
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A rollback failure is only logged, and the original exception is
                        // rethrown to the caller.
                        dbContextTransaction.Rollback();
                    }
                    catch (Exception rEx)
                    {
                        LogEx.LogDebug(rEx.Message);
                    }
                    throw ex;

                }
            }

            return result;
        }

        /// <summary>
        /// Sets line totals to unit measure times expected quantity on the given lines, or on the
        /// loaded Details when none are passed. For example, GROSS_WGT 1.5 and quantity 4 give
        /// TOTAL_GROSS_WGT 6. A null EXPECTED_QTY yields null totals. Entities are changed in place
        /// and not saved.
        /// </summary>
        private void CalcDetailDimension(List<receipt_detail> details = null)
        {
            if (details == null) details = Details;

            ///算计量
            foreach (var receiptDetail in details)
            {
                receiptDetail.TOTAL_GROSS_WGT = receiptDetail.GROSS_WGT * receiptDetail.EXPECTED_QTY;
                receiptDetail.TOTAL_NET_WGT = receiptDetail.NET_WGT * receiptDetail.EXPECTED_QTY;
                receiptDetail.TOTAL_VOLUME = receiptDetail.VOLUME * receiptDetail.EXPECTED_QTY;
            }
        }

        /// <summary>
        /// Sets TOTAL_AMOUNT to expected quantity times unit price, defaulting to Details in the
        /// same way. A null operand gives a null amount.
        /// </summary>
        private void CalcDetailAmount(List<receipt_detail> details = null)
        {
            if (details == null) details = Details;

            foreach (var d in details)
            {
                d.TOTAL_AMOUNT = d.EXPECTED_QTY * d.UNIT_PRICE;
            }
        }
    }
}
