/*
 * Keeps outbound shipping orders consistent in two ways. The first path recomputes an order's SKU
 * count, status and statistics and, for an order in a wave, rolls the wave's totals up from every
 * order in that wave. The second deletes order detail lines after a chain of checks and gathers
 * each rejection into one returned message instead of throwing. UpdateShippingWaveSkuCountAndQty
 * calls UpdateShppingSkuCount first, which commits on a freshly resolved container, and then
 * commits its own unit of work. DeleteShippingOrderDetail writes an event log before and after
 * each removal and caches each order header's stockup check for the rest of the call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Localization;
using Quantum.FrameWorkCore.PageDate;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common.IService.CommonInterface;
using SCM.Contract.Common.Info.General;
using SCM.Contract.Common.Info.SKU;
using SCM.Contract.Common.Info.User;
using SCM.Contract.WebWork.IService.WebService;
using SCM.Contract.WMS7.Info.Location;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service {
    public partial class OutboundInfoService : BaseService, IOutboundInfoService {

        /// <summary>
        /// 根据订单号更新订单SKU数量、总订单数量信息
        /// </summary>
        /// <param name="orderId"></param>
        private void UpdateShippingWaveSkuCountAndQty(string orderId, IWmsWorkContext unity)
        {
            var _sOrderRepository = unity.Resolve<CrudRepositoryBase>();
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundCommonMethod _commonMethod = unity.Resolve<OutboundCommonMethod>();
            // An unknown order id throws a BusinessException with a localized message, before any
            // count or status is touched.
            shipping_order order = _sOrderRepository.GetByID<shipping_order>(orderId);
            if (order == null)
            {
                throw new BusinessException(String.Format(C.R("OutboundInfoService_000068"), orderId));
            }
            //新更新sku计数
            this.UpdateShppingSkuCount(orderId, unity);
            //更新订单状态
            order.ORDER_STATUS_SC = _commonMethod.GetShippingOrderStatus(orderId, unity);
            //更新订单统计字段:订单数量、订单品类、备货数量、调整数量、分配数量
            _commonMethod.UpdateShippingOrderProcess(order, unity);
            // Only orders flagged "Y" roll up into a wave, and the wave is found through the
            // wave_detail row that references this order.
            if (order.IS_WAVE == "Y")
            {
                //更新波次统计信息
                var waveDetail = _sOrderRepository.Get<wave_detail>(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID, false);
                if (waveDetail != null)
                {
                    string waveId = waveDetail.WAVE_ID;
                    // Loads every detail of that wave, so the totals below cover all of its orders
                    // and not just the one passed in.
                    List<wave_detail> wavedetailList = _sOrderRepository.GetByQuery<wave_detail>(p => p.WAVE_ID == waveId, true, false).ToList();
                    if (wavedetailList.Any())
                    {
                        wave waveModel = _sOrderRepository.GetByID<wave>(waveId);
                        if (waveModel != null)
                        {
                            List<string> shippingorderIds = wavedetailList.Select(p => p.SHIPPING_ORDER_ID).ToList();
                            List<shipping_order> shippingOrderList = _sOrderRepository.GetByQuery<shipping_order>(p => shippingorderIds.Contains(p.SHIPPING_ORDER_ID), true, false).ToList();
                            // Both totals are plain sums over the wave's orders: orders with
                            // TOTAL_ORDER_QTY 5 and 7 and SKU_COUNT 2 and 3 give the wave 12 and
                            // 5.
                            waveModel.TOTAL_ORDER_QTY = shippingOrderList.Sum(p => p.TOTAL_ORDER_QTY);
                            waveModel.SKU_COUNT = shippingOrderList.Sum(p => p.SKU_COUNT);
                        }
                    }
                }
            }
            // Commits the status, statistics and wave totals set above. The SKU count was already
            // committed separately by UpdateShppingSkuCount.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 更新ShippingOrder的SkuCount
        /// </summary>
        /// <param name="shippingorderid"></param>
        private void UpdateShppingSkuCount(string shippingorderid, IWmsWorkContext unity)
        {
            // Reads the SKU count as text through a named SQL lookup on the current context. A
            // null or empty result leaves the order untouched.
            string skucount = CommonMethod.GetSqlValueByName(unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext, "SKU_COUNT", shippingorderid);
            if (!String.IsNullOrEmpty(skucount))
            {
                //更新单头skucount
                //解决uow不是同一个实例
                unity = UnityTool.GetUnityContainer();
                var _uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var _orderRepo = unity.Resolve<CrudRepository<shipping_order>>();
                shipping_order model = _orderRepo.GetByID(shippingorderid);
                // Decimal.Parse throws a FormatException if the lookup returns text that is not a
                // number.
                model.SKU_COUNT = Decimal.Parse(skucount);
                _uow.Commit(true);
            }
        }

        /// <summary>
        /// 删除订单明细
        /// </summary>
        /// <param name="keyValues"></param>
        public string DeleteShippingOrderDetail(List<object[]> keyValues, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            // Rejection messages are appended to one string. An empty result means no line was
            // rejected. Keys that match no detail row are skipped without any message.
            string errorMsg = string.Empty;
            var _detailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _detailLotRepository = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var _detailUdfRepository = unity.Resolve<CrudRepository<shipping_detail_udf>>();
            var _orderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var _commonRepo = unity.Resolve<CrudRepositoryBase>();
            var constraintService = unity.Resolve<ConstraintService>();

            // Maps each order header to its stockup check message, so a header is checked only
            // once per call. A null value means the check passed.
            var dicOrder = new Dictionary<shipping_order, string>();
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            string sessionId = UserContext.GetUserSessionID();
            foreach (var item in keyValues)
            {
                // Each item is the detail's key value array. The same array is reused to delete
                // the udf, lot and detail rows.
                var shippingOrderdetailmodel = _detailRepository.GetByID(item);
                if (shippingOrderdetailmodel != null)
                {
                    //添加删除日志
                    //获取来源单据的信息
                    //Convert      
                    var viewDetail =
                        WmsAutoMapper.Mapper.Map<v_shipping_detail_list, ShippingOrderDetailEditDTO1>(
                            _commonRepo.Get<v_shipping_detail_list>(
                                q => q.SHIPPING_ORDER_ID == shippingOrderdetailmodel.SHIPPING_ORDER_ID
                                     && q.LINE_ID == shippingOrderdetailmodel.LINE_ID, true));
                    // The begin log is written before any check, so rejected lines also leave a
                    // begin entry.
                    MessageTool.SaveBeginEventLog("WMS", C.R("出库明细删除"),
                       JsonConvert.JsonSerializer(viewDetail,false), loginUser, sessionId);

                    var order = _orderRepository.GetByID(shippingOrderdetailmodel.SHIPPING_ORDER_ID);
                    //订单明细删除,必须是订单单据状态=新增未发布,备货状态=新增未备货才能删除
                    if (shippingOrderdetailmodel.ORDER_STATUS_SC != OrderStatus.New)
                    {
                        // Checks run in a fixed order: order status, stockup status, edit control,
                        // then preallocated quantity. The first failure records a message and
                        // moves on to the next key.
                        errorMsg += string.Format("{0}," + C.R("OutboundInfoService_000061"),
                            shippingOrderdetailmodel.SHIPPING_ORDER_ID);
                        continue;
                    }
                    if (shippingOrderdetailmodel.STOCKUP_STATUS_SC !=
                        OrderStockupStatus.New)
                    {
                        errorMsg += string.Format("{0}," + C.R("明细行已备货不允许删除"),
                            shippingOrderdetailmodel.SHIPPING_ORDER_ID);
                        continue;
                    }
                    try
                    {
                        // Uses the SKU owner when it is set and otherwise falls back to the order
                        // owner.
                        string owner = string.IsNullOrEmpty(order.SKU_OWNER_ID) ? order.OWNER_ID : order.SKU_OWNER_ID;
                        // CheckEditControl signals a refusal by throwing. Any exception it raises
                        // becomes part of the returned message.
                        CheckEditControl(unity, owner, order.ORDER_TYPE_SC, order.ORDER_FROM_SC, EnumEditControl.EditShippingorderDetail);
                    }
                    catch (Exception ex)
                    {
                        errorMsg += ex.Message;
                        continue;
                    }

                    //订单明细删除,必须是已分配数量=0才可以删除
                    if (shippingOrderdetailmodel.PREALLOCATED_QTY > 0)
                    {
                        // This message carries both the order id and the line id, while the
                        // earlier ones carry only the order id.
                        errorMsg += string.Format("{0},{1}" + C.R("OutboundInfoService_000069"),
                            shippingOrderdetailmodel.SHIPPING_ORDER_ID, shippingOrderdetailmodel.LINE_ID);
                        continue;
                    }

                    //比较每个单头是否各自都为全部备货完毕,用于更新订单备货状态
                    if (dicOrder.ContainsKey(order))
                    {
                        if (!String.IsNullOrEmpty(dicOrder[order]))
                        {
                            errorMsg += dicOrder[order];
                            continue;
                        }
                    }
                    else
                    {
                        string checkMsg = null;
                        try
                        {
                            // The stockup check runs only for a fully stocked order, for example
                            // 10 stocked of 10 ordered. Any other order stores null and passes.
                            if (order.TOTAL_STOCKUP_QTY == order.TOTAL_ORDER_QTY)
                            {
                                CheckOrderStockupStatus(order, unity);
                            }
                        }
                        catch (BusinessException ex)
                        {
                            // Only a BusinessException is caught here. Any other exception escapes
                            // and stops the rest of the loop.
                            checkMsg = String.Format("{0}," + ex.Message, shippingOrderdetailmodel.SHIPPING_ORDER_ID);
                        }
                        dicOrder.Add(order, checkMsg);
                        if (!String.IsNullOrEmpty(checkMsg))
                        {
                            errorMsg += checkMsg;
                            continue;
                        }
                    }

                    //删除来源数据
                    constraintService.DeleteDetails(shippingOrderdetailmodel.LOTATTR_CONSTRAINT_ID);

                    // Removes the udf and lot rows that share the detail's key, then the detail
                    // row itself.
                    _detailUdfRepository.Delete(item);
                    _detailLotRepository.Delete(item);
                    _detailRepository.Delete(item);

                    //更新订单总货品统计
                    UpdateShippingOrderTotalQTY(unity, order, null, shippingOrderdetailmodel, "delete");

                    // The end log is keyed by "orderId-lineId" and is written only for lines that
                    // were actually deleted.
                    MessageTool.SaveEventLogToWms("WMS",
                        C.R("出库明细删除"),
                            JsonConvert.JsonSerializer(viewDetail, false), loginUser, unity,
                        null, null, null, $"{viewDetail.SHIPPING_ORDER_ID}-{viewDetail.LINE_ID}");

                }
            }
            // Returns the accumulated messages for the caller to display or act on.
            return errorMsg;
        }

    }
}
