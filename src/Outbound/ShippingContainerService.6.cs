/*
 * Adds pick-detail lines to an outbound shipping container and backs the container's search
 * queries. AddDetails drives the flow. Unless the container is being created in the same
 * operation, it first checks container state, pick status, customer and container binding type
 * against the shipping orders behind the picks. It then turns the picks into container detail
 * rows, inserts them, updates the container from them and marks the picks as sown and bound. The
 * checks share state through fields: SetAttachShippingOrderIds fills the order ids and customer
 * lists that CheckShippingOrderCustomerName reads, so it must run first. When pickDetailsDic is
 * set, it overrides each pick's picked quantity in both the generated rows and the sowing update.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ORM;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IService.IShippingContainerService
    {
        /// <summary>
        /// 判定
        /// </summary>
        private void CheckShippingOrderCustomerName()
        {
            // Chooses which customer key must agree: by id when _isCheckCustomerSameByCustomerId
            // is set, otherwise by name. Both lists are filled by SetAttachShippingOrderIds; when
            // they are null or empty, nothing is checked.
            if (this._isCheckCustomerSameByCustomerId)
            {
                //插入的出库单对应的CustomerId应该要一致
                if (this._newCustomerIds != null && this._newCustomerIds.Count > 0)
                {//数据库是单一，而不是集合*
                    // The container holds a single customer, so picks spanning two customers are
                    // refused before any comparison with the container. For example, ids {C1, C2}
                    // throw here even if C1 matches.
                    if (this._newCustomerIds.Count > 1)
                    {
                        throw new BusinessException(string.Format(
                   C.R("{0}[{1}]包含多个{2}")
                   , C.R("SHIPPING_ORDER_ID")
                   , string.Join(",", this._newDetailOrderIds)
                   , C.R("CUSTOMER_NAME")));
                    }

                    // With exactly one distinct id left, it must equal the container's
                    // CUSTOMER_ID.
                    if (this._newCustomerIds.First() != this.Order.CUSTOMER_ID)
                    {
                        throw new BusinessException(string.Format(
                  C.R("{0}[{1}]的{2}和{3}的不一致")
                  , C.R("SHIPPING_ORDER_ID")//出库单
                  , string.Join(",", this._newDetailOrderIds)
                  , C.R("CUSTOMER_NAME")
                  , C.R("shipping_container")//容器
                  ));
                    }
                }

            }
            else
            {
                //插入的出库单对应的CustomerName应该要一致
                if (this._newCustomerNames != null && this._newCustomerNames.Count > 0)
                {
                    // Same two-step rule as the id branch, applied to the distinct customer names.
                    if (this._newCustomerNames.Count > 1)
                    {
                        throw new BusinessException(string.Format(
                   C.R("{0}[{1}]包含多个{2}")
                   , C.R("SHIPPING_ORDER_ID")
                   , string.Join(",", this._newDetailOrderIds)
                   , C.R("CUSTOMER_NAME")));
                    }
                    // When HasDetail is false, SetAttachShippingOrderIds has already copied the
                    // first name onto the order, so in that case this comparison cannot fail.
                    if (this._newCustomerNames.First() != this.Order.CUSTOMER_NAME)
                    {
                        throw new BusinessException(string.Format(
                  C.R("{0}[{1}]的{2}和{3}的不一致")
                  , C.R("SHIPPING_ORDER_ID")//出库单
                  , string.Join(",", this._newDetailOrderIds)
                  , C.R("CUSTOMER_NAME")
                  , C.R("shipping_container")//容器
                  ));
                    }
                }
            }
        }


        /// <summary>
        /// 设置新属性出库单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        private void SetAttachShippingOrderIds(List<string> shippingOrderIds)
        {
            // The ids are stored even when null or empty; in that case the customer lists keep
            // whatever they held before.
            this._newDetailOrderIds = shippingOrderIds;
            if (this._newDetailOrderIds != null
                    && this._newDetailOrderIds.Count > 0)
            {

                //从出库单表查询出相关的CustomerName和CustomerId
                var allShippingOrders = this._repo.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));


                // These distinct lists feed CheckShippingOrderCustomerName, where more than one
                // entry means the picks mix customers.
                this._newCustomerNames = allShippingOrders.Select((n) => n.CUSTOMER_NAME).Distinct().ToList();
                this._newCustomerIds = allShippingOrders.Select((n) => n.CUSTOMER_ID).Distinct().ToList();


                // When HasDetail is false, the container takes the first order's customer name
                // instead of failing the later name check. First() needs at least one
                // trade-partner row for the given orders.
                if (this._order.CUSTOMER_NAME != this._newCustomerNames.First()
                    && this.HasDetail == false)//容器为空时，从出库中取客户名,因为覆盖的时候是单一的客户
                {
                    this._order.CUSTOMER_NAME = this._newCustomerNames.First();
                }
            }
        }

       
        /// <summary>
        /// 添加容器的详情
        /// </summary>
        /// <param name="pickDetails">拣货明细</param>
        public void AddDetails(
            List<shipping_pick_detail> pickDetails)
        {
            // Status is reset to New at the start of every call, before any check runs.
            _status = DTO.Enum.ShippingContainerStatus.New;
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            List<shipping_container_detail> containerDetails = null;
            // When the container is created in the same operation, all checks are skipped and the
            // picks are turned into rows directly.
            if (!_isCreateOrder)
            {
                CheckExist();
                //订单状态必须是初始化或者部分集货
                var orderStatus = new List<int>
                {
                    ShippingContainerStatus.New,
                    ShippingContainerStatus.PartPick
                };
                // Statuses in operationStatus are accepted in addition to New and PartPick.
                if (operationStatus != null && operationStatus.Any())
                {
                    orderStatus.AddRange(operationStatus);
                }
                CheckOrderStatus(orderStatus.ToArray());
                //集货
                CheckPickDetailStatus(pickDetails);
                // CheckCustomer always compares by CUSTOMER_ID, whatever
                // _isCheckCustomerSameByCustomerId says. The id-or-name rule follows once the
                // order ids are attached.
                CheckCustomer(pickDetails);
                //设置出库单ID
                SetAttachShippingOrderIds(pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList());
                //如果容器存在明细，那么检查出库单对应的客户是否一致[并且客户名也一致CUSTOMER_NAME] 否则终止
                CheckShippingOrderCustomerName();
                // Rows are generated before CheckConstraint, which works on the generated
                // container details rather than on the picks.
                containerDetails = GenerateContainerDetails(pickDetails);
                CheckConstraint(containerDetails);
                // For the binding-type lookup below, Distinct runs in the query, and blank or null
                // types are dropped afterwards in memory. Orders typed {null, "", "A"} therefore
                // yield ["A"].
                var shippingOrderIds = containerDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                //容器绑定类型
                var orderContainerBindingTypes = _repo.GetQueryableByQuery<shipping_order>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID))
                    .Select(r => r.CONTAINER_BINDING_TYPE)
                    .Distinct()
                    .ToList()
                    .Where(q => !string.IsNullOrEmpty(q))
                    .ToList();
                CheckContainerBindingType(orderContainerBindingTypes);
                // A container with no binding type adopts the single type found.
                // CheckContainerBindingType has already rejected two or more types, or a type that
                // conflicts with the container's own.
                if (orderContainerBindingTypes.Count > 0 && string.IsNullOrEmpty(Order.CONTAINER_BINDING_TYPE))
                {
                    Order.CONTAINER_BINDING_TYPE = orderContainerBindingTypes.First();
                }
            }
            else
            {
                containerDetails = GenerateContainerDetails(pickDetails);
            }

            // Every new row gets the login user and the current time in its audit fields.
            if (containerDetails.Any())
            {
                containerDetails.ForEach(f =>
                {
                    f.CREATED_BY = user.UserID;
                    f.CREATED_DATE = DateTime.Now;
                    f.UPDATED_BY = user.UserID;
                    f.UPDATED_DATE = DateTime.Now;
                });
                // With _isCommit the rows go straight in as a batch; otherwise they are queued on
                // _unitOfWorkWrap.
                if (this._isCommit)
                {
                    this._repo.BatchInsert(containerDetails.ToArray());
                }
                else
                {
                    _unitOfWorkWrap.Insert(containerDetails);
                }
                
            }
            // This commit and the next one run even when no rows were generated. The container and
            // pick updates below go out in the second Commit.
            Commit();
            UpdateOrderByNewDetails(containerDetails);
            UpdateOrderTotalQty(containerDetails);
            //拣货单表更新
            UpdatePickDetails(pickDetails);
            Commit();
            var pickIds = containerDetails.Select(n => n.PICK_ID).ToList();
            //更新拣货单状态
            if (pickIds.Count > 0)
            {
                // Pick rows are flagged by a direct SQL update keyed by PICK_ID: loaded, bound to
                // a container, and given a carton type looked up in pickCartonType by the
                // container's creation mode. The execution mode is chosen from _isCommit, as with
                // the insert above.
                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail",
                        new Dictionary<string, string>
                        {
                            {"IS_LOAD","Y" },
                            {"CARTON_TYPE",pickCartonType[Order.CONTAINER_CREATION_MODE]},//是否装车耗材类型
                            {"IS_BIND_CONTAINER","Y" }//是否已绑定容器
                        },
                        new Dictionary<string, List<string>>
                        {
                            {"PICK_ID",pickIds },

                        }, _unitOfWorkWrap.GetExecuteSql(_isCommit)
                        );
            }
            // Records the rows added by this call; this is an empty list when no picks produced
            // rows.
            _addedContainerDetails = containerDetails;
        }


        #region 集货

        private void UpdatePickDetails(List<shipping_pick_detail> pickDetails)
        {
            foreach (var pickDetail in pickDetails)
            {
                // Sowing quantity accumulates. An entry in pickDetailsDic wins; otherwise the
                // picked quantity is used, with null counted as 0. For example, SOWING_QTY 3 with
                // PICKED_QTY 5 and no override becomes 8.
                pickDetail.SOWING_BY = this.User.UserID;
                pickDetail.SOWING_DATE = DateTime.Now;
                pickDetail.SOWING_QTY += this.pickDetailsDic != null && this.pickDetailsDic.ContainsKey(pickDetail.PICK_ID) ? this.pickDetailsDic[pickDetail.PICK_ID] : pickDetail.PICKED_QTY ?? 0;
            }
        }

        /// <summary>
        /// 容器绑定类型检查
        /// </summary>
        /// <param name="orderContainerBindingTypes"></param>
        private void CheckContainerBindingType(List<string> orderContainerBindingTypes)
        {
            // Virtual containers skip the binding-type rules entirely, and orders without a
            // binding type impose none.
            if (_isVirtual)
            {
                return;
            }
            if (orderContainerBindingTypes == null || orderContainerBindingTypes.Count == 0)
            {
                return;
            }
            // Orders with different binding types cannot share one container.
            if (orderContainerBindingTypes.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000338"), string.Join(",", orderContainerBindingTypes)));
            }
            var newContainerBindingType = orderContainerBindingTypes.First();
            // A non-blank existing container type must match the orders' type. A container typed A
            // with orders typed B throws, while a blank container passes and then adopts B in
            // AddDetails.
            if (!string.IsNullOrWhiteSpace(Order.CONTAINER_BINDING_TYPE) && Order.CONTAINER_BINDING_TYPE != newContainerBindingType)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000339"), newContainerBindingType, Order.CONTAINER_BINDING_TYPE));
            }
        }



        /// <summary>
        /// 检查客户ID
        /// </summary>
        /// <param name="pickDetails"></param>
        private void CheckCustomer(List<shipping_pick_detail> pickDetails)
        {
            var shippingOrderIds = pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Any order found in v_shipping_list whose CUSTOMER_ID differs from the container's
            // fails the whole batch. Orders absent from the view are not checked.
            var anyNotMatch = _repo.GetQueryableByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).Any(n => n.CUSTOMER_ID != _order.CUSTOMER_ID);
            if (anyNotMatch)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000340"), _order.CUSTOMER_ID));
            }
        }

        private void CheckShippingOrderMatch(List<ShippingContainerDetailEditDTO> detailDTOs)
        {
            // Applies only when the check is switched on and the container already has an id. In
            // that case every detail must belong to the container's own SHIPPING_ORDER_ID.
            if (!IsCheckShippingOrderMatch || string.IsNullOrEmpty(Order.SHIPPING_CONTAINER_ID))
                return;
            var shippingOrderIds = detailDTOs.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Example: details from orders X and Y throw, and so do details only from Y when the
            // container is tied to X.
            if (shippingOrderIds.Count > 1 || shippingOrderIds.First() != Order.SHIPPING_ORDER_ID)
            {
                throw new BusinessException(string.Format(
                  C.R("{0}[{1}]{2}[{3}]和当前不匹配[{4}]")
                  , C.R("SHIPPING_CONTAINER_ID")
                  , Order.SHIPPING_CONTAINER_ID
                  , C.R("SHIPPING_ORDER_ID")
                  , Order.SHIPPING_ORDER_ID
                  , shippingOrderIds.Plain()
                  ));
            }
        }
        private void CheckPickDetailStatus(List<shipping_pick_detail> pickDetails)
        {
            // Each pick must be Picked, PartPicked or PartShipped; a single pick in any other
            // status rejects the batch.
            if (pickDetails.Any(n => n.ORDER_STATUS_SC != OrderStatus.Picked &&
            n.ORDER_STATUS_SC != OrderStatus.PartPicked && n.ORDER_STATUS_SC != OrderStatus.PartShipped //已发货的可以继续集货
            ))
            {
                throw new BusinessException(C.R("Outbound_000341"));
            }
        }
        /// <summary>
        /// 根据拣货单参数生成容器明细
        /// </summary>
        /// <param name="picks"></param>
        /// <param name="lackNum">缺货数</param>
        private List<shipping_container_detail> GenerateContainerDetails(List<shipping_pick_detail> picks, string lackNum = null)
        {
            var shippingOrderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            var containerDetaildList = new List<shipping_container_detail>();
            // Picks are grouped per shipping order, so each group's EXTERNAL_ORDER_ID and WAVE_ID
            // come from one v_shipping_list row.
            var pickGroups = picks.GroupBy(n => n.SHIPPING_ORDER_ID);

            var shippingOrders = _repo.GetQueryableByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
            var shippingOrderDetails = _repo.GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));

            var skuPackService = new SkuPackService(_unity);
            foreach (var pickDetails in pickGroups)
            {
                var shippingOrder = shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == pickDetails.Key);
                foreach (var pickDetail in pickDetails)
                {
                    // Container quantity follows the same override rule as sowing: the
                    // pickDetailsDic entry if present, else PICKED_QTY, which may stay null here.
                    var containerQty = pickDetailsDic != null && pickDetailsDic.ContainsKey(pickDetail.PICK_ID) ? pickDetailsDic[pickDetail.PICK_ID] : pickDetail.PICKED_QTY;
                    // The order line is matched on both line id and SKU, and First requires such a
                    // line to exist.
                    var shippingOrderDetail = shippingOrderDetails.First(n => n.LINE_ID == pickDetail.ORDER_LINE_ID && n.SKU_ID == pickDetail.SKU_ID);
                    // Each row gets a fresh LINE_ID from GetMaxLineId. Totals are quantity times
                    // the order line's unit volume or weight, with a missing unit counted as 0.
                    // For example, 4 units at volume 0.5 give 2.0, and a null quantity leaves the
                    // totals null.
                    var containerDetail = new shipping_container_detail
                    {
                        SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID,
                        LOT = pickDetail.LOT,
                        LINE_ID = GetMaxLineId(),
                        OWNER_ID = pickDetail.OWNER_ID,
                        SKU_ID = pickDetail.SKU_ID,
                        SKU_NAME = pickDetail.SKU_NAME,
                        SHIPPING_ORDER_ID = pickDetail.SHIPPING_ORDER_ID,
                        SCONTAINER_QTY = containerQty,
                        PICK_ID = pickDetail.PICK_ID,
                        EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,
                        WAVE_ID = shippingOrder.WAVE_ID,

                        TOTAL_VOLUME = containerQty * (shippingOrderDetail.VOLUME ?? 0),
                        TOTAL_GROSS_WGT = containerQty * (shippingOrderDetail.GROSS_WGT ?? 0),
                        TOTAL_NET_WGT = containerQty * (shippingOrderDetail.NET_WGT ?? 0),
                        SCONTAINER_DUDF1 = lackNum
                    };
                    // When detailIsReview is set, the reviewed quantity is filled with the
                    // container quantity up front.
                    if (detailIsReview)
                    {
                        containerDetail.REVIEW_QTY = containerDetail.SCONTAINER_QTY;
                    }
                    // Case dimensions are derived from the pick's PACK_ID using the one
                    // SkuPackService built for this call.
                    ComputeDimensionForCase(containerDetail, pickDetail.PACK_ID, skuPackService);
                    containerDetaildList.Add(containerDetail);
                }
            }
            return containerDetaildList;
        }
        #endregion

        /// <summary>
        /// 查询装箱单
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingContainerQueryDTO> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Resolves BaseDataServiceEx from _unity and maps the shipping_container rows matching
            // the search parameters to query DTOs.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<shipping_container, SCM.WMS7.DTO.Query.ShippingContainerQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 查询装箱明细
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingContainerDetailQueryDTO> SearchDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Same generic search as Search, over shipping_container_detail rows.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<shipping_container_detail, SCM.WMS7.DTO.Query.ShippingContainerDetailQueryDTO>(seachParameters);
        }
    }
}
