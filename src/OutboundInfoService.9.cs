/*
 * Splits and re-creates outbound shipping orders. It derives a suffixed split id from a base order
 * id, settles a partly allocated order in place, and builds a new order from a stored one.
 * ProcessOrderData works only on the order, lines, lots, UDFs and process steps held in
 * shippingRelatedData. It drops lines still New, trims PartAllocated lines to their allocated
 * quantity, marks the dispatch step Processed and sets the order to Allocated.
 * ShippingOrderReplenishmentOrderData copies a stored order's header into an edit DTO, swaps its
 * order type for a mapped one, resets status, totals and flags, and passes it to
 * SaveShippingOrder.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LinqEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EnumType;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryEntity;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Builds the next split id for an order. The part before the first '-' is the base, and
        /// the highest stored id for that base decides the suffix. With stored ids SO1, SO1-01 and
        /// SO1-02, input SO1 or SO1-01 yields SO1-03. When only SO1 or nothing matches, the result
        /// is the base plus -01.
        /// </summary>
        private string CalcNewOrderId(string orderId) 
        {
            #region Generate a new order.
            string partOrder = "-01";
            string ordernum = orderId;
            // Only the segment before the first '-' is kept as the base; text after a second '-'
            // is ignored.
            if (orderId.Contains("-"))
            {
                string num = orderId.Split('-')[1];
                ordernum = orderId.Split('-')[0];
            }

            // Matches only the base itself or ids that start with the base followed by '-'.
            // Ordering is by string, so "-10" sorts below
            // "-09" and the next suffix after ten splits is taken from the wrong row.
            shipping_order max = _repo.GetByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == ordernum || x.SHIPPING_ORDER_ID.StartsWith(ordernum + "-"), true)?.OrderByDescending(d => d.SHIPPING_ORDER_ID)?.FirstOrDefault();
            // A highest match without '-' is the base order itself, so the default -01 stands.
            if (max != null && max.SHIPPING_ORDER_ID.Contains("-"))
            {
                string num = max.SHIPPING_ORDER_ID.Split('-')[1];
                ordernum = max.SHIPPING_ORDER_ID.Split('-')[0];
                // The second segment must parse as an integer, or Convert.ToInt32 throws
                // FormatException. Values below 9 get a leading zero after the increment: 03
                // becomes -04, 09 becomes -10, and 12 becomes -13.
                partOrder = $"-{Convert.ToInt32(num) + 1}";
                if (Convert.ToInt32(num) < 9)
                {
                    partOrder = $"-0{Convert.ToInt32(num) + 1}";
                }
            }

            return ordernum + partOrder;
            #endregion
        }

        /// <summary>
        /// Settles a partly allocated order from the data cached in shippingRelatedData. Lines
        /// still New are removed with their lots and UDFs, and PartAllocated lines are cut down to
        /// what was allocated. The order then ends Allocated, with its dispatch process step marked
        /// Processed. Lines in any other status are left as they are.
        /// </summary>
        private void ProcessOrderData() 
        {
            OutboundCommonMethod commonMethod = _unity.Resolve<OutboundCommonMethod>();
            List<int> orderStatus = new List<int>
            {
                OrderStatus.PartAllocated,
                OrderStatus.New
            };

            shipping_order shippingOrder = shippingRelatedData.GetOrder();
            List<shipping_order_detail> shippingDetails = shippingRelatedData.GetDetails().Where(p => orderStatus.Contains(p.ORDER_STATUS_SC)).ToList();
            List<shipping_detail_lot> shippingLots = shippingRelatedData.GetDetailLots();
            List<shipping_detail_udf> shippingUdfs = shippingRelatedData.GetDetailUdfs();

            shipping_process shippingProcess = shippingRelatedData.GetOrderProcess();
            // First throws InvalidOperationException when the order has no AfterDispatch step, and
            // this happens before anything has been changed.
            shipping_process_list shippingPLDispatch = shippingRelatedData.GetAllProcess().First(p => p.EXECUTE_OPSTEP_SC == ShippingProcessDefine.AfterDispatch);

            #region 出库单余下的明细 处理为一张新单给WMS
            // Lines still New are dropped from this order, so their share must first come off the
            // header totals.
            List<shipping_order_detail> shippingDetailDt = shippingDetails.Where(p => p.ORDER_STATUS_SC == OrderStatus.New)?.ToList();

            if (shippingDetailDt != null && shippingDetailDt.Any())
            {
                // Each header total is recomputed from its current value, with null read as 0,
                // together with the sum over the dropped lines. SKU_COUNT uses the number of
                // distinct SKU_IDs, so three lines for SKUs A, A and B count as 2.
                shippingOrder.SKU_COUNT = CommonMethod.GetDecReduce(new decimal?(shippingOrder.SKU_COUNT ?? 0),
                                                                    new decimal?(shippingDetailDt.Select(d => d.SKU_ID).Distinct().Count()));

                shippingOrder.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_ORIGINAL_QTY ?? 0),
                                                                             shippingDetailDt.Sum(d => d.ORIGINAL_QTY));
                shippingOrder.TOTAL_ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_ALLOCATED_QTY ?? 0),
                                                                              shippingDetailDt.Sum(d => d.ALLOCATED_QTY));

                shippingOrder.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_ORDER_QTY ?? 0),
                                                                          shippingDetailDt.Sum(d => d.ORDER_QTY));
                shippingOrder.TOTAL_PICKED_QTY = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_PICKED_QTY ?? 0),
                                                                           shippingDetailDt.Sum(d => d.PICKED_QTY));

                // Volume and net weight are per-unit values on the line, so they are weighted by
                // ORDER_QTY.
                shippingOrder.TOTAL_VOLUME=CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_VOLUME ?? 0),
                                                                     shippingDetailDt.Sum(d => d.ORDER_QTY * d.VOLUME));
                shippingOrder.TOTAL_NET_WGT=CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_NET_WGT ?? 0),
                                                                      shippingDetailDt.Sum(d => d.ORDER_QTY * d.NET_WGT));

                // UDFs and lots are matched to the dropped lines by LINE_ID and deleted with them,
                // so no child rows are left pointing at removed lines.
                List<decimal> newLineIds = shippingDetailDt.Select(p => p.LINE_ID).ToList();
                unitOfWorkWrap.Delete(shippingUdfs.Where(p => newLineIds.Contains(p.LINE_ID)).ToList());
                unitOfWorkWrap.Delete(shippingLots.Where(p => newLineIds.Contains(p.LINE_ID)).ToList());
                unitOfWorkWrap.Delete(shippingDetailDt);
            }
            #endregion

            //新单明细修改分配数量
            foreach (var item in shippingDetails.Where(p => p.ORDER_STATUS_SC == OrderStatus.PartAllocated).ToList())
            {
                // This is computed from ORDER_QTY and ALLOCATED_QTY before ORDER_QTY is
                // overwritten below; afterwards the two are equal. It adjusts only the header
                // order quantity, volume and net weight.
                decimal difqey = CommonMethod.GetDecReduce(item.ORDER_QTY, item.ALLOCATED_QTY);

                shippingOrder.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_ORDER_QTY ?? 0), new decimal?(difqey));
                shippingOrder.TOTAL_VOLUME = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_VOLUME ?? 0), new decimal?(difqey * (decimal)item.VOLUME));
                shippingOrder.TOTAL_NET_WGT = CommonMethod.GetDecReduce(new decimal?(shippingOrder.TOTAL_NET_WGT ?? 0), new decimal?(difqey * (decimal)item.NET_WGT));

                item.ORDER_STATUS_SC = OrderStatus.Allocated;
                item.ORDER_QTY = item.ALLOCATED_QTY;
                AutoFillModelData(item);
                _repo.Update(item);

                // The log text reports ORIGINAL_QTY, not the prior ORDER_QTY, against the new
                // ORDER_QTY.
                commonMethod.ShippingOrderOperationNew(shippingOrder.SHIPPING_ORDER_ID, "成功", "部分分配拆单", $"行号:{item.LINE_ID}-订单数量由{item.ORIGINAL_QTY}修改为{item.ORDER_QTY}", string.Empty, _unity, _unitofWork, operationType: "SHIPPING_ORDER",unitOfWorkWrap:unitOfWorkWrap);
            }

            //订单工序状态修改为已操作
            shippingPLDispatch.PROCESS_STATUS = ShippingProcessStatus.Processed;
            // The step's end time is local server time.
            shippingPLDispatch.EXECUTE_E_DATE = DateTime.Now;
            AutoFillModelData(shippingPLDispatch);
            _repo.Update(shippingPLDispatch);

            // The manager is keyed on the dispatch step and given every process step with its
            // description, status code and sequence, with a null SEQ_NO read as 0. The non-JSON
            // branch below then rebuilds the flow text from it.
            ProcessStepManager processManager = new ProcessStepManager(ProcessStepManager.OT, _unity);
            processManager.Register(shippingPLDispatch.EXECUTE_OPSTEP_SC,
                 shippingRelatedData.GetAllProcess().Select(n => new ProcessStatusList() { Descr = n.EXECUTE_OPSTEP_DESCR, Status = n.EXECUTE_OPSTEP_SC, SeqNo = n.SEQ_NO.GetValueOrDefault() }).ToList());

            // The stored flow is either JSON or a plain chain of steps joined by '-->'. Each form
            // is updated by its own routine with the dispatch step's new status.
            if (shippingProcess.ORDER_OPERATION_FLOW.IsJson())
            {
                shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.JsonGenerateOperationFlowStatus(shippingProcess.ORDER_OPERATION_FLOW, shippingPLDispatch.EXECUTE_OPSTEP_SC, shippingPLDispatch.PROCESS_STATUS);
            }
            else
            {
                shippingProcess.ORDER_OPERATION_FLOW = processManager.GenerateOperationFlowStatus(shippingOrder.SHIPPING_ORDER_ID, shippingProcess.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList(), shippingPLDispatch.PROCESS_STATUS, shippingPLDispatch.EXECUTE_OPSTEP_DESCR);
            }
            AutoFillModelData(shippingProcess);
            _repo.Update(shippingProcess);

            // The header status is set after the lines, the dispatch step and the process record
            // have been updated.
            shippingOrder.ORDER_STATUS_SC = OrderStatus.Allocated;
            AutoFillModelData(shippingOrder);
            _repo.Update(shippingOrder);

            #region 更新波次状态
            // Only orders assigned to a wave trigger a wave status refresh.
            if (!string.IsNullOrEmpty(shippingOrder.WAVE_ID))
            {
                commonMethod.UpdateWaveStatus(shippingOrder.SHIPPING_ORDER_ID, shippingOrder.WAVE_ID, null, _unity);
            }
            #endregion
        }

        /// <summary>
        /// Creates a new order from the stored order with the given id. The header, trade partner,
        /// transport and UDF data are mapped onto a ShippingOrderEditDTO, and the order type is
        /// swapped for its mapped type. Identity, status, totals, flags and dates are then reset,
        /// and the DTO goes to SaveShippingOrder, whose result is returned.
        /// </summary>
        List<object> ShippingOrderReplenishmentOrderData(string id, IWmsWorkContext unity)
        {
            List<object> so = new List<object>();
            CrudRepository<shipping_order> spRepo = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_udf> suRepo = unity.Resolve<CrudRepository<shipping_udf>>();
            CrudRepository<owner> ownerRepo = unity.Resolve<CrudRepository<owner>>();
            OutboundCommonMethod outCommon = unity.Resolve<OutboundCommonMethod>();
            CrudRepository<sys_code_detail> sysCodeTypeDetailRepo = unity.Resolve<CrudRepository<sys_code_detail>>();
            CrudRepository<owner_op_setting> ownerOpSettingRepo = unity.Resolve<CrudRepository<owner_op_setting>>();

            SCM.WMS7.DTO.Edit.ShippingOrderEditDTO SpOrderEditDto = new SCM.WMS7.DTO.Edit.ShippingOrderEditDTO();
            shipping_order ShippingOrder = spRepo.GetByID(id);
            // Maps run in order, header first, then partner, transport and UDF objects, so a later
            // map can overwrite a field an earlier one set.
            WmsAutoMapper.Mapper.Map(ShippingOrder, SpOrderEditDto);
            WmsAutoMapper.Mapper.Map(ShippingOrder.shipping_trade_partner, SpOrderEditDto);
            WmsAutoMapper.Mapper.Map(ShippingOrder.shipping_transport, SpOrderEditDto);
            WmsAutoMapper.Mapper.Map(ShippingOrder.shipping_udf, SpOrderEditDto);
            owner owner = ownerRepo.GetByID(ShippingOrder.OWNER_ID);
            // The source order's type row carries the replacement type code in SCD_UDF1. For
            // example, a source type X whose row has SCD_UDF1 Y produces an order of type Y.
            sys_code_detail sysCodeTypeDetailModel = sysCodeTypeDetailRepo.Get(s => s.SYS_CODE_TYPE == "ShippingOrderType" && s.SYS_CODE == ShippingOrder.ORDER_TYPE_SC);
            // When the source type has no sys_code entry or no mapped type, a business error is
            // raised.
            if (sysCodeTypeDetailModel == null || string.IsNullOrEmpty(sysCodeTypeDetailModel.SCD_UDF1))
            {
                throw new BusinessException($@"来源订单类型不能为空，请维护原始订单{id}出库类型！".R());
            }
            else
            {
                // The replacement code must itself exist as a ShippingOrderType entry.
                var order_type_model = sysCodeTypeDetailRepo.Get(s => s.SYS_CODE == sysCodeTypeDetailModel.SCD_UDF1 && s.SYS_CODE_TYPE == "ShippingOrderType");
                if (order_type_model==null)
                {
                    throw new BusinessException($"来源订单{id}出库类型不存在！".R());
                }
            }
            SpOrderEditDto.ORDER_TYPE_SC = sysCodeTypeDetailModel.SCD_UDF1;

                // The owner must also have an owner_op_setting for the replacement type. Otherwise
                // creation stops here, before any new number is generated.
                if (ownerOpSettingRepo.Get(s => s.OWNER_ID == ShippingOrder.OWNER_ID && s.ORDER_TYPE_SC == sysCodeTypeDetailModel.SCD_UDF1) == null)
                    throw new BusinessException("当前所创建的单子没有对应的出库流程！".R());

             // A null owner makes the prefix null, which string concatenation treats as empty, so
             // the id is then just the generated number.
             SpOrderEditDto.SHIPPING_ORDER_ID =  (owner?.SO_ALPHA_PREFIX) + NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER");
            // The copy is marked as manual, and its status fields restart at New.
            SpOrderEditDto.ORDER_FROM_SC = "FromManual";
            SpOrderEditDto.ORDER_STATUS_SC = CommonStatus.New.ToString();
            
            SpOrderEditDto.WAVE_ACTION_ID = string.Empty;
            SpOrderEditDto.WAYBILL_NO = string.Empty;
            // External order ids are kept from the source, while the wave action, waybill,
            // outbound and SO links are blanked.
            SpOrderEditDto.EXTERNAL_ORDER_ID = ShippingOrder.EXTERNAL_ORDER_ID;
            SpOrderEditDto.EXTERNAL_ORDER_ID2 = ShippingOrder.EXTERNAL_ORDER_ID2;
            SpOrderEditDto.OUTBOUND_ID = string.Empty;
            SpOrderEditDto.SO_ID = string.Empty;
            // All quantity, amount, weight and volume totals restart at zero.
            SpOrderEditDto.TOTAL_ALLOCATED_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_AMOUNT = decimal.Zero;
            SpOrderEditDto.TOTAL_CASE_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_GROSS_WGT = decimal.Zero;
            SpOrderEditDto.TOTAL_INVOICE_AMOUNT = decimal.Zero;
            SpOrderEditDto.TOTAL_NET_WGT = decimal.Zero;
            SpOrderEditDto.TOTAL_ORDER_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_ORIGINAL_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_PICKED_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_PREALLOCATED_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_REVIEWED_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_SHIPPED_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_STOCKUP_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_REP_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_REP_CONFIRM_QTY = decimal.Zero;
            SpOrderEditDto.TOTAL_VOLUME = decimal.Zero;
            // Every wave, cancel, billing, EDI and print flag restarts at N.
            SpOrderEditDto.IS_WAVE = "N";
            SpOrderEditDto.IS_CANCEL = "N";
            SpOrderEditDto.IS_BILLING = "N";
            SpOrderEditDto.IS_EDI_SYNC = "N";
            SpOrderEditDto.IS_EDI_SYNC_T = "N";
            SpOrderEditDto.IS_INVOICE_PRINT = "N";
            SpOrderEditDto.IS_PRINT = "N";
            SpOrderEditDto.IS_RECEIPT_PRINT = "N";
            SpOrderEditDto.PREALLOCATED_STATUS_SC = CommonStatus.New.ToString();
            SpOrderEditDto.STOCKUP_STATUS_SC = CommonStatus.New.ToString();
            SpOrderEditDto.SHIPPING_STATUS_SC = CommonStatus.New.ToString();
            SpOrderEditDto.ACTUAL_SHIP_DATE = null;
            SpOrderEditDto.EXPENSE_CHARGE_DATE = null;
            SpOrderEditDto.CLOSED_DATE = null;
            SpOrderEditDto.CREATED_DATE = null;

            // ORDER_DATE becomes the current time, and REQUEST_SHIP_DATE is set to
            // DateTime.MinValue rather than null.
            SpOrderEditDto.ORDER_DATE = DateTime.Now;
            SpOrderEditDto.REQUEST_ARRIVAL_DATE = null;
            SpOrderEditDto.REQUEST_SHIP_DATE = DateTime.MinValue;
            SpOrderEditDto.LOC_CONVERGE = null;
            // SetDefaultValueForNoCopy runs after the explicit resets, so it sees the cleared
            // values.
            CommonMethod.SetDefaultValueForNoCopy(SpOrderEditDto);
            so.Add(SpOrderEditDto);
            // The list holds only this header DTO, and the result of SaveShippingOrder is passed
            // back unchanged.
            var checkCode=SaveShippingOrder("", so, unity, null, false, false, null, true);

            return checkCode;
        }
    }
}
