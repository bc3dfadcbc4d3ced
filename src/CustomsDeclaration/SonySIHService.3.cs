/*
 * Lists the goods lines of a shipping order and records scanned serial numbers against them as
 * shipped. GetShippingDataDetails validates the query, builds an escaped SQL filter and, for
 * scan-triggered calls, adds shipped quantities and a status to each line from the UDF table and
 * the serial history rows. ScanSerialAndShipping first requires the SKU's receipt lines to be
 * Received. Under a per-line lock and a ReadCommitted transaction, it then parses the barcode into
 * the shared _serialEntity field and stages history rows that later listings sum. Receipt ids are
 * matched with a one-character tolerance at the end, and the paging helpers collect whole result
 * sets in 1000-row pages.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HttpWeb;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// 获取发货单的货品明细列表
        /// </summary>
        /// <param name="isManSearch">是否手工查询（指用户点击按钮查询，非scan触发的查询）</param>
        public List<SonySIHShippingDataQuery> GetShippingDataDetails(SonySIHShippingDataQuery data, bool isManSearch = false)
        {
            // Validation runs first because GetSearchWhere reads the DTO's fields without checking
            // for null.
            CheckShippingSearchWhere(data);
            string wheresql = GetSearchWhere(data);

            // The SQL template receives the filter through string.Format, and every value inside
            // the filter has gone through EscapeSqlValue.
            List<SonySIHShippingDataQuery> result = _repo.SqlQuery<SonySIHShippingDataQuery>(string.Format(SonySIHSql.SONY_SIH_ORDER_SHIPPING_LIST, wheresql));

            // Manual searches return the rows as queried and only sort them; quantities, status
            // and priority are computed here only for scan-triggered calls.
            if (!isManSearch)
            {
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                List<string> orderIds = result.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                var lineIds = result.Select(s => s.LINE_ID).Distinct().ToList();

                // The two Contains lists filter independently, so rows for any mix of these orders
                // and lines can come back; the per-item Where below narrows them to the exact
                // order/line pair.
                List<shipping_serial_detail_history> serilaHis = _repo.GetByQuery<shipping_serial_detail_history>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.ORDER_LINE_ID)).ToList();

                List<shipping_detail_udf> shippingUdfs = _repo.GetByQuery<shipping_detail_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID));

                foreach (SonySIHShippingDataQuery item in result)
                {
                    List<shipping_serial_detail_history> thisSerialHis = serilaHis.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID).ToList();

                    // First throws InvalidOperationException when a result line has no matching
                    // shipping_detail_udf row.
                    shipping_detail_udf thisUdf = shippingUdfs.First(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.LINE_ID == item.LINE_ID);

                    // A history row with null PACK_QTY counts as one piece. Example: SOD_UDF26 "5"
                    // and rows with PACK_QTY 3 and null give 5 + 3 + 1 = 9. A non-numeric
                    // SOD_UDF26 makes Convert.ToDecimal throw FormatException.
                    item.SHIPPED_QTY = Convert.ToDecimal(string.IsNullOrEmpty(thisUdf.SOD_UDF26) ? "0" : thisUdf.SOD_UDF26) + thisSerialHis.Sum(s => s.PACK_QTY ?? 1); //实际发货数量=在单价值+新扫描序列号的数量

                    // Status comes from NOW_SCAN_QTY as returned by the query, not from
                    // SHIPPED_QTY computed above.
                    if (item.NOW_SCAN_QTY == 0M)
                    {
                        item.STATUS_DESCR = "未完成";
                        item.PRIORITY = "2";
                    }
                    else if (item.NOW_SCAN_QTY >= item.EXPECTED_QTY)
                    {
                        item.STATUS_DESCR = "已完成";
                        item.PRIORITY = "3";
                    }
                    else
                    {
                        item.STATUS_DESCR = "部分完成";
                        item.PRIORITY = "1";

                    }
                    // Same base as SHIPPED_QTY, but only counts history rows whose CREATED_BY
                    // matches the logged-in user, which is the value ScanSerialAndShipping writes.
                    item.USER_SHIPPED_QTY = Convert.ToDecimal(string.IsNullOrEmpty(thisUdf.SOD_UDF26) ? "0" : thisUdf.SOD_UDF26) + thisSerialHis.Where(w => w.CREATED_BY == user.UserID).Sum(s => s.PACK_QTY ?? 1);
                }
            }

            // PRIORITY is a string, so "1" (partial) sorts first, then "2" (not started), then "3"
            // (complete).
            return result.OrderBy(r => r.PRIORITY).ToList();
        }

        #region 1.检查参数合法性/获取查询sql

        /// <summary>
        /// 1.1检查参数合法性
        /// </summary>
        private void CheckShippingSearchWhere(SonySIHShippingDataQuery data)
        {
            if (data == null)
            {
                throw new BusinessException(C.R("发货数据查询条件不能为空"));
            }

            // At least one of the two external ids is required; a SKU alone is rejected.
            if (String.IsNullOrEmpty(data.EXTERNAL_ORDER_ID) && String.IsNullOrEmpty(data.EXTERNAL_RECEIPT_ID))
            {
                throw new BusinessException(String.Format("{0},{1},不能同时为空", C.R("EXTERNAL_ORDER_ID"), C.R("EXTERNAL_RECEIPT_ID")));
            }
        }

        /// <summary>
        /// 1.2设置查询条件
        /// </summary>
        /// <param name="data">发货数据查询DTO</param>
        /// <returns>查询条件字符串</returns>
        private string GetSearchWhere(SonySIHShippingDataQuery data)
        {
            // Every clause starts with " AND ", so when no field is set the result adds no
            // condition.
            StringBuilder wheresql = new StringBuilder();
            if (!string.IsNullOrEmpty(data.EXTERNAL_ORDER_ID))
            {
                wheresql.AppendFormat(" AND A.EXTERNAL_ORDER_ID = '{0}'", EscapeSqlValue(data.EXTERNAL_ORDER_ID));
            }

            if (!string.IsNullOrEmpty(data.EXTERNAL_RECEIPT_ID))
            {
                // The receipt id also matches with its last character dropped. Example: "M1001"
                // matches LOT_ATTR01 "M1001" or "M100". Substring throws if the id is empty, but
                // the IsNullOrEmpty guard prevents that.
                wheresql.AppendFormat(" AND (D.LOT_ATTR01 = '{0}' OR D.LOT_ATTR01 = '{1}')", EscapeSqlValue(data.EXTERNAL_RECEIPT_ID), EscapeSqlValue(data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1)));
            }

            if (!string.IsNullOrEmpty(data.SKU_ID))
            {
                wheresql.AppendFormat(" AND A.SKU_ID = '{0}'", EscapeSqlValue(data.SKU_ID));
            }
            return wheresql.ToString();
        }

        private static string EscapeSqlValue(string value)
        {
            // Backslashes are doubled and single quotes doubled, so O'Brien becomes O''Brien
            // inside the quoted literal; null passes through as null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion
        #region 检查扫描内容正确性

        /// <summary>
        /// 是否所有收货单都已经收货完成
        /// </summary>
        /// <param name="soId">原单号</param>
        /// <param name="soId1">原单号+1</param>
        /// <param name="skuId">SkuId</param>
        private bool CheckSkuReceipted(string soId, string soId1, string skuId)
        {
            // The query loads three groups for the SKU. These are ids equal to soId, ids equal to
            // soId1 (the caller passes soId minus its last character), and ids one character
            // longer than soId. Example: for soId "M100", the groups are "M100", "M10" and ids
            // such as "M1001".
            List<receipt_detail> datas = _repo.GetQueryableByQuery<receipt_detail>(q => q.SKU_ID == skuId && (q.EXTERNAL_RECEIPT_ID == soId
                  || q.EXTERNAL_RECEIPT_ID == soId1
                  || (!string.IsNullOrEmpty(q.EXTERNAL_RECEIPT_ID) && q.EXTERNAL_RECEIPT_ID.Substring(0, q.EXTERNAL_RECEIPT_ID.Length - 1) == soId)), //此外增加减少一位数的判断，因为厂方订单编号M2257100598092050，收货看板出现M2257100598092051的情况
                    false)
            .ToList();

            IEnumerable<receipt_detail> detailSO = datas.Where(q => q.EXTERNAL_RECEIPT_ID == soId);
            IEnumerable<receipt_detail> detailSO1 = datas.Where(q => q.EXTERNAL_RECEIPT_ID == soId1);
            // The Length - 1 substring is only evaluated after the IsNullOrEmpty check, so an
            // empty id never reaches Substring.
            IEnumerable<receipt_detail> detailSO2 = datas.Where(q => !string.IsNullOrEmpty(q.EXTERNAL_RECEIPT_ID) && q.EXTERNAL_RECEIPT_ID.Substring(0, q.EXTERNAL_RECEIPT_ID.Length - 1) == soId);

            // Each branch is checked in order and the first group that has rows decides. An exact
            // soId match whose rows are all Received returns true. If some of them are not yet
            // Received, the check returns false without looking at the other groups.
            if (detailSO.Any())
            {
                return detailSO.All(q => q.RECEIPT_STATUS_SC == ReceiptStatus.Received);
            }
            else if (detailSO1.Any() && detailSO1.All(q => q.RECEIPT_STATUS_SC == ReceiptStatus.Received))
            {

            }
            else if (detailSO2.Any())
            {
                // The third group is reached either when the first two groups are empty or when
                // the soId1 group has rows that are not all Received. In the second case it does
                // not return false for soId1 but moves on to the longer ids.
                return detailSO2.All(q => q.RECEIPT_STATUS_SC == ReceiptStatus.Received);
            }
            else
            {
                // No receipt line in any group means the SKU is treated as not received.
                return false;
            }
            // Reached only from the soId1 branch, when that group has rows and all of them are
            // Received.
            return true;
        }
        #endregion

        #region 扫描序列号并发货

        /// <summary>
        /// 扫描序列号并发货
        /// </summary>
        public void ScanSerialAndShipping(SonySIHSerialShippingDTO data)
        {
            // The validation must pass before the Substring below, which needs a non-empty
            // EXTERNAL_RECEIPT_ID.
            CheckSerialShippingData(data, true);

            string soId = data.EXTERNAL_RECEIPT_ID;
            // The shorter id is passed as CheckSkuReceipted's soId1, so the receipt check
            // tolerates a one-character difference in both directions.
            string soId2 = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);

            if (!CheckSkuReceipted(soId, soId2, data.SKU_ID))
            {
                throw new BusinessException("入库订单外部单号" + soId + ",货品" + data.SKU_ID + ",未收货完成");
            }

            var abc = _repo.GetByQuery<v_shipping_detail_list>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID && q.SKU_ID == data.SKU_ID).Where(q => q.SOD_UDF1 == soId || q.SOD_UDF1 == soId2 || (!string.IsNullOrEmpty(q.SOD_UDF1) && q.SOD_UDF1.Substring(0, q.SOD_UDF1.Length - 1) == soId)).ToList();

            // The lock name combines the external order id and line id, so concurrent scans on the
            // same order line wait on each other for the whole using block.
            using (FunctionStatusProxyService.QuantumLockManagerProxy qmLongLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", $"{data.EXTERNAL_ORDER_ID}-{data.LINE_ID}"))
            {
                using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // The order is read inside the transaction. Its OWNER_ID and
                        // SHIPPING_ORDER_ID are copied into the DTO because ScanSerial, the
                        // history rows and OnlyShippingFlag all read them from there.
                        shipping_order orderData = _repo.Get<shipping_order>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID, false);

                        if (orderData == null)
                        {
                            throw new BusinessException(string.Format(C.R("VL：{0}，数据不存在"), data.EXTERNAL_ORDER_ID));
                        }
                        data.OWNER_ID = orderData.OWNER_ID;
                        data.SHIPPING_ORDER_ID = orderData.SHIPPING_ORDER_ID;

                        // ScanSerial overwrites the _serialEntity field, and every later read of
                        // _serialEntity in this method depends on this call.
                        ScanSerial(data.OWNER_ID, data.SKU_ID, data.FROM_SERIAL_NO);
                        LogEx.LogInfo(string.Format("SHIPPING_ORDER_ID:{0},SKU_ID:{1},FROM_SERIAL_NO:{2}解析出的序列号信息：", data.SHIPPING_ORDER_ID, data.SKU_ID, data.FROM_SERIAL_NO) + JsonConvert.JsonSerializer(_serialEntity, false));
                        // Here a null PACK_QTY counts as 0, whereas the listing counts a null as
                        // 1. A null _serialEntity gives 0.
                        data.SHIPPED_QTY = _serialEntity?.SerialList.Sum(n => n.PACK_QTY ?? 0) ?? 0;

                        //更新 shipping_serial_history 和 shipping_detail
                        if (!string.IsNullOrEmpty(data.FROM_SERIAL_NO))
                        {
                            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                            //如果不是全0的序列号一个个做添加

                            if (!_serialEntity.IsAllZero)
                            {
                                if (_serialEntity.SERIAL_NO_LIST != null && _serialEntity.SERIAL_NO_LIST.Any())
                                {
                                    // Duplicates are checked across the whole order and SKU, not
                                    // just this line, so a serial already shipped on another line
                                    // of the order is rejected too.
                                    var existData = _repo.GetByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == orderData.SHIPPING_ORDER_ID && q.SKU_ID == data.SKU_ID && _serialEntity.SERIAL_NO_LIST.Contains(q.SERIAL_NO), true, false);
                                    if (existData.Any())
                                    {
                                        throw new BusinessException(string.Format(C.R("序列号：{0}，在当前发货序列号表已存在"), string.Join(",", existData.Select(s => s.SERIAL_NO).ToArray())));
                                    }
                                }

                                List<shipping_serial_detail_history> shippingSerialDetailHistories = new List<shipping_serial_detail_history>();
                                // One history row is created per parsed serial. All of them share
                                // the scanned FROM_SERIAL_NO and are marked Shipped by the current
                                // user on this order line.
                                foreach (var sr in _serialEntity.SerialList)
                                {
                                    shippingSerialDetailHistories.Add(
                                        new shipping_serial_detail_history()
                                        {
                                            FROM_SERIAL_NO = data.FROM_SERIAL_NO,
                                            SERIAL_NO = sr.SERIAL_NO,
                                            SKU_ID = data.SKU_ID,
                                            OWNER_ID = data.OWNER_ID,
                                            EXPIRE_DATE = sr.EXPIRE_DATE,
                                            EXTERNAL_LOT = sr.EXTERNAL_LOT,
                                            CARTON_NUMBER = sr.CARTON_NO,
                                            SHIPPING_ORDER_ID = data.SHIPPING_ORDER_ID,
                                            SERIAL_GUID = CommonMethod.GenerateGUID(),
                                            SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped,
                                            PACK_QTY = sr.PACK_QTY,
                                            CREATED_BY = user.UserID,
                                            CREATED_DATE = DateTime.Now,
                                            ORDER_LINE_ID = data.LINE_ID
                                        });
                                }

                                if (shippingSerialDetailHistories.Any())
                                {
                                    // The rows are only staged in the context; they are written by
                                    // _unitofWork.Commit below.
                                    _unitofWork.DataContext.shipping_serial_detail_history.AddRange(shippingSerialDetailHistories);
                                }
                            }
                            else
                            {//做全0的序列号统一添加
                                // An all-zero barcode creates no history rows. The shipped
                                // quantity is taken from SERIAL_NO_COUNT instead of the PACK_QTY
                                // sum.
                                data.SHIPPED_QTY = _serialEntity.SERIAL_NO_COUNT;
                            }
                        }

                        // OnlyShippingFlag runs in every path, including an empty FROM_SERIAL_NO,
                        // and uses the SHIPPED_QTY set above.
                        OnlyShippingFlag(data);

                        // The unit of work saves the staged rows first, then the database
                        // transaction commits them.
                        _unitofWork.Commit(true);
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Reset clears the unit of work's pending changes before the rollback.
                            // Any failure during this cleanup is only logged, so the original
                            // exception is the one rethrown.
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception e)
                        {
                            LogEx.LogDebug(e.Message);
                        }

                        throw ex;
                    }
                }
            }
        }

        #endregion

        #region 批量自检货品并发货
        /// <summary>
        /// Validates the DTO, then reads the shipping order inside a transaction that is committed.
        /// On any failure, it resets the unit of work, rolls back and rethrows.
        /// </summary>
        public void Shipping(SonySIHSerialShippingDTO data)
        {
            DateTime time = DateTime.Now;
            CheckSerialShippingData(data, true);

            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    shipping_order orderData = _repo.Get<shipping_order>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID, false);

                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }

                    throw ex;
                }
            }
        }
        #endregion

        private List<v_shipping_detail_list> GetVShippingDetailDatas(SearchParameters search)
        {
            List<v_shipping_detail_list> result = new List<v_shipping_detail_list>();

            // The caller's PageInfo is overwritten. The caller's own page, size and sort are lost,
            // and the object is left on the last page read.
            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // A fixed sort order keeps page boundaries stable between requests, so no row is
            // skipped or read twice.
            search.PageInfo.SortField = "SHIPPING_ORDER_ID ASC,LINE_ID ASC";
            while (true)
            {
                var datas = _repo.GetByPage<v_shipping_detail_list>(search).ToList();

                if (!datas.Any())
                {
                    break;
                }

                result.AddRange(datas);
                // A short page ends the loop without another query. Example: 2500 rows are read as
                // 1000, 1000 and 500. Exactly 2000 rows needs a third, empty page to stop.
                if (datas.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage += 1;
            }
            return result;
        }


        /// <summary>
        /// Parses the scanned barcode into its serials for the owner and SKU into _serialEntity.
        /// </summary>
        private void ScanSerial(string ownerId, string skuId, string fromSerialNo)
        {
            // IBaseInfoService is resolved from the container on every call, and its result
            // replaces whatever _serialEntity held before.
            _serialEntity = _unity.Resolve<SCM.WMS7.Service.IService.IBaseInfoService>().GetSerialByBarcode(ownerId, skuId, fromSerialNo);
        }

        private List<shipping_serial_detail_history> GetShippingSerialDetailHistoryDatas(SearchParameters search)
        {
            List<shipping_serial_detail_history> result = new List<shipping_serial_detail_history>();

            search.PageInfo.CurrentPage = 1;
            search.PageInfo.PageSize = 1000;
            // SERIAL_GUID breaks ties when several serial rows share an order and line, which
            // keeps the paging order unique.
            search.PageInfo.SortField = "SHIPPING_ORDER_ID ASC,ORDER_LINE_ID ASC,SERIAL_GUID ASC";
            while (true)
            {
                var datas = _repo.GetByPage<shipping_serial_detail_history>(search).ToList();

                if (!datas.Any())
                {
                    break;
                }

                result.AddRange(datas);
                if (datas.Count < 1000)
                {
                    break;
                }
                search.PageInfo.CurrentPage += 1;
            }
            return result;
        }
    }
}
