/*
 * Maintains outbound shipping orders and their waves, and forwards work-order (VAS) operations to
 * IVasOrderService. Methods that read _order call CheckExist first. The Wave property loads _wave
 * lazily and caches it, and UpdateWaveUdfFields replaces that cache. Most writes are staged
 * through _repo and saved by _unitofWork.Commit(true), usually together with an operation-log row.
 * FinishVasOrderProcess wraps the work-order finish confirmations in one database transaction and
 * rolls it back if any of them fails.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nest;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.XThreading;
using Quantum.FrmWork;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Enums;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.ProcessHub.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Stages a wave_detail_recall_record that links the order to the given wave, keeping both
        /// order ids. Nothing is committed here, so the caller's commit saves it.
        /// </summary>
        private void RecordWaveOrderRelation(shipping_order shippingOrder, string waveId)
        {
            var relation = new wave_detail_recall_record()
            {
                GUID = CommonMethod.GenerateGUID(),
                WAVE_ID = waveId,
                SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID,
                EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,
            };
            AutoFillModelData(relation);
            _repo.Insert<wave_detail_recall_record>(relation);
        }

        /// <summary>
        /// Writes the order's history row (shipping_operation, as ShippingOrderOperation does) for a
        /// cut or recall: the operation (the calling method) and the order's status and wave after it.
        /// Runs on a background task after commit, so it uses that task's own work context.
        /// </summary>
        private void RecordOrderHistoryInBg(string shippingOrderId, [System.Runtime.CompilerServices.CallerMemberName] string operationName = null)
        {
            // The repository and unit of work both come from this context rather than from the
            // class fields, so the read, the insert and the commit all share that context.
            var unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var order = unity.Resolve<CrudRepositoryBase>().GetByID<shipping_order>(shippingOrderId);
            // If the order no longer exists, nothing is written and no error is raised.
            if (order == null)
            {
                return;
            }
            var operation = new ShippingOrderOperation(unity, null);
            // The status is stored both as the operation status and inside the remark text, next
            // to the order's current wave id.
            operation.AddOperationInfo(order.SHIPPING_ORDER_ID, order.ORDER_STATUS_SC.ToString(), operationName,
                $"ORDER_STATUS_SC:{order.ORDER_STATUS_SC} WAVE_ID:{order.WAVE_ID}");
            operation.InsertOperation();
            // Nothing else in this method saves the staged history row, so the context's own unit
            // of work commits it here.
            unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>().Commit();
        }

        /// <summary>
        /// Undoes the order's allocation. It deletes its pick details, sets every detail and the
        /// header back to New with zero allocated quantity, reopens the Allocate process step,
        /// recomputes the operation flow and commits everything at once.
        /// </summary>
        private void OnlyOrderToOpen(shipping_order order, List<shipping_order_detail> details, shipping_process process, List<shipping_process_list> processList)
        {
            _repo.Delete<shipping_pick_detail>(d => d.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            details.ForEach(f =>
            {
                f.ALLOCATED_QTY = default(decimal);
                f.ORDER_STATUS_SC = OrderStatus.New;
                _repo.Update(f);
            });
            order.TOTAL_ALLOCATED_QTY = default(decimal);
            order.ORDER_STATUS_SC = OrderStatus.New;
            _repo.Update(order);

            // Only the first Allocate step is reset; other steps in processList keep their status
            // and dates.
            var proce = processList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Allocate);
            if (proce != null)
            {
                proce.PROCESS_STATUS = ProcessStatus.New;
                proce.EXECUTE_B_DATE = null;
                proce.EXECUTE_E_DATE = null;
                _repo.Update(proce);
            }

            //更新订单当前进度
            process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, process.ORDER_OPERATION_FLOW, processList, "OT");
            _repo.Update(process);
            // The deletes and updates above are only staged until this commit, so they are saved
            // together.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Builds the header of a CancelPicked inventory move in Allocated status for the order's
        /// owner. The move takes its external id from the order and its serial control from the
        /// owner record.
        /// </summary>
        private InvMoveEditDTO BuildInvMoveInfo(shipping_order order, owner owner)
        {
            return new InvMoveEditDTO()
            {
                WH_ID = _whModel.WH_GID,
                OWNER_ID = order.OWNER_ID,
                MOVE_STATUS_SC = InvMoveStatus.Allocated,
                MOVE_MODE_SC = "",
                MOVE_TYPE_SC = InvMoveType.CancelPicked,
                MOVE_REASON_SC = "",
                SERVICE_TYPE = "",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = owner.SERIAL_CONTROL,
                SKU_OWNER_ID = order.SKU_OWNER_ID,
                EXTERNAL_MOVE_ID = order.EXTERNAL_ORDER_ID,
            };
        }
        /// <summary>
        /// Creates one move line per pick detail. Each line moves the allocated quantity from the
        /// pick's TO_LOC to the move location, and lines are numbered 1..n in pickDetails order.
        /// Lot attributes are loaded once for the distinct lots rather than once per row.
        /// </summary>
        private List<InvMoveDetailEditDTO> BuildInvMoveDetailInfo(inv_move invMove, List<shipping_pick_detail> pickDetails)
        {
            var details = new List<InvMoveDetailEditDTO>();
            int line = 1;
            // Each read of ToLoc queries the database and may throw, so it is read once before the
            // loop.
            var toloc = ToLoc;
            var lots = pickDetails.Select(s => s.LOT).Distinct().ToList();
            var lots_attr = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT));
            foreach (var item in pickDetails)
            {
                var detail = new InvMoveDetailEditDTO();
                // Copies the same-named values from the pick row first; the assignments below and
                // the lot-attribute copy then override them.
                detail.Extend(item);

                detail.MOVE_QTY = item.ALLOCATED_QTY;
                detail.MOVE_CONFIRM_QTY = default(decimal); ;
                detail.LOC = item.TO_LOC;
                detail.TO_LOC = toloc;
                detail.MOVE_ID = invMove.MOVE_ID;
                detail.MOVE_STATUS_SC = InvMoveStatus.Allocated;
                // The case and LPN copied from the pick row are kept as the target, so the goods
                // move without being repacked.
                detail.TO_CASE_ID = detail.CASE_ID;
                detail.TO_LPN_ID = detail.LPN_ID;
                detail.MOVED_UDF1 = item.PICK_UDF10;

                var lot_attr = lots_attr.FirstOrDefault(f => f.LOT == item.LOT);
                if (lot_attr != null)
                    detail.Extend(lot_attr);

                details.Add(detail);
                detail.LINE_ID = line++;
            }
            return details;
        }

        /// <summary>
        /// Looks up location "050" with usage MoveLoc on every access and throws a
        /// BusinessException if it is missing.
        /// </summary>
        private string ToLoc
        {
            get
            {
                var loc = _repo.Get<location>(q => q.LOC_USAGE_SC == "MoveLoc" && q.LOC == "050");
                if (loc == null)
                    throw new BusinessException("没有货位用途:MoveLoc的货位信息");
                return loc.LOC;
            }
        }

        /// <summary>
        /// Loads the wave of _order on first use and caches it. A null result is not cached, so
        /// every later read queries again.
        /// </summary>
        public wave Wave
        {
            get
            {
                if (_wave == null)
                {
                    _wave = _repo.GetByID<wave>(_order.WAVE_ID);
                }
                return _wave;
            }
        }

        /// <summary>
        /// Only the exact value "Y" counts; null or lower-case values are treated as not part of a
        /// wave.
        /// </summary>
        private bool IsWaveOrder()
        {
            return "Y" == _order.IS_WAVE;
        }

        private void CheckWaveExist()
        {
            if (Wave == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000204"), _order.WAVE_ID) + C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// The promised ship time comes from the wave's WAVE_UDF1. The check is made only when this
        /// order is the last one in its wave below Shipped; every other case returns false.
        /// </summary>
        public bool IsShippedOverTime()
        {
            bool result = false;
            CheckExist();
            if (IsWaveOrder())
            {
                CheckWaveExist();
                DateTime limitShippedTime = DateTime.MinValue;
                // An empty or unparsable WAVE_UDF1 leaves MinValue, which skips the check and
                // returns false.
                DateTime.TryParse(_wave.WAVE_UDF1, out limitShippedTime);
                if (limitShippedTime != DateTime.MinValue)
                {
                    // Example: if the wave holds this order and order B, and B is still below
                    // Shipped, the result is false. Once B is Shipped, the time comparison below
                    // is made.
                    if (!_repo.GetByQuery<shipping_order>(n => n.WAVE_ID == _order.WAVE_ID
                    && n.ORDER_STATUS_SC < OrderStatus.Shipped
                    && n.SHIPPING_ORDER_ID != _order.SHIPPING_ORDER_ID).Any())
                    {
                        ///取消,可能是Waveclose并创建了新波次，则承诺发货时间顺延自新创建波次订单的实际发货时间（新波次有发货日志）
                        if (_order.IS_CANCEL == "Y")
                        {
                            // The list excludes cancelled orders, including this one, and puts the
                            // latest actual ship date first.
                            var orders = _repo.GetByQuery<shipping_order>(n => n.WAVE_ID == _order.WAVE_ID
                                           && n.IS_CANCEL != "Y")
                                           .OrderByDescending(n => n.ACTUAL_SHIP_DATE).ToList();
                            if (orders.Count > 0)
                            {
                                // Example: with a limit of 10:00 and a latest actual ship time of
                                // 11:00, the result is true. If no uncancelled order remains, the
                                // result is false.
                                return orders.First().ACTUAL_SHIP_DATE > limitShippedTime;
                            }
                            return false;
                        }

                        // For an order that is not cancelled, the current time is compared against
                        // the limit.
                        return DateTime.Now > limitShippedTime;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the cached _wave, so later reads of Wave in this instance return this updated
        /// row. It throws if the wave id is unknown, and it applies the settings through Extend
        /// with the "WAVE_" prefix.
        /// </summary>
        public void UpdateWaveUdfFields(string waveId, UDFSettingDTO waveSettingUdf)
        {
            _wave = _repo.GetByID<wave>(waveId);
            if (_wave == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000204"), waveId) + C.R("AssetsManager_000018"));
            }
            _wave.Extend(waveSettingUdf, "WAVE_");
            AutoFillModelData(_wave);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Allowed only while the order is below Shipped. It updates the TMS ids and, when they
        /// exist, the partner and transport rows keyed by the order id.
        /// </summary>
        public void UpdateShippingOrder(ShippingOrderEditDTO orderEditDto)
        {
            CheckExist();
            if (_order.ORDER_STATUS_SC >= OrderStatus.Shipped)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000205"), _order.SHIPPING_ORDER_ID));
            }

            _order.TMS_ORDER_GID = orderEditDto.TMS_ORDER_GID;
            _order.TMS_SHIPMENT_GID = orderEditDto.TMS_SHIPMENT_GID;
            var partner = _repo.GetByID<shipping_trade_partner>(_order.SHIPPING_ORDER_ID);
            if (partner != null)
            {
                string customerAddressBar = orderEditDto.CUSTOMER_ADDRESS_BAR;

                // The address falls back to CUSTOMER_ADDRESS_BAR only when CUSTOMER_ADDRESS is
                // null; an empty string is kept as given.
                partner.CUSTOMER_ADDRESS = orderEditDto.CUSTOMER_ADDRESS ?? customerAddressBar;
                partner.CUSTOMER_CONTACT = orderEditDto.CUSTOMER_CONTACT;
                partner.CUSTOMER_PHONE = orderEditDto.CUSTOMER_PHONE;
                partner.CUSTOMER_ZIP = orderEditDto.CUSTOMER_ZIP;
                partner.CUSTOMER_EMAIL = orderEditDto.CUSTOMER_EMAIL;
                partner.CUSTOMER_STATE = orderEditDto.CUSTOMER_STATE;
                partner.CUSTOMER_CITY = orderEditDto.CUSTOMER_CITY;
                partner.CUSTOMER_COUNTY = orderEditDto.CUSTOMER_COUNTRY;
                partner.CARRIER_ID = orderEditDto.CARRIER_ID;
                partner.CARRIER_NAME = orderEditDto.CARRIER_NAME;
            }

            var transport = _repo.GetByID<shipping_transport>(_order.SHIPPING_ORDER_ID);
            if (transport != null)
            {
                transport.DEST_PORT = orderEditDto.DEST_PORT;
                transport.SRC_PORT = orderEditDto.SRC_PORT;
                transport.TRANSPORT_MODE_GID = orderEditDto.TRANSPORT_MODE_GID;
                transport.TRANSPORT_MODE_ID = orderEditDto.TRANSPORT_MODE_ID;
                transport.VEHICLE_NUMBER = orderEditDto.VEHICLE_NUMBER;
            }
            // The first commit saves the edits, and the operation log is then written and saved by
            // a second commit.
            _unitofWork.Commit(true);
            //LOG
            _outboundCommonMethod.ShippingOrderOperation(_order.SHIPPING_ORDER_ID,
               C.R("Processor_BillingVoucher_000011"),
               C.R("Processor_000069"),
               C.R("CustomsDeclaration_000206"),
               this._unity, _unitofWork);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Rejects Cancelled and Closed orders. Each weight or volume given as a positive value
        /// overwrites the order's value and adds a segment to the log text, while zero or negative
        /// values leave the stored value unchanged. Example: gross 12.5, net 0 and volume 0 update
        /// only the gross weight.
        /// </summary>
        public void OrderWeigh(ShippingOrderEditDTO orderEditDto)
        {
            CheckExist();
            if (new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed }.Contains(_order.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("已关闭、已取消的订单不允许执行次操作")));
            }

            // At least one of the three values must be above zero; otherwise nothing is changed.
            if (orderEditDto.TOTAL_GROSS_WGT <= 0 && orderEditDto.TOTAL_NET_WGT <= 0 && orderEditDto.TOTAL_VOLUME <= 0)
            {
                throw new BusinessException(string.Format(C.R("毛重、净重、体积不能都为空")));
            }

            string logInfo = string.Empty;
            if (orderEditDto.TOTAL_GROSS_WGT > 0)
            {
                logInfo += $"称重测量，原始毛重：{_order.TOTAL_GROSS_WGT},修改后毛重：{orderEditDto.TOTAL_GROSS_WGT};";
                _order.TOTAL_GROSS_WGT = orderEditDto.TOTAL_GROSS_WGT;
            }
            if (orderEditDto.TOTAL_NET_WGT > 0)
            {
                logInfo += $"称重测量，原始净重：{_order.TOTAL_NET_WGT},修改后净重：{orderEditDto.TOTAL_NET_WGT};";
                _order.TOTAL_NET_WGT = orderEditDto.TOTAL_NET_WGT;
            }
            if (orderEditDto.TOTAL_VOLUME > 0)
            {
                logInfo += $"称重测量，原始体积：{_order.TOTAL_VOLUME},修改后体积：{orderEditDto.TOTAL_VOLUME};";
                _order.TOTAL_VOLUME = orderEditDto.TOTAL_VOLUME;
            }

            _repo.Update(_order);

            //LOG
            _outboundCommonMethod.ShippingOrderOperation(_order.SHIPPING_ORDER_ID,
               C.R("Processor_BillingVoucher_000011"),
               C.R("Processor_000069"),
               logInfo,
               this._unity, _unitofWork);
            // The order update and its log row are committed together.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Finishes the work order with the received quantities, under Sony's LotAttr14 option.
        /// </summary>
        public void FinishVasOrder(string vasOrderId, SCM.WMS7.DTO.Api.VasOrderReceivedReqeustDTO received)
        {
            // Initializes the work-order service for this id, checks that the order exists, then
            // finishes it as a one-item batch.
            var vasService = _unity.Resolve<IVasOrderService>();
            vasService.Init(vasOrderId);
            vasService.CheckExist();
            FinishVasOrderProcess(vasOrderId, vasService, new List<SCM.WMS7.DTO.Api.VasOrderReceivedReqeustDTO>() { received });
        }

        /// <summary>
        /// Saves a batch of work orders, each through the work order service.
        /// </summary>
        public void SonyCSMCSaveVasOrder(List<VasOrderEditDTO> vasOrderEditDTO)
        {
            var vasService = _unity.Resolve<IVasOrderService>();
            // Saves the entries in list order using a single service instance. An exception from
            // one save stops the loop, so later entries are not saved.
            foreach (var vasOrder in vasOrderEditDTO)
            {
                vasService.SaveVasOrder(vasOrder);
            }
        }

        /// <summary>
        /// 仓储上架通知: confirms the work order putaway row the notice names.
        /// </summary>
        public void VasPutawayConfirm(SCM.WMS7.DTO.Query.VasPutawayDetailQueryDTO putawayDto)
        {
            // Confirms one putaway row by its GUID. If any result has IS_OK "N", it throws with
            // the distinct error messages joined by commas.
            var results = _unity.Resolve<IVasOrderService>().DetailPutawayConfirm(new List<string>() { putawayDto.VAS_PUTAWAY_GUID });
            if (results.Any(n => n.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(",", results.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct()));
            }
        }

        /// <summary>
        /// 工单拣货: confirms the pick of the work order named in pickDto.
        /// </summary>
        public void VasOrderPicked(VasPickDetailEditDTO pickDto)
        {
            // The service must be initialized and checked before ConfirmPick is called.
            var vasService = _unity.Resolve<IVasOrderService>();
            vasService.Init(pickDto.VAS_ORDER_ID);
            vasService.CheckExist();
            vasService.ConfirmPick(pickDto);
        }

        /// <summary>
        /// Options are set before the loop so every FinishConfirm call sees the same LotAttr14. The
        /// commit follows the last item, and any exception is logged, rolls back the whole batch
        /// and is rethrown.
        /// </summary>
        private void FinishVasOrderProcess(string vasOrderId, IVasOrderService vasService, List<SCM.WMS7.DTO.Api.VasOrderReceivedReqeustDTO> receivedList)
        {
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    vasService.SetOptions(new VasOrderOptions()
                    {
                        LotAttr14 = BuildLotAttr14(vasService)
                    });

                    foreach (var item in receivedList)
                    {
                        vasService.FinishConfirm(vasOrderId, item);
                    }
                    transaction.Commit();

                }
                catch (Exception e)
                {
                    LogEx.LogError(e);
                    Rollback(_unitofWork, transaction);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Returns null, meaning no LotAttr14 option, for the work-order class "SCN套装拆加工" or when
        /// setting SYS-Sony-10002 is off. Otherwise the value comes from the parameterless
        /// overload.
        /// </summary>
        private string BuildLotAttr14(IVasOrderService vasService)
        {
            if (vasService.VasOrder.VAS_CLASS_TYPE == "SCN套装拆加工" || !CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-Sony-10002"))
            {
                return null;
            }
            return BuildLotAttr14();
        }

    }
}
