/*
 * Applies batch edits to shipping order detail lines and returns failure information to the
 * caller. BatchUpdateShippingOrderDetailLot loads the detail rows and detail-lot rows for the
 * given orders and lines. It extends each detail from a lot attribute DTO, overlays the DTO's
 * non-empty values onto the lot row, marks both updated and commits once. RefresShippingDetailPack
 * first checks each requested line with CheckRefreshPack. It then looks for a pack detail whose
 * quantity equals the line's first custom field, writes that pack's quantity and unit onto the
 * line and commits once. Both methods resolve their repositories and unit of work from the
 * container on every call.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.FrameWork.Log;
using Quantum.FrameWorkCore.ApplicationEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionMethod;
using Quantum.FrameWorkCore.Net.OpenApi;
using Quantum.FrameWorkCore.WebForm;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure;
using Quantum.NetCore.InfrastructureEx;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        public string BatchUpdateShippingOrderDetailLot(List<string> ids, List<string> lienIds, LotAttributeDTO lotAttributeDTO)
        {
            // Collects per-row failures; an empty result only means no row threw before the
            // commit.
            string failIds = string.Empty;
            var container = UnityTool.GetUnityContainer();
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            var shipping_Detail_LotRepository = container.Resolve<CrudRepository<shipping_detail_lot>>();
            var shipping_Order_DetailRepository = container.Resolve<CrudRepository<shipping_order_detail>>();
            //批量获取明细批次
            var detailLots = shipping_Detail_LotRepository.GetByQuery(s => ids.Contains(s.SHIPPING_ORDER_ID) && lienIds.Contains(s.LINE_ID.ToString()));
            // Grouping by order id only changes the order in which the lot rows are visited; every
            // loaded lot row is still processed.
            var dets = from dl in detailLots
                       group dl by dl.SHIPPING_ORDER_ID into dle
                       select dle;
            //批量获取明细
            var details = shipping_Order_DetailRepository.GetByQuery(s => ids.Contains(s.SHIPPING_ORDER_ID) && lienIds.Contains(s.LINE_ID.ToString()));
            try
            {
                foreach (var detailLot in dets)
                {
                    foreach (var item in detailLot)
                    {
                        try
                        {
                            //获取出库单明细
                            var detail = details.FirstOrDefault(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.LINE_ID == item.LINE_ID);
                            // A lot row without a detail throws here and is caught below, so only
                            // that row is skipped and the loop continues.
                            if (detail == null)
                                throw new BusinessException(String.Format("出库明细：{0}-{1}不存在", item.SHIPPING_ORDER_ID, item.LINE_ID));
                            detail.Extend(lotAttributeDTO);
                            // A null or empty DTO value keeps the stored value, so this call
                            // cannot clear a text attribute to empty.
                            item.LOT_ATTR01 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR01) ? item.LOT_ATTR01 : lotAttributeDTO.LOT_ATTR01;
                            item.LOT_ATTR02 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR02) ? item.LOT_ATTR02 : lotAttributeDTO.LOT_ATTR02;
                            item.LOT_ATTR03 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR03) ? item.LOT_ATTR03 : lotAttributeDTO.LOT_ATTR03;
                            item.LOT_ATTR04 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR04) ? item.LOT_ATTR04 : lotAttributeDTO.LOT_ATTR04;
                            item.LOT_ATTR05 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR05) ? item.LOT_ATTR05 : lotAttributeDTO.LOT_ATTR05;
                            item.LOT_ATTR06 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR06) ? item.LOT_ATTR06 : lotAttributeDTO.LOT_ATTR06;
                            item.LOT_ATTR07 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR07) ? item.LOT_ATTR07 : lotAttributeDTO.LOT_ATTR07;
                            item.LOT_ATTR08 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR08) ? item.LOT_ATTR08 : lotAttributeDTO.LOT_ATTR08;
                            item.LOT_ATTR09 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR09) ? item.LOT_ATTR09 : lotAttributeDTO.LOT_ATTR09;
                            item.LOT_ATTR10 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR10) ? item.LOT_ATTR10 : lotAttributeDTO.LOT_ATTR10;
                            item.LOT_ATTR11 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR11) ? item.LOT_ATTR11 : lotAttributeDTO.LOT_ATTR11;
                            item.LOT_ATTR12 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR12) ? item.LOT_ATTR12 : lotAttributeDTO.LOT_ATTR12;
                            item.LOT_ATTR13 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR13) ? item.LOT_ATTR13 : lotAttributeDTO.LOT_ATTR13;
                            item.LOT_ATTR14 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR14) ? item.LOT_ATTR14 : lotAttributeDTO.LOT_ATTR14;
                            item.LOT_ATTR15 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR15) ? item.LOT_ATTR15 : lotAttributeDTO.LOT_ATTR15;
                            item.LOT_ATTR16 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR16) ? item.LOT_ATTR16 : lotAttributeDTO.LOT_ATTR16;
                            item.LOT_ATTR17 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR17) ? item.LOT_ATTR17 : lotAttributeDTO.LOT_ATTR17;
                            item.LOT_ATTR18 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR18) ? item.LOT_ATTR18 : lotAttributeDTO.LOT_ATTR18;
                            item.LOT_ATTR19 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR19) ? item.LOT_ATTR19 : lotAttributeDTO.LOT_ATTR19;
                            item.LOT_ATTR20 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR20) ? item.LOT_ATTR20 : lotAttributeDTO.LOT_ATTR20;
                            item.LOT_ATTR21 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR21) ? item.LOT_ATTR21 : lotAttributeDTO.LOT_ATTR21;
                            item.LOT_ATTR22 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR22) ? item.LOT_ATTR22 : lotAttributeDTO.LOT_ATTR22;
                            item.LOT_ATTR23 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR23) ? item.LOT_ATTR23 : lotAttributeDTO.LOT_ATTR23;
                            item.LOT_ATTR24 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR24) ? item.LOT_ATTR24 : lotAttributeDTO.LOT_ATTR24;
                            item.LOT_ATTR25 = string.IsNullOrEmpty(lotAttributeDTO.LOT_ATTR25) ? item.LOT_ATTR25 : lotAttributeDTO.LOT_ATTR25;
                            // Attributes 26 to 30 are nullable on the DTO; only a set value
                            // overwrites the lot row.
                            item.LOT_ATTR26 = !lotAttributeDTO.LOT_ATTR26.HasValue ? item.LOT_ATTR26 : lotAttributeDTO.LOT_ATTR26;
                            item.LOT_ATTR27 = !lotAttributeDTO.LOT_ATTR27.HasValue ? item.LOT_ATTR27 : lotAttributeDTO.LOT_ATTR27;
                            item.LOT_ATTR28 = !lotAttributeDTO.LOT_ATTR28.HasValue ? item.LOT_ATTR28 : lotAttributeDTO.LOT_ATTR28;
                            item.LOT_ATTR29 = !lotAttributeDTO.LOT_ATTR29.HasValue ? item.LOT_ATTR29 : lotAttributeDTO.LOT_ATTR29;
                            item.LOT_ATTR30 = !lotAttributeDTO.LOT_ATTR30.HasValue ? item.LOT_ATTR30 : lotAttributeDTO.LOT_ATTR30;
                            item.FACTORY_CODE = string.IsNullOrEmpty(lotAttributeDTO.FACTORY_CODE) ? item.FACTORY_CODE : lotAttributeDTO.FACTORY_CODE;
                            item.STORAGE_LOCATION = string.IsNullOrEmpty(lotAttributeDTO.STORAGE_LOCATION) ? item.STORAGE_LOCATION : lotAttributeDTO.STORAGE_LOCATION;
                            item.SKU_PROPERTY = string.IsNullOrEmpty(lotAttributeDTO.SKU_PROPERTY) ? item.SKU_PROPERTY : lotAttributeDTO.SKU_PROPERTY;
                            item.EXTERNAL_LOT = string.IsNullOrEmpty(lotAttributeDTO.EXTERNAL_LOT) ? item.EXTERNAL_LOT : lotAttributeDTO.EXTERNAL_LOT;
                            // For a null nullable date, ToString returns an empty string, so the
                            // stored date is kept.
                            item.PRODUCE_DATE = string.IsNullOrEmpty(lotAttributeDTO.PRODUCE_DATE.ToString()) ? item.PRODUCE_DATE : lotAttributeDTO.PRODUCE_DATE;
                            item.EXPIRE_DATE = string.IsNullOrEmpty(lotAttributeDTO.EXPIRE_DATE.ToString()) ? item.EXPIRE_DATE : lotAttributeDTO.EXPIRE_DATE;
                            // Each entity goes through AutoFillModelData immediately before it is
                            // marked for update; the detail is handled before its lot row.
                            AutoFillModelData(detail);
                            shipping_Order_DetailRepository.Update(detail);
                            AutoFillModelData(item);
                            shipping_Detail_LotRepository.Update(item);
                        }
                        catch (Exception ex)
                        {
                            // Concatenating the exception appends its whole ToString output with
                            // no separator between failures.
                            failIds += ex;
                        }
                    }
                }
                // One commit covers all rows, so the saves happen together after the loops.
                unitOfWork.Commit();
            }
            catch (Exception ex)
            {
                // A failure here, including a failed commit, is only logged; the caller still
                // receives failIds, which may be empty.
                this.Logger.LogError(ex);
            }
            return failIds;
        }

        /// <summary>
        /// orderLineIdDic maps an order id to the line ids to refresh. The returned list holds only
        /// failures (IS_OK "N"); lines that are refreshed add no entry.
        /// </summary>
        public List<SyncResult> RefresShippingDetailPack(Dictionary<string, List<decimal>> orderLineIdDic)
        {
            List<SyncResult> result = new List<SyncResult>();
            IWmsWorkContext container = UnityTool.GetUnityContainer();
            CrudRepositoryBase repository = container.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitWork = container.Resolve<UnitOfWork<scmwmsContext>>();

            // Line ids from all orders are flattened into one set for a single query; exact
            // order-line pairing is done later with Find.
            IEnumerable<decimal> lineIds = orderLineIdDic.SelectMany(x => x.Value).Distinct();
            List<shipping_order_detail> orderDetail = repository.GetByQuery<shipping_order_detail>(x => orderLineIdDic.Keys.Contains(x.SHIPPING_ORDER_ID)
                                                                                                    && lineIds.Contains(x.LINE_ID));

            List<shipping_detail_udf> orderDetailUdfs = repository.GetByQuery<shipping_detail_udf>(x => orderLineIdDic.Keys.Contains(x.SHIPPING_ORDER_ID)
                                                                                                    && lineIds.Contains(x.LINE_ID));

            Dictionary<shipping_order_detail, decimal> needRefreshDetails = new Dictionary<shipping_order_detail, decimal>();
            foreach (var item in orderLineIdDic)
            {
                foreach (var lineId in item.Value)
                {
                    // Find returns null when the line or its custom-field row does not exist.
                    // CheckRefreshPack then throws a NullReferenceException, which is recorded as
                    // a failure like the business checks.
                    shipping_order_detail findDetail = orderDetail.Find(x => x.SHIPPING_ORDER_ID == item.Key && x.LINE_ID == lineId);
                    shipping_detail_udf findUdf = orderDetailUdfs.Find(x => x.SHIPPING_ORDER_ID == item.Key && x.LINE_ID == lineId);
                    try
                    {
                        //校验是否满足刷新条件
                        CheckRefreshPack(findDetail, findUdf);
                    }
                    catch (Exception ex)
                    {
                        // The exception message becomes ERROR_MSG, and the line is not considered
                        // again.
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key, DATA_LINE_ID = lineId.ToString(), ERROR_MSG = ex.Message });
                        continue;
                    }
                    // The validated text of SOD_UDF1 is converted to the target pack quantity. A
                    // line id repeated within one list finds the same detail object, so this Add
                    // throws and the exception leaves the method.
                    needRefreshDetails.Add(findDetail, Convert.ToDecimal(findUdf.SOD_UDF1));
                }
            }

            if (needRefreshDetails.Any())
            {
                // All pack details for the candidate packs are fetched in one query and filtered
                // per line in memory.
                IEnumerable<string> packIds = needRefreshDetails.Keys.Select(x => x.PACK_ID).Distinct();
                List<pack_detail> packDetails = repository.GetByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID));
                foreach (var item in needRefreshDetails)
                {
                    var detail = item.Key;
                    // The candidate pack levels are those of the line's pack whose quantity equals
                    // the custom value. For example, a value of 12 with levels of 1 and 12 per
                    // pack matches only the level holding 12.
                    IEnumerable<pack_detail> pack = packDetails.Where(x =>
                                                                    x.PACK_ID == detail.PACK_ID
                                                                    && x.PACK_QTY == item.Value);

                    // No matching quantity is reported as a failure, and the detail keeps its
                    // current pack quantity and unit.
                    if (!pack.Any())
                    {
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = detail.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = detail.LINE_ID.ToString(),
                            ERROR_MSG = C.R("匹配不到包装数量")
                        });
                        continue;
                    }
                    // When several levels share the quantity, level "3" ranks highest and the rest
                    // rank by numeric level. With levels "2", "3" and "4" all at 12, "3" is
                    // chosen. A non-numeric level makes Convert.ToInt32 throw.
                    var findPackDetail = pack.OrderByDescending(x => x.PACK_LEVEL == "3" ? Int32.MaxValue : Convert.ToInt32(x.PACK_LEVEL)).First();
                    detail.PACK_QTY = findPackDetail.PACK_QTY;
                    detail.UOM_ID = findPackDetail.UOM_ID;
                    // The detail is auto-filled through the container before it is marked for
                    // update.
                    detail.AutoFillModelData(container);
                    repository.Update(detail);
                }
                // The commit runs only when at least one line passed validation, even if every one
                // of them then failed to match a pack.
                unitWork.Commit();
            }
            return result;
        }

        /// <summary>
        /// Throws a BusinessException whose message is reported to the caller as the line's error;
        /// returning normally means the line may be refreshed.
        /// </summary>
        private void CheckRefreshPack(shipping_order_detail detail, shipping_detail_udf detailUdf)
        {
            // Relies on the ordering of the OrderStatus values: any status beyond Picked is
            // rejected.
            if (detail.ORDER_STATUS_SC > OrderStatus.Picked)
            {
                throw new BusinessException(C.R("状态必须是开放、分配、拣货"));
            }

            // A blank or whitespace-only value is rejected before parsing, so it gets its own
            // message.
            if (string.IsNullOrWhiteSpace(detailUdf.SOD_UDF1))
            {
                throw new BusinessException(C.R("自定义1的值不能为空"));
            }
            //校验是否为数值
            if (!decimal.TryParse(detailUdf.SOD_UDF1, out _))
            {
                // This check guarantees that the later Convert.ToDecimal call succeeds.
                throw new BusinessException(C.R("自定义1的值不是数值类型"));
            }
        }
    }
}
