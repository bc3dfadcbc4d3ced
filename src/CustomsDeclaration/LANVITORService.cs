/*
 * Receives a quantity of one SKU against one inbound receipt by spreading it over that SKU's open
 * receipt lines and passing the resulting history rows to a ReceivingProcessor. SetParam must run
 * first: it fixes the receipt and SKU and clears the cached receipt, lines and lot rows.
 * ReceivingBySku then validates, splits the quantity per pack or as one block into
 * _dicReceiptDetail, turns each split into history rows in _rdhs via Build, and hands them line by
 * line to the processor under a lock. AutoAddQcOrPutaway reads the processor's data afterwards,
 * and all state lives in instance fields shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Data;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework.Infrastructure;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using AutoMapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.GridHelper;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using Dapper;
using System.Data.Common;
using SCM.Contract.WMS7.IService;
using System.Data;
using SCM.Contract.TMS7.IService;
using Quantum.FrameWorkCore.Enums;
using SCM.Contract.WMS7;
using SCM.Contract.Configration;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.History;
using SCM.WMS7.Service.Common.FunctionComponent.ReceivingComponent;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Other;
using System.Threading;
using SCM.WMS7.Service.Common.FunctionComponent.ReceivingComponent.NoBarCodeSkuFunction;
using SCM.WMS7.Service.Common.FunctionComponent.InboundReceiptComponent.ReceiptAttributeProcessorComponent.DropLevel;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 跨境服务类
    /// </summary>
    public class LANVITORService
    {
        DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();

        IWmsWorkContext unity;

        CrudRepositoryBase repo;

        UnitOfWork<scmwmsContext> unitofWork;

        //跨仓区的情况下收货回来的集合
        List<ReceiptDetailHistoryEditDTO> _rdhs;
        InboundFunction _inboundfunction;

        /// <summary>
        /// Resolves the repository, unit of work, inbound helper and processor from the work
        /// context, and reads the warehouse config once, because later LPN number generation and
        /// QC/putaway need it.
        /// </summary>
        public LANVITORService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _inboundfunction = unity.Resolve<InboundFunction>();
            _nextNumberGenService = NextNumGenService.GetInstance();
            _whModel = CommonMethod.GetWh(unity);
            _detailProcessor = unity.Resolve<ReceivingProcessor>();
            // lines that take no more receiving (as ReceiptProcessService.2.cs checks a receiving line)
            _noReceivingStatus = new List<int> { SCM.WMS7.DTO.Enum.ReceiptStatus.Received, SCM.WMS7.DTO.Enum.ReceiptStatus.Cancelled, SCM.WMS7.DTO.Enum.ReceiptStatus.Closed };
        }
        /// <summary>
        /// Must be called before ReceivingBySku, because the cached lookups below filter on these
        /// ids. Reset makes sure a new receipt or SKU does not reuse rows loaded for the previous
        /// one.
        /// </summary>
        public void SetParam(string receiptId, string skuId, bool isReturnSkuReceivingInfo, bool isReceivingPrintByPack)
        {
            _receiptId = receiptId;
            _skuId = skuId;
            this._isReturnSkuReceivingInfo = isReturnSkuReceivingInfo;
            this._isReceivingPrintByPack = isReceivingPrintByPack;
            this.Reset();
        }

        /// <summary>
        /// Only the lazy caches are cleared. _rdhs and _dicReceiptDetail are rebuilt inside
        /// ReceivingBySku instead.
        /// </summary>
        void Reset()
        {
            _receipt = null;
            _details = null;
            _detailLots = null;
        }

        #region 缓存
        receipt _receipt;
        /// <summary>
        /// Loaded once per SetParam. A null result stays null and is queried again on the next
        /// access, and CheckReceipt turns that null into an error.
        /// </summary>
        receipt Receipt
        {
            get
            {
                if (_receipt is null)
                {
                    _receipt = repo.GetByID<receipt>(_receiptId);
                }

                return _receipt;
            }
        }

        List<receipt_detail> _details;
        /// <summary>
        /// Holds every line of this receipt for this SKU, read without change tracking.
        /// CheckReceiptDetailStatus later replaces this cache with only the receivable lines, so
        /// every later reader works with that filtered set.
        /// </summary>
        List<receipt_detail> ReceiptDetail
        {
            get
            {
                if (_details is null)
                {
                    _details = unitofWork.DataContext.receipt_detail.AsNoTracking()
                        .Where(n => n.RECEIPT_ID == _receiptId && n.SKU_ID == _skuId).ToList();
                }
                return _details;
            }
        }

        List<receipt_detail_lot> _detailLots;
        List<receipt_detail_lot> ReceiptDetailLot
        {
            get
            {
                if (_detailLots is null)
                {
                    // This reads the _details field directly, not ReceiptDetail, so ReceiptDetail
                    // must have been loaded first. In ReceivingBySku the checks guarantee this,
                    // and they also mean lot rows are fetched only for receivable lines.
                    var lineIds = _details.Select(n => n.LINE_ID).ToList();
                    _detailLots = repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == _receiptId && lineIds.Contains(n.LINE_ID));
                }
                return _detailLots;
            }
        }

        string _receiptId;
        string _skuId;
        bool _isReturnSkuReceivingInfo;
        bool _isReceivingPrintByPack;
        NextNumGenService _nextNumberGenService;
        WHConfigQueryDTO _whModel;

        void CheckReceipt()
        {
            if (Receipt is null)
            {
                throw new BusinessException(string.Format("{0}[{1}]不存在".R(), "RECEIPT_ID".R(), _receiptId));
            }
        }

        void CheckReceiptDetail()
        {
            if (ReceiptDetail.Any() == false)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不存在".R(), "RECEIPT_ID".R(), _receiptId, "SKU_ID".R(), _skuId));
            }
        }

        /// <summary>
        /// Once the checks have passed, received, cancelled and closed lines are dropped from the
        /// cache. The error is raised only when none of the SKU's lines can still be received.
        /// </summary>
        void CheckReceiptDetailStatus()
        {
            _details = _details.Where(n => _noReceivingStatus.Contains(n.RECEIPT_STATUS_SC) == false).ToList();
            if (!_details.Any())
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]没有可以收货的数据".R(), "RECEIPT_ID".R(), _receiptId, "SKU_ID".R(), _skuId));
            }

        }


        decimal _receiptQty;

        /// <summary>
        /// LPN numbers generated for this call. Index i belongs to pack i, and the list stays empty
        /// when no number is generated.
        /// </summary>
        List<string> lpnNums = new List<string>();

        ReceivingSkuDTO _receivingInfo;

        ReceivingProcessor _detailProcessor;
        #endregion

        /// <summary>
        /// Validates the receipt and its lines, then allocates qty over the lines and receives it.
        /// With print-by-pack set, each pack becomes its own allocation and its own LPN. Note that
        /// receivingInfo is changed in place: LpnId is set, and PackQty is set to 1 in pack mode.
        /// </summary>
        public void ReceivingBySku(LotAttributeDTO skulot, decimal qty, ReceivingSkuDTO receivingInfo, string tolocid,
                                   string tolpnid, ReceiptDetailHistoryEditDTO rdhUdf)
        {
            var  inum = 1;
            CheckReceipt();
            CheckReceiptDetail();
            CheckReceiptDetailStatus();

            // Cleared on every call so that rows from an earlier call are never sent to the
            // processor again.
            _rdhs = new List<ReceiptDetailHistoryEditDTO>();  

            _receivingInfo = receivingInfo;
            _receiptQty = qty;
            this.lpnNums = new List<string>();

            if (_isReceivingPrintByPack)
            {
                // The quantity must be a whole number of packs. For example, qty 10 with PackQty 4
                // leaves 2 and is rejected, while qty 12 gives packCount 3.
                if ((qty % receivingInfo.PackQty) > 0m)
                {
                    throw new BusinessException("收货数量非整包装");
                }

                // A null PackQty makes the division null, which becomes 0 here and is then
                // rejected as a zero quantity.
                var packCount = Convert.ToInt32((qty / receivingInfo.PackQty).GetValueOrDefault());
                if (packCount == 0)
                {
                    throw new BusinessException("收货数量不能为0");
                }


                // An LPN number is generated only when the caller asked for one and did not supply
                // an LpnId. In that case one number is created per pack, so lpnNums[i] exists for
                // every i in the loop below.
                if (receivingInfo.AutoGenLpn == true && string.IsNullOrEmpty(receivingInfo.LpnId))
                {
                    this.lpnNums = _nextNumberGenService.GenNextNumStr("LPN_ID", packCount, null, _whModel);
                }

                decimal packQty = (decimal)(receivingInfo.PackQty);//取出创建包装数量

                this.BuildReceivingInfo(packCount, packQty);

                // Each pass stamps the pack's LPN onto receivingInfo and builds history rows from
                // the allocation for pack i. With no generated numbers, every pack falls back to
                // tolpnid.
                for (int i = 0; i < packCount; i++)
                {
                    if (lpnNums.Any() && !string.IsNullOrEmpty(lpnNums[i]))
                    {
                        receivingInfo.LpnId = lpnNums[i];
                    }
                    else
                    {
                        receivingInfo.LpnId = tolpnid;
                    }
                    // After the loop starts, each history row records a pack quantity of 1 instead
                    // of the unit count per pack, because Build copies any positive PackQty.
                    receivingInfo.PackQty = inum;
                    this.Build(skulot, _dicReceiptDetail[i], receivingInfo, tolocid, rdhUdf);
                }
            }
            else
            {
                // Without print-by-pack, at most one LPN is generated and the whole quantity goes
                // onto it as a single allocation, key 0.
                if (receivingInfo.AutoGenLpn == true && string.IsNullOrEmpty(receivingInfo.LpnId))
                {
                    this.lpnNums = _nextNumberGenService.GenNextNumStr("LPN_ID", 1, null, _whModel);
                }
                if (lpnNums.Any() && !string.IsNullOrEmpty(lpnNums[0]))
                {
                    receivingInfo.LpnId = lpnNums[0];
                }
                else
                {
                    receivingInfo.LpnId = tolpnid;
                }

                this.BuildReceivingInfo(qty);
                this.Build(skulot, _dicReceiptDetail[0], receivingInfo, tolocid, rdhUdf);
            }
            this.Receiving();
        }


        /// <summary>
        /// Splits lpnCount packs of receiptQty each over the open lines, in line order. The copy's
        /// RECEIVED_QTY grows as packs are assigned, so later packs continue where earlier ones
        /// stopped. For example, with lines needing 5 and 10 and three packs of 4: pack 0 takes 4
        /// from line A; pack 1 takes 1 from A and 3 from B; pack 2 takes 4 from B.
        /// </summary>
        private void BuildReceivingInfo(int lpnCount, decimal receiptQty)
        {
            _dicReceiptDetail = new Dictionary<int, List<TempReceptInfo>>();
            decimal temp = 0; //当前收货，货品行还可以收多少货品
            decimal realReceived = 0; //实际产生的收货数量
            // The mapped copy takes the running totals, so the cached entity rows are not altered
            // by the allocation.
            List<ReceiptDetailQueryDTO> details = WmsAutoMapper.Mapper.Map<List<receipt_detail>, List<ReceiptDetailQueryDTO>>(_details);//复制一份进行操作

            List<TempReceptInfo> data;  //所产生的收货明细

            for (int i = 0; i < lpnCount; i++)
            {
                data = new List<TempReceptInfo>();
                temp = receiptQty;
                // Only lines still short of their expected quantity are considered. The filter is
                // re-evaluated for each pack, so a line filled by an earlier pack is skipped.
                foreach (var item in details.Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY).ToList())
                {
                    #region
                    // diff is the amount the line still expects. The loop relies on GetDecReduce
                    // yielding first minus rest, since the less-than branch sets temp to zero and
                    // the loop then breaks.
                    var diff = new decimal?[] { item.EXPECTED_QTY, item.RECEIVED_QTY }.GetDecReduce();
                    //如果 收货数量大于明细行的差异
                    if (temp >= diff)
                    {
                        realReceived = diff;
                        temp = new decimal?[] { temp, diff }.GetDecReduce();
                        diff = new decimal?[] { diff, diff }.GetDecReduce();
                    }
                    else //收货数量小于明细行的差异
                    {
                        realReceived = temp;
                        temp = new decimal?[] { temp, temp }.GetDecReduce();
                        diff = new decimal?[] { diff, temp }.GetDecReduce();
                    }

                    data.Add(new TempReceptInfo()
                    {
                        detail = this._details.First(n => n.RECEIPT_ID == item.RECEIPT_ID && n.LINE_ID == item.LINE_ID),
                        receiptQty = realReceived
                    });
                    // Advancing the copy here is what lets the next pack see the reduced remaining
                    // amount on this line.
                    item.RECEIVED_QTY += realReceived;
                    if (temp == 0m) break;
                    #endregion
                }

                // Any quantity beyond what all open lines expect is over-received. It is added to
                // the pack's first allocation, or put on the first receivable line when no line
                // had room.
                if (temp > 0m) //还有多余没收完的
                {
                    if (data.Any())
                    {
                        data.First().receiptQty = data.First().receiptQty + temp;
                    }
                    else
                    {
                        data.Add(new TempReceptInfo() { detail = this._details.First(), receiptQty = temp });
                    }
                    temp = 0;
                }

                _dicReceiptDetail.Add(i, data);
            }
        }

        /// <summary>
        /// Same allocation as the pack version, but run once for the whole quantity and stored
        /// under key 0.
        /// </summary>
        private void BuildReceivingInfo(decimal receiptQty)
        {
            _dicReceiptDetail = new Dictionary<int, List<TempReceptInfo>>();
            decimal temp = receiptQty; //当前收货，货品行还可以收多少货品
            decimal realReceived = 0; //实际产生的收货数量

            List<ReceiptDetailQueryDTO> details = WmsAutoMapper.Mapper.Map<List<receipt_detail>, List<ReceiptDetailQueryDTO>>(_details);//复制一份进行操作
            List<TempReceptInfo> data = new List<TempReceptInfo>();  //所产生的收货明细

            foreach (var item in details.Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY).ToList())
            {
                var diff = new decimal?[] { item.EXPECTED_QTY, item.RECEIVED_QTY }.GetDecReduce();
                //如果 收货数量大于明细行的差异
                if (temp >= diff)
                {
                    realReceived = diff;
                    temp = new decimal?[] { temp, diff }.GetDecReduce();
                    diff = new decimal?[] { diff, diff }.GetDecReduce();
                }
                else //收货数量小于明细行的差异
                {
                    realReceived = temp;
                    temp = new decimal?[] { temp, temp }.GetDecReduce();
                    diff = new decimal?[] { diff, temp }.GetDecReduce();
                }

                data.Add(new TempReceptInfo()
                {
                    detail = this._details.First(n => n.RECEIPT_ID == item.RECEIPT_ID && n.LINE_ID == item.LINE_ID),
                    receiptQty = realReceived
                });
                item.RECEIVED_QTY += realReceived;
                if (temp == 0m) break;
            }

            // The excess goes to the first allocation made. This step assumes that at least one
            // open line produced an allocation.
            if (temp > 0) //还有多余没收完的
            {
                data.First().receiptQty = data.First().receiptQty + temp;
                temp = 0;
            }
            _dicReceiptDetail.Add(0, data);
        }

        /// <summary>
        /// Maps a pack index, or 0 for a single block, to the per-line quantities Build turns into
        /// history rows.
        /// </summary>
        Dictionary<int, List<TempReceptInfo>> _dicReceiptDetail;

        List<int> _noReceivingStatus;
        /// <summary>
        /// Sends the collected history rows to the processor one receipt line at a time. This must
        /// run after Build has filled _rdhs.
        /// </summary>
        private void Receiving()
        {
            // Set before any line is initialised, so the processor runs with the NoUsedLot option
            // turned on.
            _detailProcessor.SetLotAttributeInfo(new SCM.WMS7.DTO.Other.LotAttributeInfo()
            {
                NoUsedLot = true //批次处理可以不用
            });

            // The lock key is built from the receipt and SKU and scoped to the warehouse. Two
            // receiving calls for the same receipt and SKU therefore cannot update lines at the
            // same time.
            using (QuantumLockManagerProxy qlm = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", _receiptId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuId: _skuId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));
                qlm.Lock();
                //通过入库单明细表行循环，获取过程数据库里面对应的收货明细行集合出来用于计算
                foreach (var d in _details)
                {
                    var result = new List<ReceiptDetailHistoryEditDTO>(); //每行处理
                    //初始化收货明细的工具类
                    _detailProcessor.Init(d);
                    // Lines that got no allocation have no rows here and are skipped before any
                    // data is passed on.
                    var rdhsOneByline = this._rdhs.Where(n => n.RECEIPT_LINE_ID == d.LINE_ID).ToList();
                    if (rdhsOneByline.Count == 0) continue;
                    foreach (var item in rdhsOneByline)
                    {
                        //生过程收货明细
                        var rdh = _detailProcessor.GenerateRDH(WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, LotAttribute>(item), item.RECEIVED_QTY, new ReceivingSkuDTO()
                        {
                            PackId = item.PACK_ID,
                            UomId = item.UOM_ID,
                            EaUomId = item.EA_UOM_ID,
                            PackQty = item.PACK_QTY
                        });

                        // Copies the ten user-defined fields from the built row onto the row the
                        // processor generated.
                        rdh.Extend<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(item,
                            includeFields: new List<string>() {
                                "RDH_UDF1",
                                "RDH_UDF2",
                                "RDH_UDF3",
                                "RDH_UDF4",
                                "RDH_UDF5",
                                "RDH_UDF6",
                                "RDH_UDF7",
                                "RDH_UDF8",
                                "RDH_UDF9",
                                "RDH_UDF10"
                            }.ToArray());
                        result.Add(rdh);
                    }

                    // The processor executes once per line with all of that line's rows together.
                    _detailProcessor.SetProcessData(result);

                    _detailProcessor.Exceute();
                }
            }
        }

        /// <summary>
        /// 生成收货明细
        /// </summary>
        /// <param name="skulot"></param>
        /// <param name="tempReceiptInfo"></param>
        /// <param name="receivingInfo"></param>
        /// <param name="tolocid"></param>
        /// <param name="rdhUdf"></param>
        private void Build(LotAttributeDTO skulot, List<TempReceptInfo> tempReceiptInfo, ReceivingSkuDTO receivingInfo, string tolocid, ReceiptDetailHistoryEditDTO rdhUdf)
        {
            // Each allocation becomes one history row. It starts from the receipt line's values,
            // then the line's lot row, then the caller's overrides.
            foreach (var tempItem in tempReceiptInfo)
            {
                var item = tempItem.detail;
                var qty = tempItem.receiptQty;
                // Zero allocations can appear when a line's outstanding amount is zero, and no row
                // is created for them.
                if (qty <= 0) continue;
                receipt_detail_history history = new receipt_detail_history();
                history.GUID = Guid.NewGuid().ToString("N");
                WmsAutoMapper.Mapper.Map(item, history);

                // Only the first lot row for the line is applied. A line with no lot row keeps the
                // values mapped from the receipt line alone.
                var lot = this.ReceiptDetailLot.FirstOrDefault(d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID);
                if (lot != null)
                {
                    WmsAutoMapper.Mapper.Map(lot, history);
                }
                //清空用户信息
                history.ClearInDtoUserInfo();
                // The literal text "null" from the caller is treated the same as no location.
                history.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? string.Empty : tolocid;
                history.RECEIVED_QTY = qty;
                history.LPN_ID = receivingInfo.LpnId;
                // A caller-supplied weight replaces the unit weight only. Totals are computed from
                // the line's unit value only when there is no caller value, for example NET_WGT 2
                // and quantity 4 gives TOTAL_NET_WGT 8.
                if (receivingInfo.NetWgt != null)
                {
                    history.NET_WGT = receivingInfo.NetWgt;
                }
                else
                {
                    history.NET_WGT = item.NET_WGT;
                    history.TOTAL_NET_WGT = item.NET_WGT * history.RECEIVED_QTY;
                }
                if (receivingInfo.GrossWgt != null)
                {
                    history.GROSS_WGT = receivingInfo.GrossWgt;
                }
                else
                {
                    history.GROSS_WGT = item.GROSS_WGT;
                    history.TOTAL_GROSS_WGT = item.GROSS_WGT * history.RECEIVED_QTY;
                }
                if (receivingInfo.Volume != null)
                {
                    history.VOLUME = receivingInfo.Volume;
                }
                else
                {
                    history.VOLUME = item.VOLUME;
                    history.TOTAL_VOLUME = item.VOLUME * history.RECEIVED_QTY;
                }

                if (!string.IsNullOrEmpty(receivingInfo.PackId))
                {
                    history.PACK_ID = receivingInfo.PackId;
                }
                if (!string.IsNullOrEmpty(receivingInfo.UomId))
                {
                    history.UOM_ID = receivingInfo.UomId;
                }
                if (receivingInfo.PackQty != null)
                {
                    // A null or non-positive pack quantity leaves the value mapped from the line
                    // unchanged.
                    if (receivingInfo.PackQty > 0m)
                    {
                        history.PACK_QTY = receivingInfo.PackQty;
                    }
                }

                // Lot attributes from the caller are applied last, after the location, weight and
                // pack fields have been set.
                if (skulot != null)
                {
                    this._inboundfunction.LotAttributeUpdate(skulot, history);
                }
                if (rdhUdf != null)
                {
                    history.Extend(rdhUdf,
                        includeFields: new List<string>() {
                                "RDH_UDF1",
                                "RDH_UDF2",
                                "RDH_UDF3",
                                "RDH_UDF4",
                                "RDH_UDF5",
                                "RDH_UDF6",
                                "RDH_UDF7",
                                "RDH_UDF8",
                                "RDH_UDF9",
                                "RDH_UDF10"
                            }.ToArray());
                }
                // Stored as an edit DTO so that Receiving can group the rows by RECEIPT_LINE_ID.
                this._rdhs.Add(WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO>(history));
            }
        }

        /// <summary>
        /// Uses the rows the processor holds after the last ReceivingBySku, and does nothing when
        /// none were produced.
        /// </summary>
        public void AutoAddQcOrPutaway()
        {
            if (_detailProcessor.Data.Count > 0)
            {
                _inboundfunction.AutoAddQcOrPutaway(_receiptId, "", "",
                                                    _detailProcessor.Data,
                                                    null, "RECEIVING", _whModel,
                                                    unity,
                                                    unitofWork);
            }
        }
    }
    /// <summary>
    /// One allocation: a cached receipt line together with the quantity assigned to it.
    /// </summary>
    class TempReceptInfo
    {
        public receipt_detail detail { get; set; }
        public decimal receiptQty { get; set; }
    }
}
