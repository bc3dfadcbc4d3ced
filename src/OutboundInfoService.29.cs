/*
 * Prepares shipping orders for saving and normalises their fields. SaveShippingOrder reads flags
 * from the operation string, then, for operations without "DTO", loads the stored copy of each
 * edited order: stored New orders are merged with the incoming values, and other stored orders
 * must pass CommonMethod.CheckIsEditData. The resulting list goes to the SaveShippingOrder
 * overload that takes a context. CopyOrderClearField resets an order's identifiers, totals, flags
 * and dates so it can be saved as a new copy. SetOrderTypes fills the shared _dicOrderTypes, which
 * OrderToConvertValue then reads, so it must run first; both skip their work when _isConvertValue
 * is true.
 */
using Microsoft.AspNetCore.Mvc;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 保存出库单
        /// </summary>
        /// <param name="operation">Add,Edit,Delete</param>
        /// <param name="objectList">出库单列表</param>
        /// <param name="isNullSet">合并时是否设置空值</param>
        /// <returns></returns>
        public List<object> SaveShippingOrder(string operation, List<object> objectList, bool isNullSet = true)
        {
            //获取context
            IWmsWorkContext context = UnityTool.GetUnityContainer();

            //保存前检查 将新增的单据和已编辑过的单据分离开
            var newObjectList = new List<object>();
            // Contains is case-sensitive and matches anywhere in the string, so "DTO" must appear
            // in upper case for the list to skip the per-order checks below.
            var isFromDTO = operation.Contains("DTO") ? true : false;    //来自远端DTO
            // Batch and edit apply only to DTO operations: an operation containing "BATCH" but not
            // "DTO" gives isBatch false.
            var isBatch = isFromDTO && (operation.Contains("BATCH"));   //批量修改
            var sign_string = "ISEDIT";
            var isEdit = isFromDTO && (operation.Contains(sign_string));   //编辑

            //检查修改选项中是否有修改标识
            if (objectList.Count > 0 && !isFromDTO)
            {
                // Items that are not ShippingOrderEditDTO match no branch and are not added to
                // newObjectList, so they never reach the save.
                foreach (var item in objectList)
                {
                    if (item is ShippingOrderEditDTO obj)
                    {
                        //如果为新建单据，返回到集合里面，如果为编辑单据，则判断当前单据状态
                        if (string.IsNullOrWhiteSpace(obj.ORDER_STATUS_SC) || obj.ORDER_STATUS_SC == OrderStatus.New.ToString())
                        {
                            // A blank or New status with an empty ID marks an unsaved order, which
                            // is passed on unchanged; a New order that already has an ID continues
                            // below to be merged with its stored copy.
                            if (string.IsNullOrEmpty(obj.SHIPPING_ORDER_ID))
                            {
                                newObjectList.Add(obj);
                                continue;
                            }
                        }
                        // A missing order is detected by an empty SHIPPING_ORDER_ID on the result
                        // rather than by a null check.
                        var oldObj = GetShippingOrder(obj.SHIPPING_ORDER_ID);

                        // Setting SYS-10016 is looked up per owner of the stored order; its value
                        // "Y" keeps the stored weight and volume totals.
                        var weght_set = CacheMethod.GetSetting("SYS-10016", oldObj.OWNER_ID, context);

                        //如果查询不到数据，或者数据状态为初始状态，则合并数据
                        if (string.IsNullOrEmpty(oldObj.SHIPPING_ORDER_ID) || oldObj.ORDER_STATUS_SC == OrderStatus.New.ToString())
                        {
                            // When the stored order is not found, it skips the merge and is added
                            // as it was returned, without the incoming values.
                            if (oldObj.ORDER_STATUS_SC == OrderStatus.New.ToString())
                            {
                                // Only an empty detail list is nulled; a list that has lines is
                                // kept for the merge.
                                if (oldObj.ShippingOrderDetailList != null && !oldObj.ShippingOrderDetailList.Any())
                                {
                                    oldObj.ShippingOrderDetailList = null;
                                }
                                // Copying the stored totals into the incoming order makes the
                                // merge write them back unchanged, so an edit cannot alter gross
                                // weight, net weight or volume.
                                if (weght_set != null && !string.IsNullOrEmpty(weght_set.VALUE) && weght_set.VALUE == "Y")
                                {
                                    obj.TOTAL_GROSS_WGT = oldObj.TOTAL_GROSS_WGT;
                                    obj.TOTAL_NET_WGT = oldObj.TOTAL_NET_WGT;
                                    obj.TOTAL_VOLUME = oldObj.TOTAL_VOLUME;
                                }

                                // Merges the incoming values into the stored order; isNullSet
                                // decides whether null incoming values are also applied.
                                oldObj.Extend(obj, isNullSet: isNullSet);
                            }
                            // The stored object, not the incoming DTO, is what gets saved, so
                            // fields the merge skipped keep their stored values.
                            newObjectList.Add(oldObj);
                        }
                        else if (oldObj.ORDER_STATUS_SC != OrderStatus.New.ToString())
                        {
                            // The totals are overwritten before the check, so CheckIsEditData
                            // compares the stored totals, not edited ones.
                            if (weght_set != null && !string.IsNullOrEmpty(weght_set.VALUE) && weght_set.VALUE == "Y")
                            {
                                obj.TOTAL_GROSS_WGT = oldObj.TOTAL_GROSS_WGT;
                                obj.TOTAL_NET_WGT = oldObj.TOTAL_NET_WGT;
                                obj.TOTAL_VOLUME = oldObj.TOTAL_VOLUME;
                            }
                            //判断是否已经处理过然后才返回单据处理，如果已经处理过则返回一个不能处理的提示
                            var CheckList = CommonMethod.CheckIsEditData(context, oldObj, obj, operation);
                            // The first order that fails the check ends the whole call with its
                            // messages, and no order in the list is saved, including ones already
                            // accepted.
                            if (CheckList.Count == 0)
                                newObjectList.Add(oldObj);
                            else
                                return CheckList;
                        }

                    }
                }
            }
            else
            {
                // Also covers an empty list: it is forwarded as is, and the overload receives no
                // items.
                newObjectList.AddRange(objectList);
            }

            // Passes the shared context and the parsed batch and edit flags; objOth and
            // sync_detail_result are left null.
            return this.SaveShippingOrder(operation, newObjectList, context, objOth: null, isBatch, isEdit, sync_detail_result: null, true);
        }


        /// <summary>
        /// 复制时清空某些字段
        /// </summary>
        /// <param name="ShippingOrderDTO"></param>
        public void CopyOrderClearField(ShippingOrderEditDTO ShippingOrderDTO)
        {
            //单据来源
            ShippingOrderDTO.ORDER_FROM_SC = "FromManual";

            //订货单状态
            ShippingOrderDTO.ORDER_STATUS_SC = CommonStatus.New.ToString();

            #region 所有关联数量字段置为0
            // Clears wave, waybill, external and downstream document links so the copy is not tied
            // to the source order's processing.
            ShippingOrderDTO.WAVE_ACTION_ID = string.Empty;

            //物流单号
            ShippingOrderDTO.WAYBILL_NO = string.Empty;

            //外部订单号
            ShippingOrderDTO.EXTERNAL_ORDER_ID = string.Empty;

            //二级外部订单号
            ShippingOrderDTO.EXTERNAL_ORDER_ID2 = string.Empty;

            //波次单号
            ShippingOrderDTO.WAVE_ID = string.Empty;

            //波次运行流水表的ID
            ShippingOrderDTO.WAVE_ACTION_ID = string.Empty;

            //出库单ID
            ShippingOrderDTO.OUTBOUND_ID = string.Empty;

            //分拣单ID
            ShippingOrderDTO.SO_ID = string.Empty;

            // Every quantity, amount, weight and volume total is zeroed so the copy starts with no
            // allocation, picking or shipping progress.
            ShippingOrderDTO.TOTAL_ALLOCATED_QTY = 0;
            ShippingOrderDTO.TOTAL_AMOUNT = 0;
            ShippingOrderDTO.TOTAL_CASE_QTY = 0;
            ShippingOrderDTO.TOTAL_GROSS_WGT = 0;
            ShippingOrderDTO.TOTAL_INVOICE_AMOUNT = 0;
            ShippingOrderDTO.TOTAL_NET_WGT = 0;
            ShippingOrderDTO.TOTAL_ORDER_QTY = 0;
            ShippingOrderDTO.TOTAL_ORIGINAL_QTY = 0;
            ShippingOrderDTO.TOTAL_PICKED_QTY = 0;
            ShippingOrderDTO.TOTAL_PREALLOCATED_QTY = 0;
            ShippingOrderDTO.TOTAL_REVIEWED_QTY = 0;
            ShippingOrderDTO.TOTAL_SHIPPED_QTY = 0;
            ShippingOrderDTO.TOTAL_STOCKUP_QTY = 0;
            ShippingOrderDTO.TOTAL_REP_QTY = 0;
            ShippingOrderDTO.TOTAL_REP_CONFIRM_QTY = 0;
            ShippingOrderDTO.TOTAL_VOLUME = 0;
            #endregion

            //波次标识
            ShippingOrderDTO.IS_WAVE = "N";

            //单据取消标识
            ShippingOrderDTO.IS_CANCEL = "N";

            //计费标识
            ShippingOrderDTO.IS_BILLING = "N";

            //出库发送EDI标识
            ShippingOrderDTO.IS_EDI_SYNC = "N";

            //调拨出库发送EDI标识
            ShippingOrderDTO.IS_EDI_SYNC_T = "N";

            //发票打印
            ShippingOrderDTO.IS_INVOICE_PRINT = "N";

            //单据打印
            ShippingOrderDTO.IS_PRINT = "N";

            //收据打印
            ShippingOrderDTO.IS_RECEIPT_PRINT = "N";

            //预配状态
            ShippingOrderDTO.PREALLOCATED_STATUS_SC = CommonStatus.New.ToString();

            //备货状态
            ShippingOrderDTO.STOCKUP_STATUS_SC = CommonStatus.New.ToString();

            //发货状态
            ShippingOrderDTO.SHIPPING_STATUS_SC = CommonStatus.New.ToString();

            //实际发货日期
            ShippingOrderDTO.ACTUAL_SHIP_DATE = null;

            //费用计算日期
            ShippingOrderDTO.EXPENSE_CHARGE_DATE = null;

            //订单关结日期
            ShippingOrderDTO.CLOSED_DATE = null;

            //创建日
            ShippingOrderDTO.CREATED_DATE = null;

            //订购经营日期
            ShippingOrderDTO.ORDER_DATE = DateTime.Now;

            //要求到达日期
            ShippingOrderDTO.REQUEST_ARRIVAL_DATE = null;

            //要求出货日期
            ShippingOrderDTO.REQUEST_SHIP_DATE = DateTime.MinValue;

            //封车标记
            ShippingOrderDTO.LOC_CONVERGE = null;
        }

        /// <summary>
        /// 获取单据信息并存放为缓存数据
        /// </summary>
        /// <param name="objectList"></param>
        private void SetOrderTypes(List<object> objectList)
        {
            // Fills _dicOrderTypes with the code rows that OrderToConvertValue uses to turn a code
            // or description into its SYS_CODE.
            List<ShippingOrderEditDTO> newObjectList = new List<ShippingOrderEditDTO>();
            // When _isConvertValue is set, the list is not built and _dicOrderTypes keeps its
            // previous contents.
            if (_isConvertValue) { return; }
            for (int i = 0; i < objectList.Count; i++)
            {
                newObjectList.Add(objectList[i] as ShippingOrderEditDTO);
            }
            // Distinct keeps the query's IN lists short when many orders share one type.
            var orderTypes = newObjectList.Select(n => n.ORDER_TYPE_SC).Distinct().ToList();
            // A row matches when the order type equals its code, its Chinese description or its
            // English description, so the lookup accepts any of the three forms.
            _dicOrderTypes = _repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && (orderTypes.Contains(n.SYS_CODE) || orderTypes.Contains(n.SYS_CODE_DESCR_CH) || orderTypes.Contains(n.SYS_CODE_DESCR_EN)), false).ToList();
        }

        /// <summary>
        /// 按照对应的code类型获取对应的code数据
        /// </summary>
        /// <param name="item"></param>
        private void OrderToConvertValue(ShippingOrderEditDTO item)
        {
            // Reads _dicOrderTypes, so SetOrderTypes must have run on the same orders first.
            if (!_isConvertValue)
            {
                // Code matches take priority over Chinese descriptions, which take priority over
                // English ones; for example, an order type holding the English description of a
                // row is replaced by that row's SYS_CODE.
                var obj = _dicOrderTypes.FirstOrDefault(n => n.SYS_CODE == item.ORDER_TYPE_SC) ?? _dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_CH == item.ORDER_TYPE_SC) ?? _dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_EN == item.ORDER_TYPE_SC);
                // When nothing matches, ORDER_TYPE_SC keeps its incoming value unchanged.
                if (obj != null)
                {
                    item.ORDER_TYPE_SC = obj.SYS_CODE;
                }
            }
        }
    }
}
