/*
 * Reads and saves outbound shipping orders for a warehouse service. The read methods resolve
 * per-table repositories from the Unity container and map several rows that share an order id (and
 * a line id) onto one DTO with WmsAutoMapper. Later mappings overwrite earlier properties of the
 * same name. Two list queries build SQL by appending quoted IN filters to a base statement.
 * SaveShippingOrder sorts each incoming edit DTO into an insert, a wholesale merge into a New
 * order, or a checked edit, then passes the list to the shared save overload; CopyOrderInfo builds
 * a fresh New order from an existing one and saves it through that same overload.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Exceptions.WmsException;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using SCM.Service.Common.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.AllocateRule;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Lottable;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Remove;
using SCM.WMS7.DTO.StuffingPlan;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MessagePush;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;


namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库任务接口实现
    /// </summary>
    public partial class OutboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 获取出货通知单明细
        /// </summary>
        /// <param name="shippingorderid">出货通知单号</param>
        /// <param name="lineid">行号</param>
        /// <returns>出货通知单明细</returns>
        public ShippingOrderDetailEditDTO1 GetShippingOrderDetail(string shippingorderid, decimal lineid)
        {
            // The detail, lot and UDF rows share the composite key (order id, line id) and are
            // mapped onto one result in that order, so a later map overwrites any same-named
            // property set earlier. A missing row leaves its fields at their defaults, so an
            // unknown key returns an empty DTO rather than null.
            var unitOfWork = UnityTool.GetUnityContainer();
            var crudShippingOrderDetail = unitOfWork.Resolve<CrudRepository<shipping_order_detail>>();
            var crudShippingDetailLot = unitOfWork.Resolve<CrudRepository<shipping_detail_lot>>();
            var crudShippingDetailUdf = unitOfWork.Resolve<CrudRepository<shipping_detail_udf>>();

            var result = new ShippingOrderDetailEditDTO1();
            var shippingOrderDetail = crudShippingOrderDetail.GetByID(shippingorderid, lineid);
            if (shippingOrderDetail != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrderDetail, result);
            }
            var shippingDetailLot = crudShippingDetailLot.GetByID(shippingorderid, lineid);
            if (shippingDetailLot != null)
            {
                WmsAutoMapper.Mapper.Map(shippingDetailLot, result);
            }
            var shippingDetailUdf = crudShippingDetailUdf.GetByID(shippingorderid, lineid);
            if (shippingDetailUdf != null)
            {
                WmsAutoMapper.Mapper.Map(shippingDetailUdf, result);
            }
            return result;
        }

        /// <summary>
        /// 获取出货通知单明细
        /// </summary>
        /// <param name="shippingorderid">出货通知单号</param>
        /// <param name="lineid">行号</param>
        /// <returns>出货通知单明细</returns>
        public ShippingOrderDetailEditDTO GetShippingOrderDetailEditDTO(string shippingorderid, decimal lineid)
        {
            // Uses the same layered detail, lot and UDF lookup as GetShippingOrderDetail but fills
            // ShippingOrderDetailEditDTO; change both together if the source tables change.
            var unitOfWork = UnityTool.GetUnityContainer();
            var crudShippingOrderDetail = unitOfWork.Resolve<CrudRepository<shipping_order_detail>>();
            var crudShippingDetailLot = unitOfWork.Resolve<CrudRepository<shipping_detail_lot>>();
            var crudShippingDetailUdf = unitOfWork.Resolve<CrudRepository<shipping_detail_udf>>();

            var result = new ShippingOrderDetailEditDTO();
            var shippingOrderDetail = crudShippingOrderDetail.GetByID(shippingorderid, lineid);
            if (shippingOrderDetail != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrderDetail, result);
            }
            var shippingDetailLot = crudShippingDetailLot.GetByID(shippingorderid, lineid);
            if (shippingDetailLot != null)
            {
                WmsAutoMapper.Mapper.Map(shippingDetailLot, result);
            }
            var shippingDetailUdf = crudShippingDetailUdf.GetByID(shippingorderid, lineid);
            if (shippingDetailUdf != null)
            {
                WmsAutoMapper.Mapper.Map(shippingDetailUdf, result);
            }
            return result;
        }

        /// <summary>
        /// 获取指定发运单
        /// </summary>
        /// <param name="shippingorderid">发运单</param>
        /// <returns>发运单信息</returns>
        public ShippingOrderPickEditDTO GetShippingOrderPick(string shippingorderid)
        {
            // The header and trade-partner rows are both keyed by the order id alone; either may
            // be absent and the DTO is still returned, possibly empty.
            var unitOfWork = UnityTool.GetUnityContainer();
            var crudShippingOrder = unitOfWork.Resolve<CrudRepository<shipping_order>>();
            var crudShippingTradePartner = unitOfWork.Resolve<CrudRepository<shipping_trade_partner>>();
            var result = new ShippingOrderPickEditDTO();
            var shippingOrder = crudShippingOrder.GetByID(shippingorderid);
            if (shippingOrder != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrder, result);
            }
            var shippingTradePartner = crudShippingTradePartner.GetByID(shippingorderid);
            if (shippingTradePartner != null)
            {
                WmsAutoMapper.Mapper.Map(shippingTradePartner, result);
            }

            return result;
        }

        /// <summary>
        /// 获取指定发运单
        /// </summary>
        /// <param name="shippingorderid">发运单</param>
        /// <returns>发运单信息</returns>
        public ShippingOrderShippedEditDTO GetShippingOrderShipping(string shippingorderid)
        {
            var container = UnityTool.GetUnityContainer();
            var crudShippingOrder = container.Resolve<CrudRepository<shipping_order>>();
            var crudShippingTradePartner = container.Resolve<CrudRepository<shipping_trade_partner>>();
            var result = new ShippingOrderShippedEditDTO();
            var shippingOrder = crudShippingOrder.GetByID(shippingorderid);
            if (shippingOrder != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrder, result);
            }
            var shippingTradePartner = crudShippingTradePartner.GetByID(shippingorderid);
            if (shippingTradePartner != null)
            {
                WmsAutoMapper.Mapper.Map(shippingTradePartner, result);
            }

            // Sign totals are summed only when the order status is PartShipped or later in
            // OrderStatus ordering; earlier statuses skip the history query and report zero. Only
            // history rows with SIGN_STATUS above Open count, e.g. SIGN_QTY 2, 3 and 5 give 10; no
            // matching rows give 0.
            if (result.ORDER_STATUS_SC >= OrderStatus.PartShipped)
            {
                var crudShippingDetailHis = container.Resolve<CrudRepository<shipping_detail_history>>();
                result.TOTAL_SIGN_QTY = crudShippingDetailHis.GetByQuery(x => x.SHIPPING_ORDER_ID == shippingorderid && x.SIGN_STATUS > OrderSignStatus.Open).Sum(x => x.SIGN_QTY);
            }
            else
            {
                result.TOTAL_SIGN_QTY = 0;
            }

            return result;
        }

        /// <summary>
        /// 获取指定客户单据操作类型设置
        /// </summary>
        /// <param name="ownerid">客户ID</param>
        /// <returns></returns>
        public List<OwnerOPSettingQueryDTO> GetOpTypeSetting(string ownerid)
        {
            var container = UnityTool.GetUnityContainer();
            var crud = container.Resolve<CrudRepository<OwnerOPSettingQueryDTO>>();
            var uowScm = container.Resolve<UnitOfWork<scmwmsContext>>();

            // The owner id goes through ReplaceSQLInject before string.Format puts it into the
            // OrderType SQL picked for the current database context.
            ownerid = StringUtil.ReplaceSQLInject(ownerid);
            string strSql = string.Format(Common.DBSql.GetSqlByDB(uowScm.DataContext, SqlBusType.OrderType), ownerid);
            var data = crud.SqlQuery(strSql);
            // Descriptions come from the ShippingOrderType system code dictionary; a type code
            // with no entry keeps whatever ORDER_TYPE_DESCR the query returned.
            var dicdata = CommonMethod.GetSysCodeDictonary("ShippingOrderType", container);
            foreach (var item in data)
            {
                if (dicdata.ContainsKey(item.ORDER_TYPE_SC))
                {
                    item.ORDER_TYPE_DESCR = dicdata[item.ORDER_TYPE_SC];
                }
            }
            return data;
        }

        /// <summary>
        /// 获得待执行状态订单进行集货，按照指定条件进行筛选
        /// </summary>
        /// <param name="seachParameters">搜索参数</param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrderQueryDTOList(SearchParameters seachParameters)
        {
            // All filtering and paging is left to IShippingService.Search; nothing else is applied
            // here.
            IShippingService iShippingService = UnityTool.GetUnityContainer().Resolve<IShippingService>();

            return iShippingService.Search(seachParameters);
        }

        /// <summary>
        /// 待装柜区域货主待出货订单信息
        /// </summary>
        /// <param name="ORDER_TYPE_SC">订单类型列表，逗号分割</param>
        /// <param name="ORDER_AREA_ID">订单货主,逗号分割</param>
        /// <returns></returns>
        public List<WaitStockOrderDTO> GetWaitStockShippingOrderQueryDTOList(string ORDER_TYPE_SC, string ORDER_AREA_ID)
        {
            //基础SQL
            string commSql = VALVATRASql.GetWaitOrdersSql;

            var container = UnityTool.GetUnityContainer();
            var crud = container.Resolve<CrudRepositoryBase>();

            // The lists start empty, so a null or empty argument adds no filter and the base
            // statement runs unchanged.
            List<string> typeList = new List<string>();
            List<string> areaList = new List<string>();

            //存在需要添加的数据
            if (!string.IsNullOrEmpty(ORDER_TYPE_SC))
            {
                // RemoveEmptyEntries drops blank items, e.g. "A,,B," gives ["A","B"]; a string of
                // only commas gives an empty list, and the Count checks below then add no filter.
                typeList = ORDER_TYPE_SC.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            if (!string.IsNullOrEmpty(ORDER_AREA_ID))
            {
                areaList = ORDER_AREA_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            }


            if (!string.IsNullOrEmpty(ORDER_TYPE_SC) && typeList.Count > 0)
            {
                // Each value goes through ReplaceSQLInject and is wrapped in single quotes, so
                // "A,B" appends AND shipping_order.ORDER_TYPE_SC in ('A','B').
                commSql += $" AND shipping_order.ORDER_TYPE_SC in ('{string.Join("','", typeList.Select(x => StringUtil.ReplaceSQLInject(x)))}')";
            }
            if (!string.IsNullOrEmpty(ORDER_AREA_ID) && areaList.Count > 0)
            {
                // Area ids filter on shipping_udf.SO_UDF11, so the base statement must expose that
                // table under this name.
                commSql += $" AND shipping_udf.SO_UDF11 IN ('{string.Join("','", areaList.Select(x => StringUtil.ReplaceSQLInject(x)))}')";
            }

            return crud.SqlQuery<WaitStockOrderDTO>(commSql);
        }

        /// <summary>
        /// 待装柜区域指定仓库已集货订单信息
        /// </summary>
        /// <param name="ZoneIds">仓库ID</param>
        /// <returns></returns>
        public List<StorageAreaAndStockedDTO> GetStockedShippingOrderQueryDTOList(List<string> ZoneIds)
        {
            var unitOfWork = UnityTool.GetUnityContainer();
            var crud = unitOfWork.Resolve<CrudRepositoryBase>();

            string commSql = VALVATRASql.WaitstockedCompleteSql;
            if (ZoneIds != null && ZoneIds.Count > 0)
            {
                // Null zone ids are not passed to ReplaceSQLInject; string.Join writes them as
                // empty text, so they become ''. A null or empty ZoneIds list leaves the statement
                // unfiltered.
                commSql += $" AND location.ZONE_ID IN ('{string.Join("','", ZoneIds.Select(x => x == null ? x : StringUtil.ReplaceSQLInject(x)).ToArray())}') ";
            }
            return crud.SqlQuery<StorageAreaAndStockedDTO>(commSql);
        }

        /// <summary>
        /// 出货通知单附表单数据操作
        /// </summary>
        /// <param name="operation">操作类型</param>
        /// <param name="objectList">出库通知单数据集合</param>
        /// <param name="isNullSet">是否需要对NULL值得属性进行赋值，false-不需要；true-需要</param>
        /// <returns>返回null值正常，若返回list<object>表示错误</object></returns>
        public List<object> SaveShippingOrder(string operation, List<object> objectList, bool isNullSet = true)
        {
            var container = UnityTool.GetUnityContainer();
            var tmpSaveList = new List<object>();
            // The operation text carries flags: "DTO" marks an API call, and BATCH or ISEDIT count
            // only together with it. For example, "DTO_BATCH" sets isBatch, while "BATCH" alone
            // sets nothing.
            bool isApiMethod = operation.Contains("DTO");
            bool isBatch = isApiMethod && operation.Contains("BATCH");
            bool isEdit = isApiMethod && operation.Contains("ISEDIT");
            // Only non-API calls with items get the per-order merge. API calls and empty lists are
            // passed through unchanged. In the merge branch, objects that are not
            // ShippingOrderEditDTO are never added, so they are dropped.
            if (objectList.Count > 0 && !isApiMethod)
            {
                foreach (object tmp in objectList)
                {
                    var tmpShippingOrderEdit = tmp as ShippingOrderEditDTO;
                    if (tmpShippingOrderEdit != null)
                    {
                        // A DTO with a blank or New status and no order id is a plain insert and
                        // skips loading the stored order.
                        if (string.IsNullOrWhiteSpace(tmpShippingOrderEdit.ORDER_STATUS_SC) || tmpShippingOrderEdit.ORDER_STATUS_SC == OrderStatus.New.ToString())
                        {
                            //没有订单号或新建状态需要直接新增
                            if (string.IsNullOrEmpty(tmpShippingOrderEdit.SHIPPING_ORDER_ID))
                            {
                                tmpSaveList.Add(tmpShippingOrderEdit);
                                continue;
                            }
                        }

                        // Otherwise the stored order is loaded by id. The owner's SYS-10016
                        // setting decides whether the stored weight and volume totals replace the
                        // incoming ones.
                        var tmpUpdateShippingOrderEdit = GetShippingOrder(tmpShippingOrderEdit.SHIPPING_ORDER_ID);
                        var set = CacheMethod.GetSetting("SYS-10016", tmpUpdateShippingOrderEdit.OWNER_ID, container);
                        // This branch runs when the stored order was not found (empty id) or is
                        // still New; any other stored status goes to the checked-edit path below.
                        if (string.IsNullOrEmpty(tmpUpdateShippingOrderEdit.SHIPPING_ORDER_ID) || tmpUpdateShippingOrderEdit.ORDER_STATUS_SC == OrderStatus.New.ToString())
                        {
                            //只有新建的情况才执行更新操作，否则先检查前端是否需要更新，是的情况才做更新操作
                            if (tmpUpdateShippingOrderEdit.ORDER_STATUS_SC == OrderStatus.New.ToString())
                            {
                                // An empty stored detail list is set to null before the merge, so
                                // it is treated the same as having no list.
                                if (tmpUpdateShippingOrderEdit.ShippingOrderDetailList != null && !tmpUpdateShippingOrderEdit.ShippingOrderDetailList.Any())
                                {
                                    tmpUpdateShippingOrderEdit.ShippingOrderDetailList = null;
                                }

                                // With SYS-10016 set to "Y", the incoming totals are first
                                // overwritten with the stored totals, so the stored values survive
                                // the Extend merge that follows.
                                if (set != null && !string.IsNullOrEmpty(set.VALUE) && set.VALUE == "Y")
                                {
                                    tmpShippingOrderEdit.TOTAL_GROSS_WGT = tmpUpdateShippingOrderEdit.TOTAL_GROSS_WGT;
                                    tmpShippingOrderEdit.TOTAL_NET_WGT = tmpUpdateShippingOrderEdit.TOTAL_NET_WGT;
                                    tmpShippingOrderEdit.TOTAL_VOLUME = tmpUpdateShippingOrderEdit.TOTAL_VOLUME;
                                }
                                //如果出库单是NEW状态，则客户前端传过来多少的DTO信息则以该份内容为准
                                tmpUpdateShippingOrderEdit.Extend(tmpShippingOrderEdit, null, isNullSet);
                            }
                            //更新操作
                            tmpSaveList.Add(tmpUpdateShippingOrderEdit);
                        }
                        else
                        {
                            // Orders past New get the same total override, then CheckIsEditData
                            // compares the stored and incoming DTOs for this operation. Any error
                            // list is returned at once, so nothing in the call is saved, including
                            // orders already queued.
                            if (set != null && !string.IsNullOrEmpty(set.VALUE) && set.VALUE == "Y")
                            {
                                tmpShippingOrderEdit.TOTAL_GROSS_WGT = tmpUpdateShippingOrderEdit.TOTAL_GROSS_WGT;
                                tmpShippingOrderEdit.TOTAL_NET_WGT = tmpUpdateShippingOrderEdit.TOTAL_NET_WGT;
                                tmpShippingOrderEdit.TOTAL_VOLUME = tmpUpdateShippingOrderEdit.TOTAL_VOLUME;

                            }

                            var errorList = CommonMethod.CheckIsEditData(container, tmpUpdateShippingOrderEdit, tmpShippingOrderEdit, operation);
                            if (errorList.Count == 0)
                            {
                                tmpSaveList.Add(tmpUpdateShippingOrderEdit);
                            }
                            else
                            {
                                return errorList;
                            }
                        }
                    }
                }
            }
            else
            {
                tmpSaveList.AddRange(objectList);
            }

            // Every queued order is saved in one call, with the batch and edit flags taken from
            // the operation text.
            return SaveShippingOrder(operation, tmpSaveList, container, null, isBatch, isEdit, null, true);
        }

        /// <summary>
        /// 复制出库单功能
        /// </summary>
        /// <param name="id">出库通知单号</param>
        /// <param name="newId">新生成单号</param>
        /// <returns></returns>
        public string CopyOrderInfo(string id, ref string newId)
        {
            string errorCode = string.Empty;
            var tmpObjects = new List<object>();

            var container = UnityTool.GetUnityContainer();
            var crudOrder = container.Resolve<CrudRepository<shipping_order>>();
            var crudOwner = container.Resolve<CrudRepository<owner>>();
            var crudOrderDetail = container.Resolve<CrudRepository<shipping_order_detail>>();
            var crudOrderDetailLot = container.Resolve<CrudRepository<shipping_detail_lot>>();
            var crudOrderDetailUdf = container.Resolve<CrudRepository<shipping_detail_udf>>();
            var outboundCommonMethod = container.Resolve<OutboundCommonMethod>();

            var result = new ShippingOrderEditDTO();
            // The header and its trade-partner, transport and UDF navigation rows are mapped onto
            // one edit DTO, which becomes the body of the copy.
            var entity = crudOrder.GetByID(id);
            WmsAutoMapper.Mapper.Map(entity, result);
            WmsAutoMapper.Mapper.Map(entity.shipping_trade_partner, result);
            WmsAutoMapper.Mapper.Map(entity.shipping_transport, result);
            WmsAutoMapper.Mapper.Map(entity.shipping_udf, result);
            var resultDetailList = new List<ShippingOrderDetailEditDTO>();
            var detailList = crudOrderDetail.GetByQuery(q => q.SHIPPING_ORDER_ID == id);
            var owner = crudOwner.GetByID(entity.OWNER_ID);
            ShippingOrderDetailEditDTO resultDetail = null;
            foreach (var detail in detailList)
            {
                resultDetail = new ShippingOrderDetailEditDTO();
                WmsAutoMapper.Mapper.Map(detail, resultDetail);
                // All progress quantities are zeroed and both statuses reset to New, so the copy
                // starts with nothing allocated, picked or shipped.
                resultDetail.ALLOCATED_QTY = 0;
                resultDetail.PREALLOCATED_QTY = 0;
                resultDetail.PICKED_QTY = 0;
                resultDetail.REVIEWED_QTY = 0;
                resultDetail.SHIPPED_QTY = 0;
                resultDetail.STOCKUP_QTY = 0;
                resultDetail.REP_QTY = 0;
                resultDetail.REP_CONFIRM_QTY = 0;
                resultDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();
                resultDetail.STOCKUP_STATUS_SC = OrderStockupStatus.New.ToString();
                // ORDER_QTY is divided by the line's pack quantity, e.g. a stored 24 with PACK_QTY
                // 12 becomes 2.
                resultDetail.ORDER_QTY = resultDetail.ORDER_QTY / CommonMethod.GetDecValue(resultDetail.PACK_QTY);
                // The lot and UDF rows for the same line are then mapped onto the line,
                // overwriting any same-named fields.
                var lot = crudOrderDetailLot.GetByID(id, detail.LINE_ID);
                WmsAutoMapper.Mapper.Map(lot, resultDetail);
                var udf = crudOrderDetailUdf.GetByID(id, detail.LINE_ID);
                WmsAutoMapper.Mapper.Map(udf, resultDetail);
                resultDetailList.Add(resultDetail);
            }

            result.ShippingOrderDetailList = resultDetailList;
            // The new id is the owner's SO_ALPHA_PREFIX (empty if no owner row is found) plus the
            // next SHIPPING_ORDER number. It is written to newId before the save, so the caller
            // gets it even when the save fails.
            result.SHIPPING_ORDER_ID = $"{(owner != null ? owner.SO_ALPHA_PREFIX : "")}" + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", null);
            newId = result.SHIPPING_ORDER_ID;
            // Fields that must not carry over are cleared, and their default values set, only
            // after the id is assigned.
            CopyOrderClearField(result);
            CommonMethod.SetDefaultValueForNoCopy(result);
            tmpObjects.Add(result);
            // The copy is saved with an empty operation and no batch or edit flags. Each returned
            // error entry is a list whose second element is appended to errorCode.
            var addResult = SaveShippingOrder("", tmpObjects, container, null, false, false, null, true);
            if (addResult != null && addResult.Count > 0)
            {
                foreach (List<object> addResult_tmp in addResult)
                {
                    errorCode += addResult_tmp[1]?.ToString();
                }
            }

            // Only when no error text was collected does it call ShippingOrderOperationNew for the
            // source order, passing the new id after the "{1}" text.
            if (string.IsNullOrEmpty(errorCode))
            {
                ShippingOrderOperationNew(id, "Outbound_000112", "{1}" + newId, "OutboundInfoService_000003", "SHIPPING_ORDER");
            }

            return errorCode;
        }
    }
}
