/*
 * Turns staging rows in cstms_inv_num that are marked IS_CREATED = 'N' into shipping orders, or
 * cancels the matching orders, and reports one SyncResult per order. SaveTempDataToShippingOrder
 * groups the rows by CSTMS_INV_NUM into orders. It fills in owner, order type and transport mode,
 * runs CheckSaveSku and CheckSaveCustomer for all orders in one transaction, then saves or cancels
 * each order in its own transaction. After each order succeeds, ExecSqls sets the order's staging
 * rows to 'Y' or 'C'. The shared _unitofWork and its DataContext open every explicit transaction,
 * and its Commit runs before each transaction's Commit. CheckSavePackDatas and GetPackData insert
 * pack records that are missing, each with nine level rows.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using static SCM.WMS7.Service.CustomsDeclaration.Utils;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.JsonEx;

using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

using SCM.WMS7.DTO.Enum.Query;
using SCM.WMS7.DTO.Edit.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.Sony;
using Microsoft.EntityFrameworkCore;
using static EFCore.BulkExtensions.DbContextUtils;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 私有变量
        private IWmsWorkContext _unity;//工作环境
        private CrudRepositoryBase _repo;//仓储
        /// <summary>
        /// The unit of work whose DataContext opens every explicit transaction below; ExecSqls also
        /// commits it inside those transactions.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;//工作单元 用于管理事务
        /// <summary>
        /// Warehouse configuration; its WH_GID is passed along with each operation error log entry.
        /// </summary>
        private WHConfigQueryDTO _whModel;//仓库配置
        /// <summary>
        /// Outbound service that deletes, saves and cancels shipping orders for this import.
        /// </summary>
        private OutboundInfoService _outboundInfoService;
        #endregion


        /// <summary>
        /// Joins raw SQL statements into batches of up to 200, runs each batch, then commits the
        /// unit of work once. With 450 statements the batches hold 200, 200 and 50, and the loop
        /// stops at the short batch. With 400 statements a third pass gets nothing and stops.
        /// Statements are appended with no separator, so callers end each one with ';'.
        /// </summary>
        private void ExecSqls(List<string> resList)
        {
            var sqlDatas = new List<string>();
            // Exactly 200 statements still go to the single-batch branch.
            if (resList.Count > 200)
            {
                int times = 0;
                while (true)
                {
                    var subSQL = resList.Skip(times * 200).Take(200).ToList();
                    if (subSQL.Count == 0) break;
                    var sqlBuilder = new StringBuilder();
                    subSQL.ForEach(f =>
                    {
                        sqlBuilder.Append(f);
                    });
                    sqlDatas.Add(sqlBuilder.ToString());
                    if (subSQL.Count < 200) break;
                    times++;
                }
            }
            else
            {
                var sqlBuilder = new StringBuilder();
                resList.ForEach(f =>
                {
                    sqlBuilder.Append(f);
                });
                // An empty list yields no batch, so nothing runs and the unit of work is not
                // committed.
                if (resList.Any())
                {
                    sqlDatas.Add(sqlBuilder.ToString());
                }
            }
            if (sqlDatas.Any())
            {
                sqlDatas.ForEach(f =>
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal. Backslashes are doubled first so
        /// the quote doubling is not touched afterwards, e.g. O'B\ becomes O''B\\. Null stays null
        /// and so interpolates as an empty string.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns results for saved orders first, then for cancelled ones. A failed order is
        /// logged and rolled back and gets an IS_OK "N" entry, and the loop moves on. It throws
        /// only when no staging rows qualify.
        /// </summary>
        public List<SyncResult> SaveTempDataToShippingOrder()
        {
            var datas = new List<SyncResult>();
            // Only rows not yet processed that have both an invoice number and a product code are
            // taken.
            var allDatas = _repo.SqlQuery<cstms_inv_num>("SELECT * FROM cstms_inv_num WHERE IS_CREATED = 'N' AND (CSTMS_INV_NUM != '' AND CSTMS_INV_NUM IS NOT NULL) AND (PRODUCT_CODE != '' AND PRODUCT_CODE IS NOT NULL)");
            if (allDatas == null || !allDatas.Any()) throw new BusinessException(C.R("没有可保存的订单临时数据"));
            var user = UserContext.GetLoginUser();
            var saveDatas = new List<ShippingOrderEditDTO>();
            var cancelDatas = new List<ShippingOrderEditDTO>();
            // Each invoice number becomes one order, and the first row of the group supplies the
            // header values.
            foreach (var subOrderData in allDatas.GroupBy(g => g.CSTMS_INV_NUM))
            {
                var orderData = subOrderData.First();
                orderData.CREATED_DATE = null;
                var mainData = WmsAutoMapper.Mapper.Map<cstms_inv_num, ShippingOrderEditDTO>(orderData);
                // Only the first row's CANCEL_FLG decides a cancel. Cancelled orders skip all
                // enrichment and detail mapping and are handled after the saves.
                if (orderData.CANCEL_FLG == "Y")
                {
                    cancelDatas.Add(mainData);
                    continue;
                }
                // Each of these UDF fields stores a "code,name" pair, e.g. AREA_CD A1 and
                // AREA_NAME East give "A1,East". When both are null the field holds just ",".
                mainData.SO_UDF5 = $"{orderData.AREA_CD},{orderData.AREA_NAME}";
                mainData.SO_UDF7 = $"{orderData.FWDR_CODE},{orderData.FWDR_NAME}";
                mainData.SO_UDF8 = $"{orderData.SERVICE_CLASS},{orderData.SERVICE_CLASS_DESC}";
                mainData.SO_UDF9 = $"{orderData.SCHL_TYPE},{orderData.SCHL_TYPE_DESC}";
                mainData.SO_UDF10 = $"{orderData.FREIGHT_PC_CODE},{orderData.FREIGHT_PC_DESC}";
                mainData.SO_UDF16 = $"{orderData.POL},{orderData.POL_DESC}";
                mainData.SO_UDF17 = $"{orderData.POD},{orderData.POD_DESC}";
                mainData.SO_UDF18 = $"{orderData.DELI_PLACE_CODE},{orderData.DELI_PLACE_NAME}";
                mainData.SO_UDF19 = $"{orderData.FINAL_DEST_CODE},{orderData.FINAL_DEST_NAME}";
                mainData.SO_UDF20 = $"{orderData.PACK_MTHD_CODE},{orderData.PACK_MTHD_DESC}";
                mainData.SO_UDF22 = orderData.DO_SOUKU_CODE;
                // A date that cannot be parsed leaves pickTime at MinValue, so ORDER_DATE keeps
                // its mapped value. A parsed date keeps its day, but its time is replaced with
                // 08:00:00.
                if (!string.IsNullOrEmpty(orderData.PICK_UP_DATE))
                {
                    DateTime pickTime = DateTime.MinValue;
                    DateTime.TryParse(orderData.PICK_UP_DATE,out pickTime);
                    if(pickTime != DateTime.MinValue)
                    {
                        mainData.ORDER_DATE = DateTime.Parse(pickTime.ToString("yyyy-MM-dd 08:00:00"));
                    }
                }
                // Same rule as the pickup date: REQUEST_SHIP_DATE is set to 08:00 on the parsed
                // cut day, and only when the value parses.
                if (!string.IsNullOrEmpty(orderData.DO_CUT_DATE))
                {
                    DateTime doTime = DateTime.MinValue;
                    DateTime.TryParse(orderData.DO_CUT_DATE, out doTime);
                    if (doTime != DateTime.MinValue)
                    {
                        mainData.REQUEST_SHIP_DATE = DateTime.Parse(doTime.ToString("yyyy-MM-dd 08:00:00"));
                    }
                }
                // Every row of the group, the first one included, becomes a detail line.
                mainData.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<cstms_inv_num>, List<ShippingOrderDetailEditDTO>>(subOrderData.ToList());

                // Lines are numbered 1 to n in the order of the group's rows.
                int lineId = 1;
                mainData.ShippingOrderDetailList.ForEach(f =>
                {
                    f.LINE_ID = lineId++;
                });

                saveDatas.Add(mainData);
            }

            LogEx.LogInfo("cancelDatas:" + JsonConvert.JsonSerializer(cancelDatas, false));
            LogEx.LogInfo("saveDatas:" + JsonConvert.JsonSerializer(saveDatas, false));
            // Master data for all orders to save is prepared in one transaction. If it fails, it
            // is logged and rolled back, and the per-order saves below still run.
            using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    if (saveDatas.Any())
                    {
                        #region 包装及货品
                        // All owners are searched when matching an owner.
                        var owners = _repo.GetQueryableByQuery<owner>(q => true, false).ToList();
                        //获取参数配置的订单类型
                        var typeCode = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, _unity).Details.OrderBy(o => o.SEQ_NO).First();
                        // The order type is the SHIPPING_ORDER_TYPE code with the lowest SEQ_NO.
                        // If there is no such code, First throws, and the catch rolls this
                        // transaction back.
                        LogEx.LogInfo($"typeCode:{typeCode}");
                        saveDatas.ForEach(f =>
                        {
                            f.ORDER_TYPE_SC = typeCode.SYS_CODE;
                            //处理订单的货主
                            var ownerData = owners.FirstOrDefault(f1 => (string.IsNullOrEmpty(f1.OWNER_UDF1) ? "" : f1.OWNER_UDF1).Contains(f.OWNER_ID));
                            // When no owner matches, the header and lines keep the owner values
                            // mapped from the staging row.
                            if (ownerData != null)
                            {
                                f.OWNER_ID = ownerData.OWNER_ID;
                                f.OWNER_NAME = ownerData.OWNER_NAME;
                                f.SKU_OWNER_ID = ownerData.OWNER_ID;
                                f.ShippingOrderDetailList.ForEach(f1 =>
                                {
                                    f1.OWNER_ID = ownerData.OWNER_ID;
                                    f1.SKU_OWNER_ID = ownerData.OWNER_ID;
                                });
                            }
                            // Builds the tenant-scoped key, e.g. TTID T1 and mode SEA give
                            // "T1.PUBLIC.SEA". An empty mode leaves the mapped GID as it is.
                            f.TRANSPORT_MODE_GID = string.IsNullOrEmpty(f.TRANSPORT_MODE_ID) ? f.TRANSPORT_MODE_GID : user.TTID + ".PUBLIC." + f.TRANSPORT_MODE_ID;
                        });
                        CheckSaveSku(saveDatas);
                        LogEx.LogInfo("包装及货品保存成功");
                        #endregion

                        #region 客户
                        CheckSaveCustomer(saveDatas);
                        LogEx.LogInfo("客户保存成功");
                        #endregion
                        // The unit of work is committed before the database transaction.
                        _unitofWork.Commit();
                        dbContextTransaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    Rollback(_unitofWork, dbContextTransaction);
                }
            }
            LogEx.LogInfo("开始处理新建出库订单");
            // Each order gets its own transaction, so one failure rolls back only that order.
            foreach (var sitem in saveDatas)
            {
                using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // An existing order in New status is deleted and created again. Any other
                        // status records an error log entry and throws, and the catch turns that
                        // into an "N" result.
                        var orderData = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID);
                        if (orderData != null)
                        {
                            LogEx.LogInfo("订单" + sitem.SHIPPING_ORDER_ID + ",存在");
                            #region 校验是否为开放状态,删除开放状态的出库订单
                            if (orderData.ORDER_STATUS_SC != CommonStatus.New)
                            {
                                string errMsg = $"订单：{sitem.SHIPPING_ORDER_ID}，存在非开放状态订单，不能创建";
                                #region 记录报错
                                var logData = new operation_error_log()
                                {
                                    OPEARTION_MODULE = C.R("出库订单"),
                                    OPEARTION_FUNCTION = C.R("出库订单导入"),
                                    OPEARTION_INTERFACE_NAME = "SaveTempDataToShippingOrder",
                                    OPERATION_DEVICE_TYPE = ((EnumOperationDeviceType)EnumOperationDeviceType.PDA).ToString(),
                                    OPERATION_ERROR_CONTENT = errMsg,
                                    OPERATION_NAME = C.R("出库订单"),
                                    ORDER_ID = sitem.SHIPPING_ORDER_ID,
                                    OPERATION_TYPE = "SHIPPING_ORDER"
                                };
                                LogEx.LogError(errMsg);
                                CommonMethod.OrderOperationErrorLog(logData, _unity, _unitofWork, _whModel.WH_GID, isCommit: true);
                                #endregion
                                throw new BusinessException(errMsg);
                            }
                            else
                            {
                                _outboundInfoService.DeleteShippingOrder(new List<object[]>() { new object[] { sitem.SHIPPING_ORDER_ID } }, _unity, true);
                                LogEx.LogInfo("订单" + sitem.SHIPPING_ORDER_ID + ",已存在,开放状态删除");
                            }
                            #endregion
                        }

                        #region 保存出库单业务数据
                        // A non-empty errData means the save failed. The message is the last
                        // element of the first entry, which is cast to List<object>.
                        var errData = _outboundInfoService.SaveShippingOrder("", new List<object>() { sitem}, _unity, isNotConsoleMsg: false, isSync: true);
                        LogEx.LogInfo("_outboundInfoService.SaveShippingOrder结果:" + JsonConvert.JsonSerializer(sitem, false));
                        if (errData.Any())
                        {
                            string errMsg = $"出库订单：{sitem.SHIPPING_ORDER_ID}，错误信息：{(errData.First() as List<object>).Last().ToString()}";
                            #region 记录报错
                            var logData = new operation_error_log()
                            {
                                OPEARTION_MODULE = C.R("出库订单"),
                                OPEARTION_FUNCTION = C.R("出库订单导入"),
                                OPEARTION_INTERFACE_NAME = "SaveTempDataToShippingOrder",
                                OPERATION_DEVICE_TYPE = ((EnumOperationDeviceType)EnumOperationDeviceType.PDA).ToString(),
                                OPERATION_ERROR_CONTENT = errMsg,
                                OPERATION_NAME = C.R("出库订单"),
                                ORDER_ID = sitem.SHIPPING_ORDER_ID,
                                OPERATION_TYPE = "SHIPPING_ORDER"
                            };
                            LogEx.LogError(errMsg);
                            CommonMethod.OrderOperationErrorLog(logData, _unity, _unitofWork, _whModel.WH_GID, isCommit: true);
                            #endregion
                            throw new BusinessException(errMsg);
                        }
                        #endregion

                        #region 更新标志
                        // Only this order's staging rows are set to 'Y', and each is matched by
                        // its escaped GUID. ExecSqls commits the unit of work inside this
                        // transaction.
                        ExecSqls(allDatas.Where(w => w.CSTMS_INV_NUM == sitem.SHIPPING_ORDER_ID).Select(s => $"UPDATE cstms_inv_num SET IS_CREATED='Y' WHERE GUID = '{SqlEscape(s.GUID)}';").ToList());
                        LogEx.LogInfo($"更新cstms_inv_num为Y");
                        #endregion

                        // This runs only when the save and the flag update both succeed, so a
                        // failed order leaves its rows at 'N'.
                        _unitofWork.Commit();
                        dbContextTransaction.Commit();
                        datas.Add(new SyncResult()
                        {
                            IS_CANCEL = false,
                            IS_OK = "Y",
                            DATA_ID = sitem.SHIPPING_ORDER_ID,
                            ERROR_MSG = "保存成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError($"_outboundInfoService.SaveShippingOrder抛异常,{ex}");
                        Rollback(_unitofWork, dbContextTransaction);
                        // A failed save result carries no DATA_ID; the order id appears only in
                        // the log and in messages that include it.
                        datas.Add(new SyncResult()
                        {
                            IS_CANCEL = false,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            LogEx.LogInfo("开始处理取消出库订单");
            if (cancelDatas.Any())
            {
                // Orders and their details are loaded once for all cancelled ids, and each id is
                // handled once even when it appears more than once.
                var needOrderIds = cancelDatas.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                var allShippingOrderData = _repo.GetByQuery<shipping_order>(n => needOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var allShippingOrderDetailData = _repo.GetByQuery<shipping_order_detail>(n => needOrderIds.Contains(n.SHIPPING_ORDER_ID));
                foreach (var orderId in needOrderIds)
                {
                    // Each cancel gets its own transaction with the default isolation level,
                    // unlike the ReadCommitted saves.
                    using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var temOrderData = allShippingOrderData.FirstOrDefault(n=>n.SHIPPING_ORDER_ID == orderId);
                            // When no shipping order exists for the id, nothing is cancelled, but
                            // the rows are still set to 'C' and reported as a success.
                            if(temOrderData != null)
                            {
                                var temOrderDetailist = allShippingOrderDetailData.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();
                                // isCommit is false, so the commits below finish the cancel
                                // together with the flag update.
                                _outboundInfoService.CancelShippingOrderDetail(_unity, temOrderData, temOrderDetailist, isCommit: false, isDeleteTemp: true);
                            }

                            #region 更新标志
                            // 'C' marks the staging rows as handled by a cancel, so the 'N' filter
                            // of the next run skips them.
                            ExecSqls(allDatas.Where(w => w.CSTMS_INV_NUM == orderId).Select(s => $"UPDATE cstms_inv_num SET IS_CREATED='C' WHERE GUID = '{SqlEscape(s.GUID)}';").ToList());
                            LogEx.LogInfo($"更新cstms_inv_num为C");
                            #endregion

                            _unitofWork.Commit();
                            dbContextTransaction.Commit();
                            datas.Add(new SyncResult()
                            {
                                IS_CANCEL = true,
                                IS_OK = "Y",
                                DATA_ID = orderId,
                                ERROR_MSG = "取消成功"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                            Rollback(_unitofWork, dbContextTransaction);
                            datas.Add(new SyncResult()
                            {
                                IS_CANCEL = true,
                                IS_OK = "N",
                                ERROR_MSG = $"取消订单异常，{orderId},异常信息：{ex.Message}"
                            });
                        }
                    }
                }
            }
            return datas;
        }

        /// <summary>
        /// Inserts a pack for each id that is not found in the pack table, using the id as its name
        /// and marking it active, plus nine detail rows per new pack. Nothing is inserted or
        /// committed when every id already exists.
        /// </summary>
        private void CheckSavePackDatas(List<string> packids)
        {
            var oldDatas = _repo.GetByQuery<pack>(q => packids.Contains(q.PACK_ID));
            var nowPackIds = oldDatas.Select(s => s.PACK_ID).Distinct();
            // These are the requested ids that have no stored pack; only these are created.
            var nowPackids = packids.Where(w => !nowPackIds.Contains(w)).ToList();

            var savePackDatas = nowPackids.Select(s => new pack()
            {
                PACK_ID = s,
                PACK_NAME = s,
                IS_ACTIVE = "Y",
            }).ToList();

            var saveDetailDatas = new List<pack_detail>();
            nowPackids.ForEach(s =>
            {
                saveDetailDatas.AddRange(GetPackData(s));
            });

            if (savePackDatas.Any())
            {
                LogEx.LogInfo("包装信息:" + JsonConvert.JsonSerializer(savePackDatas, false));
                // Pack headers are inserted before their detail rows, and a single commit covers
                // both.
                _repo.BatchInsert(savePackDatas.ToArray());
                LogEx.LogInfo("包装明细信息:" + JsonConvert.JsonSerializer(saveDetailDatas, false));
                _repo.BatchInsert(saveDetailDatas.ToArray());
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Builds pack levels 1 to 9 for one pack id. Level 1 uses EA and level 3 uses 箱, each with
        /// quantity 1. The other seven levels have no UOM and quantity 0.
        /// </summary>
        private List<pack_detail> GetPackData(string pickid)
        {
            var resList = new List<pack_detail>();
            for (int i = 1; i < 10; i++)
            {
                resList.Add(new pack_detail()
                {
                    PACK_ID = pickid,
                    PACK_LEVEL = i.ToString(),
                    UOM_ID = i == 3 ? "箱" : i == 1 ? "EA" : null,
                    PACK_QTY = i == 3 || i == 1 ? 1 : 0
                });
            }
            return resList;
        }

    }
}
