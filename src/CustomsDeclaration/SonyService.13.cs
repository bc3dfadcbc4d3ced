/*
 * Handles Sony-specific shipping steps and the saving of customs invoice data. It checks the
 * serials of temporary storage orders against the shipped serials of their original order,
 * validates kit (BOM) shipments and gathers their component pick details, and writes serial
 * shipping history. It also replaces unsaved customs invoice rows through raw SQL. The methods
 * share instance fields such as _order, _orderId, _skuId, _bomSkuId, _bomQty, _isBomShipped,
 * _pickDetails and _bomDetails. CheckBomQty must run before BuildBomDetail, which multiplies by
 * _bomQty, and BomDetails needs _ownerId and _bomSkuId set before its first read.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.Sony;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 暂存出库单序列号校验
        /// 暂存出库单的序列号必须存在于 原始出库单中
        /// </summary>
        private void TemporaryStorageOrderSerialNo(List<string> analyzeSerials, shipping_order shippingOrder = null)
        {
            if (shippingOrder != null)
            {
                // The passed order replaces the shared _order field, so later calls that read
                // _order also see it.
                _order = shippingOrder;
            }

            // This is a substring test on the order type, while the lookup below excludes only
            // rows whose type equals the exact value.
            if (_order.ORDER_TYPE_SC.Contains("TemporaryStorageOrder"))
            {
                if (string.IsNullOrEmpty(_order.EXTERNAL_ORDER_ID2))
                {
                    throw new BusinessException($"订单{_order.SHIPPING_ORDER_ID}外部单号2为空，无法匹配原始出库单");
                }

                // A temporary order is linked to its original when its EXTERNAL_ORDER_ID2 equals
                // the original's EXTERNAL_ORDER_ID.
                var source = _repo.GetByQuery<shipping_order>(s => s.EXTERNAL_ORDER_ID.Equals(_order.EXTERNAL_ORDER_ID2) && s.ORDER_TYPE_SC != "TemporaryStorageOrder");
                if (!source.Any())
                {
                    throw new BusinessException($"订单{_order.SHIPPING_ORDER_ID}外部单号2{_order.EXTERNAL_ORDER_ID2}，未匹配到原始出库订单");
                }

                // If several original orders match, only the first one returned supplies the
                // serials.
                string foShippingId = source.FirstOrDefault()?.SHIPPING_ORDER_ID;
                // Only serials of the current _skuId with status Shipped on the original order
                // count as valid.
                var foSerials = _repo.GetByQuery<shipping_serial_detail_history>(s => s.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped && foShippingId.Equals(s.SHIPPING_ORDER_ID) && s.SKU_ID.Equals(_skuId));
                if (!foSerials.Any())
                {
                    throw new BusinessException($"订单{_order.SHIPPING_ORDER_ID}外部单号2{_order.EXTERNAL_ORDER_ID2}，原始出库单序列号明细未发货");
                }

                // Except is a set difference, so repeated input serials collapse. For example,
                // input {A,B,B} against shipped {A} yields {B}, which is then rejected.
                List<string> noExistSerial = analyzeSerials.Except(foSerials.Select(s => s.SERIAL_NO)).ToList();
                if (noExistSerial.Any())
                {
                    throw new BusinessException($"订单{_order.SHIPPING_ORDER_ID}外部单号2{_order.EXTERNAL_ORDER_ID2}，序列号{string.Join(",", noExistSerial)}不存在于原始出库单中");
                }
            }
        }

        /// <summary>
        /// 构建套装明细
        /// </summary>
        private void BuildBomDetail(Dictionary<shipping_pick_detail, decimal> dicPickDetail, WaveSerialShippedService service)
        {
            // _isBomShipped stays true only when SetIsBomShipped found the shipped SKU to be the
            // kit's first main component.
            if (_isBomShipped)
            {
                // Only non-main components are added here; the main component's picks are handled
                // by the caller's own flow.
                foreach (var currentSkuBom in BomDetails.Where(n => n.IS_MAIN_CONPONENT == "N").ToList())
                {
                    decimal bomComponentQty = CommonMethod.GetDecMultiply(currentSkuBom.BOM_QTY, _bomQty);
                    // Component picks are eligible only if PICK_UDF10 is empty and something was
                    // actually picked; components with none are skipped without error.
                    List<shipping_pick_detail> pickDetails = _pickDetails.Where(n => n.SKU_ID == currentSkuBom.COMPONENT_SKU_ID && string.IsNullOrEmpty(n.PICK_UDF10) && n.PICKED_QTY > 0).ToList();
                    if (pickDetails.Any() == false)
                        continue;

                    // The service is set up again for each component that has picks, using the BOM
                    // row's SKU_ID.
                    service.SetProcessData(_orderId, _order.ORDER_TYPE_SC, _ownerId, currentSkuBom.SKU_ID);
                    foreach (var shippingPickDetail in pickDetails)
                    {
                        // Dictionary.Add throws if the same pick detail is already a key, so each
                        // pick row must reach here only once.
                        dicPickDetail.Add(shippingPickDetail, shippingPickDetail.PICKED_QTY ?? 0);
                    }
                }
            }
        }

        /// <summary>
        /// 构建拣货明细
        /// </summary>
        public void BuildPickDetailForBom(params string[] lotAttribute01s)
        {
            // Pick rows on cancelled or closed orders are never loaded.
            int[] invalidStatus = { CommonStatus.Cancelled, CommonStatus.Closed };

            // The main shipped SKU is excluded, leaving only other (component) SKUs.
            var queryOrderPickDetail = new DefaultLambdaExpression<shipping_pick_detail>(d => !invalidStatus.Contains(d.ORDER_STATUS_SC) && d.SKU_ID != _skuId);

            // For a redirected pick inside a wave, pick rows of every order in that wave are
            // candidates, not just this order's.
            if (_isRedirectedPickShipped && !string.IsNullOrEmpty(_order.WAVE_ID))
            {
                List<string> orderIds = _repo.GetByQuery<wave_detail>(n => n.WAVE_ID == _order.WAVE_ID).Select(n => n.SHIPPING_ORDER_ID).ToList();
                queryOrderPickDetail.Contains(nameof(shipping_pick_detail.SHIPPING_ORDER_ID), orderIds);
            }
            else
            {
                queryOrderPickDetail.Append(n => n.SHIPPING_ORDER_ID == _orderId);
                queryOrderPickDetail.Append(n => n.PICKED_QTY > 0);
            }

            // The query runs here, and the in-memory filters below narrow the list it returns.
            _pickDetails = _repo.GetQueryableByQuery(queryOrderPickDetail.GetExpression()).ToList();
            // Example: this order's row with allocated 2 and picked 0 is kept, while another
            // order's row with picked 0 is dropped.
            if (_isRedirectedPickShipped && !string.IsNullOrEmpty(_order.WAVE_ID))
            {
                // 该订单拣货数据发货 || 被重定向且在相同波次下的拣货记录
                _pickDetails = _pickDetails.Where(n => (n.SHIPPING_ORDER_ID == _orderId && (n.ALLOCATED_QTY + n.PICKED_QTY) > 0) || (n.SHIPPING_ORDER_ID != _orderId && n.PICKED_QTY > 0)).ToList();
            }


            // With no lot attribute values given, no lot filtering happens.
            if (_pickDetails.Count > 0 && lotAttribute01s.Length > 0)
            {
                string[] lotIds = _pickDetails.Select(n => n.LOT).Distinct().ToArray();
                List<lot_attribute> lotAttributes = _repo.GetQueryableByQuery<lot_attribute>(n => lotIds.Contains(n.LOT) && lotAttribute01s.Contains(n.LOT_ATTR01) && n.SKU_ID != _skuId).ToList();
                List<string> validLotIds = lotAttributes.Select(n => n.LOT).ToList();
                // Rows are filtered only when some lot failed the match. For example, lots L1 and
                // L2 with only L1 matching keeps just the L1 rows.
                if (validLotIds.Count != lotIds.Length)
                {
                    _pickDetails = _pickDetails.Where(n => validLotIds.Contains(n.LOT)).ToList();
                }
            }
        }

        /// <summary>
        /// Loads the kit's BOM rows once and caches them in _bomDetails. Nothing here clears the
        /// cache, so later changes to _bomSkuId are not seen.
        /// </summary>
        private List<bom_detail> BomDetails
        {
            get
            {
                if (_bomDetails == null)
                {
                    // The BOM key is the owner id and kit SKU joined by an underscore, also stored
                    // in _bomId for error messages.
                    _bomId = _ownerId + "_" + _bomSkuId;
                    _bomDetails = _repo.GetByQuery<bom_detail>(n => n.BOM_ID == _bomId);
                }

                return _bomDetails;
            }
        }

        /// <summary>
        /// 检查套装
        /// </summary>
        private void CheckBom()
        {
            // A missing kit SKU means no kit pick data exists for this order and SKU.
            if (string.IsNullOrEmpty(_bomSkuId))
            {
                throw new BusinessException(C.R($"订单{_orderId},货品{_skuId},没有对应的套装拣货数据"));
            }

            // The shipped SKU must be a main component of the kit; CheckBomQty relies on this,
            // because its First call would throw otherwise.
            if (!BomDetails.Any(n => n.IS_MAIN_CONPONENT == "Y" && n.COMPONENT_SKU_ID == _skuId))
            {
                throw new BusinessException(C.R($"货品{_skuId},不是套装{_bomId}的主要子件"));
            }
        }

        /// <summary>
        /// 检查套装数量
        /// </summary>
        private void CheckBomQty(decimal qty)
        {
            bom_detail currentSkuBom = BomDetails.First(n => n.IS_MAIN_CONPONENT == "Y" && n.COMPONENT_SKU_ID == _skuId);
            // The quantity must be a whole multiple of the component's BOM quantity. For example,
            // qty 6 with BOM_QTY 2 passes, while qty 5 is rejected.
            if ((qty % currentSkuBom.BOM_QTY) != 0)
            {
                throw new BusinessException(C.R($"套装{_bomId}数量不是正整数"));
            }

            // Example: 6 / 2 gives _bomQty 3 kits, which BuildBomDetail later uses.
            _bomQty = CommonMethod.GetDecDivide(qty, currentSkuBom.BOM_QTY);
            // A zero quantity passes the modulo test but yields zero kits, so it is rejected here.
            if (_bomQty == 0)
            {
                throw new BusinessException(C.R($"套装{_bomId}数量不是正整数"));
            }
        }

        /// <summary>
        /// 检查发货货品是否为套装的主要子件
        /// </summary>
        private void SetIsBomShipped()
        {
            // Keeps the flag only if the earliest created main component is the shipped SKU. First
            // throws if the kit has no main component.
            _isBomShipped = _isBomShipped && BomDetails.Where(n => n.IS_MAIN_CONPONENT == "Y").OrderBy(n => n.CREATED_DATE).First().COMPONENT_SKU_ID == _skuId;
        }

        /// <summary>
        /// Builds one serial history row per parsed serial, binds rows to shipping detail lines,
        /// inserts them, deletes matched inventory serials and commits.
        /// </summary>
        private void ProcessSerial(SerialService service, string serialNo, string skuProperty, string checkCode, List<shipping_detail_history> detailHistory)
        {
            List<shipping_serial_detail_history> serialDetailHistory = new List<shipping_serial_detail_history>();

            List<SerialEntity> serialList = service.SerialQuery.SerialList;
            List<inv_serial> invSerials = service.InvSerials;
            List<inv_serial> invList = new List<inv_serial>();
            serial_rule serialRule = service.SerialRule;
            string whId = CommonMethod.GetWhGid(_unity);

            foreach (var serial in serialList)
            {
                // In assign-serial shipping, each serial can carry its own SKU, and this
                // overwrites the shared _skuId field for the rest of the method and afterwards.
                if (_isAssignSerialShip && serialSku.ContainsKey(serial.SERIAL_NO))
                {
                    _skuId = serialSku[serial.SERIAL_NO];
                }

                // Inventory matches only on the same serial, SKU, external lot and carton, with
                // expiry dates equal or both null.
                var inv = invSerials.FirstOrDefault(n =>
                    n.SERIAL_NO == serial.SERIAL_NO && n.SKU_ID == _skuId &&
                    n.EXTERNAL_LOT == serial.EXTERNAL_LOT &&
                    ((serial.EXPIRE_DATE != null && (n.EXPIRE_DATE == serial.EXPIRE_DATE)) ||
                     (serial.EXPIRE_DATE == null && n.EXPIRE_DATE == null)) &&
                    n.CARTON_NUMBER == serial.CARTON_NO);

                var serialHistory = new shipping_serial_detail_history();
                // A matched inventory serial is marked shipped, copied into the history and queued
                // for deletion from inventory.
                if (inv != null)
                {

                    inv.SERIAL_STATUS = SerialStatus.Shipped;
                    WmsAutoMapper.Mapper.Map(inv, serialHistory);
                    invList.Add(inv);
                }
                else
                {
                    serialHistory.SERIAL_NO = serial.SERIAL_NO;
                    serialHistory.SKU_ID = _skuId;
                    serialHistory.IS_EDI_SYNC_FLG = "N";
                    serialHistory.PACK_QTY = serial.PACK_QTY;
                    serialHistory.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                    serialHistory.EXPIRE_DATE = serial.EXPIRE_DATE;
                    serialHistory.CARTON_NUMBER = serial.CARTON_NO;
                }

                serialHistory.WH_ID = whId;
                serialHistory.SHIPPING_ORDER_ID = _orderId;
                serialHistory.SERIAL_GUID = CommonMethod.GenerateGUID();
                serialHistory.SKU_PROPERTY = skuProperty;
                serialHistory.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Confirmed;

                // The scanned input serial is kept in FROM_SERIAL_NO, and the check code in
                // SSHD_UDF1.
                serialHistory.ORIGINAL_SERIAL_NO = serialHistory.SERIAL_NO;
                serialHistory.SSHD_UDF1 = checkCode;
                serialHistory.FROM_SERIAL_NO = serialNo;
                // For the GS1 rule, the rule id and pack quantity are also stored in the UDF
                // fields.
                if (serialRule.SERIAL_RULE_ID == "GS1")
                {
                    serialHistory.SSHD_UDF3 = serialRule.SERIAL_RULE_ID;
                    serialHistory.SSHD_UDF2 = serial.PACK_QTY.ToString();
                    serialHistory.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                }

                serialDetailHistory.Add(serialHistory);
            }

            var noRelationSerial = new List<string>();
            foreach (var tempDetailHistory in detailHistory)
            {
                if (tempDetailHistory != null)
                {
                    var shippedQty = tempDetailHistory.SHIPPED_QTY;
                    // Binds serials greedily, largest pack first, skipping packs larger than the
                    // remaining quantity. For example, shipped 5 with packs 3, 2, 2 binds 3 and
                    // then 2, then stops at 0.
                    foreach (var serial in serialDetailHistory.Where(n => n.SKU_ID == tempDetailHistory.SKU_ID).OrderByDescending(s => s.PACK_QTY))
                    {
                        if (shippedQty < serial.PACK_QTY)
                        {
                            continue;
                        }

                        // Detail fields are copied onto the serial only when it has no SKU name
                        // yet.
                        if (string.IsNullOrEmpty(serial.SKU_NAME))
                        {
                            SCM.WMS7.DTO.AutoMapper.NonMap(serial, tempDetailHistory, false, false);
                        }

                        serial.SDH_GUID = tempDetailHistory.SHIPPING_HISTORY_ID;
                        // Value throws if the detail line has no ORDER_LINE_ID.
                        serial.ORDER_LINE_ID = tempDetailHistory.ORDER_LINE_ID.Value;
                        serial.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                        CommonMethod.AutoFillModelData(serial, _unity, true, true, null);
                        noRelationSerial.Add(serial.SERIAL_NO);
                        shippedQty = shippedQty - serial.PACK_QTY;
                        if (shippedQty == 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Every serial row is inserted, including ones not bound to a detail line, which keep
            // status Confirmed.
            _repo.BatchInsert(serialDetailHistory.ToArray());
            if (invList.Any())
            {
                List<string> serialGuid = invList.Select(n => n.SERIAL_GUID).ToList();
                // Matched inventory serials are removed by GUID in one batch delete.
                _repo.BatchDelete<inv_serial>(n => serialGuid.Contains(n.SERIAL_GUID));
            }

            // Insert and delete are committed together.
            _unitofWork.Commit();
        }
        #region 临时订单保存

        /// <summary>
        /// Rejects a null or empty list. Each row gets a fresh GUID and IS_CREATED "N" before being
        /// written.
        /// </summary>
        public void SonyBatchSaveOrderTempDatas(List<cstms_inv_num> datas)
        {
            if (datas == null || !datas.Any())
            {
                throw new BusinessException("没有可保存的订单临时数据");
            }
            datas.ForEach(f =>
            {
                f.GUID = Guid.NewGuid().ToString("N");
                f.IS_CREATED = "N";

            });
            ExecSqlListByData(datas);

        }


        /// <summary>
        /// Builds one INSERT covering every public property of cstms_inv_num, with {n} placeholders
        /// that ExecuteSqlRaw passes as parameters.
        /// </summary>
        private void ExecSqlListByData(List<cstms_inv_num> list)
        {
            List<object[]> insertValues = new List<object[]>();
            PropertyInfo[] properties = typeof(cstms_inv_num).GetProperties();
            // The table name is the class name in upper case, and column names are the property
            // names.
            var tableName = typeof(cstms_inv_num).Name;
            var props = properties.Select(s => s.Name).ToList();
            string insertSql = string.Format("INSERT INTO {0}({1}) VALUES({2})",
                tableName.ToUpper(), string.Join(",", props.ToArray()),
                string.Join(",", props.Select((p, i) => "{" + i + "}").ToArray()));
            foreach (var item in list)
            {
                List<object> valueStr = new List<object>();
                foreach (PropertyInfo info in properties)
                {
                    object value = info.GetValue(item, null);
                    //这些字段为空 就说明字符串为空就说明插入
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                    {
                        //这个字段是否为字符串得算
                        if (info.PropertyType != typeof(string))
                        {
                            valueStr.Add(DBNull.Value);
                        }
                        else
                        {
                            valueStr.Add(string.Empty);
                        }
                    }
                    else
                    {
                        valueStr.Add(value.ToString());
                    }
                }
                insertValues.Add(valueStr.ToArray());
            }
            // The delete and all inserts share one transaction, so a failure leaves the existing
            // rows unchanged.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // One parameter per distinct invoice number, with null grouped as an empty string.
                object[] numbers = list.GroupBy(g => g.CSTMS_INV_NUM).Select(s => (object)(s.Key ?? string.Empty)).ToArray();
                // Existing rows for these numbers that are not yet created (IS_CREATED 'N') are
                // replaced. For example, saving invoice X again deletes X's old uncreated rows
                // before inserting the new ones.
                string deleteSql = string.Format("DELETE FROM {0} WHERE CSTMS_INV_NUM IN ({1}) AND IS_CREATED = 'N'",
                    tableName.ToUpper(), string.Join(",", numbers.Select((n, i) => "{" + i + "}").ToArray()));
                _unitofWork.DataContext.Database.ExecuteSqlRaw(deleteSql, numbers);
                foreach (var values in insertValues)
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(insertSql, values);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                // The transaction is rolled back and the error logged before it is rethrown to the
                // caller.
                Rollback(_unitofWork, transaction);
                throw ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes in the text; a null input returns null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion
    }
}
