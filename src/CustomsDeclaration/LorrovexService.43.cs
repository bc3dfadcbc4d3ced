/*
 * Supports the tally work order flow. It covers four jobs: matching a scanned code to a SKU on
 * given receipts, writing inventory operation log rows and reading them back as DTOs, flattening
 * packing plans and joining sync result ids, and freezing serial-tracked inventory. The freeze
 * path builds one isolate move per owner and creates and allocates each move through a resolved
 * move service. It then writes serial move rows and updates the serial records, all inside one
 * ReadCommitted transaction that is reset and rolled back on failure. The two log writers differ
 * only in how the row reaches storage: direct repository insert with an optional commit, or a
 * unit-of-work wrapper insert with no commit.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.DTOs;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DO;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Specification;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Interface;
using SCM.WMS7.Contract.Interface.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.Tally;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        #region 创建理货加工单流程

        /// <summary>
        /// 分析商品货主下的那个Sku
        /// </summary>
        public string AnalysisSku(List<string> receiptId, string ownerId, string skuId)
        {
            // Stays empty when the receipts have no detail lines. Otherwise it is overwritten by
            // each parse attempt below.
            string _Sku = string.Empty;
            //收货单明细体中的skuId
            List<string> rdskuid = _repo.GetQueryableByQuery<receipt_detail>(n => receiptId.Contains(n.RECEIPT_ID), false).Select(n => n.SKU_ID).Distinct().ToList();
            // The receipt SKU query runs before this try, so its failure propagates to the caller.
            // Failures from here on are logged and swallowed.
            try
            {
                // With no receipt SKUs nothing can match, so the barcode lookup and parses are
                // skipped.
                if (!rdskuid.Any()) { return _Sku; }
                // Candidates are tried in a fixed order: the raw input as a SKU id, then the
                // owner's barcode lookups, then the HKModel parse, then the NineCode parse. The
                // first candidate present in the receipt SKU list wins. For example, if skuId
                // itself is on the receipts, it is returned unchanged.
                if (rdskuid.IndexOf(skuId) > -1)
                {
                    return skuId;
                }
                List<string> skuscan = new List<string>();
                // A failed barcode lookup is logged and treated as no matches, so the parse
                // fallbacks still run.
                try
                {
                    skuscan = CommonMethod.GetSkuIDBySkuBarcode(ownerId, skuId, _unity);
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                // Returns the first barcode-derived id that appears on the receipts, in the order
                // the lookup returned them.
                foreach (var item in skuscan)
                {
                    if (rdskuid.IndexOf(item) > -1)
                    {
                        return item;
                    }
                }
                //18位条码
                _Sku = HKModelAnalysisSkuId(skuId);
                if (rdskuid.IndexOf(_Sku) > -1)
                {
                    return _Sku;
                }

                //九位码(V1000055648)
                _Sku = NineCodeAnalysisSkuId(skuId);
                if (rdskuid.IndexOf(_Sku) > -1)
                {
                    return _Sku;
                }
            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
            }
            // If neither parse matches, this returns the NineCode parse output rather than an
            // empty string. After a caught exception it returns whatever _Sku held at that moment.
            return _Sku;
        }


        /// <summary>
        /// 添加理货加工单操作日志
        /// </summary>
        /// <param name="inventoryid">库存id</param>
        /// <param name="operationlog">操作日志</param>
        /// <param name="operationpar">参数</param>
        public void AddTallyWorkOrderOperation(string inventoryid, string operationlog, string operationpar, string operationtype = "", bool operationstatus = true, string operationname = "", bool isCommit = true)
        {
            // Any failure, including the insert or the commit, is logged at debug level and
            // swallowed, so the caller continues.
            try
            {
                // Defaults apply: an empty log becomes "{1}", an empty name becomes the tally work
                // order label, and an empty type becomes VAS.
                if (string.IsNullOrEmpty(operationlog))
                    operationlog = "{1}";
                if (string.IsNullOrEmpty(operationname))
                    operationname = "理货加工单";
                if (string.IsNullOrEmpty(operationtype))
                    operationtype = OperationType.VAS;

                // The message is cut to its first 500 characters and prefixed with "【{0}】". A
                // 620-character message therefore keeps 500 characters, for a 505-character field.
                // OPERATION_ID is a fresh GUID in "N" form (32 hex digits, no hyphens), and WH_ID
                // comes from the current warehouse model.
                inventory_operation operation = new inventory_operation()
                {
                    INVENTORY_ID = inventoryid,
                    OPERATION_ID = Guid.NewGuid().ToString("N"),
                    OPERATION_TYPE = operationtype,
                    OPERATION_USER = _user.UserID,
                    OPERATION_USER_NAME = _user.UserName,
                    OPERATION_DATE = DateTime.Now,
                    OPERATION_STATUS = operationstatus ? "Success" : "Failure",
                    OPERATION_NAME = operationname,
                    OPERATION_LOG = "【{0}】" + (operationlog.Length > 500 ? operationlog.Substring(0, 500) : operationlog),
                    OPERATION_PAR = operationpar,
                    WH_ID = _whModel.WH_GID
                };
                _repo.Insert<inventory_operation>(operation);
                // Passing false leaves the inserted row pending, so it is saved by whatever later
                // commit the caller performs.
                if (isCommit)
                {
                    _unitofWork.Commit();
                }

            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
            }

        }
        /// <summary>
        /// 添加理货加工单操作日志
        /// 拆分逻辑一致性
        /// </summary>
        /// <param name="inventoryid">库存id</param>
        /// <param name="operationlog">操作日志</param>
        /// <param name="operationpar">参数</param>
        public void AddTallyWorkOrderOperationNew(string inventoryid, string operationlog, string operationpar,
            string operationtype = "", bool operationstatus = true, string operationname = "")
        {
            try
            {
                if (string.IsNullOrEmpty(operationlog))
                    operationlog = "{1}";
                if (string.IsNullOrEmpty(operationname))
                    operationname = "理货加工单";
                if (string.IsNullOrEmpty(operationtype))
                    operationtype = OperationType.VAS;

                // Builds the same row as AddTallyWorkOrderOperation, with the same defaults and
                // the same 500-character truncation.
                inventory_operation operation = new inventory_operation()
                {
                    INVENTORY_ID = inventoryid,
                    OPERATION_ID = Guid.NewGuid().ToString("N"),
                    OPERATION_TYPE = operationtype,
                    OPERATION_USER = _user.UserID,
                    OPERATION_USER_NAME = _user.UserName,
                    OPERATION_DATE = DateTime.Now,
                    OPERATION_STATUS = operationstatus ? "Success" : "Failure",
                    OPERATION_NAME = operationname,
                    OPERATION_LOG = "【{0}】" + (operationlog.Length > 500 ? operationlog.Substring(0, 500) : operationlog),
                    OPERATION_PAR = operationpar,
                    WH_ID = _whModel.WH_GID
                };
                // The row is only handed to the wrapper here. It is persisted when the wrapper's
                // work is committed elsewhere. Failures are logged at error level with the full
                // exception.
                _unitOfWorkWrap.Insert(operation);
            }
            catch (Exception e)
            {
                LogEx.LogError(e);
            }
        }


        /// <summary>
        /// 获取理货加工单操作流水
        /// </summary>
        public List<InventoryOperationEditDTO> PartialGetTallyWorkOrderOperation(string inventoryid)
        {
            // Only VAS-typed rows for this inventory id are read, so log rows written with another
            // operationtype are not returned.
            List<inventory_operation> db = _repo.GetByQuery<inventory_operation>(c => c.INVENTORY_ID == inventoryid && c.OPERATION_TYPE == OperationType.VAS, true, false);
            // An empty query result returns a new empty list without going through the mapper.
            if (db.Count == 0) return new List<InventoryOperationEditDTO>();
            return WmsAutoMapper.Mapper.Map<List<inventory_operation>, List<InventoryOperationEditDTO>>(db);


        }

        /// <summary>
        /// 获取装箱计划集合
        /// </summary>
        public List<tally_work_packing_plan> GetWorkPackingPlans(Dictionary<string, List<tally_work_packing_plan>> dic)
        {
            // Concatenates all dictionary values in enumeration order. Keys are dropped and
            // duplicate plans are kept.
            List<tally_work_packing_plan> list = new List<tally_work_packing_plan>();
            foreach (var item in dic)
            {
                list.AddRange(item.Value);
            }
            return list;
        }

        /// <summary>
        /// 获取箱唯一号集合
        /// </summary>
        public string GetCaseIdStr(List<SyncResult> resultList, List<tally_work_packing_plan> planList, bool isOk = true)
        {
            // With isOk true it collects results whose IS_OK is exactly "Y". With false it
            // collects every other value, including null. The DATA_IDs are joined with commas, for
            // example "A,B", and the result is an empty string when none match.
            List<string> caseIdList = new List<string>();
            if (isOk)
            {
                caseIdList = resultList.Where(c => c.IS_OK == "Y").Select(c => c.DATA_ID).ToList();
            }
            else
            {
                caseIdList = resultList.Where(c => c.IS_OK != "Y").Select(c => c.DATA_ID).ToList();
            }

            if (caseIdList.Count == 0) return string.Empty;

            return string.Join(',', caseIdList.ToArray());
        }


        /// <summary>
        /// 冻结商品
        /// </summary>
        public void IsolateInvSerials(string ids, string reason, string resonDes)
        {
            // Ids are comma separated with empty entries dropped, so "a,,b" yields two ids. Ids
            // with no matching serial are simply absent from the query result.
            List<string> guids = ids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<inv_serial> serials = _repo.GetByQuery<inv_serial>(c => guids.Contains(c.SERIAL_GUID), true, false);

            // Only New and WaitingShipping serials may be frozen. Any other status throws before
            // anything is moved or changed.
            if (serials.Any(c => c.SERIAL_STATUS != InvSerialStatus.New && c.SERIAL_STATUS != InvSerialStatus.WaitingShipping))
            {
                throw new BusinessException(C.R("WMS.Service.Inbound.IsolateInv.Error3"));
            }

            // WaitingShipping serials are split off here: they later get only a status change with
            // no move. The remaining serials are the ones moved.
            List<inv_serial> readyOut = serials.Where(c => c.SERIAL_STATUS == InvSerialStatus.WaitingShipping).ToList();
            serials = serials.Where(c => c.SERIAL_STATUS != InvSerialStatus.WaitingShipping).ToList();



            // Owners are loaded once so each owner's move can carry its SERIAL_CONTROL flag.
            List<string> owners = serials.Select(c => c.OWNER_ID).Distinct().ToList();
            List<owner> _Owners = _repo.GetByIDs<owner>(c => c.OWNER_ID, owners, false);

            // Groups serials by owner. Each group becomes exactly one isolate move.
            List<KeyValuePair<string, List<inv_serial>>> kvs = serials
              .GroupBy(c => c.OWNER_ID)
              .ToDictionary(c => c.Key, x => x.ToList()).ToList();


            InvMoveService invMoveService = _unity.Resolve<InvMoveService>();
            // The InvMoveServiceNew instance creates and allocates the moves. Its Details are read
            // back after each call.
            InvMoveServiceNew invMoveServiceNew = _unity.Resolve<InvMoveServiceNew>();;
            List<InvMoveEditDTO> moves = new List<InvMoveEditDTO>();
            List<inv_move_detail> moveDetails = new List<inv_move_detail>();

            try
            {
                foreach (var item in kvs)
                {
                    owner owner = _Owners.FirstOrDefault(c => c.OWNER_ID == item.Key);
                    // Each detail moves exactly one unit of one serial to location "GLHW", with
                    // the lot, LPN, case and source location copied from the serial. The serial
                    // number goes into MOVED_UDF1 so the detail can be matched back to its serial
                    // after the move.
                    InvMoveEditDTO trans = new InvMoveEditDTO()
                    {
                        OWNER_ID = item.Key,
                        MOVE_TYPE_SC = "IsolateMove",
                        MOVE_MODE_SC = "RFMove",
                        SERIAL_CONTROL = owner.SERIAL_CONTROL,
                        DETAILS = item.Value.Select(c =>
                        {
                            decimal moveQty = 1m;
                            return new InvMoveDetailEditDTO()
                            {
                                OWNER_ID = item.Key,
                                SKU_ID = c.SKU_ID,
                                MOVE_QTY = moveQty,
                                MOVED_UDF1 = c.SERIAL_NO,
                                TO_LOC = "GLHW",
                                IS_SERIAL = "Y",
                                LPN_ID = c.LPN_ID,
                                CASE_ID = c.CASE_ID,
                                LOC = c.LOC,
                                SERIAL_QTY = 1,
                                LOT = c.LOT,
                                KEY_LOT = c.KEY_LOT
                            };
                        }).ToList()
                    };
                    moves.Add(trans);
                }
            }
            catch (Exception e)
            {
                // Errors while building the moves are logged and rethrown as a business exception,
                // with the message passed through C.R.
                LogEx.LogDebug(e.Message);
                throw new BusinessException(C.R(e.Message));
            }

            // Moves, serial move rows and serial status updates share one ReadCommitted
            // transaction, so they commit or roll back together.
            using (IDbContextTransaction Trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var item in moves)
                    {
                        // Details is read right after each CreateAndOneClickAllocate call, so it
                        // holds the details of the move just created. These are turned into serial
                        // move rows, batch inserted, and collected for the status update.
                        invMoveServiceNew.CreateAndOneClickAllocate(item, item.DETAILS);

                        //插入移动流水
                        List<inv_move_serial_detail> moveSerials = BuildSerialDetail(invMoveServiceNew.Details);
                        _repo.BatchInsert(moveSerials.ToArray());
                        moveDetails.AddRange(invMoveServiceNew.Details);
                    }

                    foreach (var item in moveDetails)
                    {
                        // The serial is matched back through MOVED_UDF1. The update records the
                        // previous status as text in UDF1, the move id in UDF2, the user, a
                        // yyyy-MM-dd HH:mm:ss timestamp, the reason and the description, and sets
                        // the status to 70.
                        inv_serial serial = serials.First(c => c.SERIAL_NO == item.MOVED_UDF1);
                        if (serial != null)
                        {
                            serial.SERIAL_UDF1 = serial.SERIAL_STATUS.ToString();
                            serial.SERIAL_UDF2 = item.MOVE_ID;
                            serial.SERIAL_STATUS = 70;
                            serial.SERIAL_UDF3 = _user.UserID;
                            serial.SERIAL_UDF4 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            serial.SERIAL_UDF5 = reason;
                            serial.SERIAL_UDF6 = resonDes;
                        }
                        _unitofWork.Commit();
                    }

                    // Waiting-shipping serials keep their previous status in UDF1 and also go to
                    // 70. They get no move id, user, timestamp or reason fields.
                    readyOut.ForEach(c =>
                    {
                        c.SERIAL_UDF1 = c.SERIAL_STATUS.ToString();
                        c.SERIAL_STATUS = 70;

                    });
                    // Saves the ready-out changes before the database transaction itself is
                    // committed.
                    _unitofWork.Commit();

                    //提交事务
                    Trans.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        // Reset clears the pending unit-of-work changes before the rollback. A
                        // failure during cleanup is only logged, so the original exception is the
                        // one rethrown.
                        _unitofWork.Reset();
                        Trans.Rollback();
                    }
                    catch (Exception e2)
                    {
                        LogEx.LogDebug(e2.Message);
                    }


                    throw;
                }
            }

        }

        #endregion
    }
}
