/*
 * Copies transport details from a request onto outbound (shipping_transport) and inbound
 * (receipt_transport) records matched by waybill number. Shipping orders, their transport rows and
 * receipt transport rows are loaded once, up front, for all the request's waybill numbers. Each
 * order extension is then handled in its own ReadCommitted transaction: the item's data goes onto
 * the matching rows through Extend, model data is filled in, and the rows are updated and
 * committed. A failure is rolled back, logged and recorded for its waybill, and the loop
 * continues. After the loop, an exception reports any failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Againwave;
using SCM.WMS7.DTO.Api.Zalteza;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class ZaltezaService : BaseService, IZaltezaService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Resolves the repository and the unit-of-work objects from the work context.
        /// UpdateTransportInfo uses the repository and unit of work.
        /// </summary>
        public ZaltezaService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }

        public void UpdateTransportInfo(UpdateTransportInfoDTO transportInfoDTO)
        {
            List<string> mag = new List<string>();
            // Distinct waybill numbers let each table be preloaded with one Contains query for the
            // whole request.
            var waybillNos = transportInfoDTO.OrderExts.Select(s => s.TMS_SHIPMENT_ID).Distinct().ToList();

            List<shipping_transport> shippingTransports = new List<shipping_transport>();
            //运单出库单关系表,waybill_no与WaybillNo一一对应
            var shippingWaybillper = _repo.GetQueryableByQuery<shipping_order>(s => waybillNos.Contains(s.WAYBILL_NO), true);
            var shippingOrderIds = shippingWaybillper.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // When no shipping order matches, shippingTransports stays an empty list, so outbound
            // matching later finds nothing.
            if (shippingOrderIds.Any())
            {
                shippingTransports = _repo.GetByQuery<shipping_transport>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID), true, false).ToList();
            }

            //入库
            var receiptTransports = _repo.GetByQuery<receipt_transport>(r => waybillNos.Contains(r.WAYBILL_NO), true, false);

            foreach (var item in transportInfoDTO.OrderExts)
            {
                // One transaction per item means a failing waybill rolls back only its own
                // updates.
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        #region 更新出库配送信息
                        //运单出库单关系表,waybill_no与WaybillNo一一对应
                        var shippingFromWaybillNo = shippingWaybillper.Where(s => s.WAYBILL_NO == item.TMS_SHIPMENT_ID);
                        var receiptTransportsList = receiptTransports.Where(r => r.WAYBILL_NO == item.TMS_SHIPMENT_ID).ToList();

                        // A waybill with neither outbound nor inbound records counts as a failure
                        // for this item only.
                        if (!shippingFromWaybillNo.Any() && !receiptTransportsList.Any())
                        {
                            throw new Exception("运单不存在，请检查！");
                        }

                        if (shippingFromWaybillNo.Any())
                        {
                            var shippingEnumerable = shippingFromWaybillNo.Where(s => s.WAYBILL_NO == item.TMS_SHIPMENT_ID);
                            if (shippingEnumerable != null && shippingEnumerable.Any())
                            {
                                foreach (var shippingOrder in shippingEnumerable)
                                {
                                    // Only the first transport row found for each shipping order
                                    // is updated.
                                    var shippingTransort = shippingTransports.FirstOrDefault(s => s.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                                    if (shippingTransort != null)
                                    {
                                        shippingTransort.Extend(item);
                                        AutoFillModelData(shippingTransort);
                                        _repo.Update(shippingTransort);
                                    }
                                }
                            }
                        }
                        #endregion 更新出库配送信息

                        if (receiptTransportsList.Any())
                        {
                            foreach (var receiptTransport in receiptTransportsList)
                            {
                                //入库配送信息更新
                                receiptTransport.Extend(item);
                                AutoFillModelData(receiptTransport);
                                _repo.Update(receiptTransport);
                            }
                        }

                        // Pending repository changes are saved through the unit of work first, and
                        // only then is the database transaction committed.
                        this._unitofWork.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {

                        // On failure, unit-of-work state is reset and the transaction rolled back.
                        // The error is recorded with its waybill number, and processing moves to
                        // the next item.
                        _unitofWork.Reset();
                        transaction.Rollback();

                        transaction.Dispose();
                        mag.Add("运单" + item.TMS_SHIPMENT_ID + "对应出\\入库订单信息更新失败，msg：" + e.Message);
                        LogEx.LogInfo("运单" + item.TMS_SHIPMENT_ID, e);
                        continue;
                    }

                }

            }

            // Failures are compared with the number of items. For example, with 3 items and 1
            // failure, 1 < 3 gives the partial-success message. With 3 failures out of 3, only the
            // joined errors are thrown. An empty request or no failures returns normally.
            if (mag.Any())
            {
                if (mag.Count < transportInfoDTO.OrderExts.Count)
                {
                    throw new Exception("部分成功，" + string.Join(",", mag));
                }
                if (mag.Count == transportInfoDTO.OrderExts.Count)
                {
                    throw new Exception(string.Join(",", mag) ?? "");
                }
            }

        }
    }
}
