/*
 * Adds new outbound order detail lines from imported rows, using an existing detail line with the
 * same order, SKU and external line as the template. Init stores the rows, and Exceute must run
 * after it. Exceute loads the matching orders in one query, then walks the rows grouped by
 * external order and, inside each order, by SKU plus external line. For each order it sets up the
 * order, its highest line number and the related-data cache. For each group it loads the template
 * detail, lot, udf and pack rows, then validates each row and inserts it under the next line
 * number; groups with a successful row lose their template lines, and each input row yields one
 * SyncResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Import.CFB;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    /// <summary>
    /// 导入出库订单明细
    /// </summary>
    public partial class ImportShippingDetailsProcess
    {
        private CrudRepositoryBase repo;

        private IWmsWorkContext unity;

        private UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ImportShippingDetailsProcess(CrudRepositoryBase repo, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitofWork = unitofWork;
            // The cache, the unit-of-work wrapper and the total-updating service are resolved from
            // the work context rather than passed in.
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.outboundInfoService = unity.Resolve<OutboundInfoService>();
        }

        private List<ShippingDetailsImportDTO> importData;

        private ShippingDetailsImportDTO importDetail;

        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private CacheShippingOrderRelatedData relatedData;

        private List<shipping_order> orders;

        private pack_detail packDetail;

        private List<pack_detail> packDetails;

        private shipping_order order;

        private decimal maxLineId;

        private shipping_order_detail detail;

        /// <summary>
        /// Existing lines matching the current SKU and external line, loaded before any new line is
        /// inserted; DeleteSkuDetails removes exactly these.
        /// </summary>
        private List<shipping_order_detail> skuDetails;

        private shipping_detail_lot lot;

        private shipping_detail_udf detailUdf;

        private OutboundInfoService outboundInfoService;

        private string id;

        public void Init(List<ShippingDetailsImportDTO> data)
        {
            this.importData = data;
        }

        public List<SyncResult> Exceute()
        {
            SetRelations();

            return ProcessData();
        }

        private void SetRelations()
        {
            // Distinct external order ids of all rows are matched in one query; rows whose id
            // finds no order are rejected later by CheckOrderExist.
            orders = repo.GetQueryableByQuery<shipping_order>(a => importData.Select(s => s.EXTERNAL_ORDER_ID).Distinct().Contains(a.EXTERNAL_ORDER_ID)).ToList();
        }

        private List<SyncResult> ProcessData()
        {
            List<SyncResult> result = new List<SyncResult>();

            var dic = importData.GroupBy(a => a.EXTERNAL_ORDER_ID).ToDictionary(n => n.Key, v => v.ToList());

            foreach (var keyValuePair in dic)
            {
                // Clears the previous order's state so an external id with no stored order leaves
                // order null and maxLineId zero instead of carrying values over.
                ReSetOrderData();
                var orderImport = keyValuePair.Value;
                SetOrderData(keyValuePair.Key);
                unitOfWorkWrap.ProhibitCommit();

                // The key combines SKU_ID and EXTERNAL_LINE_ID, so every row in a group shares one
                // template line and one pack lookup.
                var skuDic = orderImport.GroupBy(p => CommonMethod.GenerateUniqueKey(p.SKU_ID, p.EXTERNAL_LINE_ID.ToString())).ToDictionary(n => n.Key, v => v.ToList());

                foreach (var kvp in skuDic)
                {
                    ReSetCurrentData();
                    var skuImport = kvp.Value;
                    // Loads the group's template data into fields that Validation and
                    // GenerateDetailEditDTO read.
                    SetSkuCurrentData(skuImport);
                    var syncResults = SaveSkuImport(skuImport);

                    //删除已经同步成功的明细
                    if (syncResults.Any(a => a.IS_OK == "Y"))
                    {
                        // Template lines are removed only when at least one row of the group was
                        // inserted; if every row failed, the existing lines stay.
                        DeleteSkuDetails();
                    }

                    result.AddRange(syncResults);
                }

                //分SKU同步，减少事务范围
                AppServiceCommon.Commit(unity);
            }

            return result;
        }

        /// <summary>
        /// 生成出库单新的明细
        /// </summary>
        /// <param name="skuImport"></param>
        private List<SyncResult> SaveSkuImport(List<ShippingDetailsImportDTO> skuImport)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (var import in skuImport)
            {
                try
                {
                    // Stored in fields because Validation and GenerateDetailEditDTO read them.
                    // packDetail is the row for this row's UOM_ID, or null when the UOM is not
                    // under the template's pack or packDetails was never loaded.
                    importDetail = import;
                    packDetail = packDetails?.FirstOrDefault(a => a.UOM_ID == import.UOM_ID);
                    // A failed check throws before the increment, so rejected rows consume no line
                    // number.
                    Validation();
                    maxLineId += 1;
                    AddDetail(maxLineId);

                    result.Add(new SyncResult() { IS_OK = "Y", DATA = import });
                }
                catch (BusinessException ex)
                {
                    // Only BusinessException becomes an "N" result; any other exception leaves the
                    // loop and Exceute.
                    result.Add(new SyncResult() { IS_OK = "N", DATA = import, ERROR_MSG = ex.Message });
                }
            }

            return result;
        }

        /// <summary>
        /// 添加出库订单明细相关的所有表
        /// </summary>
        /// <param name="lineId"></param>
        private void AddDetail(decimal lineId)
        {
            // One DTO feeds all three inserts, so the detail, lot and udf rows share the same line
            // number and values.
            ShippingOrderDetailEditDTO editDto = GenerateDetailEditDTO(lineId);

            // 出库订单明细
            var detailModel = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(editDto);
            CommonMethod.ConvertNULL(detailModel, true);
            CommonMethod.AutoFillModelData(detailModel, unity, autoCreated: true, autoModified: true);
            repo.Insert<shipping_order_detail>(detailModel);

            // 批次
            var lotModel = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_lot>(editDto);
            CommonMethod.ConvertNULL(lotModel, true);
            CommonMethod.AutoFillModelData(lotModel, unity, autoCreated: true, autoModified: true);
            repo.Insert<shipping_detail_lot>(lotModel);

            // 附表
            var udfModel = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_udf>(editDto);
            CommonMethod.ConvertNULL(udfModel, true);
            CommonMethod.AutoFillModelData(udfModel, unity, autoCreated: true, autoModified: true);
            repo.Insert<shipping_detail_udf>(udfModel);

            // 根据明细更新订单总量总金额,total在controller验证中不会通过
            outboundInfoService.UpdateShippingOrderTotalQTY(unity, order, null, detailModel, "insert");
        }

        /// <summary>
        /// 生成明细编辑DTO，用于生成明细相关的电商，导入的数据优先级最高。
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        private ShippingOrderDetailEditDTO GenerateDetailEditDTO(decimal lineId)
        {
            var dto = new ShippingOrderDetailEditDTO();
            // Mappings run in this order (detail, lot, udf, import); a member set by a later
            // mapping overwrites the earlier value, which is how imported values take priority.
            WmsAutoMapper.Mapper.Map(detail, dto); //订单明细，主表
            WmsAutoMapper.Mapper.Map(lot, dto); //订单批次
            WmsAutoMapper.Mapper.Map(detailUdf, dto); //订单附表信息
            WmsAutoMapper.Mapper.Map(importDetail, dto); //导入
            // The imported quantity is treated as a count of the row's UOM and multiplied by that
            // pack's PACK_QTY, e.g. 3 with PACK_QTY 12 gives 36. CheckQty and CheckPack have
            // already run.
            dto.ORDER_QTY = importDetail.ORDER_QTY * packDetail.PACK_QTY; //导入优先，计算总量。
            dto.PACK_QTY = packDetail.PACK_QTY; //导入优先，箱率。

            // Totals are the template's per-unit values times the converted quantity, e.g. 36 ×
            // GROSS_WGT 0.5 = 18.
            dto.TOTAL_GROSS_WGT = dto.ORDER_QTY * detail.GROSS_WGT; //计算总量
            dto.TOTAL_NET_WGT = dto.ORDER_QTY * detail.NET_WGT; //计算总量
            dto.TOTAL_VOLUME = dto.ORDER_QTY * detail.VOLUME; //计算总量
            dto.TOTAL_AMOUNT = dto.ORDER_QTY * detail.UNIT_PRICE; //计算总量

            // Set after all mappings so no mapped member can replace the new line number.
            dto.LINE_ID = lineId;

            return dto;
        }

        private void SetOrderData(string exId)
        {
            // Assigned even when not found, so a missing order leaves order null for this group.
            order = orders.FirstOrDefault(a => a.EXTERNAL_ORDER_ID == exId);
            if (order == null)
            {
                return;
            }

            // Registering comes first because the later GetOrder, GetDetails, GetDetailLot and
            // GetDetailUdf calls read from the registered order.
            relatedData.Register(order.SHIPPING_ORDER_ID);
            // A null result, which covers an order with no lines, becomes 0, so the first new line
            // is 1.
            maxLineId = GetDetailMaxLineId() ?? 0;
            // Replaces the listed instance with the cache's; GetDetailMaxLineId above used the
            // listed instance's id.
            order = relatedData.GetOrder();
        }

        private void ReSetOrderData()
        {
            order = null;
            maxLineId = 0;
        }

        private void SetSkuCurrentData(List<ShippingDetailsImportDTO> skuImport)
        {
            // GroupBy never yields an empty group, so First cannot throw here.
            var import = skuImport.First();

            // The early returns leave detail null, and CheckOrderExist or CheckOrderDetailExist
            // then rejects each row of the group.
            if (order == null)
            {
                return;
            }

            skuDetails = relatedData.GetDetails(a => a.EXTERNAL_LINE_ID == import.EXTERNAL_LINE_ID && a.SKU_ID == import.SKU_ID);
            // The first matching line serves as the template for every row in the group.
            detail = skuDetails.FirstOrDefault();
            if (detail == null)
            {
                return;
            }

            lot = relatedData.GetDetailLot(detail.LINE_ID);
            detailUdf = relatedData.GetDetailUdf(detail.LINE_ID);
            // Pack rows are limited to the template's PACK_ID and to the UOM ids used in this
            // group.
            packDetails = repo.GetByQuery<pack_detail>(a => a.PACK_ID == detail.PACK_ID && skuImport.Select(s => s.UOM_ID).Distinct().Contains(a.UOM_ID), true);
        }

        /// <summary>
        /// 获取订单明细最大行号
        /// </summary>
        /// <returns></returns>
        private decimal? GetDetailMaxLineId()
        {
            // Sorting LINE_ID in descending order and taking the first gives the maximum; the
            // caller turns a null result into 0.
            return repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID)
                                            .OrderByDescending(n => n.LINE_ID)
                                            .Select(n => n.LINE_ID)
                                            .FirstOrDefault();
        }

        /// <summary>
        /// 删除已经同步成功的明细: the existing lines of the SKU and external line (the template the
        /// imported lines were made from) are removed with their lot and udf rows.
        /// </summary>
        private void DeleteSkuDetails()
        {
            foreach (var item in skuDetails)
            {
                // Each removal is keyed by order id and line id in all three tables.
                repo.Delete<shipping_order_detail>(item.SHIPPING_ORDER_ID, item.LINE_ID);
                repo.Delete<shipping_detail_lot>(item.SHIPPING_ORDER_ID, item.LINE_ID);
                repo.Delete<shipping_detail_udf>(item.SHIPPING_ORDER_ID, item.LINE_ID);
            }
        }

        private void ReSetCurrentData()
        {
            //每个循环要重置明细信息
            importDetail = null;
            // Cleared so that a group whose loading returns early cannot reuse the previous
            // group's template or pack rows.
            detail = null;
            detailUdf = null;
            lot = null;
            packDetails = null;
            packDetail = null;
        }

        private void Validation()
        {
            //入参校验
            CheckOrderExist();
            CheckOrderStatus();
            CheckOrderDetailExist();
            CheckQty();
            CheckPack();
        }

        private void CheckImport(ShippingDetailsImportDTO import)
        {
            if (importData.Count(a => a.EXTERNAL_ORDER_ID == import.EXTERNAL_ORDER_ID && a.EXTERNAL_LINE_ID == import.EXTERNAL_LINE_ID && a.SKU_ID == import.SKU_ID) > 1)
            {
                throw new BusinessException($"外部单号:{importDetail.EXTERNAL_ORDER_ID}，外部行号{importDetail.EXTERNAL_LINE_ID}物料编码{importDetail.SKU_ID}重复");
            }
        }

        private void CheckOrderExist()
        {
            if (order == null)
            {
                throw new BusinessException("外部单号:" + importDetail.EXTERNAL_ORDER_ID + "出库单不存在");
            }
        }

        private void CheckOrderStatus()
        {
            // Only orders in the open status accept new lines.
            if (order.ORDER_STATUS_SC != (Int32)ShippingOrderStatusEnum.开放)
            {
                throw new BusinessException("外部单号:" + importDetail.EXTERNAL_ORDER_ID + "出库单不是开放状态");
            }
        }

        private void CheckOrderDetailExist()
        {
            if (detail == null)
            {
                throw new BusinessException($"外部单号:{importDetail.EXTERNAL_ORDER_ID}，外部行号{importDetail.EXTERNAL_LINE_ID}明细不存在");
            }
        }

        private void CheckQty()
        {
            // A null quantity counts as 0 and is rejected with the same message.
            if (importDetail.ORDER_QTY.GetValueOrDefault() <= 0)
            {
                throw new BusinessException($"外部单号:{importDetail.EXTERNAL_ORDER_ID}，外部行号{importDetail.EXTERNAL_LINE_ID}数量必须大于0");
            }
        }

        private void CheckPack()
        {
            // Null when packDetails holds no row for this row's UOM_ID.
            if (packDetail == null)
            {
                throw new BusinessException($"外部单号:{importDetail.EXTERNAL_ORDER_ID}，外部行号{importDetail.EXTERNAL_LINE_ID}包装信息不存在");
            }
        }
    }
}
