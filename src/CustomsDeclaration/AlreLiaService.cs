/*
 * Gathers warehouse helpers for shipping cartons, pick attachment prompts, receipt and serial
 * updates, sync flags, suggested pick locations and inventory count resets. Most public methods
 * read entities through the shared repo field and change them in place or by batch update. They
 * then commit through UnitOfWorkWrap or this.Commit. Some methods build on others: GetCartonInfo
 * reuses GetShippingOrderIdsByCartonNo, and the public SetAttachmentPrompt splits picks into two
 * groups and passes each to the private overload, which writes but does not commit. The fields
 * behind SealCartonNos and AssemblyDetailUniqueNumber are exposed read-only.
 */
using Autofac;
using FluentFTP;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DataModel;
using SCM.Configration.DTO.Query;
using SCM.Contract.TMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.SolveVan;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.CustomerApi;
using SCM.WMS7.DTO.CustomerApi.SolmeZo;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.BackgroundProcesses;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Base.SolveVan;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ExportPreProcess;
using SCM.WMS7.Service.Common.MobileServices;
using SCM.WMS7.Service.Common.Odd;
using SCM.WMS7.Service.CustomerService;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia;
using SCM.WMS7.Service.EventHandlers.Assemble;
using SCM.WMS7.Service.EventHandlers.Mobile;
using SCM.WMS7.Service.FormalCustomerDeliver;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.DranoVo;
using SCM.WMS7.Service.Inbound.DranoVoGZ;
using SCM.WMS7.Service.Other;
using SCM.WMS7.Service.Other.SortOrder;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.UDP;
using SCM.WMS7.Service.WaveProcessors;
using SCM.WMS7.Service.WebWork;
using SCM.WMS7.Service.YH;
using SCM.WMS7.Service.YH.ExternalCalls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class AlreLiaService : AppServiceBase
    {

        /// <summary>
        /// Shared repository behind every query and entity update in these methods.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// 封签头程未封箱货源,供doc打单使用
        /// </summary>
        private List<string> sealCartonNos;
        /// <summary>
        /// 总装整机托箱关系上传唯一号
        /// </summary>
        private String assemblyDetailUniqueNumber;

        /// <summary>
        /// 获取累积到货数量
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        private decimal GetArrivedQty(string receiptId, string skuId)
        {
            // Only rows in Normal arrival mode are summed, so quantities recorded under any other
            // arrival mode are left out of the total.
            var arrivalMode = ArrivalMode.Normal.OrdinalCode();
            // Sum over the nullable ARRIVED_QTY gives null when nothing matches, and the fallback
            // turns that into zero; rows of 3 and 5 give 8, and no rows give 0.
            return repo.GetQueryableByQuery<receipt_equipment_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && n.ARRIVAL_MODE == arrivalMode)
                        .Sum(n => n.ARRIVED_QTY) ?? 0;
        }

        /// <summary>
        /// 产线配置了要上传图片或客户配置了要上传图片
        /// </summary>
        /// <param name="productLines"></param>
        /// <param name="customer"></param>
        /// <returns></returns>
        private bool IsCanAttachment(List<ProductLineQueryDTO> productLines, customer customer)
        {
            // True when at least one product line has the flag value in PRODUCT_LINE_UDF6 or the
            // customer has any non-blank CUSTOMER_UDF5; an empty line list together with a blank
            // UDF5 gives false.
            return (productLines.Any(a => a.PRODUCT_LINE_UDF6 == "是")) || !string.IsNullOrWhiteSpace(customer.CUSTOMER_UDF5);
        }

        /// <summary>
        /// 获取可上传图片的产线
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="vendorAlias1"></param>
        /// <returns></returns>
        private List<ProductLineQueryDTO> GetProductLines(customer customer, List<string> vendorAlias1)
        {
            // Matches lines whose name is in vendorAlias1 and whose UDF4 equals the customer name;
            // a null result becomes an empty list, so callers such as IsCanAttachment can call Any
            // without a null check.
            return SCMConfigrationClinet.GetInstance().SearchProductLine(CommonMethod.BuildSearchParameters(vendorAlias1.Count,
                                        new ConditionItem { Field = nameof(ProductLineQueryDTO.PRODUCT_LINE_NAME), Method = QueryMethod.Contain, Value = vendorAlias1 },
                                        new ConditionItem { Field = nameof(ProductLineQueryDTO.PRODUCT_LINE_UDF4), Method = QueryMethod.Equal, Value = customer.CUSTOMER_NAME })) ?? new List<ProductLineQueryDTO>();

        }


        /// <summary>
        /// 获取出货包装箱数
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public Object GetShippingPackingCartonCount(String shippingOrderId)
        {
            // The packing id is looked up first in the packing order list and then, if it is null
            // or empty, in the packing detail table.
            var packingId = repo.Get<shipping_packing_order_list>(x => x.SHIPPING_ORDER_ID == shippingOrderId)?.SHIPPING_PACKING_ID;
            if (string.IsNullOrEmpty(packingId))
            {
                packingId = repo.Get<shipping_packing_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId)?.SHIPPING_PACKING_ID;
            }
            // The count is the number of packing detail rows that share the packing id found
            // above.
            return new
            {
                packingId = packingId,
                cartonCount = repo.GetQueryableByQuery<shipping_packing_detail>(x => x.SHIPPING_PACKING_ID == packingId).Count(),
            };
        }
        /// <summary>
        /// 根据箱号获取出库单
        /// </summary>
        /// <param name="cartonNo"></param>
        /// <returns></returns>
        public List<String> GetShippingOrderIdsByCartonNo(String cartonNo)
        {
            // Collects the distinct, non-empty order ids for the carton from the detail list table
            // first.
            var orderIds = repo.GetQueryableByQuery<shipping_packing_detail_list>(x => x.CARTON_NO == cartonNo && string.IsNullOrEmpty(x.SHIPPING_ORDER_ID) == false).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            if (!orderIds.Any())
            {
                // Falls back to the packing detail table only when the list table gave no order
                // ids.
                orderIds = repo.GetQueryableByQuery<shipping_packing_detail>(x => x.CARTON_NO == cartonNo && string.IsNullOrEmpty(x.SHIPPING_ORDER_ID) == false).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            }
            if (!orderIds.Any())
            {
                // An empty list is returned at once, so no order query runs for a carton that has
                // no orders.
                return orderIds;
            }
            // Keeps only orders whose status is below PartShipped; an order found on the carton
            // that is already partly or fully shipped is dropped from the result.
            return repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && x.ORDER_STATUS_SC < OrderStatus.PartShipped).Select(x => x.SHIPPING_ORDER_ID).ToList();
        }
        /// <summary>
        /// 获取箱子信息
        /// </summary>
        /// <param name="cartonNo"></param>
        /// <returns></returns>
        public Object GetCartonInfo(string cartonNo)
        {
            // Takes the packing id from the first detail row that carries the carton number.
            var packingId = repo.Get<shipping_packing_detail>(x => x.CARTON_NO == cartonNo)?.SHIPPING_PACKING_ID;
            // Reuses the carton lookup, so the orders returned below are only those not yet partly
            // shipped.
            var orderIds = GetShippingOrderIdsByCartonNo(cartonNo);
            // Returns the packing header, all of its detail rows, and the list view rows of the
            // open orders.
            return new
            {
                packing = repo.GetByID<shipping_packing>(packingId),
                packingDetail = repo.GetByQuery<shipping_packing_detail>(x => x.SHIPPING_PACKING_ID == packingId),
                orders = repo.GetByQuery<v_shipping_list>(x => orderIds.Contains(x.SHIPPING_ORDER_ID)),
            };
        }

        /// <summary>
        /// 设置附件提示
        /// </summary>
        /// <param name="orderId"></param>
        public void SetAttachmentPrompt(string orderId)
        {
            // Only picks whose PICK_UDF1 is still empty are handled; they are grouped by their
            // attachment key, and each key maps to its pick ids.
            var pickData = repo.GetByQuery<v_shipping_pick_list>(x => x.SHIPPING_ORDER_ID == orderId && string.IsNullOrEmpty(x.PICK_UDF1))
               .GroupBy(n => n.GetAttachMentControl(this.Unity))
               .ToDictionary(x => x.Key, x => x.Select(n => n.PICK_ID).ToList());
            if (!pickData.Any())
            {
                return;
            }
            // Attachments whose UDF1 carries the rejected-image marker do not count as present.
            var conditions = new List<ConditionItem>
            {
                 new ConditionItem(){ Field = nameof(AttachmentQueryDTO.UDF1), Method = QueryMethod.NotEqual, Value = "拒收图片" }
            };
            // The related keys of the attachments that remain tell which group keys already have
            // an attachment.
            var skuIds = SCM.WMS7.Service.Common.CommonMethod.GetAttatchmentDataList(pickData.Keys.ToList(), null, conditions)
                  .Select(w => w.RELATED_KEY).Distinct().ToList();
            List<string> dataList = new List<string>();
            List<string> noDataList = new List<string>();
            // Each group goes wholly to one side: groups whose key has an attachment go to
            // dataList, and all others go to noDataList.
            foreach (var item in pickData)
            {
                if (skuIds.Contains(item.Key))
                {
                    dataList.AddRange(item.Value);
                }
                else
                {
                    noDataList.AddRange(item.Value);
                }
            }

            if (dataList.Any())
            {
                // Picks that already have an attachment get "N", and picks without one get "Y", as
                // their prompt value.
                this.SetAttachmentPrompt(dataList, "N");
            }

            if (noDataList.Any())
            {
                this.SetAttachmentPrompt(noDataList, "Y");
            }
            // A single commit persists both batch updates.
            UnitOfWorkWrap.Commit();

        }

        /// <summary>
        /// Sets PICK_UDF1 to isPrompt on every pick detail in pickIds by batch update; it does not
        /// commit, so the caller must commit afterwards.
        /// </summary>
        private void SetAttachmentPrompt(List<string> pickIds, string isPrompt = "Y")
        {
            var model = new QueryModel();
            model.Items.Add(new ConditionItem { Field = nameof(shipping_pick_detail.PICK_ID), Method = QueryMethod.Contain, Value = pickIds });
            UnitOfWorkWrap.BatchUpdate<shipping_pick_detail>(model, x => new shipping_pick_detail
            {
                PICK_UDF1 = isPrompt
            });
        }

        /// <summary>
        /// 更新上架明细和序列号历史行为已同步
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        public void UpdatePutawayDetailAndSerialDetailTag(string receiptId, List<decimal> lineIds, List<string> serialGuids)
        {
            // Serial histories are matched only by GUID, and putaway details by receipt and line
            // id.
            var serialHistories = repo.GetByQuery<receipt_serial_detail_history>(p => serialGuids.Contains(p.SERIAL_GUID));
            var putawayDetailHistories = repo.GetByQuery<putaway_detail>(a => a.RECEIPT_ID == receiptId && lineIds.Contains(a.LINE_ID));

            // Both update loops run between ProhibitCommit and ResetCommit, and the one commit
            // comes after the reset.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var putawayDetail in putawayDetailHistories)
            {
                // PAD_UDF2 set to "Y" marks the putaway line as synced.
                putawayDetail.PAD_UDF2 = "Y";
                repo.Update(putawayDetail);
            }

            foreach (var serialHistory in serialHistories)
            {
                // IS_EDI_SYNC_FLG set to "Y" marks the serial history as synced.
                serialHistory.IS_EDI_SYNC_FLG = "Y";
                repo.Update(serialHistory);
            }
            UnitOfWorkWrap.ResetCommit();

            this.Commit();
        }
        /// <summary>
        /// 更新出库pick明细和序列号历史行为已同步
        /// </summary>
        /// <param name="pickIds"></param>
        /// <param name="serialGuids"></param>
        public void UpdateShippingPickAndSerialDetailTag(List<string> pickIds, List<string> serialGuids)
        {
            // Serial histories are matched by GUID alone, and pick details by pick id alone.
            var serialHistories = repo.GetByQuery<shipping_serial_detail_history>(p => serialGuids.Contains(p.SERIAL_GUID));
            var pickDetails = repo.GetByQuery<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID));


            // The updates are bracketed by ProhibitCommit and ResetCommit, as in the receipt
            // version above, and a single commit follows.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var pickDetail in pickDetails)
            {
                // This writes the same PICK_UDF1 field that SetAttachmentPrompt uses, so a synced
                // pick no longer passes that method's empty-UDF1 filter.
                pickDetail.PICK_UDF1 = "Y";
                repo.Update(pickDetail);
            }

            foreach (var serialHistory in serialHistories)
            {
                serialHistory.IS_EDI_SYNC_FLG = "Y";
                repo.Update(serialHistory);
            }
            UnitOfWorkWrap.ResetCommit();

            this.Commit();
        }


        /// <summary>
        /// 封签头程未封箱货源
        /// </summary>
        public List<string> SealCartonNos
        {
            get
            {
                // Returns the field itself, so any caller that changes the list changes the
                // service's copy.
                return this.sealCartonNos;
            }
        }

        /// <summary>
        /// 装箱完成 上传箱数到oms 用于安排出库单
        /// </summary>
        /// <param name="packids"></param>
        /// <returns></returns>
        public List<SyncResult> XySyncPackToOms(List<String> packids)
        {
            // Only pack detail rows at PACK_LEVEL "4" are reported.
            var details = repo.GetByQuery<pack_detail>(p => packids.Contains(p.PACK_ID) && p.PACK_LEVEL == "4");
            var result = new List<SyncResult>();

            // A single proxy, built with the login user's TTID, serves every call in the loop.
            SCM.WMS7.Proxy.ThirdParty.OMSAPIServiceProxy proxy = new SCM.WMS7.Proxy.ThirdParty.OMSAPIServiceProxy(UserContext.GetLoginUser().TTID);
            foreach (var detail in details)
            {
                try
                {
                    // Sends one request per detail, with PACK_ID as the order code and PACK_QTY as
                    // the reported quantity.
                    proxy.Call<object, object>("SCMOMSService/AlreliaUpdateOrderUpReportQty", new { outorder_code = detail.PACK_ID, report_qty = detail.PACK_QTY });
                    // The results line up one-to-one with details in loop order; SyncResult
                    // carries no pack id, so callers must match results by position.
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    /* 多个订单循环上报，由于必须上报每个订单，一个失败需要提示，所以必须回退，不能全部上报成功 */
                    UnitOfWorkWrap.Reset();
                    // After a failure the error is recorded and the loop goes on to the next
                    // detail.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, });
                }

            }
            return result;
        }

        public void QSUpdateReceiptDetails(string receiptId, string skuId, string externalLot, LotAttributeEditDTO lotAttribute)
        {
            // Selects the line ids of the receipt, SKU and external lot whose LOT_ATTR18 is still
            // empty.
            var detailLineIds = repo.GetQueryableByQuery<v_receipt_detail_list>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && n.EXTERNAL_LOT == externalLot && string.IsNullOrEmpty(n.LOT_ATTR18))?.Select(n => n.LINE_ID)?.ToList();

            // If no lines match, the method returns without committing anything.
            if (detailLineIds == null || !detailLineIds.Any())
            {
                return;
            }

            // The lot rows of the matched lines take the given lot attributes through Extend.
            var receiptDetailLots = repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == receiptId && detailLineIds.Contains(n.LINE_ID));
            receiptDetailLots.ForEach(n =>
            {
                n.Extend(lotAttribute);
            });

            // Serial details are matched on the same lines through their RECEIPT_LINE_ID.
            var serialDetails = repo.GetByQuery<receipt_serial_detail>(n => n.RECEIPT_ID == receiptId && detailLineIds.Contains(n.RECEIPT_LINE_ID.Value));

            serialDetails?.ForEach(n =>
            {
                n.Extend(lotAttribute);
            });

            // One commit persists both the lot changes and the serial changes.
            this.Commit();
        }

        /// <summary>
        /// 出库订单更新UDF
        /// </summary>
        /// <param name="udfSetting">UDF参数</param>
        /// <param name="orderId">货主订单编号或SCM出库订单号</param>
        public void UpdateShippingOrderUdf(UDFSettingDTO udfSetting, string orderId)
        {
            // The orderId may be either the SCM order id or the external order id, so it can match
            // more than one order.
            var shippingIds = repo.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId || n.EXTERNAL_ORDER_ID == orderId)?.Select(n => n.SHIPPING_ORDER_ID)?.ToList();
            // No match raises a business error.
            if (shippingIds.IsEmpty())
            {
                throw new BusinessException(C.R("出库订单") + @":【" + orderId + "】" + C.R("不存在或已删除"));
            }
            // More than one match is rejected as ambiguous; for example, an external id may equal
            // another order's SCM id.
            if (shippingIds.Count > 1)
            {
                throw new BusinessException(C.R("订单号") + @":【" + orderId + "】" + C.R("查询到多条出库单") + @"!");
            }

            // Applies the UDF settings, with the "SO_" prefix, to the UDF row of the single order
            // found.
            repo.GetByID<shipping_udf>(shippingIds.FirstOrDefault()).Extend(udfSetting, "SO_");
            this.Commit();
        }
        /// <summary>
        /// Wraps a location so that GoSkipProcessor can work on it; only LOC is set here, and
        /// IsCompleted keeps its default of false.
        /// </summary>
        private class DetailInfo : IsDataCompleted
        {
            public string LOC { get; set; }
            public bool IsCompleted { get; set; }
        }
        /// <summary>
        /// 搜索建议库位
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public object SearchSuggestLocByAssembly(List<string> orderIds, GoSkipSetting skipSetting)
        {
            //获取出库订单下的总装bom集合
            var assemblyPickDetails = SearchPickDetails(orderIds);
            // Null means the orders have no assembly picks.
            if (!assemblyPickDetails.Any())
            {
                return null;
            }
            //获取bom下的库位
            var locs = SearchPickDetailLoc(assemblyPickDetails.Select(a => a.LOC).Distinct().ToList());
            // Null also comes back when none of the pick locations resolve.
            if (!locs.Any())
            {
                return null;
            }
            //按照逻辑库位先去重
            List<DetailInfo> data = locs.OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(n => n.LOC).Select(a => a.LOC).Distinct().Select(n =>
            new DetailInfo()
            {
                LOC = n
            }).ToList();

            //计算skip后的库位下标
            var index = new GoSkipProcessor<DetailInfo>().CalcSkipIndex(data, skipSetting);
            // The skip index is used only when it falls inside the list; otherwise the method
            // returns null.
            if (index >= 0 && index < data.Count)
            {
                // LOC_GROUP is taken from the first location record that has the chosen location.
                var assign = new
                {
                    LOC = data[index].LOC,
                    LOC_GROUP = locs.First(a => a.LOC == data[index].LOC).LOC_GROUP
                };
                return assign;
            }
            return null;
        }
        /// <summary>
        /// 检查出库单是否存在序列号
        /// </summary>
        /// <param name="shippingRelatedData"></param>
        /// <param name="cacheOwnerInfo"></param>
        /// <param name="skuId"></param>
        private void CheckShippingSerialHistoryExist(CacheShippingOrderRelatedData shippingRelatedData, CacheOwnerInfo cacheOwnerInfo, string skuId)
        {

            // Without a cached order the check is skipped.
            if (shippingRelatedData.GetOrder() == null)
            {
                return;
            }

            var ownerId = shippingRelatedData.GetOrder().OWNER_ID;

            // The SKU rule is looked up in the owner cache by the order's owner and the SKU.
            var skuRule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);
            // Only SKUs whose rule has IS_SERIAL equal to "Y" are checked; a missing rule counts
            // as not serial.
            if ("Y" != skuRule?.IS_SERIAL)
            {
                return;
            }
            // A serial SKU with no serial history for this order fails the check with a business
            // error.
            if (!repo.GetQueryableByQuery<shipping_serial_detail_history>(w => w.SHIPPING_ORDER_ID == shippingRelatedData.OrderId
                && w.SKU_ID == skuId).Any())
            {
                throw new BusinessException("该出库单[" + shippingRelatedData.OrderId + "],货品:[" + skuId + "] 还未采集序列号！");
            }
        }

        /// <summary>
        /// 更新收货明细数据
        /// </summary>
        /// <param name="details"></param>
        /// <param name="serialNo"></param>
        public void GKUpdateReceiptDetail(List<ReceiptDetailEditDTO> details, string serialNo)
        {
            // First throws when details is empty, and only the first detail's RECEIPT_ID is used
            // for all lines.
            var receiptId = details.First().RECEIPT_ID;
            var lineIds = details.Select(x => x.LINE_ID).ToList();
            var lots = repo.GetByQuery<receipt_detail_lot>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.LINE_ID));
            var udfs = repo.GetByQuery<receipt_detail_udf>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.LINE_ID));

            foreach (var detail in details)
            {
                // The matching lot and UDF rows of each line take the detail's values through
                // Extend.
                lots.Find(x => x.LINE_ID == detail.LINE_ID).Extend(detail);
                udfs.Find(x => x.LINE_ID == detail.LINE_ID).Extend(detail);
            }

            // When a serial number is given and found, it is tied to the first detail's line and
            // its status is set to 20.
            if (!string.IsNullOrEmpty(serialNo))
            {
                var serialDetail = repo.Get<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.SERIAL_NO == serialNo);
                if (serialDetail != null)
                {
                    serialDetail.RECEIPT_LINE_ID = details.First().LINE_ID;
                    serialDetail.SERIAL_STATUS = 20;
                }
            }

            // One commit persists the lot, UDF and serial changes.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 撤销收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <param name="serialNo"></param>
        public void GKReverse(string receiptId, List<decimal> lineIds, string serialNo = null)
        {
            // The optional serial, when found, is flagged with RECEIPT_SERIAL_UDF1 set to "Y".
            if (!string.IsNullOrEmpty(serialNo))
            {
                var serialDetail = repo.Get<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.SERIAL_NO == serialNo);
                if (serialDetail != null)
                {
                    serialDetail.RECEIPT_SERIAL_UDF1 = "Y";
                }
            }

            // The condition fields are just column names: RECEIPT_ID with the default method, and
            // LINE_ID matched against the lineIds list.
            var model = new QueryModel();
            model.Items.Add(new ConditionItem { Field = nameof(receipt_serial_detail.RECEIPT_ID), Value = receiptId });
            model.Items.Add(new ConditionItem { Field = nameof(receipt_detail_lot.LINE_ID), Method = QueryMethod.Contain, Value = lineIds });

            // Appointment detail rows of those lines get APPOINTMENT_UDF1 set to "Y".
            UnitOfWorkWrap.BatchUpdate<receipt_appointment_detail>(model, x => new receipt_appointment_detail
            {
                APPOINTMENT_UDF1 = "Y",
            });

            // The commit covers both the serial flag and the batch update.
            UnitOfWorkWrap.Commit();

        }
        /// <summary>
        /// 获取用户打印点
        /// </summary>
        /// <returns></returns>
        public string GetPrintPoint()
        {
            // The default print point is looked up by login user, current warehouse and the "WMS"
            // system id.
            var query = new QueryUserPrintPoint()
            {
                USERINFO_ID = UserContext.GetLoginUser().UserInfoId.ToString(),
                WH_GID = CommonMethod.GetWhGid(this.Unity),
                SYS_ID = "WMS",
            };
            var printPoinit = SCMRoleManageClinet.GetInstance().GetUserDefPrintPoint(query);
            // A missing default print point stops the caller with a prompt to configure one.
            if (printPoinit == null)
            {
                throw new BusinessException("请先设置默认打印点");
            }
            return printPoinit.PRINT_POINT_GID;
        }
        /// <summary>
        /// Throws when rdhs is empty; with a receiptId, the "{0}[{1}]" prefix puts the translated
        /// RECEIPT_ID label and the id in front of the message, and without one the format
        /// arguments go unused.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                //语言包
                var info = "没有可收货明细数据";
                if (!String.IsNullOrEmpty(receiptId))
                {
                    info = "{0}[{1}]" + info;
                }
                throw new BusinessException(string.Format(C.R(info), C.R("RECEIPT_ID"), receiptId));

            }
        }
        /// <summary>
        /// 总装整机托箱关系上传唯一号
        /// </summary>
        public string AssemblyDetailUniqueNumber
        {
            get
            {
                return assemblyDetailUniqueNumber;
            }
        }
        /// <summary>
        /// 重置盘点序列号数据
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="loc"></param>
        public void ResetInvCountSerialStatus(string invCountId, string loc)
        {
            // Locks on the "InvCount" key for this count id, scoped to the current warehouse; the
            // using declaration keeps the lock until the method ends.
            using var QuantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvCount", invCountId);
            {
                QuantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
                QuantumLockManagerProxy.Lock();
                // Every serial at the location that is not New is set back to New, and rows
                // already New are left as they are.
                repo.GetByQuery<inv_count_serial>(x => x.INVCOUNT_ID == invCountId && x.LOC == loc && x.INVCOUNT_STATUS_SC != CommonStatus.New)
                .ForEach(c =>
                {
                    c.INVCOUNT_STATUS_SC = CommonStatus.New;
                });
                // The commit runs while the lock is still held.
                UnitOfWorkWrap.Commit();

            }

        }

        private void RunInWarehouseContext()
        {
            TaskContextWithWh taskContextWithWh = new TaskContextWithWh(Unity);
            // Runs ProcessInWarehouseContext through a TaskContextWithWh built from this service's
            // Unity container.
            taskContextWithWh.RunAsync(ProcessInWarehouseContext);
        }
    }
}
