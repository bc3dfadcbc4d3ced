/*
 * Links an external order to a manually replenished shipping order, splits and updates shipping
 * order detail lines, and stores settings for allocation and wave generation. The linking method
 * validates both orders, checks that their detail keys and quantities match, copies line data onto
 * the replenishment order's shipped history, then closes the old order, all inside one explicit
 * database transaction. The first split overload turns a list of edited lines into new detail, UDF
 * and lot rows numbered after the order's highest line. The remaining members only assign values
 * that other parts of this partial class read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7.ServiceContract;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.WaveManager;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.OutboundWork;
using System.Data;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Base.Other;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.DTO.Mobile;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出货指令的服务抽象类的实现类
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Links the order found by external order number id (the old order) to shipping order
        /// currentId (the new order) and returns an empty string on success. A failure inside the
        /// transaction is rolled back and its message is returned, not thrown.
        /// </summary>
        public string ManualReplenishmentUpdate(string id, string currentId)
        {
            try
            {
                // These locals hide the class's _repo and _unitofWork members, which the split
                // methods below use directly.
                var _repo = Unity.Resolve<CrudRepositoryBase>();
                var _unitofWork = Unity.Resolve<UnitOfWork<scmwmsContext>>();
                var _outboundService = Unity.Resolve<OutboundInfoService>();
                var orderModels = _repo.GetByQuery<shipping_order>(s => s.EXTERNAL_ORDER_ID == id);
                // If several orders share the external number, only the first returned is used.
                if (!orderModels.Any())
                {
                    return (C.R($"根据外部订单号{id}未查询到订单，请检查！"));
                }
                var oldShippingOrderModel = orderModels.FirstOrDefault();
                #region 判断老订单

                if (oldShippingOrderModel.ORDER_STATUS_SC == OrderOptionStep.Cancelled || oldShippingOrderModel.ORDER_STATUS_SC == OrderOptionStep.Closed)
                {
                    return (C.R($"外部订单号{id}对应的订单{oldShippingOrderModel.SHIPPING_ORDER_ID}已关闭或者已取消,请检查!"));
                }

                #endregion

                #region 判断新订单
                var newShippingOrderModel = _repo.GetByID<shipping_order>(currentId);

                if (newShippingOrderModel == null)
                {
                    return (C.R($"当前订单{currentId}不存在,请检查!"));
                }

                if (newShippingOrderModel.ORDER_STATUS_SC == OrderOptionStep.Cancelled || newShippingOrderModel.ORDER_STATUS_SC == OrderOptionStep.Closed)
                {
                    return (C.R($"当前选中订单{currentId}已关闭或者已取消,请检查!"));
                }

                // The new order must be in one of the two listed status codes and must not yet
                // carry an external order number, so an order is linked at most once.
                if (newShippingOrderModel.ORDER_STATUS_SC.IsNotIn(60, 170))
                {
                    return (C.R($"当前选中订单{currentId}不为发货或已签收状态,请检查!"));
                }

                if (!string.IsNullOrEmpty(newShippingOrderModel.EXTERNAL_ORDER_ID))
                {
                    return (C.R($"当前选中订单{currentId}外部订单号必须为空,请检查!"));
                }
                #endregion
                // Lines of the old order are compared with the shipped history rows of the new
                // order, so the new order's shipped quantities must cover the old order's ordered
                // quantities.
                var oldOrderDetails = _repo.GetByQuery<v_shipping_detail_list>(s => s.SHIPPING_ORDER_ID == oldShippingOrderModel.SHIPPING_ORDER_ID);
                var oldShippingOrderDetailHistories = _repo.GetByQuery<shipping_detail_history>(s => s.SHIPPING_ORDER_ID == currentId);
                // The updates, the commit and the auto-close below all run before this transaction
                // is committed, and any exception rolls it back.
                var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                try
                {
                    // Rows are grouped by a key built from SKU_ID, EXTERNAL_LOT and LOT_ATTR01, so
                    // rows sharing all three values are compared as one.
                    var historyGrps = oldShippingOrderDetailHistories.GroupBy(p => CommonMethod.GenerateUniqueKey(p.SKU_ID, p.EXTERNAL_LOT, p.LOT_ATTR01))
                       .ToDictionary(k => k.Key, v => v.ToList());
                    var detailGrps = oldOrderDetails.GroupBy(p => CommonMethod.GenerateUniqueKey(p.SKU_ID, p.EXTERNAL_LOT, p.LOT_ATTR01))
                            .ToDictionary(k => k.Key, v => v.ToList());
                    // The two orders must have exactly the same set of keys; one extra or missing
                    // SKU/lot combination on either side stops the link.
                    if (historyGrps.Keys.Count != detailGrps.Keys.Count || (historyGrps.Keys.Any(p => !detailGrps.Keys.Contains(p))) || (detailGrps.Keys.Any(p => !historyGrps.Keys.Contains(p))))
                    {
                        throw new BusinessException(C.R($"订单[{oldShippingOrderModel.SHIPPING_ORDER_ID}]与[{currentId}]明细不一致，请检查!"));
                    }

                    foreach (var historyGrp in historyGrps)
                    {
                        // Example: history rows with shipped quantities 3 and 2 give 5, which must
                        // equal the summed ORDER_QTY of the old lines with the same key, so one
                        // old line of 5 passes and one of 4 fails.
                        var historyQty = historyGrp.Value.Sum(s => s.SHIPPED_QTY.Value);
                        var oldDetailGrp = oldOrderDetails.Where(p => CommonMethod.GenerateUniqueKey(p.SKU_ID, p.EXTERNAL_LOT, p.LOT_ATTR01) == historyGrp.Key).ToList();
                        if (oldDetailGrp == null || !oldDetailGrp.Any())
                        {
                            throw new BusinessException(C.R($"订单[{oldShippingOrderModel.SHIPPING_ORDER_ID}]与[{currentId}]未匹配到符合条件的明细，请检查!"));
                        }

                        var oldQty = oldDetailGrp.Sum(p => p.ORDER_QTY) ?? 0;
                        if (historyQty != oldQty)
                        {
                            throw new BusinessException(C.R($"订单[{oldShippingOrderModel.SHIPPING_ORDER_ID}]数量({Math.Round(oldQty, 2)})与[{currentId}]数量({Math.Round(historyQty, 2)})不匹配，请检查!"));
                        }
                        // This takes the first line of the current key group, so the history rows
                        // of each group receive that group's external line id and UDF values.
                        var model = oldDetailGrp.FirstOrDefault();
                        foreach (var historyModel in historyGrp.Value)
                        {
                            historyModel.SDH_UDF1 = model != null ? model.EXTERNAL_LINE_ID.ToString() : null;

                            historyModel.SDH_UDF2 = model?.SOD_UDF1;
                            historyModel.SDH_UDF3 = model?.SOD_UDF2;
                            historyModel.SDH_UDF4 = model?.SOD_UDF3;
                            // Each updated history row is marked with "Y".
                            historyModel.SDH_UDF5 = "Y";
                            _repo.Update<shipping_detail_history>(historyModel);
                        }
                    }

                    // The new order takes over the external order number, and the old order takes
                    // the new order's waybill number.
                    newShippingOrderModel.EXTERNAL_ORDER_ID = id;
                    oldShippingOrderModel.WAYBILL_NO = newShippingOrderModel.WAYBILL_NO;
                    AutoFillModelData(oldShippingOrderModel);
                    AutoFillModelData(newShippingOrderModel);
                    _repo.Update(newShippingOrderModel);
                    _repo.Update(oldShippingOrderModel);
                    // The unit of work is committed here, but the transaction stays open until the
                    // old order is closed.
                    _unitofWork.Commit(true);
                    // 自动关闭
                    var dataList = oldShippingOrderModel.SHIPPING_ORDER_ID
                                        .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                        .ToList().Select(s => new object[] { s }).ToList();

                    // 自动关闭已完结的出货指令
                    var autoCloseResult = ShippingOrderStatusUpdate(dataList, CommonStatus.Closed, Unity);
                    // Any error row from the close makes the whole link fail and roll back,
                    // reporting only the first error message.
                    if (autoCloseResult.Count > 0)
                    {
                        throw new BusinessException(C.R($"订单[{orderModels.FirstOrDefault().SHIPPING_ORDER_ID}]关闭报错,错误原因:{autoCloseResult.FirstOrDefault().ERROR_MSG}"));
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    try
                    {
                        // 回滚操作
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        // 回滚失败
                        LogEx.LogDebug(ex.Message);
                    }
                    return e.Message;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Splits the line identified by oldShippingOrderDetailEditDTO: every item with LINE_ID 0
        /// becomes a new detail line with matching UDF and lot rows, and any other item writes its
        /// values onto the loaded original line.
        /// </summary>
        public void SplitShippingOrderDetail(List<ShippingOrderDetailEditDTO> processData, ShippingOrderDetailEditDTO oldShippingOrderDetailEditDTO, bool useNew = false)
        {
            var loginUser = UserContext.GetLoginUser();

            // The detail, UDF and lot rows are all looked up by the same order id and line id
            // pair.
            shipping_order_detail shippingOrderDetail = _repo.GetByID<shipping_order_detail>(oldShippingOrderDetailEditDTO.SHIPPING_ORDER_ID, oldShippingOrderDetailEditDTO.LINE_ID);
            shipping_detail_udf shippingDetailUdf = _repo.GetByID<shipping_detail_udf>(oldShippingOrderDetailEditDTO.SHIPPING_ORDER_ID, oldShippingOrderDetailEditDTO.LINE_ID);
            shipping_detail_lot shippingDetailLot = _repo.GetByID<shipping_detail_lot>(oldShippingOrderDetailEditDTO.SHIPPING_ORDER_ID, oldShippingOrderDetailEditDTO.LINE_ID);

            //获取最大行号
            var maxLineId = _repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == oldShippingOrderDetailEditDTO.SHIPPING_ORDER_ID).Max(n => n.LINE_ID);
            try
            {
                var newOutList = new List<shipping_order_detail>();
                var newOutUdfList = new List<shipping_detail_udf>();
                var newOutLotList = new List<shipping_detail_lot>();

                DateTime now = DateTime.Now;

                foreach (var item in processData)
                {
                    // Items with a nonzero LINE_ID all write to this same loaded line, whatever
                    // line number they carry.
                    shipping_order_detail newOne = shippingOrderDetail;
                    if (item.LINE_ID == 0)
                    {
                        newOne = new shipping_order_detail();
                        var newUdfOne = new shipping_detail_udf();
                        var newLotOne = new shipping_detail_lot();
                        //深拷贝然后新增
                        if (useNew)
                        {
                            DTO.AutoMapper.Extend(newOne, item, "", false);
                            DTO.AutoMapper.Extend(newUdfOne, item, "", false);
                            DTO.AutoMapper.Extend(newLotOne, item, "", false);
                        }
                        else
                        {
                            DTO.AutoMapper.Extend(newOne, shippingOrderDetail, "", false);
                            DTO.AutoMapper.Extend(newUdfOne, shippingDetailUdf, "", false);
                            DTO.AutoMapper.Extend(newLotOne, shippingDetailLot, "", false);
                        }

                        maxLineId++;
                        newOne.LINE_ID = maxLineId;
                        newOne.ORIGINAL_QTY = item.ORIGINAL_QTY;
                        newOne.SKU_PROPERTY = item.SKU_PROPERTY;
                        newUdfOne.LINE_ID = maxLineId;
                        newLotOne.LINE_ID = maxLineId;
                        newLotOne.SKU_PROPERTY = item.SKU_PROPERTY;
                        AutoFillModelData(newUdfOne);
                        AutoFillModelData(newLotOne);
                        newOutList.Add(newOne);
                        newOutUdfList.Add(newUdfOne);
                        newOutLotList.Add(newLotOne);

                        //填充创建信息
                        newOne.CREATED_BY = loginUser.UserID;
                        newOne.CREATED_DATE = now;
                        newLotOne.CREATED_BY = loginUser.UserID;
                        newLotOne.CREATED_DATE = now;
                        newUdfOne.CREATED_BY = loginUser.UserID;
                        newUdfOne.CREATED_DATE = now;
                    }
                    else
                    {
                        // 填充更新信息
                        newOne.UPDATED_DATE = now;
                    }

                    //订单量
                    newOne.ORDER_QTY = item.ORDER_QTY;
                    newOne.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT.GetValueOrDefault();
                    newOne.TOTAL_NET_WGT = item.TOTAL_NET_WGT;
                    newOne.TOTAL_VOLUME = item.TOTAL_VOLUME;
                    newOne.TOTAL_AMOUNT = item.TOTAL_AMOUNT;
                    //接口拆单此处添加
                    newOne.ORIGINAL_QTY = item.ORIGINAL_QTY;

                    AutoFillModelData(newOne);
                }

                // Only the newly created rows are inserted; changes to the existing line are not
                // in these lists.
                _repo.BatchInsert(newOutList.ToArray());
                _repo.BatchInsert(newOutUdfList.ToArray());
                _repo.BatchInsert(newOutLotList.ToArray());

                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                // The base exception's message and the inner exception text are joined into one
                // BusinessException.
                throw new BusinessException(ex.GetBaseException().Message + ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// Copies five fields from the DTO into the UDF columns of the line identified by order id
        /// and line id, then commits.
        /// </summary>
        public void SplitShippingOrderDetail(SpiltOrderDeatilDTO spiltOrderDeatilDTO)
        {
            var loginUser = UserContext.GetLoginUser();
            var shippingDetailUdf = _repo.GetByID<shipping_detail_udf>(spiltOrderDeatilDTO.SHIPPING_ORDER_ID, spiltOrderDeatilDTO.LINE_ID);
            try
            {
                shippingDetailUdf.SOD_UDF11 = spiltOrderDeatilDTO.REMARK_PROJECT_FILE;
                shippingDetailUdf.SOD_UDF12 = spiltOrderDeatilDTO.NC_KEY;
                shippingDetailUdf.SOD_UDF17 = spiltOrderDeatilDTO.ORDER_TYPE_SC;
                shippingDetailUdf.SOD_UDF16 = spiltOrderDeatilDTO.FEE_DEPARTMENT;
                shippingDetailUdf.SOD_UDF14 = spiltOrderDeatilDTO.SHIPPING_ORDER_SOURCE_SC;
                // 最后统一提交数据库
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                throw new BusinessException(ex.GetBaseException().Message + ex.InnerException?.ToString());
            }
        }

        /// <summary>
        /// 分配预配策略Id
        /// <para>①为空时则按照现有逻辑分配预配策略，②不为空时则使用该字段的值分配预配策略 </para>
        /// </summary>
        public string AssignAllocateRuleId { get; set; } = null;
        /// <summary>
        /// 设定当前高周转出库波次生成需要的当前规则ID
        /// </summary>
        /// <param name="rotationRuleId">规则ID</param>
        public void SetRotationRuleId(string rotationRuleId)
        {
            // Stores the rule id in a field of this class for later wave generation.
            this.rotationRuleId = rotationRuleId;
        }
        /// <summary>
        /// 设置预配执行的额外处理过程
        /// </summary>
        /// <param name="process">处理内容</param>
        public void SetAdditionalProcess(OutboundAllocateAdditionalProcess process)
        {
            // Keeps the process in a field; a later call replaces the earlier one.
            additionalProcess = process;
        }
        /// <summary>
        /// 设置整件查找的处理过程
        /// </summary>
        /// <param name="shippingPickDetailSplitWholePackSplitProcess"></param>
        public void SetSplitWholePackSplitProcess(IShippingPickDetailSplitProcess shippingPickDetailSplitWholePackSplitProcess)
        {
            // Replaces the split process held by this instance.
            shippingPickDetailSplitProcess = shippingPickDetailSplitWholePackSplitProcess;
        }
    }
}
