/*
 * Builds per-line pick summaries for a shipping order, decodes scanned quantity codes, and posts
 * shipments by SKU. GetPickInfoGroupByOrderLineId loads the order's detail lines, pick-list view
 * rows, BOM main-component rows and serial history once. It then works out a sowing quantity for
 * each line, consuming serial pack quantities in memory when the SKU is serial-tracked.
 * ShippedBySku first stores _orderId, _order and _isAllZero, because IsNoCheckSerial and
 * UpdateWaveInfo read those fields later. It then checks quantities, spreads the requested
 * quantity across pick rows and runs ShippingProcessor per order line inside one database
 * transaction, returning a JSON result string.
 */
using Quantum.FrameWorkCore.Constant;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Sony海关拣货
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 业务逻辑

        /// <summary>
        /// 根据发货单获取拣货信息
        /// </summary>
        /// <param name="shippingOrderId">发货单ID</param>
        /// <param name="skuId">sku</param>
        /// <param name="skuProperty">sku特性</param>
        /// <returns></returns>
        public List<SonyPickQuery> GetPickInfoGroupByOrderLineId(string shippingOrderId, string skuId, string skuProperty)
        {
            // Marks serial rows whose pack quantity is used up; the PACK_QTY > -1 filter below
            // then skips them for later lines.
            var negtiveOne = -1;
            var resultList = new List<SonyPickQuery>();
            var shippingInfo = _repo.GetByID<shipping_order>(shippingOrderId);
            string ownerID = shippingInfo.SKU_OWNER_ID;
            // Only the order id is always filtered; SKU and property conditions are appended only
            // when non-empty, so empty arguments return every detail line of the order.
            var detailExpression = new DefaultLambdaExpression<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            if (!string.IsNullOrEmpty(skuId))
            {
                detailExpression.Append("SKU_ID", skuId);
            }
            if (!string.IsNullOrEmpty(skuProperty))
            {
                detailExpression.Append("SKU_PROPERTY", skuProperty);
            }
            var detailList = _repo.GetQueryableByQuery(detailExpression.GetExpression()).ToList();
            // Loads the rules for the distinct SKUs of these lines into the owner cache before the
            // loop reads them one by one through GetSkuRule.
            _unity.Resolve<CacheOwnerInfo>().AddSkuRules(ownerID, detailList.Select(n => n.SKU_ID).Distinct().ToArray());
            var pickList = _repo.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            // LOT_ATTR01 of the pick rows is used as a BOM parent SKU id; bomss keeps only the
            // owner's rows flagged as main component for those parents.
            var bomNames = pickList.Select(n => n.LOT_ATTR01).Distinct().ToList();
            var bomss = _repo.GetByQuery<bom_detail>(n => n.OWNER_ID == ownerID && bomNames.Contains(n.SKU_ID) && n.IS_MAIN_CONPONENT == "Y");
            // Read with AsNoTracking and loaded once, so the PACK_QTY changes made below act as a
            // running in-memory tally shared by all detail lines and are not written back.
            var serialDetails = _unitofWork.DataContext.shipping_serial_detail_history.AsNoTracking().Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList();
            var soStatusProcessor = new Common.SysCodeSetting(Common.SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
            var sysCodeProp = CommonMethod.GetConvertAttrCodeDictionary("SkuProperty", _unity);
            foreach (var detail in detailList.ToList())
            {
                SonyPickQuery sonyPickQuery = new SonyPickQuery();
                sonyPickQuery.SHIPPING_ORDER_ID = shippingInfo.SHIPPING_ORDER_ID;
                sonyPickQuery.EXTERNAL_ORDER_ID = shippingInfo.EXTERNAL_ORDER_ID;
                // Null quantities on the detail become 0 here.
                sonyPickQuery.ALLOCATED_QTY = detail.ALLOCATED_QTY.GetValueOrDefault();
                sonyPickQuery.PICKED_QTY = detail.PICKED_QTY.GetValueOrDefault();
                sonyPickQuery.ORDER_QTY = detail.ORDER_QTY.GetValueOrDefault();
                sonyPickQuery.SKU_ID = detail.SKU_ID;
                sonyPickQuery.SKU_NAME = detail.SKU_NAME;
                sonyPickQuery.ORDER_LINE_ID = detail.LINE_ID;
                sonyPickQuery.SKU_PROPERTY = detail.SKU_PROPERTY;
                sonyPickQuery.ORDER_STATUS_SC = detail.ORDER_STATUS_SC;
                sonyPickQuery.ORDER_STATUS_DESCR = soStatusProcessor.GetDetailName(detail.ORDER_STATUS_SC.ToString());
                // Falls back to the raw property code when the SkuProperty dictionary has no
                // description for it.
                sonyPickQuery.SKU_PROPERTY_DESCR = sysCodeProp.ContainsKey(detail.SKU_PROPERTY) ? sysCodeProp[detail.SKU_PROPERTY] : detail.SKU_PROPERTY;
                var skuRule = _unity.Resolve<CacheOwnerInfo>().GetSkuRule(ownerID, detail.SKU_ID);
                var pickWithCurrentDetail = pickList.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).ToList();
                decimal sowingQty = 0;
                decimal pickQty = 0;
                // Without a rule or without serial tracking, the sowing quantity is the sum of
                // PICK_UDF2 over the line's pick rows; a value that fails to parse adds 0, since
                // TryParse sets the output to 0.
                if (skuRule == null || "Y" != skuRule.IS_SERIAL)
                {
                    foreach (var pick in pickWithCurrentDetail)
                    {
                        decimal.TryParse(pick.PICK_UDF2, out pickQty);
                        sowingQty += pickQty;
                    }
                }
                else //处理子件序列号
                {
                    foreach (var pick in pickWithCurrentDetail)
                    {
                        pickQty = 0;
                        // Serial consumption applies when the pick row has no BOM lot, or when
                        // this line's SKU is a main component of any loaded BOM; otherwise
                        // PICK_UDF2 is used as in the non-serial case.
                        if (string.IsNullOrEmpty(pick.LOT_ATTR01) || (bomss.Any(n => n.COMPONENT_SKU_ID == detail.SKU_ID)))
                        {
                            decimal componentCount = pick.PICKED_QTY; //当前批次组装BOM的数量
                            // Only unconsumed serial rows of the same SKU and property, largest
                            // pack first.
                            foreach (var serialInfo in serialDetails.Where(n => n.SKU_ID == detail.SKU_ID && n.SKU_PROPERTY == detail.SKU_PROPERTY && n.PACK_QTY > negtiveOne).OrderByDescending(n => n.PACK_QTY).ToList())
                            {
                                if (componentCount == 0)
                                {
                                    break;
                                }
                                // A null or zero pack size counts as one unit.
                                decimal packQty = serialInfo.PACK_QTY == 0 || serialInfo.PACK_QTY == null ? 1 : (decimal)serialInfo.PACK_QTY;
                                // Example: picked 5 against packs 3 and 3. The first pack is used
                                // whole (count 2, pickQty 3, pack set to -1). The second is larger
                                // than 2, so pickQty becomes 5 and the pack keeps 1.
                                if (componentCount >= packQty)
                                {
                                    componentCount = CommonMethod.GetDecReduce(componentCount, packQty);
                                    serialInfo.PACK_QTY = negtiveOne;
                                    pickQty += packQty;
                                }
                                else
                                {
                                    pickQty += componentCount;
                                    serialInfo.PACK_QTY = CommonMethod.GetDecReduce(packQty, componentCount);
                                    // A pack drained exactly to zero is also marked as consumed.
                                    if (serialInfo.PACK_QTY == 0)
                                    {
                                        serialInfo.PACK_QTY = negtiveOne;
                                    }
                                    componentCount = 0;
                                }
                            }
                        }
                        else
                        {
                            decimal.TryParse(pick.PICK_UDF2, out pickQty);
                        }
                        // In the serial branch pickQty is reset for each pick line, so it holds
                        // only this pick line's quantity, which is added to sowingQty.
                        sowingQty += pickQty;
                    }
                }
                // Caps the reported sowing quantity at the picked quantity, for example 7 sown
                // against 5 picked reports 5; with 0, SOWING_QTY keeps its default.
                if (sowingQty > 0)
                {
                    sonyPickQuery.SOWING_QTY = sowingQty > sonyPickQuery.PICKED_QTY ? sonyPickQuery.PICKED_QTY : sowingQty;
                }
                resultList.Add(sonyPickQuery);
            }
            return resultList;
        }

        /// <summary>
        /// 出库扫描出库数量(以S开头的编码)
        /// </summary>
        /// <param name="airframeCode"></param>
        /// <returns></returns>
        private int GetShippedQtyByAirframeCode(string airframeCode)
        {
            // Delegates directly to ScanShippedQtyAnalysis.
            return ScanShippedQtyAnalysis(airframeCode);
        }

        /// <summary>
        /// 出库扫描出库数量(以S开头，不超过12位的编码)
        /// </summary>
        /// <param name="scanShippedQtyStr"></param>
        /// <returns></returns>
        public int ScanShippedQtyAnalysis(string scanShippedQtyStr)
        {
            int scanShippedQty = 0;
            // A plain positive integer is returned as is, for example "12" gives 12. Zero,
            // negative or non-numeric input goes on to the S-code decoding.
            int.TryParse(scanShippedQtyStr, out scanShippedQty);
            if (scanShippedQty > 0)
            {
                return scanShippedQty;
            }
            //按代表数量位数大小截取对应位数并转为十进制数
            if (scanShippedQtyStr.Length > 12) throw new BusinessException($"扫描字符串{scanShippedQtyStr}，位数必须小于等于12位".R());
            //判断第1位是否为S
            if (scanShippedQtyStr.Substring(0, 1) != "S") throw new BusinessException($"扫描字符串{scanShippedQtyStr}，第1位必须是S".R());
            //判断第2位是否为1-9或A-Z
            int ascii = scanShippedQtyStr.Substring(1, 1).ToCharArray().First();
            // The second character is accepted when it is '0' to '9' or 'A' to 'Z'.
            if (ascii < '0' || ascii > 'Z' || (ascii > '9' && ascii < 'A')) throw new BusinessException($"扫描字符串{scanShippedQtyStr}，第2位必须是1-9或A-Z".R());
            string groupStr = scanShippedQtyStr.Substring(2, 1);
            int groupNum = 0;
            try
            {
                // Convert.ToInt32 throws for a non-digit third character; the catch turns that
                // into the business message.
                groupNum = Convert.ToInt32(groupStr);
            }
            catch (Exception)
            {
                throw new BusinessException($"扫描字符串{scanShippedQtyStr}，第3位必须是数值".R());
            }
            // The second character gives the tens: a digit d gives d*10, and a letter gives 100
            // plus 10 per letter after 'A'. So "S25" gives 25 and "SB4" gives 110 + 4 = 114;
            // characters after the third are ignored.
            int numBase = 0;
            if (ascii >= '0' && ascii <= '9')
            {
                numBase = (ascii - '0') * 10;
            }
            else
            {
                numBase = 100 + (ascii - 'A') * 10;
            }
            scanShippedQty = numBase + groupNum;
            return scanShippedQty;
        }

        /// <summary>
        /// sony发货过账方法 (支持多条子件)
        /// </summary>
        /// <param name="orderId">orderID 没有则为null</param>
        /// <param name="skuid">产品ID</param>
        /// <param name="skulot">产品批次属性</param>
        /// <param name="qty">发货数量</param>
        /// <param name="serialList">扫描序列号列表</param>
        /// <param name="externalid">外部单号  没有则为null</param>
        /// <returns></returns>
        public string ShippedBySku(string orderId, string skuid, LotAttributeDTO skulot, string qty, List<string> serialList = null, bool IsAllZero = false, string externalid = "", string OverTimeReason = "")
        {
            // Stores the call's arguments in fields shared with the helper methods below.
            _orderId = orderId;
            _isAllZero = IsAllZero;
            // When only an external id is given, the first matching internal id is used, and the
            // local variable is updated so the later queries filter by it.
            if (string.IsNullOrEmpty(orderId) && !string.IsNullOrEmpty(externalid))
            {
                _orderId = _outboundInfoService.GetIdByExtID(_unity, externalid).FirstOrDefault();
                orderId = _orderId;
            }

            #region 基础信息

            var order = _repo.GetByID<shipping_order>(_orderId);
            _order = order;
            CheckOrderExist();
            CheckRequestShipDate();
            var predicate = new DefaultLambdaExpression<v_shipping_pick_list>(d => d.SHIPPING_ORDER_ID == orderId);
            predicate.Append(d => d.SKU_ID == skuid);
            // Only pick rows that still carry a picked quantity can be shipped.
            predicate.Append(d => d.PICKED_QTY > 0);
            if (skulot != null && !string.IsNullOrEmpty(skulot.SKU_PROPERTY))
            {
                predicate.Append(d => d.SKU_PROPERTY == skulot.SKU_PROPERTY);
            }
            //过滤已取消和已完成的订单明细
            List<int> noStatusList = new List<int>() { DTO.Enum.CommonStatus.Cancelled, DTO.Enum.CommonStatus.Closed };
            // Cancelled and Closed detail statuses are excluded before the rows are loaded.
            var pickList = _repo.GetQueryableByQuery(predicate.GetExpression()).Where(n => !noStatusList.Contains(n.ORDER_STATUS_SC)).ToList();
            UserLisenceMethod.UserLisenceFilter("PK", pickList, _whModel, null, null, null);
            // The empty check comes after the licence filter, so if that filter removes every row
            // the call is rejected as having no data.
            if (pickList.Count == 0)
            {
                throw new BusinessException("无数据可操作");
            }
            decimal needQty = 0;
            // An unparseable qty becomes 0. No pick row is then allocated, but the transaction
            // below still runs and commits with nothing to process.
            decimal.TryParse(qty, out needQty);
            if (pickList.Sum(n => n.PICKED_QTY) < needQty)
            {
                throw new BusinessException($"订单{_orderId},货品{skuid},发货数量{needQty.ToString("F2")}不能大于可发货数量{pickList.Sum(n => n.PICKED_QTY).ToString("F2")}".R());
            }
            var serialDetailList = new List<shipping_serial_detail_history>(); //序列号扫描List集合
            string ownerId = order.OWNER_ID;
            var skuRule = _repo.Get<sku_rule>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuid);
            bool isNotNeedCheckSerial = IsNoCheckSerial();
            // Serial checks run only for serial SKUs on orders that IsNoCheckSerial does not
            // exempt. The New serial rows of this order and SKU, narrowed to the scanned serials
            // if any, must cover the quantity; packs of 10 and null count as 11, so shipping 12 is
            // rejected.
            if (!isNotNeedCheckSerial && skuRule != null && "Y" == skuRule.IS_SERIAL)
            {
                var predicateForSN = new DefaultLambdaExpression<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == orderId
                && n.SHIPPING_SERIAL_STATUS == DTO.Enum.ShippingOrderSerialStatus.New);
                predicateForSN.Append(d => d.SKU_ID == skuid);
                if (serialList != null && serialList.Any())
                {
                    predicateForSN.Contains("SERIAL_NO", serialList);
                }
                serialDetailList = _repo.GetQueryableByQuery(predicateForSN.GetExpression()).ToList();
                var totalSerialQty = serialDetailList.Sum(n => n.PACK_QTY == 0 || n.PACK_QTY == null ? 1 : n.PACK_QTY).GetValueOrDefault();
                if (needQty > totalSerialQty)
                {
                    throw new BusinessException(("发货数量" + needQty.ToString("F0") + "不能大于已扫描序列号数量" + totalSerialQty.ToString("F0")).R());
                }
            }
            #endregion 基础信息

            #region 读取信息

            List<shipping_pick_detail> processList = new List<shipping_pick_detail>();
            if (needQty > 0)
            {
                // Spreads needQty over the pick rows in list order. With rows of 4, 4 and 4 and a
                // need of 6, the first is taken whole, the second is cut to 2 on its mapped copy,
                // and the loop stops.
                foreach (var pickInfo in pickList)
                {
                    shipping_pick_detail newPick = CommonMethod.MapData<v_shipping_pick_list, shipping_pick_detail>(pickInfo, new shipping_pick_detail(), null, "", false, false, true, false);
                    if (needQty > 0)
                    {
                        decimal pickQty = CommonMethod.GetDecValue(pickInfo.PICKED_QTY);
                        if (needQty >= pickQty)
                        {
                            needQty = CommonMethod.GetDecReduce(needQty, pickQty);
                            processList.Add(newPick);
                        }
                        else
                        {
                            newPick.PICKED_QTY = needQty;
                            needQty = 0;
                            processList.Add(newPick);
                        }
                        if (needQty == 0)
                        {
                            break;
                        }
                    }
                }
            }
            #endregion 读取信息

            try
            {
                //执行数据变更
                var processor = _unity.Resolve<ShippingSerialService>();
                var transactionProcessor = _unity.Resolve<ShippingProcessor>();

                // Opens a transaction on the data context. The unit of work is committed first and
                // the transaction second; any failure inside rolls both back through the catch.
                var context = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // Each order line is executed separately, with its key passed to
                    // SetProcessData as a decimal line id.
                    var processGroup = processList.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(p => p.Key, p => p.ToList());
                    foreach (var shippingProcess in processGroup)
                    {
                        transactionProcessor.SetProcessData(orderId, (decimal)shippingProcess.Key, true, true);
                        transactionProcessor.Exceute(shippingProcess.Value);
                        //返修品主件编码上传OA更新，序列号出库更新
                        if (!isNotNeedCheckSerial && skuRule != null && "Y" == skuRule.IS_SERIAL)
                        {
                            // After each line's execution, its Histoies are matched against the
                            // same serialDetailList loaded above.
                            processor.SaveShippingSerialDetail(transactionProcessor.Histoies, serialDetailList);
                        }
                    }
                    UpdateOverTimeReason(OverTimeReason);
                    _unitofWork.Commit(true);
                    context.Commit();
                }
                catch (Exception ex)
                {
                    // Failures inside the transaction return a SyncResult JSON with IS_OK "N". The
                    // outer catch instead covers failures in resolving the processors, starting
                    // the transaction or rolling back, and returns a WebApiResult shape.
                    context.Rollback();
                    return new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    }.JsonSerializer();
                }
             
            }
            catch (Exception ex)
            {
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = "订单执行失败,失败信息:".R() + ex.Message,
                }
                .JsonSerializer();
            }


            // Reached only after a successful commit, since both failure paths return early.
            UpdateWaveInfo();
            var orderStatusMapping = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);
            // Detail lines are re-read after the commit, so QTY and DETAIL_STATUS reflect the
            // posted shipment; DETAIL_STATUS lists each status once, in ascending order.
            var detailsList = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID.Equals(orderId));
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
                ID = orderId,
                STATUS = order.ORDER_STATUS_SC.ToString(),
                DETAIL_STATUS = detailsList.Select(s => s.ORDER_STATUS_SC).Distinct().OrderBy(o => o).Select(s => s.ToString()).ToList(),
                CHN_STATUS = orderStatusMapping != null ? orderStatusMapping[order.ORDER_STATUS_SC.ToString()] : order.ORDER_STATUS_SC.ToString(),
                QTY = detailsList.Sum(n => n.SHIPPED_QTY).ToString(),
                NEXT_LOC = ""
            }.JsonSerializer();
        }

        /// <summary>
        /// 更新波次信息
        /// </summary>
        private void UpdateWaveInfo()
        {
            // Wave status is refreshed only for orders assigned to a wave.
            if (!string.IsNullOrWhiteSpace(_order.WAVE_ID))
            {
                _outboundCommonMethod.AsyncUpdateWaveStatus(_order.WAVE_ID, _whModel);
            }
        }

        /// <summary>
        /// 更新原因编码
        /// </summary>
        /// <param name="OverTimeReason"></param>
        private void UpdateOverTimeReason(string OverTimeReason)
        {
            //判断时间是否已经超过了对应节点时间
            if (IsShippedOverTime())
            {
                // Runs inside the shipping transaction before the commit, so the wave REMARK
                // update is committed or rolled back together with the shipment.
                UpdateWaveUdfFields(Wave.WAVE_ID, new DTO.Api.UDFSettingDTO()
                {
                    REMARK = OverTimeReason
                });
            }
        }


        /// <summary>
        /// MCS2.0--sony--系统全包材表条码更新-产品感应编号-关闭对应发货单 ，增加异常发货单
        /// 
        /// 1.异常发货单增加逻辑：
        ///MCS2.0--sony--系统增加字段：80101. 异常发货单（SO_UDF23）,val_code=IS_FULLCHANGE_ORDER
        ///if  WMS.出库单.运输方式 =  80101.包材&运输方式不置空
        ///then  WMS.出库单.是否异常发货单=True else False
        ///
        /// 2.以下逻辑，对于异常发货单，都视为同发货单逻辑
        /// a.全包表校验取消
        /// b.不需要在JavaMis查询OA更新对应单据数据（/ShippedBySku、/ConfirmShipped）
        /// c.不需要扫描序列号,收货单扫描秤仓库，执行设备校验（ScaleService）
        /// d.不需要传输包材关闭标记（SonyService）
        /// e.上游传入包材状态触发发货单并完成出库
        /// </summary>
        /// <returns></returns>
        private bool IsNoCheckSerial()
        {
            //2020-12-18 增加全秤仓库，同样不校验序列号
            return (!string.IsNullOrWhiteSpace(_order.shipping_udf.SO_UDF23) && "Y" == _order.shipping_udf.SO_UDF23) || _isAllZero;
        }

        #endregion 业务逻辑
    }
}
