/*
 * Splits shipping order detail lines into their BOM component lines, imports serial numbers for
 * shipping orders, and zeroes an order DTO's header totals. DisassemblyBom loads the order through
 * Init and fills the owner, SKU and pack caches. Inside one database transaction it then calls
 * GentrateSplitDetails for each requested line, removes the source lines with their lot and udf
 * rows, numbers the new lines and saves them through the outbound info service. A failure on one
 * line is recorded in the returned SyncResult list, and the loop moves on to the next line.
 * ImportShippingSerial runs a chain of checks that add entries to a shared log list, then fills
 * the entity data and saves it.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.RuleValidation;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Enumeration;
using SCM.Contract.Common.ExpressionBuilder;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.CustomizedProcessor;
using SCM.WMS7.Service.Fasten.Inbound;
using SCM.WMS7.Service.Fasten.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.RuleValidation;
using SCM.WMS7.Service.RuleValidation.Inbound;
using SCM.WMS7.Service.RuleValidation.InboundAllocation;
using SCM.WMS7.Service.RuleValidation.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        /// <summary>
        /// Builds one base DTO from the detail row and overlays the lot and udf rows that share its
        /// LINE_ID. For each component returned by CheckSplitDetail it clones the base and swaps in
        /// the component SKU, quantity and pack. The first component keeps the source LINE_ID and
        /// the rest get 0, which DisassemblyBom replaces later.
        /// </summary>
        private List<ShippingOrderDetailEditDTO> GentrateSplitDetails(shipping_order_detail item)
        {
            var newDetails = new List<ShippingOrderDetailEditDTO>();

            var baseNew = Mapper.Map<shipping_order_detail, ShippingOrderDetailEditDTO>(item);

            // First throws when no row matches this LINE_ID; inside DisassemblyBom that exception
            // is caught per line, so only this line is marked failed.
            Mapper.Map(DetailLots.First(f => f.LINE_ID == item.LINE_ID), baseNew);

            Mapper.Map(DetailUdfs.First(f => f.LINE_ID == item.LINE_ID), baseNew);

            var modifyDetails = CheckSplitDetail(item);

            var isFirst = true;
            foreach (var newD in modifyDetails)
            {
                // A fresh copy is made for each component so that they all start from the same
                // base values and none shares an object with another.
                var newDetail = Mapper.Map<ShippingOrderDetailEditDTO, ShippingOrderDetailEditDTO>(baseNew);

                // A LINE_ID of 0 marks a component line that still needs an ID.
                newDetail.LINE_ID = isFirst ? item.LINE_ID : 0;

                isFirst = false;

                newDetail.SKU_ID = newD.COMPONENT_SKU_ID;

                newDetail.SKU_NAME = newD.COMPONENT_SKU_NAME;

                // ORDER_QTY is still the source line's quantity here, copied from baseNew, so a
                // BOM_QTY of 3 on a source quantity of 5 gives 15.
                newDetail.ORDER_QTY = newD.BOM_QTY * newDetail.ORDER_QTY;

                // GetSku reads the cache that DisassemblyBom fills for every owner and SKU in
                // BomDetails before it splits any line.
                newDetail.PACK_ID = _cacheOwnerInfo.GetSku(newDetail.OWNER_ID, newDetail.SKU_ID).PACK_ID;

                // GetPack reads from the pack chosen by Init, so these two calls must stay in this
                // order for each component.
                _skuPackService.Init(newDetail.PACK_ID);

                var newPack = _skuPackService.GetPack("1");

                newDetail.UOM_ID = newPack.UOM_ID;

                newDetail.EA_UOM_ID = newDetail.UOM_ID;

                newDetail.PACK_QTY = newPack.PACK_QTY;

                newDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();

                // Cleared so that the new component lines do not carry the source line's external
                // line reference.
                newDetail.EXTERNAL_LINE_ID = null;

                newDetails.Add(newDetail);
            }

            return newDetails;
        }

        public List<SyncResult> DisassemblyBom(string id, List<decimal> lineIds)
        {
            Init(id);

            var syncResults = new List<SyncResult>();

            // When this setting's VALUE is "Y", a line may only be split if a BOM row for its SKU
            // has SPLIT_CONTORL containing "20".
            var settingForAllocateBySerial = CacheMethod.GetSetting("SYS-10180", null, _unity);

            // Owners, SKUs and pack IDs are loaded up front so that GetSku and the pack service
            // can resolve each component in GentrateSplitDetails.
            var skuGroup = BomDetails.GroupBy(f => f.OWNER_ID);

            _cacheOwnerInfo.AddOwners(skuGroup.Select(s => s.Key).ToArray());
            foreach (var owner in skuGroup)
            {
                _cacheOwnerInfo.AddSkus(owner.Key, owner.Select(s => s.SKU_ID).Distinct().ToArray());

                var packIds = _cacheOwnerInfo.GetSkus(owner.Key).Select(s => s.PACK_ID).Distinct().ToList();

                _skuPackService.Register2(packIds);
            }

            var so = new List<ShippingOrderDetailEditDTO>();

            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Only requested IDs that exist in Details are split and get a SyncResult.
                    var newDetails = Details.Where(f => lineIds.Contains(f.LINE_ID)).ToList();

                    if (newDetails.Count != lineIds.Count)
                    {
                        var tempLineids = newDetails.Select(s => s.LINE_ID).ToList();
                        lineIds.Where(w => !tempLineids.Contains(w)).ToList().ForEach((lId) =>
                        {
                        });
                    }

                    var deleteLineIds = new List<shipping_order_detail>();

                    foreach (var item in newDetails)
                    {
                        // A failure here adds an "N" result with the exception message, and the
                        // line stays off the delete list, so it remains on the order unchanged.
                        try
                        {
                            if (settingForAllocateBySerial != null && settingForAllocateBySerial.VALUE == "Y")
                            {
                                var detail = Boms.FindAll(d =>
                                        item.SKU_ID == d.SKU_ID
                                        && !string.IsNullOrEmpty(d.SPLIT_CONTORL)
                                        && d.SPLIT_CONTORL.Contains("20"));
                                if (detail == null || detail.Any() == false)
                                {
                                    throw new Exception(C.R("Outbound_001119"));
                                }
                            }
                            // The line is added to the delete list only after its component lines
                            // have been built without error.
                            var gDetail = GentrateSplitDetails(item);
                            so.AddRange(gDetail);
                            deleteLineIds.Add(item);
                            syncResults.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("Outbound_000482") /*拆分BOM成功（明细）*/, DATA_ID = _order.SHIPPING_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString() });
                        }
                        catch (Exception ex)
                        {
                            syncResults.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = _order.SHIPPING_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString() });
                        }
                    }

                    // This per-owner setting decides whether weight and volume totals are reduced
                    // along with quantity and amount.
                    var weightSetting = CacheMethod.GetSetting("SYS-10016", _order.OWNER_ID, _unity);

                    // Nothing is deleted or saved unless at least one line was split and produced
                    // component lines.
                    if (deleteLineIds.Any() && so.Any())
                    {
                        //更新汇总
                        _order.TOTAL_ORDER_QTY -= deleteLineIds.Sum(s => s.ORDER_QTY);

                        // Header totals are reduced by the sums taken over the removed source
                        // lines.
                        _order.TOTAL_ORIGINAL_QTY -= deleteLineIds.Sum(s => s.ORIGINAL_QTY);

                        _order.TOTAL_AMOUNT -= deleteLineIds.Sum(s => s.TOTAL_AMOUNT);

                        if (weightSetting != null && weightSetting.VALUE == "Y")
                        {
                            _order.TOTAL_GROSS_WGT -= deleteLineIds.Sum(s => s.TOTAL_GROSS_WGT);

                            _order.TOTAL_NET_WGT -= deleteLineIds.Sum(s => s.TOTAL_NET_WGT);

                            _order.TOTAL_VOLUME -= deleteLineIds.Sum(s => s.TOTAL_VOLUME);
                        }
                        var lineids = deleteLineIds.Select(s => s.LINE_ID).ToList();

                        // The source lines and their lot and udf rows are removed by order ID and
                        // line ID.
                        _crud.Delete<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == id && lineids.Contains(d.LINE_ID));
                        _crud.Delete<shipping_detail_lot>(d => d.SHIPPING_ORDER_ID == id && lineids.Contains(d.LINE_ID));
                        _crud.Delete<shipping_detail_udf>(d => d.SHIPPING_ORDER_ID == id && lineids.Contains(d.LINE_ID));

                        #region 更新明细行id,避免重复

                        _crud.Update(_order);

                        _unitofWork.Commit(true);

                        // New IDs start one above the highest LINE_ID in Details; if that maximum
                        // is 7, the zero-ID lines become 8, 9 and so on.
                        var maxLineId = Details.Max(m => m.LINE_ID) + 1;

                        #endregion 更新明细行id,避免重复

                        // When only some lines were split, the first components keep their
                        // original IDs and only the zero-ID lines are renumbered.
                        if (deleteLineIds.Count != Details.Count)
                        {
                            so.Where(w => w.LINE_ID == 0).ToList().ForEach((newDetail) =>
                            {
                                newDetail.LINE_ID = maxLineId++;
                            });
                        }
                        else  //全表拆分the Details will be 0
                        {
                            //因为明细增加唯一性字段，会导致行ID刷新，但唯一性又需要唯一
                            //如果拆分的明细等于明细总数，行ID不能重复再利用,因为那样可能会报重
                            //所以一开始得到相应行ID全部+10000（时间日期也行），既避免和原来行ID重复，又能避免唯一性重复
                            //如果原来的这行数据被删除了，那么最后保存的时候会被回收(MergeDataDetail)
                            // Component lines without an ID take IDs after the highest offset ID.
                            var nextLineId = 10000 + so.Max(m => m.LINE_ID) + 1;
                            // Example: component IDs {3, 0, 0} give nextLineId 10004, and the
                            // lines become 10003, 10004 and 10005, which are all distinct.
                            so.ForEach(newDetail =>
                            {
                                newDetail.LINE_ID = newDetail.LINE_ID == 0 ? nextLineId++ : 10000 + newDetail.LINE_ID;
                            });
                        }
                        // Saves the component lines against _order within the same unit of work; a
                        // non-empty return makes the code below throw, which rolls back the whole
                        // transaction.
                        var needHeadRefresh = _outboundInfoService.SaveShippingOrderDetail("", so.ToList<object>()
                            , _order
                            , _unity
                            , _unitofWork
                            , null
                            , null
                            , null
                            , null, true);

                        if (needHeadRefresh.Any())
                        {
                            // Each returned item is cast to ShippingOrderEditDTO, and their
                            // EXTERNAL_ORDER_IDs are joined with ";" into the error message.
                            var message = needHeadRefresh.Select(s => (s as ShippingOrderEditDTO).EXTERNAL_ORDER_ID).ToList();

                            throw new Exception(string.Format(C.R("Outbound_000484"), string.Join(";", message.ToArray())));
                        }

                        #region 参考添加明细 重新调整明细行ID

                        _unitofWork.Commit(true);

                        // SKU_COUNT is recounted from the database as the number of distinct
                        // SKU_IDs after the save, because the component lines can add SKUs.
                        _order.SKU_COUNT = _crud
                                    .GetQueryableByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID)
                                    .Select(s => s.SKU_ID).Distinct().Count();

                        _crud.Update(_order);

                        #endregion 参考添加明细 重新调整明细行ID

                        _unitofWork.Commit(true);

                        // The optional extra step receives the removed source rows and runs only
                        // when a split took place.
                        _disassemblyBomAdditionalProcess?.Exceute(deleteLineIds);
                    }
                    // The unit of work and the transaction are committed whether or not any line
                    // was split.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        // A failed rollback is only logged, so the exception that caused it is the
                        // one that is rethrown.
                        LogEx.LogDebug(exRollback.Message);
                    }
                    throw ex;
                }
            }

            return syncResults;
        }

        /// <summary>
        /// Each item is cast with as, so an item of any other type becomes a null entry. The order
        /// of the checks matters: the external order query feeds the existence check, the detail
        /// rows feed the status, line and count checks, and the history rows feed the existence and
        /// count checks.
        /// </summary>
        public List<object> ImportShippingSerial(List<object> data)
        {
            var dataList = new List<ImportShippingSerialDTO>();
            foreach (var d in data)
            {
                var mn = d as ImportShippingSerialDTO;
                dataList.Add(mn);
            }

            var import_log = new List<object>();

            try
            {
                ValidateImportSerialData(dataList, import_log);            //验证被导入的序列号

                CheckImportSerialRepeat(dataList, import_log);             //检查被导入的序列号是否有重复导入

                // Serial numbers are upper-cased before they are compared with history, set on
                // entities and saved.
                dataList.ForEach(n => n.SERIAL_NO = n.SERIAL_NO.ToUpper());

                var externalOrderIds = dataList.Select(x => x.EXTERNAL_ORDER_ID).Distinct().ToList();

                var externalOrders = _crud.GetByQuery<shipping_order>(x => externalOrderIds.Contains(x.EXTERNAL_ORDER_ID));

                CheckImportSerialExternalOrderIdExisted(dataList, externalOrders, import_log);  //检查导入数据中类外部号是否存在

                var shippingOrderIds = dataList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

                var shippingOrderDetails = _crud.GetByQuery<shipping_order_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));

                CheckImportSerialOrderStatus(dataList, shippingOrderDetails, import_log);  //检查单号是否经过验货是能分配序列号能导入序列号

                CheckImportSerialDataExistedOrderDetail(dataList, shippingOrderDetails, import_log); //检查导入数据中的货主、明细行、SKU、LOT是否存在于指定出库单据的明细行中

                var shipingSerialHistory = _crud.GetQueryableByQuery<shipping_serial_detail_history>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).ToList();

                CheckImportSerialExisted(dataList, shipingSerialHistory, import_log);   //检查序列号是否存在历史记录表中

                CheckImportSerialCount(dataList, shippingOrderDetails, shipingSerialHistory, import_log); //校验明细序列号不超过有效条数

                var pickDetails = _crud.GetByQuery<shipping_pick_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));

                SetImportShippingSerialData(dataList, externalOrders, shippingOrderDetails, shipingSerialHistory, pickDetails);    //设置数据库实体数据

                SaveImportShippingSerial(dataList);
            }
            catch (Exception ex)
            {
                // Any exception adds one log entry per input row, each holding the row and the
                // message, after any entries the checks already added.
                foreach (var d in dataList)
                {
                    import_log.Add(new List<object> { d, ex.Message });
                }
            }

            return import_log;
        }

        #region pub fun

        /// <summary>
        /// Sets the DTO's quantity, case, amount, weight and volume totals to zero.
        /// </summary>
        public void ResetShippingOrderTotalQTY(ShippingOrderEditDTO orderEditDTO)
        {
            orderEditDTO.TOTAL_ORDER_QTY = 0;
            orderEditDTO.TOTAL_ORIGINAL_QTY = 0;
            orderEditDTO.TOTAL_CASE_QTY = 0;
            orderEditDTO.TOTAL_AMOUNT = 0;
            orderEditDTO.TOTAL_GROSS_WGT = 0;
            orderEditDTO.TOTAL_GROSS_WGT = 0;
            orderEditDTO.TOTAL_NET_WGT = 0;
            orderEditDTO.TOTAL_VOLUME = 0;
        }

        #endregion pub fun

    }
}
