/*
 * Partial warehouse service that reads inventory, locations and wave-pick data, and writes
 * receipts and inventory transfers. Inventory and location lookups filter the results in memory:
 * per-row counts for each LPN, and which picking locations count as free. Receiving by case and
 * transfer creation run their service calls inside database transactions opened on the shared unit
 * of work. The wave-pick queries go through the shared repository and add up stock-up, inventory
 * and pick rows for one wave, location, LPN and customer. The warehouse model and receiving type
 * held in fields are passed to or checked by these methods.
 */
using Autofac.Core;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nest;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.CustomDTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.MoblieDTO;
using SCM.WMS7.DTO.MoblieDTO.Result;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Biz;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IHook;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IMLILYService
    {
        /// <summary>
        /// Repository that the wave-pick queries read stock-up, inventory and pick-list views
        /// through.
        /// </summary>
        private CrudRepositoryBase _repo = null;
        /// <summary>
        /// Unit of work whose DataContext opens the transactions used for receiving and transfer
        /// creation; transfers also commit through it before committing the transaction.
        /// </summary>
        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// Warehouse context handed to every downstream service call and to number generation.
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        /// <summary>
        /// Only the value "PALLETIZED_DETAIL" makes BatchReceivingBycase find receipts through
        /// palletized detail; any other value uses receipt detail lines.
        /// </summary>
        private string _recevingType = "";//收货类型
        /// <summary>
        /// Issues the TRANSFER_ID values, one per transfer, in CreateInvTransfer.
        /// </summary>
        private NextNumGenService _nextNumberGenService = null;
        #region 库存查询按照LPN查询
        /// <summary>
        /// 库存查询按照LPN查询(按sku 定制的api)
        /// </summary>
        /// <param name="SKU_ID"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<VInvLotLocLpnCaseQueryDTO> GetInvByLpn(string SKU_ID, string type, string LOT_ATTR01, string LOT_ATTR02)
        {
            // The three conditions all use Equal with the caller's values, so LOT_ATTR01 and
            // LOT_ATTR02 must match as given.
            List<vinv_lot_loc_lpn_case> list = GetInvLotLocLpnCase(new QueryModel()
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem{Field="SKU_ID",Method=QueryMethod.Equal,Value=SKU_ID},
                    new ConditionItem{Field="LOT_ATTR01",Method=QueryMethod.Equal,Value=LOT_ATTR01},
                    new ConditionItem{Field="LOT_ATTR02",Method=QueryMethod.Equal,Value=LOT_ATTR02},
                }
            }).ToList();
            // Fills LOT_ATTR15 with how many rows share the same LOC, LPN_ID and SKU_ID. For
            // example, three rows at location A1 on pallet P1 each get "3". This is done before
            // mapping so the count reaches the DTO.
            foreach (vinv_lot_loc_lpn_case item in list)
            {
                // The search covers the whole list for each item, so the work grows with the
                // square of the row count.
                item.LOT_ATTR15 = list.Where(x => x.LOC == item.LOC && x.LPN_ID == item.LPN_ID && x.SKU_ID == item.SKU_ID).Count().ToString();
            }
            // LOT_ATTR15 is reused to carry the count, so the DTO field no longer holds the lot
            // attribute value.
            return WmsAutoMapper.Mapper.Map<List<vinv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>(list);
        }
        #endregion
        #region 获取拣货区空货位
        /// <summary>
        /// 获取拣货区空货位 (按sku 定制的api)
        /// </summary>
        /// <returns></returns>
        public List<string> GetFreeLoc(string LOC_GROUP, string ZONE_ID, string ROW)
        {
            // Active locations in the requested group. Zone and row narrow the search only when
            // they are given.
            QueryModel model = new QueryModel();
            model.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
            model.Items.Add(new ConditionItem { Field = "LOC_GROUP", Method = QueryMethod.Equal, Value = LOC_GROUP });
            if (!string.IsNullOrEmpty(ZONE_ID))
                model.Items.Add(new ConditionItem { Field = "ZONE_ID", Method = QueryMethod.Equal, Value = ZONE_ID });
            if (!string.IsNullOrEmpty(ROW))
                model.Items.Add(new ConditionItem { Field = "ROW", Method = QueryMethod.Equal, Value = ROW });
            var locInfos = GetLocation(model).ToList();
            // Loads inventory rows for every candidate location in one IN query rather than one
            // query per location.
            var locs = GetInvLotLocLpnCase(new QueryModel()
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem{Field="LOC",Method=QueryMethod.In,Value=locInfos.Select(x=>x.LOC).ToList()},
                }
            }).ToList();
            List<string> list = new List<string>(); ;
            // A location is free if it has no inventory rows, if its rows add up to zero quantity,
            // or if its category is "Flat". A Flat location is listed whatever stock it holds.
            foreach (var whLocation in locInfos)
            {
                //判断该库位在库存中是否有记录，如果没有视为可使用库位
                if (locs.Where(x => x.LOC == whLocation.LOC).FirstOrDefault() == null)
                {
                    list.Add(whLocation.LOC);
                    continue;
                }
                //判断如果在库存中有记录，但是库位的库存数量为0，也视为可使用库位
                if (locs.Where(x => x.LOC == whLocation.LOC).Sum(x => x.INV_QTY) == 0)
                {
                    list.Add(whLocation.LOC);
                    continue;
                }
                //对于平的货位，直接判断
                if (whLocation.LOC_CATEGORY_SC == "Flat")
                {
                    list.Add(whLocation.LOC);
                    continue;
                }
            }
            // Distinct covers a location that appears more than once in the location results.
            return list.Distinct().ToList();
        }
        #endregion
        #region 按箱批量收货
        /// <summary>
        /// 码垛明细按箱批量收货
        /// </summary>
        /// <param name="baseInfoService"></param>
        /// <param name="case_id"></param>
        /// <param name="lpn_id"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        public string BatchReceivingBycase(BaseInfoService baseInfoService, string case_id, string lpn_id, string loc)
        {
            // Collects every per-receipt result, but only the shared receivingResult string is
            // returned.
            List<ReceivingResult> envalue = new List<ReceivingResult>();
            // Passed by ref to every ReceivingByCase call. Once it is non-empty, the transaction
            // is not committed.
            string receivingResult = string.Empty;
            //根据CASE_ID查询满足条件的码垛明细行
            string[] case_id_array = case_id.Split(',');

            List<string> receiptIdList = new List<string>();
            SearchParameters serCaseIdList = new SearchParameters();
            //查询箱ID条件
            serCaseIdList.QueryModel.Items.Add(new ConditionItem
            {
                Field = "CASE_ID",
                Method = QueryMethod.In,
                Value = case_id_array,
            });
            //查询LPN_ID条件
            serCaseIdList.QueryModel.Items.Add(new ConditionItem
            {
                Field = "LPN_ID",
                Method = QueryMethod.Equal,
                Value = lpn_id,
            });

            // Finding the receipts and receiving every case share one transaction, so a committed
            // batch is all or nothing.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The receiving type decides whether the matching receipt ids come from
                    // palletized detail or from receipt detail lines. Both use the same CASE_ID IN
                    // / LPN_ID filter.
                    if (_recevingType == "PALLETIZED_DETAIL")
                    {
                        receiptIdList = baseInfoService.GetPalletizedDetailGeneral(serCaseIdList, _whModel, true, null)
                          .Select(x => x.RECEIPT_ID).Distinct().ToList();
                    }
                    else
                    {
                        receiptIdList = baseInfoService.GetReceiptDetailListByQuery(serCaseIdList, _whModel).Select(x => x.RECEIPT_ID)
                            .Distinct().ToList();
                    }
                    // Each case is tried against every receipt found, each once, not only its own. For
                    // example, 2 cases and 3 receipt ids make 6 ReceivingByCase calls. The case id
                    // is passed both as the case and as the fourth argument.
                    foreach (var _caseId in case_id_array)
                    {
                        foreach (string re in receiptIdList)
                        {
                            ReceivingResult result = baseInfoService.ReceivingByCase(re, _caseId, lpn_id, _caseId, loc, _whModel, ref receivingResult);
                            envalue.Add(result);
                        }
                    }


                    // A non-empty receivingResult skips the commit. The transaction is then
                    // disposed at the end of the using block without being committed, which
                    // discards the receiving work.
                    if (string.IsNullOrEmpty(receivingResult))
                    {
                        transaction.Commit();
                    }
                }

                catch (Exception ex)
                {
                    // A rollback failure is only logged, so the original exception is the one that
                    // reaches the caller.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        LogEx.LogDebug(rollbackEx.Message);
                    }
                    throw ex;
                }
            }
            return receivingResult;
        }
        #endregion

       #region 创建转入记录
        public List<SyncResult> CreateInvTransfer(List<InvTransferEditDTO> invTransfers,bool isAllocated,bool isConfirmed)
        {
            List<SyncResult> str = new List<SyncResult>();
            // All transfer numbers are reserved up front in one call. Entry i in the list gets
            // number i, because index moves ahead for every transfer, including failed ones.
            List<string> tranNum = _nextNumberGenService.GenNextNumStr("INV_TRANSFER", invTransfers.Count, null, _whModel);
            var index = 0;
            foreach (var s in invTransfers)
            {
                // Each transfer gets its own InvTransferService from a child container, so state
                // set by SetData does not carry over between transfers.
                using (IWorkContextScope serviceScope = UnityTool.GetCreateChildContainer())
                {
                    InvTransferService service = serviceScope.Resolve<InvTransferService>();
                    s.TRANSFER_ID = tranNum[index];
                    // Copies the header id onto every detail line before the service stores them.
                    s.InvTransferDetails.ForEach(m => m.TRANSFER_ID = s.TRANSFER_ID);
                    // One transaction per transfer: a failure rolls back only that transfer, and
                    // the loop goes on to the next.
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            service.SetData(s, true);
                            service.AddDetails(s.InvTransferDetails);
                            // Confirmation takes precedence. When both flags are true, only the
                            // completed details are added, not the allocation step.
                            if (isConfirmed)
                            {
                                service.AddComplatedDetails();
                            }
                            else if (isAllocated)
                            {
                                service.AddAllocateDetails();
                            }
                            str.Add(new SyncResult() { IS_OK = "Y", DATA_ID = s.TRANSFER_ID });
                            // The unit of work saves first and the database transaction is
                            // committed after it. The OMS message goes out only after both have
                            // succeeded.
                            _unitofWork.Commit(isUseTransaction: true);
                            transaction.Commit();
                            service.SendOMSMessage();
                        }
                        catch (Exception ex)
                        {
                            // The error is recorded against the transfer's id instead of being
                            // thrown, so the caller reads the per-transfer outcome from the
                            // returned list.
                            str.Add(new SyncResult() { IS_OK = "N", DATA_ID = s.TRANSFER_ID,ERROR_MSG = ex.Message });
                            transaction.Rollback();
                        }

                    }
                }
                index++;
            }
            return str;
        }
        #endregion

        #region 获取波次拣货报用户显示对应的装车数量信息

        /// <summary>
        /// 获取波次拣货报用户显示对应的装车数量信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public MIVETROWavePickShowQtyDTO GetWavePickShowQty(MIVETROWavePickSearchDTO data)
        {
            MIVETROWavePickShowQtyDTO outData = new MIVETROWavePickShowQtyDTO();
            #region 数据检查

            // WAVE_ID, LOC, SKU_ID, LPN_ID and CUSTOMER_ID are all required and are checked in
            // that order. The first missing one raises the error.
            if (string.IsNullOrEmpty(data.WAVE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WAVE_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.LOC))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("LOC") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("SKU_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.LPN_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("LPN_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.CUSTOMER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CUSTOMER_ID") + C.R("IS_NOT_NULL"));
            }
            //备货数据
            List<shipping_stockup_detail> stockupLis = _repo.GetByQuery<shipping_stockup_detail>(q => q.WAVE_ID == data.WAVE_ID && q.LOC == data.LOC, true).ToList();
            // Without stock-up rows for this wave and location, no quantities are worked out.
            if (!stockupLis.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("备货信息不存在"));
            }
            //库存数据
            List<vinventory> invLis = _repo.GetByQuery<vinventory>(q => q.LOC == data.LOC && q.LPN_ID == data.LPN_ID && q.SKU_ID == data.SKU_ID, true).ToList();
            // Available quantity across all inventory rows for this location, LPN and SKU. No rows
            // gives 0.
            outData.LPN_QTY = invLis.Sum(s => s.AVAILABLE_QTY) ?? 0;



            // Demand counts only rows whose lot attributes match, with null and empty treated as
            // equal. For example, a stored null LOT_ATTR01 matches a requested "".
            outData.DEMAND_QTY = stockupLis.Where(w => w.LPN_ID == data.LPN_ID && w.SKU_ID == data.SKU_ID
                                                     && (w.LOT_ATTR01 == data.LOT_ATTR01 || (string.IsNullOrEmpty(w.LOT_ATTR01) && string.IsNullOrEmpty(data.LOT_ATTR01)))
                                                     && (w.LOT_ATTR02 == data.LOT_ATTR02 || (string.IsNullOrEmpty(w.LOT_ATTR02) && string.IsNullOrEmpty(data.LOT_ATTR02)))
                                                     && w.CUSTOMER_ID == data.CUSTOMER_ID).Sum(s => s.STOCKUP_QTY) ?? 0;
            // Picked quantity uses the same LPN, SKU and customer filter as demand, but without
            // the lot-attribute match.
            outData.PICKED_QTY = stockupLis.Where(w => w.LPN_ID == data.LPN_ID && w.SKU_ID == data.SKU_ID && w.CUSTOMER_ID == data.CUSTOMER_ID).Sum(s => s.PICKED_QTY) ?? 0;
            //待拣货数据采集数据
            List<v_shipping_pick_list> pickLis = _repo.GetByQuery<v_shipping_pick_list>(q => q.WAVE_ID == data.WAVE_ID && q.LOC == data.LOC && q.LPN_ID == data.LPN_ID && q.SKU_ID == data.SKU_ID && q.CUSTOMER_ID == data.CUSTOMER_ID, true).ToList();
            // Counts distinct real case ids, leaving out the "N/A" placeholder. For example, C1,
            // C1, C2, N/A gives 2.
            outData.CASE_COUNT = pickLis.Where(w => w.CASE_ID != "N/A").Select(s => s.CASE_ID).Distinct().Count();

            #endregion

            return outData;
        }
        #endregion

        #region 获取波次拣货报可借用库存 列表
        /// <summary>
        /// 获取波次拣货报可借用库存 列表
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<MIVETROWavePickBorrowInfoDTO> GetWavePickBorrowInfo(MIVETROWavePickSearchDTO data)
        {
            List<MIVETROWavePickBorrowInfoDTO> renList = new List<MIVETROWavePickBorrowInfoDTO>();

            #region 数据检查

            if (string.IsNullOrEmpty(data.WAVE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WAVE_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("SKU_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.CUSTOMER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CUSTOMER_ID") + C.R("IS_NOT_NULL"));
            }
            //查询出所有可借用波次拣货表数据
            var pickList = _repo.GetByQuery<v_shipping_pick_list>(q => q.WAVE_ID == data.WAVE_ID && q.SKU_ID == data.SKU_ID && q.PICK_UDF5 == "Y" && (q.CUSTOMER_ID != data.CUSTOMER_ID), true).ToList();
            // The lot-attribute match runs in memory after the query, with null and empty treated
            // as equal, as in GetWavePickShowQty.
            pickList = pickList.Where(w => (w.LOT_ATTR01 == data.LOT_ATTR01 || (string.IsNullOrEmpty(w.LOT_ATTR01) && string.IsNullOrEmpty(data.LOT_ATTR01)))
                                                     && (w.LOT_ATTR02 == data.LOT_ATTR02 || (string.IsNullOrEmpty(w.LOT_ATTR02) && string.IsNullOrEmpty(data.LOT_ATTR02)))).ToList();
            if (!pickList.Any())
            {
                return new List<MIVETROWavePickBorrowInfoDTO>();
            }

            var pickGrpLis = pickList.GroupBy(g => g.CUSTOMER_ID);

            // Out-variables shared by the lambda below. Each TryParse call overwrites them before
            // they are read.
            decimal temp = -1, temp2 = -1;
            // Each customer gets PICK_UDF1 minus PICK_UDF2 summed over its rows. A value that does
            // not parse, or is -1 or less, counts as 0. For example, "10" and "3" give 7, and
            // "abc" and "3" give -3.
            pickGrpLis.ForEach(f => renList.Add(new MIVETROWavePickBorrowInfoDTO()
            {
                CUSTOMER_ID = f.Key,
                CUSTOMER_NAME = f.First().CUSTOMER_NAME,
                AVAILABLE_BORROW_QTY = f.Sum(s1 => (decimal.TryParse(s1.PICK_UDF1, out temp) && temp > -1 ? temp : 0) -
                                                    (decimal.TryParse(s1.PICK_UDF2, out temp2) && temp2 > -1 ? temp2 : 0))
            }));

            #endregion

            return renList;
        }
        #endregion

        #region 检查波次拣货借用数据


        /// <summary>
        /// 检查波次拣货借用数据
        /// </summary>
        /// <param name="data"></param>
        private void CheckWavePickBorrow(MIVETROWavePickBorrowDTO data)
        {
            // WAVE_ID, SKU_ID, CUSTOMER_ID and TO_CUSTOMER_ID must be present and BORROW_QTY must
            // be positive. The first failure throws.
            if (string.IsNullOrEmpty(data.WAVE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WAVE_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("SKU_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.CUSTOMER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CUSTOMER_ID") + C.R("IS_NOT_NULL"));
            }
            if (string.IsNullOrEmpty(data.TO_CUSTOMER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CUSTOMER_ID") + C.R("IS_NOT_NULL"));
            }
            // A borrow quantity of 0 or less is rejected, so a request of 0 fails here.
            if (data.BORROW_QTY <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("借用数量必须大于0");
            }
        }


        #endregion
    }
}
