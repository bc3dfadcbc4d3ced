/*
 * Applies batches of UpdateUdfDTO values to shipping orders, receipts, receipt and QC detail
 * lines, VAS, assembly and disassembly records, and sets a receipt's appointment order id. Each
 * batch method collects the DTOs' OrderId values, loads the matching entities through a repository
 * resolved from unity, and pairs each entity with its DTO by key. It then passes the DTO to Extend
 * (some methods with a field prefix), refreshes fields with AutoFillModelData, and calls Update.
 * All changes are committed once through the shared _unitofWork, and the method returns the keys
 * it touched.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Message;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// BaseInfoService类
    /// </summary>
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private List<string> UpdateShippingOrder(List<UpdateUdfDTO> dtoList)
        {
            List<string> updatedIdList = new List<string>();
            // The resolved repository and the class-level _unitofWork must belong to the same unit
            // of work, otherwise the Commit at the end would not flush these Update calls.
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            List<string> idList = dtoList.Select(p => p.OrderId).ToList();
            var list = crudRepository.GetByQuery<shipping_order>(p => idList.Contains(p.SHIPPING_ORDER_ID), true).ToList();
            // The lookup falls back to OUTBOUND_ID, then EXTERNAL_ORDER_ID, only when the whole
            // previous query found no rows. For DTOs with OrderId "S1" and "OB7", a match on "S1"
            // skips both fallbacks, so "OB7" is never applied.
            if (StringHelper.IsEmpty(list))
            {
                list = crudRepository.GetByQuery<shipping_order>(p => idList.Contains(p.OUTBOUND_ID), true).ToList();
            }
            if (StringHelper.IsEmpty(list))
            {
                list = crudRepository.GetByQuery<shipping_order>(p => idList.Contains(p.EXTERNAL_ORDER_ID), true).ToList();
            }

            // Each loaded order is matched back to a DTO using the same key order as the queries.
            // With duplicate OrderId values, FirstOrDefault uses only the first DTO.
            foreach (var model in list)
            {
                var srcDto = dtoList.FirstOrDefault(p => p.OrderId == model.SHIPPING_ORDER_ID);
                if (srcDto == null)
                {
                    srcDto = dtoList.FirstOrDefault(p => p.OrderId == model.OUTBOUND_ID);
                }
                if (srcDto == null)
                {
                    srcDto = dtoList.FirstOrDefault(p => p.OrderId == model.EXTERNAL_ORDER_ID);
                }
                if (srcDto != null)
                {
                    // Only properties that CommonMethod.IsNotEmpty accepts on the DTO are
                    // compared, so blank DTO fields are not reported as changes.
                    var srcDtoNotNullProperties = srcDto.GetType().GetProperties().Where(p => CommonMethod.IsNotEmpty(srcDto, p)).Select(p => p.Name).ToArray();
                    // The difference is taken before Extend runs. Computed afterwards, the model
                    // would already hold the DTO's values and the log would show no change.
                    var diffFields = CommonMethod.CompareDiffFields(
                        model,
                        srcDto,
                        srcDtoNotNullProperties
                    );
                    // A log entry is written only when some compared field differs, but the order
                    // is still updated and returned either way.
                    if (diffFields.Count > 0)
                    {
                        //主表操作日志
                        invCommonMethod.InventoryOperation(model.SHIPPING_ORDER_ID, OperationType.SHIPPINGORDER,
                            C.R("VAS_000002"),
                            C.R("WebApiService_000034"),
                            diffFields.ConvertToString(),false,unity);
                    }
                    model.Extend(srcDto);

                    model.AutoFillModelData<shipping_order>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(model);
                    updatedIdList.Add(model.SHIPPING_ORDER_ID);
                }
            }

            // One Commit after the loop writes the whole batch together. An empty dtoList still
            // runs all three queries and commits, returning an empty list.
            _unitofWork.Commit();
            return updatedIdList;
        }

        /// <summary>
        /// 更新入库单
        /// </summary>
        /// <param name="dtoList"></param>
        /// <returns></returns>
        public List<string> UpdateReceipt(List<UpdateUdfDTO> dtoList)
        {
            List<string> updatedIdList = new List<string>();
            CrudRepositoryBase crudRepository = unity.Resolve<CrudRepositoryBase>();
            List<string> idList = dtoList.Select(p => p.OrderId).ToList();
            // The same all-or-nothing fallback applies here. EXTERNAL_RECEIPT_ID is searched only
            // when no DTO OrderId equals a RECEIPT_ID.
            var list = crudRepository.GetByQuery<receipt>(p => idList.Contains(p.RECEIPT_ID), true).ToList();
            if (StringHelper.IsEmpty(list))
            {
                list = crudRepository.GetByQuery<receipt>(p => idList.Contains(p.EXTERNAL_RECEIPT_ID), true).ToList();
            }
            foreach (var model in list)
            {
                var dto = dtoList.FirstOrDefault(p => p.OrderId == model.RECEIPT_ID);
                if (dto == null)
                {
                    dto = dtoList.FirstOrDefault(p => p.OrderId == model.EXTERNAL_RECEIPT_ID);
                }
                if (dto != null)
                {
                    model.Extend(dto);
                    model.AutoFillModelData<receipt>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(model);
                    updatedIdList.Add(model.RECEIPT_ID);
                }
            }

            // The receipt_udf rows are looked up by RECEIPT_ID only. DTOs that matched their
            // receipt through EXTERNAL_RECEIPT_ID therefore update the receipt but not its udf
            // row.
            var udfList = crudRepository.GetByQuery<receipt_udf>(p => idList.Contains(p.RECEIPT_ID), true).ToList();
            foreach (var model in udfList)
            {
                var dto = dtoList.FirstOrDefault(p => p.OrderId == model.RECEIPT_ID);
                if (dto != null)
                {
                    // The "R_" prefix is passed to Extend for the udf table, while the receipt row
                    // above is extended without a prefix.
                    model.Extend(dto, "R_");
                    model.AutoFillModelData<receipt_udf>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(model);
                    // A receipt whose header and udf row were both updated appears twice in the
                    // returned list. For example, DTO "R1" yields ["R1", "R1"].
                    updatedIdList.Add(model.RECEIPT_ID);
                }
            }

            _unitofWork.Commit();
            return updatedIdList;
        }

        public List<string> UpdateReceiptDetailUdf(List<UpdateUdfDTO> receiptDetailUdfDtoList)
        {
            CrudRepository crudRepository = unity.Resolve<CrudRepository>();
            List<string> receiptIds = receiptDetailUdfDtoList.Select(p => p.OrderId).ToList();
            var detailLineIds = receiptDetailUdfDtoList.Select(p => p.LineId).ToList();
            var detailUdfList = crudRepository.GetByQuery<receipt_detail_udf>(p => receiptIds.Contains(p.RECEIPT_ID) && detailLineIds.Contains(p.LINE_ID), true).ToList();
            List<string> updatedIdList = new List<string>();
            // Iterates the DTOs rather than the rows. Two DTOs with the same OrderId and LineId
            // extend the same row twice and add its line id twice.
            foreach (var receiptDetailUdfDto in receiptDetailUdfDtoList)
            {
                var model = detailUdfList.FirstOrDefault(p => p.RECEIPT_ID == receiptDetailUdfDto.OrderId && p.LINE_ID == receiptDetailUdfDto.LineId);
                if (model != null)
                {
                    model.Extend(receiptDetailUdfDto, "RD_");
                    model.AutoFillModelData<receipt_detail_udf>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(model);
                    updatedIdList.Add(model.LINE_ID.ToString());
                }
            }
            _unitofWork.Commit();
            return updatedIdList;
        }

        public List<string> UpdateQCDetailUdf(List<UpdateUdfDTO> qcDetailUdfDtoList)
        {
            CrudRepository crudRepository = unity.Resolve<CrudRepository>();
            List<string> receiptIds = qcDetailUdfDtoList.Select(p => p.OrderId).ToList();
            var detailLineIds = qcDetailUdfDtoList.Select(p => p.LineId).ToList();
            // Same pairing scheme as the receipt detail method, keyed on QC_ID and LINE_ID. As
            // there, the independent Contains filters may over-fetch before exact matching.
            var detailUdfList = crudRepository.GetByQuery<qc_detail>(p => receiptIds.Contains(p.QC_ID) && detailLineIds.Contains(p.LINE_ID), true).ToList();
            List<string> updatedIdList = new List<string>();
            foreach (var receiptDetailUdfDto in qcDetailUdfDtoList)
            {
                var model = detailUdfList.FirstOrDefault(p => p.QC_ID == receiptDetailUdfDto.OrderId && p.LINE_ID == receiptDetailUdfDto.LineId);
                if (model != null)
                {
                    // The "QCD_" prefix is passed to Extend for QC detail rows, which are updated
                    // directly without a separate udf table.
                    model.Extend(receiptDetailUdfDto, "QCD_");
                    model.AutoFillModelData<qc_detail>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(model);
                    updatedIdList.Add(model.LINE_ID.ToString());
                }
            }
            _unitofWork.Commit();
            return updatedIdList;
        }

        /// <summary>
        /// 更新VAS任务单Udf
        /// </summary>
        /// <param name="vasUdfList"></param>
        /// <returns></returns>
        public List<string> UpdateVasOrderUdf(List<UpdateUdfDTO> vasUdfList)
        {
            CrudRepository crudRepository = unity.Resolve<CrudRepository>();
            List<string> vasOrderIds = vasUdfList.Select(p => p.OrderId).ToList();
            // A single query by VAS_ORDER_ID, with no fallback key. Ids that match nothing are
            // silently left out of the result.
            var list = crudRepository.GetByQuery<vas_order>(p => vasOrderIds.Contains(p.VAS_ORDER_ID), true).ToList();

            List<string> updatedIdList = new List<string>();
            foreach (var udfItem in list)
            {
                var udfDto = vasUdfList.FirstOrDefault(p => p.OrderId == udfItem.VAS_ORDER_ID);
                if (udfDto != null)
                {
                    // When several DTOs share an OrderId, only the first one found by
                    // FirstOrDefault is applied, with the "VAS_" prefix.
                    udfItem.Extend(udfDto, "VAS_");
                    udfItem.AutoFillModelData<vas_order>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(udfItem);
                    updatedIdList.Add(udfItem.VAS_ORDER_ID);
                }
            }
            _unitofWork.Commit();
            return updatedIdList;
        }

        /// <summary>
        /// 更新组装单Udf
        /// </summary>
        /// <param name="assemblyUdfList"></param>
        /// <returns></returns>
        public List<string> UpdateAssemblyOrderUdf(List<UpdateUdfDTO> assemblyUdfList)
        {
            CrudRepository crudRepository = unity.Resolve<CrudRepository>();
            List<string> assemblyOrderIds = assemblyUdfList.Select(p => p.OrderId).ToList();
            // Assembly orders are matched only on ASSEMBLY_ID. Unmatched ids are skipped, and the
            // commit still runs.
            var list = crudRepository.GetByQuery<assembly_order>(p => assemblyOrderIds.Contains(p.ASSEMBLY_ID), true).ToList();

            List<string> updatedIdList = new List<string>();
            foreach (var udfItem in list)
            {
                var udfDto = assemblyUdfList.FirstOrDefault(p => p.OrderId == udfItem.ASSEMBLY_ID);
                if (udfDto != null)
                {
                    // The "ASSEMBLY_" prefix is passed to Extend, following the same pattern as
                    // the VAS method.
                    udfItem.Extend(udfDto, "ASSEMBLY_");
                    udfItem.AutoFillModelData<assembly_order>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(udfItem);
                    updatedIdList.Add(udfItem.ASSEMBLY_ID);
                }
            }
            _unitofWork.Commit();
            return updatedIdList;
        }

        public List<string> UpdateDisassemblyBomDetailSkuUdf(List<UpdateUdfDTO> disassemblyDetailSkuUdfList)
        {
            CrudRepository crudRepository = unity.Resolve<CrudRepository>();
            List<string> disassemblyOrderIds = disassemblyDetailSkuUdfList.Select(p => p.OrderId).ToList();
            // SKU ids are de-duplicated only to shorten the query filter. The match below still
            // pairs each row with a DTO on both DISASSEMBLY_ID and SKU_ID.
            var bomIdList = disassemblyDetailSkuUdfList.Select(p => p.SKU_ID).Distinct().ToList();
            var list = crudRepository.GetByQuery<disassembly_bom_detail>(p => disassemblyOrderIds.Contains(p.DISASSEMBLY_ID) && bomIdList.Contains(p.SKU_ID), true).ToList();

            List<string> updatedIdList = new List<string>();
            foreach (var udfItem in list)
            {
                // Both keys must match. A DTO for order D1 and SKU X is not applied to D1's row
                // for SKU Y, even though that row may have been loaded.
                var udfDto =
                    disassemblyDetailSkuUdfList.FirstOrDefault(p => p.OrderId == udfItem.DISASSEMBLY_ID && p.SKU_ID == udfItem.SKU_ID);
                if (udfDto != null)
                {
                    udfItem.Extend(udfDto, "DISASSEMBLY_BD");
                    udfItem.AutoFillModelData<disassembly_bom_detail>(unity, createFieldData: true, modifyFieldData: true);
                    crudRepository.Update(udfItem);
                    // The disassembly id is recorded, not the SKU, so an order with two updated
                    // SKU rows appears twice.
                    updatedIdList.Add(udfItem.DISASSEMBLY_ID);
                }
            }
            _unitofWork.Commit();
            return updatedIdList;
        }


        public bool UpdateReceiptAMSOrder(string receiptId, string appointmentOrderId)
        {
            CrudRepositoryBase crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Looks up a single receipt by primary key. The variable holds one entity or null, not
            // a list.
            var list = crudRepository.GetByID<receipt>(receiptId);
            // When the receipt is missing, the method returns false without committing anything.
            if (list != null)
            {
                // Unlike the batch methods, this one sets only the appointment order id and does
                // not call Extend or AutoFillModelData before updating.
                list.APPOINTMENT_ORDER_ID = appointmentOrderId;
                crudRepository.Update(list);
                _unitofWork.Commit();
                return true;
            }
            return false;
        }
    }
}
