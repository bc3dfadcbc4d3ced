/*
 * Handles a serial-tracked outbound flow for one external order and SKU: reversing a shipment,
 * binding received stock to an existing shipping order as new lines, and changing a line's ordered
 * quantity. Each entry point finds its rows by the external order id, the SKU and an external
 * receipt id that is tried both as given and with its last character dropped. Shipment reversal
 * runs in this order: serial rollback, line rollback, pick and allocation release, then wave
 * status refresh. Work is saved through the shared _unitofWork, and the quantity edit also wraps
 * its SQL in an explicit database transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.Log;
using MySql.Data.MySqlClient;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// Reverses shipping for the single detail line that matches the DTO; with no serial
        /// numbers the whole line is cancelled, otherwise only the listed serials.
        /// </summary>
        private void CancelSerialShipping(SonySIHSerialShippingDTO data)
        {
            string soId = data.EXTERNAL_RECEIPT_ID;
            // The receipt id must be non-empty, because Substring(0, Length - 1) needs a length of
            // at least 1; e.g. "ABC1" also matches rows stored as "ABC".
            string soId2 = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);
            var datas = _repo.GetByQuery<v_shipping_detail_list>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID && q.SKU_ID == data.SKU_ID).ToList();
            datas = datas.Where(q => q.SOD_UDF1 == soId || q.SOD_UDF1 == soId2).ToList();
            // Exactly one detail row must match: zero rows or several rows both raise the same
            // error.
            if (datas == null || !datas.Any() || datas.Count > 1)
            {
                throw new BusinessException(C.R("未查询到符合条件的订单明细"));
            }

            var detailData = datas.First();
            // _allZero is a shared field that is read right after this call, so the call must come
            // first.
            SetIsAllZero(detailData.SKU_OWNER_ID, data.SKU_ID, data.SERIAL_NOS);  //检验序列号是否是全0
            if (_allZero)
            {
                throw new BusinessException("全0序列号不能取消");
            }

            // If SOD_UDF25 does not parse, jj stays 0 and the check passes; e.g. SOD_UDF25 "5"
            // with SHIPPED_QTY 3 throws, meaning shipping is still running.
            decimal.TryParse(detailData.SOD_UDF25, out decimal jj);
            if (jj > detailData.SHIPPED_QTY)
            {
                throw new BusinessException(C.R("发货中，请稍后在执行..."));
            }

            //反向上架（发货）
            var orderId = detailData.SHIPPING_ORDER_ID;
            var ownerId = detailData.OWNER_ID;
            var seriProcessor = _unity.Resolve<ShippingSerialService>();
            // The serial processor must be bound to the order, owner and SKU before
            // CancelSerialShipped is called on it.
            seriProcessor.SetProcessData(orderId, ownerId, detailData.SKU_ID);


            // This query is not run yet; each branch below adds its own filter before it is
            // materialised.
            var allSeriDetailhist = _repo.GetQueryableByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == orderId && q.ORDER_LINE_ID == detailData.LINE_ID && q.SKU_ID == data.SKU_ID);
            List<shipping_serial_detail_history> serSerDetailhists = null;

            // Collects the history records from every rollback step; CancelAllocatePick later uses
            // them to find the picks to release.
            var histoies = new List<shipping_detail_history>();
            // An empty or null serial list means the whole line is cancelled: all of its serial
            // history is removed and the line's shipment is undone.
            if (data.SERIAL_NOS == null || !data.SERIAL_NOS.Any())
            {
                serSerDetailhists = allSeriDetailhist.ToList();

                if (serSerDetailhists.Any())
                {
                    histoies.AddRange(seriProcessor.CancelSerialShipped(serSerDetailhists));

                    //还原序列号
                    serSerDetailhists.ForEach(s =>
                    {
                        _repo.Delete(s);
                    });
                }

                var shipProcessor = _unity.Resolve<ShippingProcessor>();
                ShippingOrderOptions option = new ShippingOrderOptions { IsNotReloadDetail = true };
                // datas holds exactly one row at this point, so this grouping always yields a
                // single (order, line) group.
                var groupDtailset = datas.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.LINE_ID }).ToList();
                foreach (var detailset in groupDtailset)
                { 
                    // Options are set again before each SetProcessData; the wave is not updated
                    // here because it is refreshed once at the end.
                    shipProcessor.IgnoreStatus();
                    shipProcessor.SetOptions(option);
                    shipProcessor.UpdateWave = false;
                    shipProcessor.SetProcessData(detailset.Key.SHIPPING_ORDER_ID, detailset.Key.LINE_ID, true, true);

                    if (shipProcessor.Detail == null)
                    {
                        throw new BusinessException(C.R("数据不存在或已删除"));
                    }

                    shipProcessor.CancelAll();
                    histoies.AddRange(shipProcessor.Histoies);
                }
            }
            else
            {
                // Only the listed serials are reversed, and every one of them must have shipping
                // history on this line.
                serSerDetailhists = allSeriDetailhist.Where(w => data.SERIAL_NOS.Contains(w.SERIAL_NO)).ToList();
                if (!serSerDetailhists.Any())
                {
                    throw new BusinessException(C.R("未查询到对应的发货序列号信息"));
                }

                // Duplicates or unknown serials make the counts differ; e.g. three scanned serials
                // with only two found in history throws.
                if (serSerDetailhists.Count != data.SERIAL_NOS.Count)
                {
                    throw new BusinessException(C.R("扫描序列号与当前已发序列号数量不一致"));
                }

                histoies.AddRange(seriProcessor.CancelSerialShipped(serSerDetailhists));

                //进行序列号记录删除
                serSerDetailhists.ForEach(s =>
                {
                    _repo.Delete(s);
                });
                // Saves the serial deletions; CancelAllocatePick commits again before it releases
                // picks.
                _unitofWork.Commit();
            }

            //删除短拣数据
            this.CancelAllocatePick(detailData, histoies);

            //更新波次
            try
            {
                OutboundCommonMethod outboundCommon = _unity.Resolve<OutboundCommonMethod>(); //实例化出库公共方法
                if (!string.IsNullOrEmpty(detailData.WAVE_ID)) //出库如果不为空 则更新波次 不传业务类型  出库公用的 不传即可默认 真实出库
                {
                    // The wave is refreshed only after the shipment and picks are reversed, so the
                    // wave status reflects the reopened line.
                    outboundCommon.UpdateWaveStatus("", detailData.WAVE_ID, _whModel, _unity, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 删除短拣数据: the picks of this order whose shipment was just reversed are un-picked and
        /// their allocation released (after the reversal is saved), so the line is open again.
        /// </summary>
        private void CancelAllocatePick(v_shipping_detail_list detailData, List<shipping_detail_history> histoies)
        {
            // Pending deletions and history rows are saved first, so the pick service works on the
            // reversed state.
            _unitofWork.Commit();
            // Only picks of this shipping order are released; e.g. history pick ids P1, P1 and P2
            // give [P1, P2].
            var pickIds = histoies.Where(h => h.SHIPPING_ORDER_ID == detailData.SHIPPING_ORDER_ID && !string.IsNullOrEmpty(h.PICK_ID))
                .Select(h => h.PICK_ID).Distinct().ToList();
            if (!pickIds.Any())
            {
                return;
            }
            var pickService = _unity.Resolve<ShippingPickService>();
            var results = pickService.CancelPick(pickIds);
            results.AddRange(pickService.CancelAllocate(pickIds));
            // Pick and allocation results are checked together, and the distinct error messages
            // are joined with commas into a single exception.
            if (results.Any(n => n.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(",", results.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct()));
            }
        }

        /// <summary>
        /// Binds received stock for the receipt id to an existing shipping order by appending one
        /// new detail line per lot and SKU, after checking that the stock exists, is not already
        /// bound and that every SKU is known for the order's owner.
        /// </summary>
        public void AddOrderDetail(SonySIHSerialShippingDTO data)
        {
            CheckSerialShippingData(data);

            string soId = data.EXTERNAL_RECEIPT_ID;
            string soId2 = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);
            // Only stock with a positive quantity counts, so an SO that is fully shipped or not
            // yet received fails here.
            var invDatas = _repo.GetByQuery<vinventory>(q => q.INV_QTY > 0 && (q.LOT_ATTR01 == soId || q.LOT_ATTR01 == soId2));
            if (invDatas == null || !invDatas.Any())
            {
                throw new BusinessException(string.Format("SO {0} 还未收货或已出库，不能绑定", data.EXTERNAL_RECEIPT_ID));
            }

            //检查SO是否已绑定过VL
            var dsude = _repo.GetByQuery<shipping_detail_udf>(q => q.SOD_UDF1 == soId || q.SOD_UDF1 == soId2);
            // Any existing detail whose SOD_UDF1 matches either form of the receipt id means the
            // SO is already bound.
            if (dsude.Any())
            {
                throw new BusinessException(string.Format("SO {0} 已绑定VL单据，不能再次绑定", data.EXTERNAL_RECEIPT_ID));
            }

            var orderdata = _repo.Get<shipping_order>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID);
            if (orderdata == null)
            {
                throw new BusinessException(string.Format("VL {0} 不存在，请先创建", data.EXTERNAL_ORDER_ID));
            }

            var skuIds = invDatas.Select(s => s.SKU_ID).Distinct().ToList();
            var skuDatas = _repo.GetByQuery<sku>(q => q.OWNER_ID == orderdata.OWNER_ID && skuIds.Contains(q.SKU_ID));
            var nowSkuIds = skuDatas.Select(s => s.SKU_ID).ToList();
            // Every inventory SKU must exist for the order's owner; e.g. stock SKUs [A, B] with
            // only A found reports B.
            if (nowSkuIds.Count != skuIds.Count) //检查当前SO绑定的sku是否都存在
            {
                throw new BusinessException(string.Format("货品：{0}，在当前系统不存在", string.Join(",", skuIds.Where(s => !nowSkuIds.Contains(s)).ToArray())));
            }

            var packIds = invDatas.Select(s => s.PACK_ID).Distinct().ToList();
            var packDatas = _repo.GetByQuery<pack_detail>(q => packIds.Contains(q.PACK_ID) && q.PACK_LEVEL == "1");

            var oldorderdetails = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderdata.SHIPPING_ORDER_ID);

            var receiptIds = invDatas.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptUdfDetails = _repo.GetByQuery<receipt_detail_udf>(q => receiptIds.Contains(q.RECEIPT_ID));

            var lineId = oldorderdetails.Any() ? (oldorderdetails.Max(m => m.LINE_ID) + 1) : 1;
            // dtos is lazy and lineId++ runs only when it is enumerated, so it must be enumerated
            // just once (the ToList below); each further pass would shift the ids.
            var dtos = invDatas.GroupBy(g => new { g.LOT_ATTR01, g.SKU_ID })
                .Select(s =>
                {
                    // ORDER_QTY is the group's summed stock. LOTNUM and UDF5 to UDF7 come from the
                    // receipt detail row of the group's first stock record. The order unit is the
                    // pack level with the group's smallest UOM_RANK, and ranks 1, 2 and 3 must all
                    // exist, or First throws.
                    return new ShippingOrderDetailEditDTO
                    {
                        SHIPPING_ORDER_ID = orderdata.SHIPPING_ORDER_ID,
                        OWNER_ID = orderdata.OWNER_ID,
                        LINE_ID = lineId++, //正式生产明细id
                        SKU_ID = s.Key.SKU_ID,
                        SKU_NAME = skuDatas.First(f => f.SKU_ID == s.Key.SKU_ID).SKU_NAME,
                        ORDER_QTY = s.Sum(a => a.INV_QTY),
                        LOTNUM = receiptUdfDetails.First(f => invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_ID == f.RECEIPT_ID && invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_LINE_ID == f.LINE_ID).REFERENCE_DETAIL_ID,//根据SO对应的receiptudf 找到收货单号 取得RECEIPT_ID 然后向下取得RECEIPT_LINE_ID
                        PACK_ID = s.First().PACK_ID,
                        PACK_UOM_RATE = packDatas.First(q => q.PACK_ID == s.First().PACK_ID && q.UOM_RANK == s.Min(m => m.UOM_RANK)).UOM_RATE,
                        ORDER_UOM = packDatas.First(q => q.PACK_ID == s.First().PACK_ID && q.UOM_RANK == s.Min(m => m.UOM_RANK)).UOM_ID,
                        PACK_UOM1 = packDatas.First(q => q.PACK_ID == s.First().PACK_ID && q.UOM_RANK == "1").UOM_ID,
                        PACK_UOM2 = packDatas.First(q => q.PACK_ID == s.First().PACK_ID && q.UOM_RANK == "2").UOM_ID,
                        PACK_UOM3 = packDatas.First(q => q.PACK_ID == s.First().PACK_ID && q.UOM_RANK == "3").UOM_ID,
                        UDF1 = data.EXTERNAL_RECEIPT_ID,
                        UDF5 = receiptUdfDetails.First(f => invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_ID == f.RECEIPT_ID && invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_LINE_ID == f.LINE_ID).UDF5,
                        UDF6 = receiptUdfDetails.First(f => invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_ID == f.RECEIPT_ID && invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_LINE_ID == f.LINE_ID).UDF6,
                        UDF7 = receiptUdfDetails.First(f => invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_ID == f.RECEIPT_ID && invDatas.First(ff => ff.LOT_ATTR01 == s.Key.LOT_ATTR01 && ff.SKU_ID == s.Key.SKU_ID).RECEIPT_LINE_ID == f.LINE_ID).UDF7
                    };
                });

            // The new lines are saved in "new" mode against the loaded order, then committed
            // below.
            Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<OutboundInfoService>(_unity).SaveShippingOrderDetail("new", dtos.ToList<object>(), orderdata, _unity, _unitofWork, null, null, null, null, true, false, true, true, true);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Adds the rule that the new quantity must be positive to the shared DTO checks.
        /// </summary>
        private void CheckOrderEditQty(SonySIHEditOrderQtyDTO data)
        {
            CheckSerialShippingData(data, true);

            if (data.ORDER_QTY <= 0)
            {
                throw new BusinessException(C.R("修改数量必须大于0"));
            }
        }

        /// <summary>
        /// Sets the ordered quantity of one open order line and adjusts the order total by the same
        /// difference, both inside one database transaction.
        /// </summary>
        public void EditOrderQty(SonySIHEditOrderQtyDTO data)
        {
            CheckOrderEditQty(data);

            string soId = data.EXTERNAL_RECEIPT_ID;
            string soId2 = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);
            var datas = _repo.GetByQuery<v_shipping_detail_list>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID && q.SKU_ID == data.SKU_ID, true, true).ToList();
            // Also matches stored values one character longer than the given id; e.g. "ABC1"
            // matches "ABC1", "ABC" and "ABC1X".
            datas = datas.Where(q => q.SOD_UDF1 == soId || q.SOD_UDF1 == soId2 || (!string.IsNullOrEmpty(q.SOD_UDF1) && q.SOD_UDF1.Substring(0, q.SOD_UDF1.Length - 1) == soId)).ToList();
            if (datas == null || !datas.Any() || datas.Count > 1) //--------------大于1个行数
            {
                throw new BusinessException(C.R("未查询到符合条件的订单明细"));
            }

            var orderid = datas.First().SHIPPING_ORDER_ID;
            var lineId = datas.First().LINE_ID;

            // The explicit transaction makes the detail update and the header update succeed or
            // fail together.
            using (var dbtrans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //检查订单状态
                    var orderData = _repo.GetByID<shipping_order>(orderid);
                    if (orderData == null)
                    {
                        throw new BusinessException(C.R("未查询到符合条件的订单信息"));
                    }

                    // Only orders that are still New may have their quantity changed.
                    if (orderData.ORDER_STATUS_SC != OrderStatus.New)
                    {
                        throw new BusinessException(C.R("订单不是开放状态,不能修改订单数量"));
                    }

                    var orderDetail = _repo.GetByID<shipping_order_detail>(orderid, lineId);
                    // If the line is missing, nothing is updated and the transaction still
                    // commits.
                    if (orderDetail != null)
                    {
                        // Adding dif to the stored quantity must give data.ORDER_QTY; e.g. a
                        // stored 10 and a requested 7 need dif -3.
                        decimal dif = CommonMethod.GetDecReduce(data.ORDER_QTY, orderDetail.ORDER_QTY);

                        // The row is changed only if the result stays positive, and anything other
                        // than one affected row throws, which rolls back both updates.
                        var sql = "UPDATE SHIPPING_ORDER_DETAIL SET ORDER_QTY = ORDER_QTY + @dif WHERE SHIPPING_ORDER_ID = @orderId AND LINE_ID = @lineId AND ORDER_QTY + @dif > 0 ";
                        if (_repo.ExecuteSqlCommand(sql, new MySqlParameter("@dif", dif), new MySqlParameter("@orderId", orderDetail.SHIPPING_ORDER_ID), new MySqlParameter("@lineId", orderDetail.LINE_ID)) != 1)
                        {
                            throw new BusinessException(C.R("更新订单明细数量错误"));
                        }

                        // The header total moves by the same dif, under the same positive-result
                        // rule.
                        var sql2 = "UPDATE SHIPPING_ORDER SET TOTAL_ORDER_QTY = TOTAL_ORDER_QTY + @dif WHERE SHIPPING_ORDER_ID = @orderId AND TOTAL_ORDER_QTY + @dif > 0 ";
                        if (_repo.ExecuteSqlCommand(sql2, new MySqlParameter("@dif", dif), new MySqlParameter("@orderId", orderDetail.SHIPPING_ORDER_ID)) != 1)
                        {
                            throw new BusinessException(C.R("更新订单数量错误"));
                        }

                        _unitofWork.Commit();
                    }

                    dbtrans.Commit();
                }
                catch (Exception e1)
                {
                    // A failed rollback is only logged, so the first exception is always the one
                    // rethrown.
                    try
                    {
                        dbtrans.Rollback();
                    }
                    catch (Exception e2)
                    {
                        LogEx.LogDebug(e2.Message);
                    }
                    throw e1;
                }
            }
        }

        /// <summary>
        /// Exposes the shared _batchRes list of sync results.
        /// </summary>
        public List<SyncResult> BatchRes()
            => this._batchRes;
    }
}
