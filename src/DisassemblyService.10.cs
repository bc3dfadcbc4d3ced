/*
 * Turns a disassembly quantity taken from one pick detail into component disassembly_detail rows,
 * at most one per BOM line. Each row's quantity is the requested amount times the BOM ratio, less
 * what already exists for the same pick and SKU, or capped at what is left over the whole order.
 * With autoComplete set, each row is also posted to inventory and logged. All new rows are then
 * batch inserted.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.DisassemblyOrder;
using SCM.WMS7.DTO.CommonDTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.Common.CommonBaseProcessor;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using Dapper;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.OperationLog;
using AutoMapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Inventory;
using Quantum.Framework.Core.NetCore.Exceptions;
using SCM.WMS7.Service.RedisTool;
using SCM.WMS7.DTO.Refresh;
using SCM.WMS7.DTO.FindWay;
using SCM.Log.EntityFramework;
using MySqlConnector;
using SCM.WMS7.DTO.DisassemblyOrder.Enum;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        /// <summary>
        /// Mutates orderDetails by appending the new rows, so the caller's list reflects them. It
        /// returns only the rows created in this call.
        /// </summary>
        private List<disassembly_detail> CreateDisassemblyDetail(disassembly_order order, List<disassembly_bom_detail> orderBoms, List<disassembly_detail> orderDetails, disassembly_pick_detail pickDetail, lot_attribute lot, decimal disassemblyQty, bool autoComplete = false)
        {
            var insertDisassemblyDetails = new List<disassembly_detail>();
            //当前明细的ID从现在存在的最大ID +1，如果没有，从1开始加
            //判断是否有记录插入
            decimal detailId = orderDetails.Count == 0 ? 1 : orderDetails.Max(d => d.LINE_ID) + 1;
            // Built once before the loop. Rows added inside the loop do not update this map.
            var currentDisMap = orderDetails.GroupBy(g => new { g.DISASSEMBLY_PICK_ID, g.SKU_ID }).ToDictionary(k => k.Key, v => v.Sum(s => s.DISASSEMBLY_QTY));//已经分解的数量的结果集
            foreach (var bom in orderBoms)
            {
                decimal? discQty = disassemblyQty * bom.BOM_QTY; //需要分解的预计数量
                decimal? realDiscQty = bom.DISASSEMBLY_CONFIRM_QTY;//已经分解的数量
                // PickDetails is the instance-level collection, not only pickDetail. For example,
                // picked 10 plus disassembled 5 with BOM_QTY 2 gives a total of 30.
                decimal? totalDiscQty = PickDetails.Sum(s => s.PICKED_QTY + s.DISASSEMBLED_QTY) * bom.BOM_QTY; //总需要分解数量
                // A BOM line whose confirmed quantity already reaches the order-wide total gets no
                // new row.
                if (realDiscQty >= totalDiscQty)
                    continue;
                if (currentDisMap.Any(a => a.Key.SKU_ID == bom.SKU_ID && a.Key.DISASSEMBLY_PICK_ID == pickDetail.DISASSEMBLY_PICK_ID))
                {
                    totalDiscQty = discQty;
                    realDiscQty = currentDisMap.First(a => a.Key.SKU_ID == bom.SKU_ID && a.Key.DISASSEMBLY_PICK_ID == pickDetail.DISASSEMBLY_PICK_ID).Value;
                    // For example, disassemblyQty 5 with BOM_QTY 2 requests 10. If 4 already exist
                    // for this pick and SKU, 6 remain.
                    discQty = totalDiscQty - realDiscQty.GetValueOrDefault();  //扣除已经完成的部分
                }
                else
                {

                    totalDiscQty = PickDetails.Sum(s => s.PICKED_QTY + s.DISASSEMBLED_QTY) * bom.BOM_QTY;
                    realDiscQty = bom.DISASSEMBLY_CONFIRM_QTY;
                    totalDiscQty = totalDiscQty - realDiscQty;  //扣除已经完成的部分
                    // With a total of 30 and 24 confirmed, only 6 remain. A request of 10 is cut
                    // to 6 by recomputing total minus confirmed below.
                    if (discQty > totalDiscQty)
                    {
                        realDiscQty = PickDetails.Sum(s => s.PICKED_QTY + s.DISASSEMBLED_QTY) * bom.BOM_QTY;
                        totalDiscQty = bom.DISASSEMBLY_CONFIRM_QTY;
                        discQty = (realDiscQty - totalDiscQty).GetValueOrDefault();
                    }
                }

                // Zero or negative quantities create no row. detailId only advances when a row is
                // made, so LINE_IDs stay consecutive.
                if (!(discQty <= 0))
                {
                    //创建分解记录
                    var discDetail = GenerateDisassemblyDetail(order, bom, pickDetail, lot, detailId++, null, discQty);
                    if (autoComplete)
                    {
                        discDetail.DISASSEMBLY_DETAIL_STATUS = DisassemblyDetailStatus.Disassembly.ToString();
                        // Auto-completed rows take effect in inventory immediately, as a
                        // disassembly-add transaction.
                        _invTransRecord.InsertDisassemblyAddInvTrans(_unity, discDetail, SourceTransType.DisassemblyAdd);
                        var history = WmsAutoMapper.Mapper.Map<disassembly_detail, receipt_detail_history>(discDetail);
                        // The history record carries the row's owner as the SKU owner for the
                        // inventory procedure.
                        history.SKU_OWNER_ID = discDetail.OWNER_ID;
                        // Runs the receipt-receiving inventory update with the row's quantity, as
                        // if the components were received.
                        _invTransRecord.ExecuteSpInventory(_unitofWork, history, "receipt_detail_history", "Y", InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(discDetail.DISASSEMBLY_QTY));
                        _operationLogProcessor.Log(new SCM.WMS7.Service.OperationLog.OperationInfo()
                        {
                            BussnessId = order.DISASSEMBLY_ID,
                            OperationModule = OperationModule.DISASSEMBLY,
                            Operation = SCM.WMS7.Service.OperationLog.Operation.Disassembly
                        });
                    }
                    //将加入明细插入记录集合中
                    orderDetails.Add(discDetail);
                    //新插入的明细进行保存
                    insertDisassemblyDetails.Add(discDetail);
                }
            }
            // All new rows are written in one batch after the loop, including any that were
            // auto-completed.
            _repo.BatchInsert(insertDisassemblyDetails.ToArray());
            return insertDisassemblyDetails;
        }

    }
}
