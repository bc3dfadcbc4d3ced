/*
 * Manually allocates an inventory transfer order straight from its detail rows, creating one pick
 * detail per row that keeps the source lot, location, LPN and case as its target too. Each pick
 * detail is checked against the location strategy, together with the order's existing New pick
 * details. Inventory changes are gathered as SQL text in one shared StringBuilder. After every row
 * is handled, ProcessSpInvertory runs that SQL in batches, then the order is marked Allocated and
 * reviewed, and the unit of work commits. The method reads the order held in `_order`, so that
 * field must be set before the call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Transactions;
using Microsoft.AspNetCore.Http.Features;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Adapters.H5;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.SSE;
using SCM.WMS7.Service.UserAction;
using static Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions;
using SCM.WMS7.Service.IMQ.RabbitMQMaster;
using Quantum.FrameWorkCore.Common.Configuration;
using Microsoft.Extensions.Configuration;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using Newtonsoft.Json;
using SCM.WMS7.Service.Store;
using SCM.WMS7.DTO.TmsIface;
using SCM.WMS7.DTO.TmsIface.Request;
using SCM.WMS7.Service.TmsSnapshot;
using Quantum.FrameWorkCore.CommonModels.Exceptions;
using SCM.WMS7.Service.WapAlert;
using SCM.WMS7.DTO.O4Iface;
using SCM.WMS7.Service.BarCodeStrategy;
using SCM.WMS7.Service.IntegrationStrategy;
using SCM.WMS7.Service.WMS4.Service;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.Exceptions;
using SCM.WMS7.Service.DbContextManager;
using SCM.WMS7.Service.InvConvertRecord;
using SCM.WMS7.Service.ExamApi;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>
        /// Transfer-人工Allocated-按明细(1.并非用户界面修改分配数量，而是使用明细表上的转移数量 2.实际明细明文会作为转移核心内容)
        /// </summary>
        public void ManualAllocateFromDetail()
        {
            // Loads every detail row of the current order. These rows drive the whole allocation,
            // and each one is updated in place further down.
            var orderDetail = _repo.GetByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == _order.TRANSFER_ID, true, false);

            // An order without details throws before any pick detail, SQL or log entry is created.
            if (!orderDetail.Any())
                throw new BusinessException(C.R("InvTransferService_00004")); //该单据没有明细，无法分配

            var invTransRecord = _unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
            var common = _unity.Resolve<SCM.WMS7.Service.Inv.InvCommonMethod>();
            var locationService = _unity.Resolve<ILocationService>();

            #region Transfer-生成拣货单、更新分配数量 -智能策略2.0

            // Each ExecuteSpInventory call appends its inventory statements here. Nothing runs
            // against the database until ProcessSpInvertory is called after the loop.
            StringBuilder updateDataSql = new StringBuilder();
            IList<inv_transfer_pick_detail> pickDetailList = new List<inv_transfer_pick_detail>();
            inv_transfer_pick_detail transferPickDetail;
            //第一步：已经出现的库位明细
            var preLocData = _repo.GetByQuery<inv_transfer_pick_detail>(q => q.TRANSFER_ID == _order.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New, true, true).Select(s => new LocStrategyData()
            {
                Qty = s.TRANSFER_QTY,
                LpnId = s.TO_LPN_ID,
                CaseId = s.TO_CASE_ID,
                SkuId = s.SKU_ID,
                OwnerId = s.OWNER_ID,
                Loc = s.TO_LOC,
                KeyLot = s.KEY_LOT,
                OrderId = s.TRANSFER_ID
            }).ToList();
            // One pick detail is built per order detail. The New pick details loaded just above
            // are passed to every location check, so the strategy sees what the order already
            // places at each location.
            foreach (inv_transfer_detail d in orderDetail)
            {
                transferPickDetail = new inv_transfer_pick_detail();
                transferPickDetail.Extend(d);
                transferPickDetail.GUID = CommonMethod.GenerateGUID();
                transferPickDetail.TRANSFER_STATUS_SC = InvTransferStatus.New; //分配明细默认为New为了后面始终以detail为界限统计
                transferPickDetail.LOT = d.FROM_LOT;
                transferPickDetail.KEY_LOT = d.FROM_KEY_LOT;
                transferPickDetail.LOC = d.FROM_LOC;
                transferPickDetail.LPN_ID = d.FROM_LPN_ID;
                transferPickDetail.CASE_ID = d.FROM_CASE_ID;
                transferPickDetail.TO_LOT = ""; //转移目标批次暂时为空
                transferPickDetail.TO_KEY_LOT = ""; //转移目标批次(分开记录)暂时为空
                transferPickDetail.TO_LOC = transferPickDetail.LOC; //转移目标货位，原货位，目标货位若在上架时新增Lpn时修改【若存在多个LPN，不同LPN到不同货位以上过程只是为了让LPN一致】
                transferPickDetail.TO_LPN_ID = transferPickDetail.LPN_ID; //转移目标Lpn，原Lpn
                transferPickDetail.TO_CASE_ID = transferPickDetail.CASE_ID; //转移目标CaseID，原CaseID
                transferPickDetail.ConvertNULL(true);
                CommonMethod.AutoFillModelData<inv_transfer_pick_detail>(transferPickDetail, _unity, true, true, null);

                //货位策略检查：校验目标货位(整托货位验证标准检查)
                locationService.LocValidateCheck(transferPickDetail.TO_LOC, LocStrategyOperationType.Transfer, LocStrategyBusinessType.Transfer, new LocStrategyData()
                {
                    Qty = transferPickDetail.TRANSFER_QTY,
                    LpnId = transferPickDetail.TO_LPN_ID,
                    CaseId = transferPickDetail.TO_CASE_ID,
                    SkuId = transferPickDetail.SKU_ID,
                    OwnerId = transferPickDetail.OWNER_ID,
                    Loc = transferPickDetail.TO_LOC,
                    KeyLot = transferPickDetail.KEY_LOT,
                    OrderId = transferPickDetail.TRANSFER_ID
                }, preLocData);

                pickDetailList.Add(transferPickDetail);
                // Queues the allocation of the full TRANSFER_QTY of this pick detail under the
                // TransferAllocate operation, adding its SQL to updateDataSql.
                invTransRecord.ExecuteSpInventory(_unitofWork, transferPickDetail, "inv_transfer_pick_detail", "N", InvOperationType.TransferAllocate, Convert.ToDecimal(transferPickDetail.TRANSFER_QTY), null, false, updateDataSql);
                // Writes one allocation log entry for each detail row. An order with three details
                // gets three entries under the same TRANSFER_ID.
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = _order.TRANSFER_ID,
                    OperationModule = OperationModule.TRANSFER,
                    Operation = Operation.Allocation,

                });
                // Allocation always covers the whole requested quantity. A detail with
                // TRANSFER_QTY 40 ends with TRANSFER_ALLOCATED_QTY 40, and partial allocation
                // cannot happen here.
                d.TRANSFER_ALLOCATED_QTY = d.TRANSFER_QTY;
                d.TRANSFER_STATUS_SC = InvTransferStatus.Allocated; // 修改单据明细状态
               
            }
            // The pick details are only added to the context here. They reach the database at the
            // Commit below, while the inventory SQL runs directly just after.
            _unitofWork.DataContext.inv_transfer_pick_detail.AddRange(pickDetailList);
            ProcessSpInvertory(updateDataSql);

            UpdateOrderStatus(InvTransferStatus.Allocated, false, false);

            _order.REVIEWED_BY = loginUser.UserID;
            _order.REVIEWED_DATE = DateTime.Now;
            // Review fields and the status change are saved in this same commit, after the
            // inventory SQL has already been executed.
            _unitofWork.Commit(true);
            #endregion
        }
        #region 共用方法
        /// <summary>
        /// Splits the gathered SQL on ';', dropping empty pieces, and runs it through ExecuteSqlRaw
        /// in groups of at most 500 statements. Each group is joined again with ';' and passed
        /// through SpecStrMethod first.
        /// </summary>
        private void ProcessSpInvertory(StringBuilder updateInventorySql)
        {
            // With an empty builder, meaning no statements were queued, nothing is executed.
            if (updateInventorySql.Length > 0)
            {
                List<string> sqlList = new List<string>();
                List<string> sqlArr = updateInventorySql.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // With 500 statements or fewer, the builder's whole text is sent in one call and
                // is not split up. Splitting only starts at 501.
                if (sqlArr.Count > 500)
                {
                    int segmentation = 0;
                    while (true)
                    {
                        // Chunks are taken by index. For 1200 statements the batches are 500, 500
                        // and 200, and the loop ends because the 200 batch is short.
                        var execSqlArr = sqlArr.Skip(segmentation * 500).Take(500).ToList();
                        // Needed when the count is an exact multiple of 500. For 1000 statements,
                        // the third pass takes nothing and leaves the loop here.
                        if (execSqlArr.Count == 0)
                            break;
                        string updateSql = string.Join(";", execSqlArr.Select(s => { return CommonMethod.SpecStrMethod(s); }).ToArray());
                        sqlList.Add(updateSql);

                        if (execSqlArr.Count < 500)
                            break;

                        segmentation++;
                    }
                }
                else
                {
                    string updateSql = CommonMethod.SpecStrMethod(updateInventorySql.ToString());
                    sqlList.Add(updateSql);
                }

                sqlList.ForEach(sql =>
                {
                    // Batches run one after another in list order, each as its own raw SQL call on
                    // the unit of work's context.
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(sql);
                });
            }
        }
        #endregion

    }
}
