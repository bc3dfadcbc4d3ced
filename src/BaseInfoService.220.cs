/*
 * Spreads quantities received on receipt detail lines over the not-yet-shipped shipping order
 * lines of one SKU in a set of waves. Running totals are kept as text in the user-defined fields
 * RD_UDF5 (receipt side) and SOD_UDF5 (shipping side). ShippingWavePlanDistribute first checks
 * three things: that some receipt line still has quantity to give, that the waves share one owner
 * matching the receipt, and that their templates name at most one distribute rule. It then builds
 * DistributeDetailQueryDTO rows carrying prior totals and customer priority, and hands each
 * receipt line to DistributeService, which fills DISTRIBUTE_QTY on those rows. Results are written
 * back through the repository and committed once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DbProvider.DbFactory;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Infrastructure.Caching;
using Quantum.FrameWorkCore.Infrastructure.Localization;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.Request.Wms;
using SCM.Contract.Cloud.Response.Auth;
using SCM.Contract.Cloud.Response.Wms;
using SCM.Contract.Common;
using SCM.Contract.Common.Response;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.IService;
using SCM.Contract.Log.Request;
using SCM.Contract.Log.Response;
using SCM.Contract.Message.IService;
using SCM.Contract.Message.Request;
using SCM.Contract.Message.Response;
using SCM.Contract.Mobile.IService;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.RoleManage.Request;
using SCM.Contract.RoleManage.Response;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi.Request;
using SCM.Contract.WebApi.Response;
using SCM.Contract.WebWork.IService;
using SCM.ServiceFactory;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Rows;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Request.Interface;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WebWork.Service.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common;
using OperationType = SCM.WMS7.DTO.Enum.OperationType;
using OrderProgress = SCM.WMS7.DTO.Enum.OrderStatus;
using OrderType = SCM.WMS7.DTO.Enum.OrderType;
using SCM.WMS7.DTO.SearchModel;
using SCM.Contract.Cloud.Response.MessageSendNotice;
using SCM.Contract.Mobile.Request.MessageSendNotice;
using SCM.Contract.Cloud.Request.Service;
using SCM.WMS7.DTO.Helper;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 供内部调用接口，不提供给wcf外部调用
    /// </summary>
    public partial class BaseInfoService 
    {
        #region 收货分配作业方法
        /// <summary>
        /// When isReCalc is set, stored totals on both sides are ignored, so distribution restarts
        /// from zero instead of continuing from RD_UDF5 and SOD_UDF5. A null or empty dictionary
        /// does nothing, and every precondition failure below throws BusinessException before the
        /// first repository update.
        /// </summary>
        public void ShippingWavePlanDistribute(Dictionary<receipt_detail, receipt_detail_udf> receiptDetails, List<string> waveIds, string skuId, bool isReCalc = false)
        {
            if (receiptDetails == null || receiptDetails.Count == 0)
            {
                return;
            }

            // Available quantity per receipt line is RECEIVED_QTY minus what RD_UDF5 says was
            // already given out; for example, received 10 with RD_UDF5 "4" leaves 6. An unparsable
            // RD_UDF5 leaves distributed at 0, and a null RECEIVED_QTY makes the difference null,
            // which GetValueOrDefault turns into 0 available.
            Func<receipt_detail, receipt_detail_udf, dynamic> calcAvailDistribute = (receiptDetail, receiptDetailUdf) =>
            {
                decimal distributed = 0;
                if (!isReCalc && !string.IsNullOrEmpty(receiptDetailUdf.RD_UDF5))
                {
                    decimal.TryParse(receiptDetailUdf.RD_UDF5, out distributed);
                }

                return new
                {
                    AvailDistributeQty = (receiptDetail.RECEIVED_QTY - distributed).GetValueOrDefault(),
                    ReceiptDistributedQty = distributed
                };
            };

            // The loop stops at the first receipt line with something left. If no line has
            // anything left, the error names the received quantity for a single line, or the
            // summed quantity and the receipt ids for several lines.
            var isBreak = false;
            foreach (KeyValuePair<receipt_detail, receipt_detail_udf> pair in receiptDetails)
            {
                var receiptDetail = pair.Key;
                var receiptDetailUdf = pair.Value;
                var availQty = calcAvailDistribute(receiptDetail, receiptDetailUdf).AvailDistributeQty;
                if (availQty > 0)
                {
                    isBreak = true;
                    break;
                }
            }

            if (!isBreak)
            {
                if (receiptDetails.Count == 1)
                {
                    var receiptDetail = receiptDetails.First();
                    throw new BusinessException(C.R("WebApiService_000203") +
                        "," + C.R("WebApiService_000204") + ":" + receiptDetail.Key.RECEIVED_QTY +
                        "," + C.R("WebApiService_000206") + ":" + receiptDetail.Key.RECEIVED_QTY);
                }
                else
                {
                    throw new BusinessException(C.R("WebApiService_000203") +
                           "," + C.R("WebApiService_000205") + ":" + (from n in receiptDetails
                                                             select n.Key.RECEIVED_QTY).Sum() +
                           "," + C.R("RECEIPT_ID") + ":" + string.Join(",", (from n in receiptDetails
                                                                        select n.Key.RECEIPT_ID)));
                }
            }


            // Services are resolved only after the check above, so a fully distributed receipt
            // fails before any wave or shipping data is read.
            var shippingWaveService = unity.Resolve<IShippingWaveService>();
            var shippingService = unity.Resolve<IShippingService>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repository = unity.Resolve<CrudRepositoryBase>();

            // Having no wave detail rows for the given wave ids is an error; their
            // SHIPPING_ORDER_ID and CUSTOMER_ID values drive the later searches.
            var waveDetails = shippingWaveService.GetAllDetails(waveIds);
            if (waveDetails.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000198"));
            }

            var shippingOrderIds = waveDetails.Select(n => n.SHIPPING_ORDER_ID).ToList();

            var waves = shippingWaveService.Search(CommonMethod.BuildSearchParameters(9999,
                new ConditionItem
                {
                    Field = "WAVE_ID",
                    Method = QueryMethod.In,
                    Value = waveIds
                }));

            // All waves must belong to one owner, and that owner must match the owner of the first
            // receipt line; the owners of the other receipt lines are not compared.
            if (waves.Select(n => n.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R("WebApiService_000199"));
            }

            var ownerId = waves.First().OWNER_ID;
            if (ownerId != receiptDetails.First().Key.OWNER_ID)
            {
                throw new BusinessException(C.R("WebApiService_000200"));
            }

            // This stays empty when no template of these waves sets DISTRIBUTE_RULE_ID, and that
            // empty id is what gets registered with DistributeService.
            string allocateRuleId = string.Empty; // 分配规则

            var waveTempids = repository.GetByQuery<wave>(s => waveIds.Contains(s.WAVE_ID)).Select(q => q.WAVE_TEMPLATE_ID).Distinct().ToList();
            var allocateRuleIds = repository.GetByQuery<wave_template>(s => waveTempids.Contains(s.WAVE_TEMPLATE_ID)).Where(w => w.DISTRIBUTE_RULE_ID != string.Empty && w.DISTRIBUTE_RULE_ID != null)
                .Select(q => q.DISTRIBUTE_RULE_ID).Distinct().ToList();
            // Templates may differ but must agree on one distribute rule; two distinct non-empty
            // rule ids throw.
            if (allocateRuleIds != null && allocateRuleIds.Count > 0)
            {
                if (allocateRuleIds.Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000207"));
                }
                else
                {
                    allocateRuleId = allocateRuleIds[0];
                }
            }

            // Only lines of the waves' orders for this SKU whose ORDER_STATUS_SC is not Shipped
            // take part.
            var searchShippingDetailParameter = CommonMethod.BuildSearchParameters(9999,   
                new ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = shippingOrderIds
                },
                new ConditionItem
                {
                    Field = "SKU_ID",
                    Value = skuId
                },
                new ConditionItem
                {
                    Field = "ORDER_STATUS_SC",
                    Method = QueryMethod.NotEq,
                    Value = OrderStatus.Shipped
                });

            var shippingDetails = shippingService.SearchDetail(searchShippingDetailParameter); // 拿到明细

            if (shippingDetails.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000201") + skuId);
            }

            // 获取出库单客户优先级信息
            string[] customerIds = waveDetails.Select(n => n.CUSTOMER_ID).ToArray();
            // Customer ORDER_PRIOR is copied onto each distribution row below; a row whose
            // customer is not among these results throws.
            var customers = repository.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));


            var bom = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetails);

            // Each row starts with the quantity already given to that line, read from SOD_UDF5 of
            // the source detail, which is matched back by order id and line id. That quantity is 0
            // when recalculating or when SOD_UDF5 is empty or unparsable.
            foreach (var detail in bom)
            {
                var shippingDetail = shippingDetails.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                decimal distributed = 0;
                if (!isReCalc && !string.IsNullOrEmpty(shippingDetail.SOD_UDF5))
                {
                    decimal.TryParse(shippingDetail.SOD_UDF5, out distributed);
                }
                detail.DISTRIBUTED_QTY = distributed;
                
                var customer = customers.FirstOrDefault(n=>n.CUSTOMER_ID == detail.CUSTOMER_ID);
                
                if (customer == null)
                {
                    throw new BusinessException(C.R("WebApiService_000208:") + detail.CUSTOMER_ID);
                }

                detail.ORDER_PRIOR = customer.ORDER_PRIOR;
            }
            var disService = unity.Resolve<DistributeService>();

            // Change auto-detection is off for the batch of updates below and switched back on
            // after the commit.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            var searchShippingDetailUdfParameters = CommonMethod.BuildSearchParameters(shippingDetails.Count);
            var i = 0;
            foreach (var detail in shippingDetails)
            {
                // A counter makes each group name unique ("udf,0", "udf,1", ...), giving one group
                // that holds the order id and line id for each shipping line.
                var orGroup = "udf," + i++;
                searchShippingDetailUdfParameters.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Value = detail.SHIPPING_ORDER_ID, OrGroup = orGroup });
                searchShippingDetailUdfParameters.QueryModel.Items.Add(new ConditionItem { Field = "LINE_ID", Value = detail.LINE_ID, OrGroup = orGroup });
            }
            // Every matching shipping_detail_udf row is loaded in one query, so the loop below
            // updates them without further lookups; a distribution row with no matching udf row
            // throws there.
            var shippingDetailUdfs = repository.GetByPage<shipping_detail_udf>(searchShippingDetailUdfParameters).ToList();

            foreach (KeyValuePair<receipt_detail, receipt_detail_udf> pair in receiptDetails)
            {
                var receiptDetail = pair.Key;
                var receiptDetailUdf = pair.Value;
                var dynamicData = calcAvailDistribute(receiptDetail, receiptDetailUdf);
                decimal avail = dynamicData.AvailDistributeQty;
                decimal allocated = dynamicData.ReceiptDistributedQty;

                // Receipt lines with nothing left are skipped, while each remaining line runs the
                // full distribution over the same bom rows.
                if (avail <= 0)
                {
                    continue;
                }

                // The rule is registered and the service re-initialised for each receipt line,
                // giving it this line's detail and available quantity before it fills
                // DISTRIBUTE_QTY on the rows.
                disService.RegisterRule(allocateRuleId);
                disService.Init(receiptDetail, avail);

                var actual = disService.CalcDistributeQty(bom);

                // The returned value is subtracted from what was available, so it counts as the
                // part not handed out. With 2 already given, 8 available and 3 returned, RD_UDF5
                // becomes 7.
                receiptDetailUdf.RD_UDF5 = (allocated + avail - actual).ToString();

                repository.Update(receiptDetailUdf);

                // Every row is written back, even one whose DISTRIBUTE_QTY is 0.
                foreach (var distributeDetail in bom)
                {
                    var shippingDetailUdf = shippingDetailUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == distributeDetail.SHIPPING_ORDER_ID && n.LINE_ID == distributeDetail.LINE_ID);
                    if (shippingDetailUdf == null)
                    {
                        throw new BusinessException(C.R("ReviewService_000002") + ":" + distributeDetail.SHIPPING_ORDER_ID + "WebApiService_000202");
                    }

                    // The stored total is the prior amount plus this round, passed through
                    // CommonMethod.Cutout; for example, 5 already given plus 3 now stores the
                    // Cutout of 8.
                    shippingDetailUdf.SOD_UDF5 = CommonMethod.Cutout(distributeDetail.DISTRIBUTED_QTY + distributeDetail.DISTRIBUTE_QTY).ToString();
                    repository.Update(shippingDetailUdf);
                    // Folding this round into DISTRIBUTED_QTY and clearing DISTRIBUTE_QTY lets the
                    // next receipt line see the updated totals and keeps the same quantity from
                    // being written twice.
                    distributeDetail.DISTRIBUTED_QTY += distributeDetail.DISTRIBUTE_QTY;
                    distributeDetail.DISTRIBUTE_QTY = 0;
                }
            }
            // A single commit covers all receipt and shipping udf updates made in the loop above.
            unitOfWork.Commit(true);
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
        }
        #endregion
    }
}
