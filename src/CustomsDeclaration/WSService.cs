/*
 * Runs per-item batch operations on warehouse data: cancelling and building billing charges for
 * outgoing reports, and importing receiving quantities against the lines of one receipt. Each item
 * or group of receipt lines gets its own database transaction, so a failure is recorded for that
 * item while earlier commits stay in place. The public methods share the `_unitofWork` data
 * context, `_unity`, `_wh` and `_billingService`, and reset the unit of work after a failed item
 * because the same context serves the next pass. Results come back as lists with a Y/N flag and
 * the item id, or as an error list whose `DATA_INDEX` points into the caller's input list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class WSService : BaseService, IWSService
    {
        //工作单元
        IWmsWorkContext _unity = null;

        //Repo
        CrudRepositoryBase _repo = null;

        //上下文
        UnitOfWork<scmwmsContext> _unitofWork = null;

        //仓库信息
        WHConfigQueryDTO _wh = null;

        /// <summary>
        /// Builds and deletes the billing charges behind CancelInvoice and CreateInvoice.
        /// </summary>
        BillingService _billingService = null;

        /// <summary>
        /// 取消发票(非质控)
        /// </summary>
        /// <param name="ogIds"></param>
        /// <returns></returns>
        public List<WebApiResult> CancelInvoice(List<string> ogIds)
        {
            var result = new List<WebApiResult>();
            foreach (var ogId in ogIds)
            {
                // Each ogId runs in its own transaction, so one failing id is reported as N
                // without undoing ids already committed.
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        _billingService.DeleteBillingInvoice(ogId, "OGReport");
                        // The unit of work is committed before the database transaction, and the
                        // delete message is sent only after both succeed.
                        _unitofWork.Commit(true);
                        transaction.Commit();
                        _billingService.SendMessageForDeleteBillingInvoice();

                        result.Add(new WebApiResult
                        {
                            EXEC_RESULT = "Y",
                            ERROR_MSG = C.R("CustomsDeclaration_000224"),
                            ID = ogId
                        });
                        continue;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The unit of work is reset as well as the transaction rolled back,
                            // because the same unit of work is reused for the next ogId in the
                            // loop.
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            // A failure during cleanup is only logged; the result carries the
                            // message of the first exception.
                            LogEx.LogDebug(ex2.Message);
                        }
                        result.Add(new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = ex.Message,
                            ID = ogId
                        });
                        continue;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 生成发票(非质控)
        /// </summary>
        /// <param name="ogDtos"></param>
        /// <returns></returns>
        public List<WebApiResult> CreateInvoice(List<OgReportEditDTO> ogDtos)
        {
            // Null or empty input returns a single N result with no ID rather than throwing,
            // unlike BatchImportRecepit.
            if (ogDtos == null || ogDtos.Any() == false)
                return new List<WebApiResult>() { new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomsDeclaration_000225") } };

            var result = new List<WebApiResult>();
            var ownerids = ogDtos.Select(s => s.OWNER_ID).Distinct().ToList();
            // Owners for all DTOs are read once, without tracking, and used only to fill
            // `ObjectName` in each pass.
            var owners = _unitofWork.DataContext.owners.AsNoTracking().Where(w => ownerids.Contains(w.OWNER_ID)).ToList();
            foreach (var editDTO in ogDtos)
            {
                // The lock is keyed by the outgoing id and is released when the using block ends,
                // so it covers the whole transaction for that item.
                using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingOgReportCharge", editDTO.OUTGOING_ID))
                {
                    // The warehouse id is set on the lock before `Lock()` is called.
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                    quantumLockManager.Lock();

                    // A new parameters object is made for each DTO; the null checks make sure
                    // `bCharge` and its line list exist before BuildBillCharge receives them.
                    BillingChargeParameters parameters = new BillingChargeParameters() { IsCreatedVoucher = true };
                    if (parameters.bCharge == null)
                    {
                        parameters.bCharge = new BillingCharge();
                    }
                    if (parameters.bCharge.BillingChargeLines == null)
                    {
                        parameters.bCharge.BillingChargeLines = new List<BillingChargeLine>();
                    }

                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            PriceMethodPara Pmp = new PriceMethodPara();
                            Pmp.PrimaryName = "OUTGOING_ID";
                            Pmp.PrimaryValue = editDTO.OUTGOING_ID;
                            Pmp.TypeSC = BillObjectType.Owner;
                            Pmp.ObjectId = editDTO.OWNER_ID;
                            // If the owner is not found, `ObjectName` is left unset and the charge
                            // is still built.
                            if (owners.Any(a => a.OWNER_ID == editDTO.OWNER_ID))
                                Pmp.ObjectName = owners.First(f => f.OWNER_ID == editDTO.OWNER_ID).OWNER_NAME;

                            RateContractType rateContractType = new RateContractType();
                            rateContractType.BusinessType = "OGReport";
                            rateContractType.TypeSC = BillObjectType.Owner;
                            rateContractType.ObjectId = editDTO.OWNER_ID;

                            parameters.objBillingEntityDB = editDTO;
                            parameters.TableName = "OG_REPORT,OG_REPORT_DETAIL";
                            // The same "OGReport" business type is used when CancelInvoice deletes
                            // the invoice.
                            _billingService.BuildBillCharge<OgReportEditDTO>(_unity, rateContractType, Pmp, editDTO, editDTO.OUTGOING_ID, string.Empty, parameters, _wh);

                            transaction.Commit();
                            result.Add(new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("CustomsDeclaration_000226"), ID = editDTO.OUTGOING_ID });
                            continue;
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                _unitofWork.Reset();
                                transaction.Rollback();
                            }
                            catch (Exception ex2)
                            {
                                LogEx.LogDebug(ex2.Message);
                            }
                            result.Add(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message, ID = editDTO.OUTGOING_ID });
                            continue;
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// 批量入库单导入(非质控)
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="receiptDtos"></param>
        /// <returns></returns>
        public List<WebApiResult> BatchImportRecepit(string receiptId, List<ImportReceiptDTO> receiptDtos)
        {
            // Unlike CreateInvoice, empty input throws here instead of returning a result.
            if (receiptDtos == null || receiptDtos.Count == 0)
            {
                throw new ArgumentNullException("receiptDtos");
            }

            // Holds only failures. `DATA_INDEX` is the position of the failing DTO in
            // `receiptDtos`, so an empty list means every row was received.
            List<WebApiResult> errList = new List<WebApiResult>();

            //匹配到入库的行号 数量
            Dictionary<v_receipt_detail_list, List<Tuple<ImportReceiptDTO, decimal>>> receiptMatchRDHList = new Dictionary<v_receipt_detail_list, List<Tuple<ImportReceiptDTO, decimal>>>();

            var receivingProcess = _unity.Resolve<ReceivingProcessor>();

            var repo = _unity.Resolve<CrudRepositoryBase>();

            //--头表数据
            var receipt = repo.Get<receipt>(n => n.RECEIPT_ID == receiptId);
            if (receipt == null) throw new BusinessException("入库单不存在");

            // DTOs are grouped by the key built from SKU, external receipt id and LOT_ATTR13.
            // Receipt lines are grouped the same way, so only rows with equal keys can match.
            var dtoDic = receiptDtos.GroupBy(n => CommonMethod.GenerateUniqueKey(n.SKU_ID, n.EXTERNAL_RECEIPT_ID, n.LOT_ATTR13)).ToDictionary(n => n.Key, n => n.ToList());

            ////--明细数据
            var matchReceiptDetail = repo.GetQueryableByQuery<v_receipt_detail_list>(n => n.RECEIPT_ID == receipt.RECEIPT_ID).AsNoTracking();
            //筛选一百个以内的情况进行查询
            if (dtoDic.Count <= 100)
            {
                var skuIds = receiptDtos.Select(n => n.SKU_ID).Distinct().ToArray();
                matchReceiptDetail = matchReceiptDetail.Where(n => skuIds.Contains(n.SKU_ID));
            }
            // Ordering by LINE_ID makes the matching below prefer lower line ids when several
            // lines have room.
            var rDic = matchReceiptDetail.OrderBy(n => n.LINE_ID).ToList().GroupBy(n => CommonMethod.GenerateUniqueKey(n.SKU_ID, n.EXTERNAL_RECEIPT_ID, n.LOT_ATTR13)).ToDictionary(n => n.Key, n => n.ToList());


            //按性质：算法将不同的性质分组 生成批次
            List<List<v_receipt_detail_list>> listSplitDetails = new List<List<v_receipt_detail_list>>();

            //开始匹配 明细中没有外部订单号和商品编号的一起匹配出来
            foreach (var item in dtoDic)
            {
                //正式匹配 如果不存在明细 记录错误
                if (!rDic.ContainsKey(item.Key))
                {
                    foreach (var s in item.Value)
                    {
                        // Every DTO in a group with no matching receipt line gets its own error.
                        errList.Add(new WebApiResult { ERROR_MSG = "匹配不到入库明细", DATA_INDEX = receiptDtos.IndexOf(s) });
                    }
                    continue;
                }

                var matchList = rDic[item.Key];

                // The remaining room is expected minus received. If either value is null, the room
                // is 0.
                var keepDetailQty = matchList.Select(n => new KeepObjQty<v_receipt_detail_list>
                {
                    Obj = n,
                    Qty = n.EXPECTED_QTY - n.RECEIVED_QTY ?? 0
                }).ToList();

                //先把所有的匹配好 数量可能不够
                Dictionary<ImportReceiptDTO, List<v_receipt_detail_list>> _needUpdateChildData = new Dictionary<ImportReceiptDTO, List<v_receipt_detail_list>>();

                foreach (var dto in item.Value)
                {
                    // A DTO with null or zero quantity never enters the loop, so it is neither
                    // received nor reported.
                    decimal tmpDtoQty = dto.QUANTITY ?? 0;
                    while (tmpDtoQty > 0)
                    {
                        //优先消耗数量足够的行 获取数量大于uploadQty的第一行 没有则获取数量大于0的第一行
                        var rdh = keepDetailQty.FirstOrDefault(n => n.Qty >= dto.QUANTITY);
                        if (rdh == null)
                        {
                            //所有行的数量都不够 获取数量大于0的第一行
                            rdh = keepDetailQty.FirstOrDefault(n => n.Qty > 0);

                            if (rdh != null)
                            {
                                // Only DTOs that must be split across lines are recorded here,
                                // together with every line they touch. These lines are later
                                // merged into shared transaction groups.
                                if (!_needUpdateChildData.ContainsKey(dto)) _needUpdateChildData.Add(dto, new List<v_receipt_detail_list>());
                                _needUpdateChildData[dto].Add(rdh.Obj);
                            }
                        }

                        //如果没有拿到 则表示多出来行 获取清单最后一行
                        v_receipt_detail_list receiptDetail = rdh == null ? matchList.Last() : rdh.Obj;
                        //输入的数量
                        decimal qty = rdh == null ? tmpDtoQty : (decimal)rdh.Qty;

                        decimal cutQty = 0;
                        if (tmpDtoQty >= qty)
                        {
                            cutQty = qty;
                        }
                        else
                        {
                            cutQty = tmpDtoQty;
                        }


                        tmpDtoQty -= cutQty;

                        // Maps each receipt-line row to the (DTO, quantity) pairs it must receive.
                        // These keys later decide which tracked `receipt_detail` rows are loaded.
                        if (!receiptMatchRDHList.ContainsKey(receiptDetail))
                        {
                            receiptMatchRDHList.Add(receiptDetail, new List<Tuple<ImportReceiptDTO, decimal>>());
                        }

                        if (rdh != null)
                        {
                            //如果拿到 则正常减 已经匹配了
                            rdh.Qty -= cutQty;
                        }

                        //记录实际入库量 匹配入库明细
                        receiptMatchRDHList[receiptDetail].Add(new Tuple<ImportReceiptDTO, decimal>(dto, cutQty));

                        if (_needUpdateChildData.ContainsKey(dto) && !_needUpdateChildData[dto].Contains(receiptDetail))
                        {
                            _needUpdateChildData[dto].Add(receiptDetail);
                        }
                    }
                }

                //取出拆分好的明细列表
                var allSplitDetails = _needUpdateChildData.Values.ToList();

                //将所有明细内的 有同一个明细的优先分成一组 如果遍历出没有相交的 则抛弃
                if (allSplitDetails.Count > 0)
                {
                    // Line sets that share a line are merged so they post in one transaction.
                    // Example: {L1,L2}, {L2,L3}, {L5}. The first set is merged into the second,
                    // giving {L2,L3,L1}. It shares nothing with {L5} and is added alone, then {L5}
                    // is added after the loop.
                    while (allSplitDetails.Count > 1)
                    {
                        bool isHaveSame = false;
                        for (int i = 1; i < allSplitDetails.Count; i++)
                        {
                            if (allSplitDetails[0].Any(n => allSplitDetails[i].Contains(n)))
                            {
                                //如果有相交的则合并
                                allSplitDetails[i].AddRange(allSplitDetails[0]);
                                //移除遍历第一个组
                                allSplitDetails.RemoveAt(0);
                                isHaveSame = true;
                                break;
                            }
                        }
                        //如果未发生任何交集 则添加第一组 加入处理队列 否则可能产生死循环
                        if (!isHaveSame)
                        {
                            listSplitDetails.Add(allSplitDetails[0].Distinct().ToList());
                            allSplitDetails.RemoveAt(0);
                        }
                    }

                    //循环完毕后 添加仅有的一个列表
                    listSplitDetails.Add(allSplitDetails[0].Distinct().ToList());
                }
            }

            var receiptMatchRdhArr = receiptMatchRDHList.Keys.ToArray();

            var lineIds = receiptMatchRdhArr.Select(n => n.LINE_ID).ToArray();
            // Loads the writable receipt detail rows for every matched line, so each one can be
            // looked up by LINE_ID when its group is processed.
            var receiptDetailList = repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID), true);

            // Merged split groups come first. Each remaining matched line then forms its own
            // one-line group.
            var receiptDetailGroups = new List<List<v_receipt_detail_list>>(listSplitDetails);
            //添加所有一一对应的
            receiptDetailGroups.AddRange(receiptMatchRdhArr.Except(listSplitDetails.SelectMany(n => n)).Select(n => new List<v_receipt_detail_list> { n }).ToList());

            // The lot setting is applied once to the shared processor before any group runs.
            receivingProcess.SetLotAttributeInfo(new LotAttributeInfo { NoUsedLot = true });

            // Each group has its own transaction, so a failure only drops the lines in that group.
            foreach (var receiptDetails in receiptDetailGroups)//给受理不完全的清单逐一建立入库明细
            {
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var receiptDetail in receiptDetails)
                        {
                            //同上 直接取第一个 如果拿不到 也不应该抛异常 不用判断空
                            var entity = receiptDetailList.First(n => n.LINE_ID == receiptDetail.LINE_ID);

                            // For each line, the processor is bound to its tracked row. One
                            // receiving record is built per matched (DTO, quantity) pair, with the
                            // DTO mapped to a LotAttribute, and the processor then runs them.
                            receivingProcess.Init(entity);

                            var modelList = receiptMatchRDHList[receiptDetail].Select(n => receivingProcess.GenerateRDH(WmsAutoMapper.Mapper.Map<ImportReceiptDTO, LotAttribute>(n.Item1), n.Item2, null)).ToList();

                            receivingProcess.SetProcessData(modelList);
                            receivingProcess.Exceute();
                        }

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        //捕获失败的行数 添加提示
                        foreach (var dto in receiptDetails.SelectMany(n => receiptMatchRDHList[n]).Select(n => n.Item1).Distinct().ToArray())
                        {
                            errList.Add(new WebApiResult() { ERROR_MSG = ex.Message, DATA_INDEX = receiptDtos.IndexOf(dto) });
                        }
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception x)
                        {
                            LogEx.LogDebug(x.Message);
                        }

                        //大数据量操作时时间超过一定范围整体需要重新链接数据库
                        _unitofWork.ResetAndReload();
                    }
                }
            }

            // Errors from unmatched keys come first, followed by errors from failed transaction
            // groups.
            return errList;
        }


        /// <summary>
        /// 验证入库单是否能匹配清单头
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="receiptDto"></param>
        private void CheckExternalReceiptIdMatch(receipt receipt, ImportReceiptDTO receiptDto)
        {
            // Plain string equality, so case differences count as a mismatch and two nulls match.
            if (receiptDto.EXTERNAL_RECEIPT_ID != receipt.EXTERNAL_RECEIPT_ID)
            {
                throw new BusinessException("外部订单号和入库单外部订单号不一致");
            }
        }
        /// <summary>
        ///  根据客户报文生成出库明细错误数据集
        /// </summary>
        /// <param name="orderDetailEditDTOs"></param>
        /// <returns></returns>
        private List<SyncResult> CreateShippingOrderErrList(List<ShippingOrderDetailEditDTO> orderDetailEditDTOs)
        {
            List<SyncResult> errList = new List<SyncResult>();
            // Builds one N result per detail, with the detail itself as DATA and no error message.
            orderDetailEditDTOs.ForEach(f =>
            {
                errList.Add(new SyncResult()
                {
                    IS_OK = "N",
                    DATA = f,
                });
            });
            return errList;
        }
        /// <summary>
        ///  校验上层传入的关键批次的数据是否在WMS库存在，在WMS对应的库存是否已被占用
        /// </summary>
        private List<SyncResult> CheckDetailLot(List<string> keyLots)
        {
            List<SyncResult> errList = new List<SyncResult>();

            // Inventory rows for the requested lots are grouped by KEY_LOT, giving one entry per
            // lot found.
            Dictionary<string, List<vinventory>> vInventory = _repo.GetQueryableByQuery<vinventory>(i => keyLots.Contains(i.KEY_LOT))
                                                                   .GroupBy(g => g.KEY_LOT)
                                                                   .ToDictionary(k => k.Key, v => v.ToList());

            // Lots that are requested but not found each get one error; `Except` reports a
            // repeated lot once. Example: [A,B,A] with only A found gives 1 ≠ 2 distinct lots, so
            // B is reported.
            if (!vInventory.Any() || vInventory.Keys.Count() != keyLots.Distinct().Count())
            {
                keyLots.Except(vInventory.Keys.Select(s => s)).ToList()
                       .ForEach(F =>
                       {
                           errList.Add(new SyncResult()
                           {
                               IS_OK = "N",
                               DATA_ID = F,
                               ERROR_MSG = "关键批次在库存中不存在",
                           });
                       });
            }

            foreach (var item in vInventory)
            {
                // A lot counts as occupied when its total inventory differs from its total
                // available quantity, for example 10 on hand with 7 available.
                if (item.Value.Sum(s => s.INV_QTY) != item.Value.Sum(f => f.AVAILABLE_QTY))
                {
                    errList.Add(new SyncResult { IS_OK = "N", DATA_ID = item.Key, ERROR_MSG = "库存已被占用 明细生成失败" });
                }
            }
            // An empty list means every lot exists and none is occupied.
            return errList;
        }
    }
}
