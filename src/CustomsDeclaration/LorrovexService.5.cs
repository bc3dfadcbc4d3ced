/*
 * Receives a scanned SKU quantity into a receipt from an RF case/LPN scan. It also holds
 * pick-confirmation checks for case count and LPN weight. LpnCaseReceving validates lot, LPN and
 * serial input and narrows the receipt lines that are still open. It turns the quantity into
 * receiving records and then, under a per-receipt lock and one database transaction, runs the
 * receiving processor, the optional putaway and the serial registration. Any failure rolls back
 * both the unit of work and the transaction and rethrows. The private Check* helpers each throw a
 * BusinessException to reject input, and LpnWeight supplies the LPN tare weight to the pick weight
 * check.
 */
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI.DataControls;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.FwEnum;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ValidationEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.ConvertEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.CodeGenerator.Core;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.CodeGenerator.CodeRoute;
using SCM.WMS7.Service.IService.Base;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Enum.Upgrade;
using SCM.WMS7.DTO.Menu;
using SCM.WMS7.Service.Common;
using System.Data.Common;
using FunctionStatusProxyService;
using Science.Infrastructure.Distribution;
using SCM.Service.Api.Purchase;
using ParametersService;
using SCM.Contract.WMS7.PubInterface;
using Quantum.FrameWorkCore.ExceptionEx.ExceptionBehavior;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService ,ILorrovexService
    {
        #region 方法

        /// <summary>
        /// 收货检查件时检查sku数量并产生收货记录
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="caseNo"></param>
        /// <param name="receivingQty"></param>
        /// <param name="loc"></param>
        /// <param name="poId"></param>
        public void LpnCaseReceving(string receiptId, string lpnId, string caseNo, string skuId, string poId, decimal receivingQty, bool isSerial,List<ReceiptSerialDetailHistoryEditDTO> serialDataList, LotAttributeDTO lot, string loc, LotAttributeDTO SearchLot, string businessType = "", string serialFrom = "", LpnEditDTO lpnData = null)
        {
            // 检查批次属性
            CheckLotAttr(receiptId, skuId, lot);
            // 检查lpnudf
            CheckLpnUdf(lpnData);
            #region 序列号订单时先检查更新序列号

            // Serial input is validated before any line lookup or database write: none of the
            // scanned serials may already exist in inv_serial, and their count must equal the
            // receiving quantity exactly.
            if (isSerial)
            {
                //检查序列号是否存在重复
                CheckSerialExists(serialDataList.Select(s=>s.SERIAL_NO).ToList());
                //检查序列号数量是否与收货数量一致
                CheckSerialQty(serialDataList.Count, receivingQty);
            }
            #endregion

            //获取可收货的单据行
           var query= _repo.GetQueryableByQuery((Expression<Func<v_receipt_detail_list, bool>>)(x => x.RECEIPT_ID == receiptId && x.SKU_ID==skuId && x.RECEIVED_QTY<x.EXPECTED_QTY),true);
            // The case filter is applied only when both businessType and caseNo are given; with an
            // empty businessType, caseNo does not restrict which lines can receive.
            if (!string.IsNullOrEmpty(businessType) && !string.IsNullOrEmpty(caseNo))
            {
                query = query.Where(c => c.CASE_ID == caseNo);
            }
            if (!string.IsNullOrEmpty(poId))
            {
                query = query.Where(w => w.PO_ID == poId);
            }
            // SearchLot is turned into an extra where expression built from its lot attribute
            // fields, so only lines whose lot matches the searched attributes stay candidates.
            if (SearchLot != null)
            {
                var searchLotModel = new SearchParameters();
                searchLotModel.GetSqlWhereByModel<LotAttributeDTO, receipt_detail_lot>(SearchLot, "", false,false, false, false);
                query = query.Where(searchLotModel.QueryModel);
            }
            //收货的单据行Id
            var lineIds = query.Select(s => s.LINE_ID).ToList();
            // Every line of the receipt is loaded, not only the matched ones, because CheckCaseSku
            // is handed the full line list.
            var receiptDetailList = _repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId).ToList();
            //依次从po单中选取po单据行
            var details = receiptDetailList.Where(o => lineIds.Contains(o.LINE_ID) && o.EXPECTED_QTY > o.RECEIVED_QTY).OrderBy(o => o.LINE_ID).ToList();
            CheckReceitDetail(details);
            CheckReceiptDetailVendor(details, poId, businessType, lot);
            // The owner is taken from the first candidate line, and the same owner is later passed
            // to both serial services.
            CheckCaseAndLpnNo(caseNo, lpnId, details.First().OWNER_ID);
            CheckCaseSku(receiptDetailList, businessType, skuId, caseNo,receivingQty);

            // receivingQty is copied because GenerateRDH can change the value through ref. A
            // positive amount left in useQty afterwards is treated as over-receipt and rejected
            // before anything is locked or saved.
            var useQty = receivingQty;
            var listRdh = GenerateRDH(details, ref useQty);
            CheckOverReceiving(useQty);
            // Every generated receiving record gets the scanned receiving location.
            listRdh.ForEach(ee => { ee.X_RECEIVING_LOC = loc; });
            CalculateExpireDate(listRdh);
            var lineIds2 = details.Select(p => p.LINE_ID).Distinct().ToList();
            // The lot rows of the candidate lines are read once, before the lock. Serial scanning
            // then takes each line's SKU_PROPERTY from them.
            var receiptDetailLots = _repo.GetByQuery<receipt_detail_lot>(p => p.RECEIPT_ID == receiptId && lineIds2.Contains(p.LINE_ID));
            // Records are grouped per receipt. Each group becomes one lock action listing its
            // receipt line ids, and one pass of the processing loop below.
            var detailOrders = listRdh.GroupBy(x => x.RECEIPT_ID);
            var actions = detailOrders.Select(x => new OrderDetailAction
            {
                OrderId = x.Key,
                LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList()
            }).ToList();
            // The lock covers all affected receipt lines and is released when the using block
            // ends. The transaction is opened only after Lock succeeds, so it runs entirely under
            // the lock.
            using (var proxy = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", actions))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();
                var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                var pp = _unity.Resolve<PutawayProcessor>();
                var processor = _unity.Resolve<ReceivingProcessor>();
                var receiptSerialService = _unity.Resolve<ReceiptSerialService>();
                try
                {
                    processor.SetIsAutoCommit(true);
                    foreach (var key in detailOrders)
                    {
                        #region 序列号订单收货保存
                        if (isSerial)
                        {
                            // Received quantities are summed per receipt line and cast to int,
                            // which truncates fractions; for example, 2.5 becomes 2 serials for
                            // that line.
                            var receiptQtyList = key.GroupBy(x => x.RECEIPT_LINE_ID).Select(x => new { LINE_ID = x.Key, Qty = (int)x.Sum(p => p.RECEIVED_QTY) }).ToList();
                            // A copy is taken so that removals here do not shrink serialDataList,
                            // which is consumed separately after receiving.
                            var dataList = serialDataList.ToList();
                            foreach (var lineItem in receiptQtyList)
                            {
                                receiptSerialService.SetProcessData(receiptId, details.First().OWNER_ID, skuId, false, false, lineItem.LINE_ID);
                                //已经删除序列号流水，收货时不需重复检查序列号是否存在
                                receiptSerialService.SetIsCheckSerialDetailExists(false);
                                var serialIds = dataList.Take(lineItem.Qty).Select(s => s.SERIAL_NO).ToList();
                                receiptSerialService.ScanSerial(serialIds,
                                    receiptDetailLots.FirstOrDefault(p => p.LINE_ID == lineItem.LINE_ID)?.SKU_PROPERTY,
                                    serialDataList);
                                dataList.RemoveAll(p => serialIds.Contains(p.SERIAL_NO));
                                if (dataList == null || !dataList.Any())
                                {
                                    break;
                                }
                            }
                        }
                        #endregion
                        processor.SetProcessData(key.ToList());
                        processor.Exceute(key.Key);
                        // Putaway is created only when the order's process setting
                        // IS_RECEIPT_PUTAWAY is "Y". It is built from the records the processor
                        // just saved.
                        if (processor.OrderProcess.IS_RECEIPT_PUTAWAY == "Y")
                        {
                            pp.SetProcessData(key.Key, false);
                            pp.CreatePutaway(processor.Data);
                        }
                        #region 收货完成后更新序列号
                        if (isSerial && serialDataList.Count > 0)
                        {
                            var rdhDetails = processor.Data;
                            var  total=rdhDetails.Sum(n => n.RECEIVED_QTY);
                            // Serials are registered only when enough remain to cover the received
                            // total of this receipt; otherwise this step is skipped for the group
                            // without an error.
                            if (serialDataList.Count>= total.GetValueOrDefault())
                            {
                                var serialService = _unity.Resolve<ReceiptSerialService>();
                                serialService.SetProcessData(key.Key, details.First().OWNER_ID, skuId, false,false);
                                serialService.SetSerialFrom(string.IsNullOrEmpty(serialFrom) ? InvSerialFrom.RFCollection : serialFrom);
                                // The serials used are taken from the front of serialDataList and
                                // removed from it, so the next receipt group continues with the
                                // following ones.
                                var serial = serialDataList.Take((int)total.GetValueOrDefault()).ToList();
                                serialDataList.RemoveAll(serial);
                                serialService.Receiving(rdhDetails, serial.Select(s => s.SERIAL_NO).ToList());
                            }
                        }
                        #endregion
                    }

                    SaveLpnUdf(lpnData);
                    // The unit of work is committed first, inside the open transaction, and the
                    // database transaction is committed last, so everything saved in the loop
                    // becomes durable together.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // The log entry records the receipt, SKU, LPN and case along with the
                    // serialized exception before any rollback is tried.
                    LogEx.LogInfo(string.Format("收货件条码失败，入库单号：{0}，SKUID：{1}，Lpnid：{2}，Caseid:{3}-{4}", receiptId, skuId
                        , lpnId, caseNo, JsonConvert.JsonSerializer(ex, false)));
                    // A failure during reset or rollback is only written to the debug log, so the
                    // bare throw below still rethrows the original exception with its stack trace.
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw;
                }
                finally
                {
                    trans?.Dispose();
                }
            }
        }
        #region 序列号
        /// <summary>
        /// 收货序列号检查
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="serialNOList"></param>
        private void CheckReceiptEquipmentDetail(string receiptId, string skuId, List<string> serialNOList)
        {
            //判断是否有序列号上传
            List<receipt_equipment_detail> receiptEquipmentDetails = _repo.GetByQuery(
                    (Expression<Func<receipt_equipment_detail, bool>>)(r => r.RECEIPT_ID == receiptId && r.EQUIPMENT_UDF1 == skuId
                            && !string.IsNullOrEmpty(r.EQUIPMENT_UDF8))
                , true);
            // When the receipt has no uploaded serials for this SKU, any scanned serial is
            // accepted.
            if (!receiptEquipmentDetails.Any()) return;
            //获取当前入库单序列号设备此SKU序列号
            List<string> currentUDF8List = receiptEquipmentDetails.Select(s => s.EQUIPMENT_UDF8).ToList();
            //过滤出不在当前入库单中的序列号
            var exceptSerialNOs = serialNOList.Except(currentUDF8List);
            // Every scanned serial must be among the uploaded ones. For example, scanning A, B and
            // C against uploaded A and B fails and lists C.
            if (exceptSerialNOs.Any())
            {
                throw new BusinessException(string.Format("以下条码{0}不在当前入库单，收货失败！", string.Join(",", exceptSerialNOs)));
            }
        }
        /// <summary>
        /// 检查序列收货数量
        /// </summary>
        /// <param name="serialQty"></param>
        /// <param name="receivingQty"></param>
        private void CheckSerialQty(decimal serialQty, decimal receivingQty)
        {
            // The count is compared to the decimal quantity exactly, so 3 serials pass against 3.0
            // but not against 3.5.
            if (serialQty != receivingQty)
            {
                throw new BusinessException(
                    $"序列号数量{serialQty}与收货{receivingQty}不一致"); ;
            }
        }
        /// <summary>
        /// 检查序列号是否已存在
        /// </summary>
        /// <param name="serialNOList"></param>
        private void CheckSerialExists(List<string> serialNOList)
        {
            var serials = _repo.GetByQuery<inv_serial>(p => serialNOList.Contains(p.SERIAL_NO));
            // The message lists each existing serial only once, even if several inventory rows
            // share it.
            if (serials != null && serials.Any())
            {
                throw new BusinessException(
                    $"序列号[{string.Join(",", serials.Select(p => p.SERIAL_NO).Distinct().ToList())}]已存在，不能收货"); ;
            }
        }
        #endregion
        /// <summary>
        /// 检查超收
        /// </summary>
        /// <param name="qty"></param>
        private void CheckOverReceiving(decimal qty)
        {
            // Zero or a negative remainder passes; only a positive leftover quantity counts as
            // over-receipt.
            if (qty>0)
            {
                throw new BusinessException(
                    "输入的SKU数量大于需要收货的SKU数量，请检查"); ;
            }
        }

        #endregion

        /// <summary>
        /// pick确认检查整箱数是否和扫描整箱数量一致
        /// </summary>
        /// <param name="pickIds"></param>
        /// <param name="caseQty"></param>
        public void PickConfirmCheckCaseQty(List<string> pickIds,int caseQty)
        {
            // The case count is the number of distinct CASE_ID values across the pick details. For
            // example, details in cases A, A and B count as 2.
            var qty = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds).Select(n => n.CASE_ID).Distinct()
                .Count();
            if (qty != caseQty)
            {
                throw new BusinessException(
                    "扫描的整箱数量与实际Pick单数量不一致，请检查后重新提交！"); ;
            }
        }
        /// <summary>
        /// Pick确认检查Lpn是否超重
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="lpn"></param>
        /// <param name="weight"></param>
        public void PickConfirmCheckLpnWeightQty(List<string> orderIds, string lpn,decimal weight)
        {
            var query = _repo.GetQueryableByQuery((Expression<Func<shipping_order, bool>>)(n => orderIds.Contains(n.SHIPPING_ORDER_ID)))
                .Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            // All orders must belong to a single owner, because that owner's tolerance setting is
            // used for the weight check.
            if (query.Count > 1)
            {
                throw new BusinessException(
                $"货主-{string.Join(",", query)}不一致，请检查后重新提交！"); 
            }

            var ownerEntity = _repo.GetByID<owner>(query.First());
            // The scanned weight is compared with the sum of the case weight and the LPN weight,
            // and the absolute deviation must not exceed the owner's WEIGHT_DIFFERENCE_VALUE. A
            // missing tolerance counts as 0, so any deviation above zero then fails.
            if (Math.Abs(CommonMethod.GetDecReduce(weight, CommonMethod.GetDecPlus(GetCaseWeight(lpn), LpnWeight(lpn)))) >
                ownerEntity.WEIGHT_DIFFERENCE_VALUE.GetValueOrDefault())
            {
                throw new BusinessException(
                    "出库单实际发货重量超过允许偏差范围！"); ;
            }
        }

        /// <summary>
        /// The LPN's tare weight is looked up in the "LpnType" system code, keyed by the LPN's type
        /// code, and read from its SCD_UDF1 text.
        /// </summary>
        private decimal LpnWeight(string lpnId)
        {
            var lpnEntity = _repo.GetByID<lpn>(lpnId);
            var lpnWeightCode=_repo.GetByID<sys_code_detail>("LpnType", lpnEntity?.LPN_TYPE_SC);
            // A missing LPN, a missing code row, or text that does not parse all give a weight of
            // 0, because TryParse leaves the value at 0 when it fails.
            decimal.TryParse(lpnWeightCode?.SCD_UDF1, out var weight);
            return weight;
        }
    }
}
