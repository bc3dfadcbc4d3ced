/*
 * Creates inventory move orders and splits requested move lines across matching inventory records.
 * Create fills in the order number, SKU owner, default status and move date, then inserts the
 * order, queues an event log, records an operation log, and stages one status-history row per
 * tracked status before a single commit. BuildDetails turns each requested line into lines drawn
 * from available inventory, filling the smallest stock records first. It reads the `_order` field
 * for the move number, so that field must be set before it is called.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework.WebUIExtensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Reflection;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.JsonEx;
using AutoMapper;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// Every step before the commit is staged in the same unit of work, so the order, its
        /// status rows and its UDF data are saved together by the single commit at the end.
        /// </summary>
        public inv_move Create(InvMoveEditDTO InvModelDto)
        {
            InvModelDto.MOVE_ID = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", _wh); //获取订单号
            if (string.IsNullOrEmpty(InvModelDto.OWNER_ID))
            {
                throw new BusinessException(C.R("Inv_000155"));
            }
            // A request that asks for device tasks is rejected when the move type is
            // replenishment.
            if (InvModelDto.IS_GENERATE_DEVICE_TASK == "Y" && InvModelDto.MOVE_TYPE_SC == InvMoveType.Replenishment)  
            {
                throw new BusinessException(C.R("InvMoveService_00007"));
            }

            // The SKU owner comes from the cached owner's configured SKU owner. If the owner is
            // not cached or has no SKU owner set, the order's own owner is used.
            if (string.IsNullOrEmpty(InvModelDto.SKU_OWNER_ID))
            {
                var odata = _cacheOwner.GetOwner(InvModelDto.OWNER_ID);
                if (odata == null || string.IsNullOrEmpty(odata.SKU_OWNER_ID))
                {
                    InvModelDto.SKU_OWNER_ID = InvModelDto.OWNER_ID;
                }
                else
                {
                    InvModelDto.SKU_OWNER_ID = odata.SKU_OWNER_ID;
                }
            }
            SetDefault(InvModelDto);
            //转成ORDER主实体
            var order = WmsAutoMapper.Mapper.Map<InvMoveEditDTO, inv_move>(InvModelDto);
            // A status of 0 means the mapped DTO gave no status, so the order starts as New.
            if (order.MOVE_STATUS_SC == 0)
            {
                order.MOVE_STATUS_SC = InvMoveStatus.New;
            }
            order.AutoFillModelData(_unity);
            // When no move date is set, it falls back to the creation time filled in just above, so
            // this must follow AutoFillModelData.
            if (order.MOVE_DATE == null || order.MOVE_DATE == DateTime.MinValue)
            {
                order.MOVE_DATE = order.CREATED_DATE;
            }

            _repo.Insert(order);//保存 
            // These values are copied into locals so the deferred logging lambda uses them as they
            // are now, rather than reading the properties later when it runs.
            var user = loginUser;
            var sessionId = UserSessionID;
            ScopedTask.Run(taskUnity => //异步记录日志
            {
                //记录操作日志
                MessageTool.SaveEventLog("WMS", C.R("Processor_Inv_000008"), JsonConvert.JsonSerializer(InvModelDto), user, sessionId, null, null, null, null, _wh);
            }
            );
            operationLog.Log(new OperationInfo() { BussnessId = InvModelDto.MOVE_ID, Operation = Operation.New, OperationModule = OperationModule.MOVE, Status = OperationStatus.Success });

            //写日志
            var statusFieldList = typeof(InvMoveStatus).GetFields();
            // Each status code must have an entry in the MoveStatus dictionary; a missing code
            // makes the lookup below throw before anything is committed.
            var statusDict = CommonMethod.GetSysCodeDictonary("MoveStatus", _unity);
            int seqNo = 10;
            List<inv_move_status> _list = new List<inv_move_status>();
            //自动插入子表记录
            foreach (var field in statusFieldList)
            {
                // Every field of InvMoveStatus whose name does not contain "Part" gets one history
                // row, numbered 10, 20, 30 and so on in field order.
                if (!field.Name.Contains("Part"))
                {
                    var data = new inv_move_status();
                    data.GUID = Guid.NewGuid().ToString("N");
                    data.ORDER_ID = InvModelDto.MOVE_ID;
                    data.SEQ_NO = seqNo;
                    // These are static fields, so GetValue ignores its argument and returns the
                    // status constant.
                    data.STATUS = int.Parse(field.GetValue(field.Name).ToString());
                    data.STATUS_NAME = statusDict[field.GetValue(field.Name).ToString()];
                    data.WH_ID = InvModelDto.WH_ID;
                    // Statuses at or below the order's current status are stamped as already
                    // executed by the current user. Later statuses stay open.
                    if (int.Parse(field.GetValue(field.Name).ToString()) <= order.MOVE_STATUS_SC)
                    {
                        data.EXECUTE_BY = loginUser.UserID;
                        data.EXECUTE_B_DATE = DateTime.Now;
                        data.EXECUTE_E_DATE = DateTime.Now;
                    }
                    data.AutoFillModelData(_unity);
                    _list.Add(data);

                    seqNo += 10;
                }
            }
            if (_list.Any())
            {
                _unitofWork.DataContext.inv_move_status.AddRange(_list);
            }
            _unity.Resolve<UdfMethod>().SaveUdfData<inv_move, InvMoveEditDTO>(order, InvModelDto, _unitofWork.DataContext);

            _unitofWork.Commit();
            return order;
        }




        public List<InvMoveDetailEditDTO> BuildDetails(List<InvMoveDetailEditDTO> details)
        {

            if (details == null || !details.Any())
            {
                return new List<InvMoveDetailEditDTO>();
            }

            var inboundFuction = _unity.Resolve<InboundFunction>();
            var details_detail = new List<InvMoveDetailEditDTO>();
            foreach (var detail in details)
            {
                // A single non-positive quantity rejects the whole batch.
                if (detail.MOVE_QTY <= 0)
                {
                    throw new Exception(C.R("Processor_Inv_000007"));
                }
                SearchParameters sp = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<InvMoveDetailEditDTO, vinventory>(sp, detail);
                // A detail that yields no query conditions is skipped and adds no lines.
                if (sp.QueryModel.Items.Any())
                {
                    sp.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.Greater, 0));
                    // Ordering by INV_QTY ascending makes the smallest stock records get used up
                    // first.
                    var inventories = _unitofWork.DataContext.vinventory.Where(sp.QueryModel).OrderBy(q => q.INV_QTY).ToList();
                    var invdata = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(inventories);
                    var totalQty = invdata.Sum(q => q.USABLE_QTY);
                    var curQty = detail.MOVE_QTY ?? 0;
                    // If the combined usable quantity cannot cover the request, the exception
                    // reports that total.
                    if (totalQty < curQty)
                    {
                        throw new Exception($" {C.R("Inv_000156")}  ({totalQty}) {C.R("Inv_000157")} ");
                    }
                    int lineid = 1;
                    foreach (var q in invdata)
                    {
                        var data = new InvMoveDetailEditDTO();
                        WmsAutoMapper.Mapper.Map(q, data);
                        // Each record gives up to its usable quantity. Example: a request of 25
                        // against records with 10 and 20 usable gives lines of 10 and 15, and the
                        // loop stops once the remainder reaches 0.
                        var _curQty = curQty >= q.USABLE_QTY ? q.USABLE_QTY : curQty;
                        curQty = curQty >= q.USABLE_QTY ? curQty - q.USABLE_QTY : decimal.Zero;
                        data.MOVE_QTY = _curQty;
                        data.MOVE_STATUS_SC = detail.MOVE_STATUS_SC;
                        // With no target location the line gets an empty string. With no target
                        // case or LPN, the source record's value is kept.
                        data.TO_LOC = string.IsNullOrEmpty(detail.TO_LOC) ? "" : detail.TO_LOC;
                        data.TO_CASE_ID = string.IsNullOrEmpty(detail.TO_CASE_ID) ? q.CASE_ID : detail.TO_CASE_ID;
                        data.TO_LPN_ID = string.IsNullOrEmpty(detail.TO_LPN_ID) ? q.LPN_ID : detail.TO_LPN_ID;
                        data.MOVE_ID = _order.MOVE_ID;
                        data.TOTAL_GROSS_WGT = detail.TOTAL_GROSS_WGT;
                        data.TOTAL_NET_WGT = detail.TOTAL_NET_WGT;
                        data.TOTAL_VOLUME = detail.TOTAL_VOLUME;
                        data.IS_SERIAL = inboundFuction.checkSerailControl(_unity, detail.OWNER_ID, detail.SKU_ID);
                        // Only serials matching this record's lot, location, LPN and case are
                        // attached to the line.
                        if (data.IS_SERIAL == "Y" && detail.SERIAL_DETAILS != null && detail.SERIAL_DETAILS.Any())
                        {
                            data.SERIAL_DETAILS = detail.SERIAL_DETAILS
                                .Where(w => w.LOT == data.LOT && w.LOC == data.LOC && w.LPN_ID == data.LPN_ID
                                && w.CASE_ID == data.CASE_ID).ToList();
                        }

                        details_detail.Add(data);
                        // The number is written onto the requested detail, not the new line. It
                        // ends as the count of inventory records drawn for that request.
                        detail.LINE_ID = lineid++;
                        if (curQty == decimal.Zero)
                            break;
                    }
                }
            }
            return details_detail;
        }
    }
}
