/*
 * Takes a batch of pre-entered serial records and matches each to a receipt and line through its
 * external lot. It maps vendor alias SKU codes to internal SKUs and drops records whose lot is
 * unknown, whose receipt is finished, whose LPN was already received or whose serial already
 * exists. Records with an empty RECEIPT_SERIAL_UDF3 are only stored as serial rows. Records with a
 * value there are stored, then received per receipt line and LPN, and putaway tasks are created
 * for them. SerialSaveAndReceiving runs these steps in a fixed order over the shared
 * _nowSerialDatas and renList fields, and the steps that drop or store records append SyncResult
 * entries keyed by RECEIPT_SERIAL_UDF10.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Extension;
using Quantum.Framework.WebApp.Exceptions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.CustomsDeclaration;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关接口服务类
    /// </summary>
    public partial class JalvovikService : IJalvovikService
    {
        /// <summary>
        /// Its DataContext opens the transactions in both save steps. Commit is called before the
        /// database transaction commits, and Reset is called on failure before rollback.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        /// <summary>
        /// Serves every query in this class and both batch inserts.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public JalvovikService(UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unitofWork = unitofWork;
            this._unity = unity;
            this._repo = repo;
            // The three processors are resolved once and reused for every receipt line;
            // SaveReceivingSerialDatas passes the receiving output into putaway through them.
            this._receivingProc = unity.Resolve<ReceivingProcessor>();
            this._putawayProcessor = unity.Resolve<PutawayProcessor>();
            this._inboundfunction = unity.Resolve<InboundFunction>();
        }

        /// <summary>
        /// The working batch: each check step removes the records it rejects, so later steps see
        /// only the records that passed.
        /// </summary>
        private List<ReceiptSerialDetailEditDTO> _nowSerialDatas;
        /// <summary>
        /// Loaded by CheckNowSerialIsExist, then read to fill receipt and line ids and to pick the
        /// current lot during receiving.
        /// </summary>
        private List<receipt_detail_lot> _receiptDetailLots;
        /// <summary>
        /// 本次处理的结果 (SetNowSerial starts a new list for each batch)
        /// </summary>
        private List<SyncResult> renList;

        private ReceivingProcessor _receivingProc;
        private PutawayProcessor _putawayProcessor;
        private InboundFunction _inboundfunction;
        /// <summary>
        /// 设置当前预录入序列号数据
        /// </summary>
        /// <param name="datas"></param>
        private void SetNowSerial(List<ReceiptSerialDetailEditDTO> datas)
        {
            // The list passed in is stored, not copied, so RemoveAll calls in later steps also
            // shrink the caller's list.
            _nowSerialDatas = datas;
            renList = new List<SyncResult>();
        }

        /// <summary>
        /// 核对当前序列号数据是否存在
        /// 1）核对送货指示是否存在
        /// </summary>
        private void CheckNowSerialIsExist()
        {   
            // 送货指示是否存在
            var extLots = _nowSerialDatas.Select(s => s.EXTERNAL_LOT).ToList();
            // One query covers every external lot in the batch; records whose lot finds no match
            // are rejected below.
            _receiptDetailLots = _repo.GetByQuery<receipt_detail_lot>(q => extLots.Contains(q.EXTERNAL_LOT));
            var nowExtLots = _receiptDetailLots.Select(s => s.EXTERNAL_LOT).ToList();
            // Unmatched records are reported as N with no error message.
            var luList = _nowSerialDatas.Where(w => !nowExtLots.Contains(w.EXTERNAL_LOT)).ToList();
            if (luList.Any())
            {
                renList.AddRange(luList.Select(s => new SyncResult()
                    {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "N"}));
                // They must be removed before SetSerialReceiptInfo, which uses First on the lots
                // and would throw for a record without one.
                _nowSerialDatas.RemoveAll(r => !nowExtLots.Contains(r.EXTERNAL_LOT));
            }
        }

        /// <summary>
        /// 保存预录入序列号数据
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<SyncResult> SerialSaveAndReceiving(List<ReceiptSerialDetailEditDTO> datas)
        {
            // Order matters: receipt ids are filled only after the lot check, CheckIsReceipt and
            // DelExistDatas query by those ids, and the two save steps then split the remaining
            // records by whether UDF3 is empty.
            SetNowSerial(datas);
            CheckNowSerialIsExist();
            SetSerialReceiptInfo();
            CheckIsReceipt();
            DelExistDatas();
            SaveSerialDatas();
            SaveReceivingSerialDatas();
            
            return renList;
        }

        private void CheckIsReceipt()
        {
            // Only records with a UDF3 value are considered; this call also reports
            // already-received receipt/LPN pairs as Y and leaves them out of t99.
            var receivingSerialDatas = GenerateCanReceivingSerialDatas();
            var receeiptIds = _nowSerialDatas.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptIdDatas = _nowSerialDatas.GroupBy(x => x.RECEIPT_ID).ToDictionary(x => x.Key, y => y.ToList());
            var receipts = _repo.GetByQuery<receipt>(q => receeiptIds.Contains(q.RECEIPT_ID));
            var receiptDetailHistories = _repo.GetByQuery<receipt_detail_history>(q => receeiptIds.Contains(q.RECEIPT_ID));
            foreach (var item in receiptIdDatas)
            {
                var t99 = receivingSerialDatas.Where(x => x.RECEIPT_ID == item.Key);
                var Lpns = t99.Select(x => x.SERIAL_NO);

                var receipt = receipts.FirstOrDefault(x => x.RECEIPT_ID == item.Key); 
                var receiptDetailHistory = receiptDetailHistories.Where(x => x.RECEIPT_ID == item.Key);
            
                // A receipt with status code 60 rejects all of its records, with a message saying
                // receiving is complete.
                if (receipt.RECEIPT_STATUS_SC == 60)
                {
                    // The results are built only from the receiving rows of item.Key.
                    renList.AddRange(t99.Select(s => new SyncResult()
                        {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "N",ERROR_MSG = "入库单" + item.Key + "收货已完成"}));
                    // Every record of this receipt leaves the batch, so neither save step sees it.
                    _nowSerialDatas.RemoveAll(x => x.RECEIPT_ID == item.Key);
                }

                // Rejects the whole receipt if any history row's LPN_ID equals the SERIAL_NO of
                // one of its receiving records.
                if (receiptDetailHistory.Where(x => Lpns.Contains(x.LPN_ID)).Any())
                {
                    renList.AddRange(t99.Select(s => new SyncResult()
                        {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "N",ERROR_MSG = "该LPN已进行收货，不允许收货"}));
                    _nowSerialDatas.RemoveAll(x => x.RECEIPT_ID == item.Key);
                }
            }
        }
        
        /// <summary>
        /// 设置预录入序列号的接收单信息
        /// </summary>
        private void SetSerialReceiptInfo()
        {
            // 根据序列号类型更新SKU
            var serialSkuIds = _nowSerialDatas.Select(s => s.SKU_ID).Distinct().ToList();
            // One query fetches alias rows where any of the five vendor alias columns holds a
            // batch SKU code; the switch below picks the column.
            var skuAliasDatas = _repo.GetByQuery<sku_alias>(q => 
                serialSkuIds.Contains(q.VENDOR_ALIAS1)
                || serialSkuIds.Contains(q.VENDOR_ALIAS2)
                || serialSkuIds.Contains(q.VENDOR_ALIAS3)
                || serialSkuIds.Contains(q.VENDOR_ALIAS4)
                || serialSkuIds.Contains(q.VENDOR_ALIAS5));
            
            _nowSerialDatas.ForEach(f =>
            {
                // First cannot miss because unmatched records were removed earlier; if several
                // lots share an external lot, the first returned wins.
                var lotData = _receiptDetailLots.First(f1 => f1.EXTERNAL_LOT == f.EXTERNAL_LOT);
                f.RECEIPT_ID = lotData.RECEIPT_ID;
                f.RECEIPT_LINE_ID = lotData.LINE_ID;

                // UDF2 names the alias column holding the incoming code; e.g. UDF2 "3" with SKU_ID
                // "A1" takes the SKU_ID of the row whose VENDOR_ALIAS3 is "A1". Other values, or
                // no match, leave SKU_ID unchanged.
                switch (f.RECEIPT_SERIAL_UDF2)
                {
                    case "1":
                        var sku1 = skuAliasDatas.FirstOrDefault(x => x.VENDOR_ALIAS1 == f.SKU_ID);
                        if (sku1 == null) break;
                        f.SKU_ID = sku1.SKU_ID;
                        break;
                    case "2":
                        var sku2 = skuAliasDatas.FirstOrDefault(x => x.VENDOR_ALIAS2 == f.SKU_ID);
                        if (sku2 == null) break;
                        f.SKU_ID = sku2.SKU_ID;
                        break;
                    case "3":
                        var sku3 = skuAliasDatas.FirstOrDefault(x => x.VENDOR_ALIAS3 == f.SKU_ID);
                        if (sku3 == null) break;
                        f.SKU_ID = sku3.SKU_ID;
                        break;
                    case "4":
                        var sku4 = skuAliasDatas.FirstOrDefault(x => x.VENDOR_ALIAS4 == f.SKU_ID);
                        if (sku4 == null) break;
                        f.SKU_ID = sku4.SKU_ID;
                        break;
                    case "5":
                        var sku5 = skuAliasDatas.FirstOrDefault(x => x.VENDOR_ALIAS5 == f.SKU_ID);
                        if (sku5 != null) f.SKU_ID = sku5.SKU_ID;
                        break;
                }

                // Cleared once the SKU is resolved, whether or not an alias matched.
                f.RECEIPT_SERIAL_UDF2 = null;
            });
        }

        /// <summary>
        /// 生成可保存的序列号数据
        /// </summary>
        /// <returns></returns>
        private List<ReceiptSerialDetailEditDTO> GenerateCanSaveSerialDatas()
        {
            // An empty UDF3 marks a serial-only record: it is stored but not received.
            var data = _nowSerialDatas.Where(w => string.IsNullOrEmpty(w.RECEIPT_SERIAL_UDF3)).ToList();
            data.ForEach(f =>
            {
                    CommonMethod.AutoFillModelData(f, _unity, true);
            });

            return data;
        }
        /// <summary>
        /// 生成可用于收货的序列号数据
        /// </summary>
        /// <returns></returns>
        private List<ReceiptSerialDetailEditDTO> GenerateCanReceivingSerialDatas()
        {
            // A UDF3 value marks a receiving record; SaveReceivingSerialDatas parses it as the
            // quantity.
            var data = _nowSerialDatas.Where(w => !string.IsNullOrEmpty(w.RECEIPT_SERIAL_UDF3)).ToList();
            data.ForEach(f =>
            {
                CommonMethod.AutoFillModelData(f, _unity, true);
            });

            var receiptIds = data.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var lpnIds = data.Select(s => s.LPN_ID).Distinct().ToList();
            // Receipt ids and LPN ids are filtered as separate lists here; the exact receipt/LPN
            // pairing is checked below.
            var receiptDetaiHistoryDatas = _repo.GetByQuery<receipt_detail_history>(q => receiptIds.Contains(q.RECEIPT_ID) && lpnIds.Contains(q.LPN_ID));
            if (receiptDetaiHistoryDatas.Any())
            {
                var nowAlreadyLpnKeys =
                    receiptDetaiHistoryDatas.Select(s => new mm<string, string>(s.RECEIPT_ID, s.LPN_ID)).ToList();
                
                var nowAlreadyLpns = data.Where(w => nowAlreadyLpnKeys.Contains(new mm<string, string>(w.RECEIPT_ID, w.LPN_ID))).ToList();
                if (nowAlreadyLpns.Any())
                {
                    // These records count as done (Y) and are dropped only from the returned list;
                    // _nowSerialDatas keeps them.
                    renList.AddRange(nowAlreadyLpns.Select(s => new SyncResult()
                        {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "Y", ERROR_MSG = "托盘号已收货,直接更新标记"}));
                    data.RemoveAll(r => nowAlreadyLpnKeys.Contains(new mm<string, string>(r.RECEIPT_ID, r.LPN_ID)));
                }
            }
            
            return data;
        }

        /// <summary>
        /// 删除已存在的序列号数据
        /// </summary>
        private void DelExistDatas()
        {
            // Serial numbers and receipt ids are queried as separate lists and then matched as
            // exact pairs, so a serial stored under another receipt does not count as existing.
            var serialNos = _nowSerialDatas.Select(s => s.SERIAL_NO).ToList();
            var receeiptIds = _nowSerialDatas.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var serialDatas = _repo.GetByQuery<receipt_serial_detail>(q =>
                receeiptIds.Contains(q.RECEIPT_ID) && serialNos.Contains(q.SERIAL_NO));
            if (serialDatas.Any())
            {
                var nowExistSerialKeys =
                    serialDatas.Select(s => new ny<string, string>(s.RECEIPT_ID, s.SERIAL_NO)).ToList();
                
                var nowExistSerials = _nowSerialDatas.Where(w => nowExistSerialKeys.Contains(new ny<string, string>(w.RECEIPT_ID, w.SERIAL_NO))).ToList();
                if(nowExistSerials.Any())
                {
                    // Existing serials report Y and leave the batch, so neither save step inserts
                    // them again.
                    renList.AddRange(nowExistSerials.Select(s => new SyncResult()
                    {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "Y", ERROR_MSG = "序列号已存在,直接更新标记"}));
                    _nowSerialDatas.RemoveAll(r => nowExistSerialKeys.Contains(new ny<string, string>(r.RECEIPT_ID, r.SERIAL_NO)));
                }
            }
        }

        /// <summary>
        /// 保存序列号数据
        /// </summary>
        private void SaveSerialDatas()
        {
            var saveData = GenerateCanSaveSerialDatas();
            // With no serial-only records, no transaction is opened.
            if (!saveData.Any()) return;
            // The unit of work commit happens inside this ReadCommitted transaction, before the
            // transaction itself commits.
            using var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // 保存序列号到新表
                var savedatas = WmsAutoMapper.Mapper.Map<List<ReceiptSerialDetailEditDTO>, List<receipt_serial_detail>>(saveData);
                _repo.BatchInsert(savedatas.ToArray());
                _unitofWork.Commit(true);
                trans.Commit();
                
                renList.AddRange(saveData.Select(s => new SyncResult()
                    {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "Y"}));
            }
            catch (Exception)
            {
                // Errors during reset or rollback are only logged, so the records are still
                // reported as N.
                try
                {
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                // All serial-only records fail together, with no message.
                renList.AddRange(saveData.Select(s => new SyncResult()
                    {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "N"}));
            }
        }
        /// <summary>
        /// 保存可用于收货的序列号数据
        /// </summary>
        private void SaveReceivingSerialDatas()
        {
            var saveData = GenerateCanReceivingSerialDatas();
            if (!saveData.Any()) return;
            
            // 收货准备
            var grps = saveData.GroupBy(s => s.RECEIPT_ID);
            var receiptIds = grps.Select(s => s.Key).ToList();
            // Line ids are collected across all receipts; the filter in the loop pairs them with
            // their receipt id.
            var lineids = saveData.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            var receiptDetails = _repo.GetByQuery<receipt_detail>(q =>
                receiptIds.Contains(q.RECEIPT_ID) &&  lineids.Contains(q.LINE_ID));
            
            
            // One transaction spans the serial insert, receiving and putaway for every receipt in
            // the batch, so any failure rolls back all of them and marks every receiving record N
            // with the exception message.
            using var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // 保存序列号到新表
                var savedatas = WmsAutoMapper.Mapper.Map<List<ReceiptSerialDetailEditDTO>, List<receipt_serial_detail>>(saveData);
                _repo.BatchInsert(savedatas.ToArray());

                // 执行收货主逻辑
                foreach (var item in grps)
                {
                    var nowLineIds = item.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                    var pendingDetails = receiptDetails.Where(w => w.RECEIPT_ID == item.Key && nowLineIds.Contains(w.LINE_ID));
                    foreach (var ditem in item.GroupBy(g => g.RECEIPT_LINE_ID))
                    {
                        // First throws if a line has no receipt_detail row, which sends the whole
                        // batch to the catch.
                        var recDetail = pendingDetails.First(f => f.LINE_ID == ditem.Key);
                        // The lot can be null if no loaded lot matches this receipt and line.
                        var curLot = _receiptDetailLots.FirstOrDefault(f => f.RECEIPT_ID == item.Key && f.LINE_ID == ditem.Key);

                        // 设置处理数据
                        _receivingProc.SetProcessData(recDetail, curLot);

                        
                        var lpnItems = ditem.GroupBy(g => g.LPN_ID);
                        var dtail = new List<ReceiptDetailHistoryEditDTO>();
                        
                        // 生成模版
                        var detail = _inboundfunction.GenerateReceiptDetailHistory(recDetail, curLot);
                        
                        // 生成收货数据
                        foreach (var lpnItem in lpnItems)
                        {
                            decimal temp1 = 0;
                            // The LPN quantity sums the positive numeric UDF3 values; e.g. "5",
                            // "3", "x" and "-2" give 8.
                            var receiveQty = lpnItem.Where(s => decimal.TryParse(s.RECEIPT_SERIAL_UDF3, out temp1) && temp1 > 0)
                                .Sum(s => decimal.Parse(s.RECEIPT_SERIAL_UDF3));
                                
                            // The template is copied for each LPN so every history row is a
                            // separate object with its own quantity.
                            var lpnDetail = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(detail);
                            lpnDetail.RECEIVED_QTY = receiveQty;
                            lpnDetail.Extend(lpnItem.First());
                            // After Extend, an empty SKU_PROPERTY defaults to "OK".
                            lpnDetail.SKU_PROPERTY = string.IsNullOrEmpty(lpnDetail.SKU_PROPERTY) ? "OK" : lpnDetail.SKU_PROPERTY;
                            dtail.Add(lpnDetail);
                        }

                        if (dtail.Any())
                        {
                            // 执行收货数据
                            _receivingProc.Exceute(dtail);
                            
                            // 生成上架任务
                            _putawayProcessor.SetProcessData(_receivingProc.Detail);
                            // Putaway reads the receiving processor's Detail and Data, so it must
                            // run right after Exceute, before the next line resets the processor.
                            _putawayProcessor.CreatePutaway(_receivingProc.Data);
                        }
                    }
                }
                
                _unitofWork.Commit(true);
                trans.Commit();
                
                // Receiving records are marked Y only after both commits succeed.
                renList.AddRange(saveData.Select(s => new SyncResult()
                    {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "Y"}));
            }
            catch (Exception ex)
            {
                try
                {
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                renList.AddRange(saveData.Select(s => new SyncResult()
                    {DATA_ID = s.RECEIPT_SERIAL_UDF10, IS_OK = "N", ERROR_MSG = ex.Message}));
            }
        }


    }
}
