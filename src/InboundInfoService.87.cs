/*
 * Receives goods for one receipt (ASN) from a source LPN or case and returns the received
 * quantity, then posts the received rows on to QC or putaway. NewReceivingForLPNOrCase validates
 * the input and the receipt header, then builds receipt-detail-history rows. It uses
 * DetailLpnReceiving when the receipt process is palletized and DetailReceiving otherwise. It then
 * normalises and checks each row's receipt date and runs the shared receiving processor inside one
 * AppServiceCommon.Commit. AddQcDataAndPutawayData also runs inside that commit, with the
 * processor's resulting history rows, and reads the same CacheReceiptRelatedData that was
 * registered for the ASN.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWork.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.Message;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Common.Conditions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Receiving;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.CacheHelper;
using SCM.WMS7.Service.Common.Cache.CacheLocal;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.ChangeUnit;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 用于供其他站点操作入库接口的实现
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 接口逻辑 -收货功能调用入库收货处理器公用方法，支持summary库存信息更新,指定收货到LPN或箱码中。
        /// </summary>
        /// <param name="asnid"></param>
        /// <param name="fromskuid"></param>
        /// <param name="fromcaseid">要看来源LPN还是来源箱码，传空值则后面传空值</param>
        /// <param name="fromlpnid"></param>
        /// <param name="tolpnid">必需指定收货到tolpnid或tocaseid，如果传值空值同时tolpnid和tocaseid都将使用系统默认生成的参数来收货</param>
        /// <param name="tocaseid"></param>
        /// <param name="tolocid">目标库位编码，如果传值空值（注：如果指定tolocid则将使用指定的库位，没有指定将自动分配库位）则使用入库规则自动分配库位收货</param>
        /// <param name="renReceivingQty"></param>
        /// <param name="isCheckPreQc"></param>
        public void NewReceivingForLPNOrCase(string asnid, string fromskuid, string fromcaseid, string fromlpnid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, ref decimal renReceivingQty, bool isCheckPreQc = true, string ReceivingTime = null)
        {
            // The location code is converted to its stored form up front, because it is later
            // copied into LOC on the target DTO, which ends up in every received row.
            if (!string.IsNullOrEmpty(tolocid)) tolocid = CommonMethod.CoventLoc2DbValue(tolocid, unity);

            #region 参数检查
            // A source is mandatory. With neither a case nor an LPN, the search DTO would not
            // narrow the detail query by container, so the call is refused here.
            if (string.IsNullOrEmpty(fromcaseid) && string.IsNullOrEmpty(fromlpnid))
            {
                throw new BusinessException(C.R("InboundInfoService_000240"));
            }
            #endregion

            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            var cacheSysSetting = unity.Resolve<CacheSysSetting>();
            // Register must run before GetOrder, GetOrderProcess and OrderId are read below. Those
            // calls all answer for the ASN registered here.
            relatedData.Register(asnid);

            receipt asn = relatedData.GetOrder();
            if (asn == null)
            {
                throw new BusinessException(string.Format("{0}:{1},{2}", C.R("RECEIPT"), asnid, C.R("数据不存在或已删除")));
            }

            var head = unity.Resolve<CacheReceiptInfo>();
            head.Set(asnid);

            #region 提示错误信息
            #region 检查头档状态是否可操作
            // The validator returns an error text rather than throwing. An empty or null string
            // means the header status allows receiving, and any other text is raised as the
            // business error.
            var errInfo = this._inboundConmmonMethod.ReceiptStatusValidateNew(head, isCheckPreQc, true);
            if (!string.IsNullOrEmpty(errInfo))
            {
                throw new BusinessException(errInfo);
            }
            #endregion
            #endregion

            #region 获取入库单收货历史记录
            List<ReceiptDetailHistoryEditDTO> receivingDatas = new List<ReceiptDetailHistoryEditDTO>();

            // The palletized flag picks the data source. "Y" reads LPN rows from
            // receipt_detail_lpn, and any other value, null included, reads receipt lines from
            // v_receipt_detail_list.
            if (relatedData.GetOrderProcess().IS_RECEIPT_PALLETIZED == "Y")
            {
                ReceiptDetailLpnEditDTO detail = new ReceiptDetailLpnEditDTO()
                {
                    RECEIPT_ID = relatedData.OrderId,
                    SKU_ID = fromskuid,
                    LPN_ID = fromlpnid,
                    CASE_ID = fromcaseid,
                    
                };

                // Lot attributes are merged into the search DTO only when given. That way a null
                // skulot leaves the lot fields out of the generated where clause.
                if (skulot != null)
                    detail.Extend(skulot);
                
                // The second DTO carries only the target LPN, case and location. These are copied
                // onto each generated history row; they do not filter the search.
                receivingDatas.AddRange
                    (
                       this.DetailLpnReceiving
                       (
                             detail
                           , new ReceiptDetailLpnEditDTO()
                           {
                               LPN_ID = tolpnid,
                               CASE_ID = tocaseid,
                               LOC = tolocid
                           }
                       )
                    );
            }
            else
            {
                ReceiptDetailEditDTO detail = new ReceiptDetailEditDTO()
                {
                    RECEIPT_ID = relatedData.OrderId,
                    SKU_ID = fromskuid,
                    LPN_ID = fromlpnid,
                    CASE_ID = fromcaseid,
                };

                if (skulot != null)
                    detail.Extend(skulot);
                
                receivingDatas.AddRange(DetailReceiving(detail,
                   new ReceiptDetailEditDTO()
                   {

                       LPN_ID = tolpnid,
                       CASE_ID = tocaseid,
                       LOC = tolocid
                   }));
            }
            #endregion

            // Both settings are read per owner of the receipt. SYS-10018 switches on the past-date
            // check, and SYS-10011 holds an optional date format used to truncate receipt dates.
            bool checkReceiptDate = cacheSysSetting.IsSettingSwitchOn("SYS-10018", asn.OWNER_ID);
            string formatDateSettingVal = cacheSysSetting.GetSettingValue("SYS-10011", asn.OWNER_ID);
            if (!string.IsNullOrEmpty(formatDateSettingVal))
            {
                try
                {
                    // The format is tested by formatting the current time and parsing the text
                    // back. A format whose output cannot be parsed as a date is rejected before
                    // any row is touched, rather than failing midway through the loop.
                    Convert.ToDateTime(DateTime.Now.ToString(formatDateSettingVal));
                }
                catch
                {
                    throw new BusinessException("SYS-10011" + C.R("InboundInfoService_000235"));
                }
            }

            receivingDatas.ForEach(f =>
            {
                // An explicit ReceivingTime overrides whatever date the generated row carries. A
                // row that still has no date, or only DateTime.MinValue, falls back to the current
                // time.
                if (ReceivingTime != null)
                {
                    f.RECEIPT_DATE = Convert.ToDateTime(ReceivingTime);
                }
                if (f.RECEIPT_DATE == null || f.RECEIPT_DATE == DateTime.MinValue)
                {
                    f.RECEIPT_DATE = DateTime.Now;
                }

                if (!string.IsNullOrEmpty(formatDateSettingVal))
                {
                   
                    // A round-trip through the configured format drops the parts the format lacks.
                    // For example, with "yyyy-MM-dd HH:mm" the seconds and milliseconds become
                    // zero, so stored receipt dates have that precision.
                    f.RECEIPT_DATE = Convert.ToDateTime(f.RECEIPT_DATE.Value.ToString(formatDateSettingVal));
                }
                if (checkReceiptDate)
                {
                    // Only the day parts are compared, so any time earlier today still passes. A
                    // date before today throws, and because this runs before the commit, nothing
                    // has been received yet.
                    DateTime date = Convert.ToDateTime(f.RECEIPT_DATE.GetDateTimeValue().ToString("yyyy-MM-dd"));
                    DateTime nowDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    if (date < nowDate)
                    {
                        throw new BusinessException(C.R("InboundInfoService_000201"));
                    }
                }


            });

            #region 收货
            // TrackDetail is set and auto-commit is switched off, so the processor's work is
            // committed by the AppServiceCommon.Commit wrapper below. The QC and putaway posting
            // runs inside that same commit block.
            ReceiptOptions opt = new ReceiptOptions();
            opt.TrackDetail = true;
            _receivingProcessor.SetOptions(opt);
            _receivingProcessor.SetIsAutoCommit(false);
            AppServiceCommon.Commit(() =>
            {
                _receivingProcessor.SetProcessData(receivingDatas);
                _receivingProcessor.Exceute(asnid);

                //自动创建QC单和Putaway
                AddQcDataAndPutawayData(relatedData, _receivingProcessor.Data);

            }, unity.Resolve<ReceiptAppService>());

            // The result is the sum of RECEIVED_QTY over the rows the processor produced, with
            // null counted as 0. For example, two rows of 5 and 3 give 8.
            renReceivingQty = _receivingProcessor.Data.Sum(n => n.RECEIVED_QTY ?? 0);
            #endregion
        }


        /// <summary>
        /// 数据过账到QC,PUTWAY
        /// - 要注意的是：如果调用本方法来收货，如果是先过账到QC接着过账到Putaway，那么不能调用本方法或自动过账到Putaway的收货方法，如果调用了引会使当前入库单的数据过账两次
        /// 
        /// QC,PUTWAY的过账逻辑
        ///   如果系统设置QC过账到Putaway则过账到QC，由QC的设置来过账到Putaway
        ///   如果系统设置不启用QC过账到Putaway则入库单过账到Putaway
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="rdhDatas"></param>
        /// <param name="qdhDatas"></param>
        private void AddQcDataAndPutawayData(CacheReceiptRelatedData relatedData, List<receipt_detail_history> rdhDatas = null, List<qc_detail_history> qdhDatas = null)
        {
            // Both QC and putaway posting follow the receipt process flags. If IS_RECEIPT_QC is
            // "Y", receipt rows go to QC; otherwise they go straight to putaway when
            // IS_RECEIPT_PUTAWAY is "Y"; with neither flag set, nothing is posted.
            receipt_process proc = relatedData.GetOrderProcess();
            receipt asn = relatedData.GetOrder();

            #region 入库单
            if (proc.IS_RECEIPT_QC == "Y")//入库单过账到QC
            {
                ReceiptQcAppService qcAppService = unity.Resolve<ReceiptQcAppService>();
                //自动过账到QC单
                if (rdhDatas != null && rdhDatas.Any())
                {
                    // QC details are created only when there are receipt history rows. An empty or
                    // null list skips QC creation entirely.
                    qcAppService.AutoCreateReceivingQcDetails(relatedData, rdhDatas);
                }
            }
            else//入库单直接过账到putaway
            {
                if (proc.IS_RECEIPT_PUTAWAY == "Y")
                {
                    PutawayProcessor putawayproc = unity.Resolve<PutawayProcessor>();
                    putawayproc.SetProcessData(asn.RECEIPT_ID);
                    // The putaway processor is given its own newly resolved unit of work instead
                    // of sharing one implicitly.
                    putawayproc.SetNewUnitofWork(unity.Resolve<UnitOfWorkWrap<scmwmsContext>>());
                    //自动过账到Putaway
                    if (rdhDatas != null && rdhDatas.Any())
                    {
                        putawayproc.CreatePutaway(rdhDatas);
                    }
                    // Task generation runs even when no putaway was created from rdhDatas. It
                    // works on whatever Details the processor holds after SetProcessData for this
                    // receipt.
                    putawayproc.NewAutoGeneratePutawayTask(putawayproc.Details);
                }
            }
            #endregion

            #region QC单
            // This second block handles QC history rows. They are posted to putaway only when QC
            // and putaway are both enabled, and only if qdhDatas is non-empty; task generation
            // still runs either way.
            if (proc.IS_RECEIPT_QC == "Y")//QC过账到Putaway
            {
                if (proc.IS_RECEIPT_PUTAWAY == "Y")
                {
                    PutawayProcessor putawayproc = unity.Resolve<PutawayProcessor>();
                    putawayproc.SetProcessData(asn.RECEIPT_ID);
                    putawayproc.SetNewUnitofWork(unity.Resolve<UnitOfWorkWrap<scmwmsContext>>());
                    //自动过账到Putaway
                    if (qdhDatas != null && qdhDatas.Any())
                    {
                        putawayproc.CreatePutaway(qdhDatas);
                    }
                    putawayproc.NewAutoGeneratePutawayTask(putawayproc.Details);
                }
            }
            #endregion
        }


        /// <summary>
        /// 收货明细
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> DetailReceiving(ReceiptDetailEditDTO searchDto, ReceiptDetailEditDTO toSaveDto)
        {
            SearchParameters parameter = new SearchParameters();
            // The where clause is built from the search DTO's populated fields against the view,
            // so receipt, SKU, LPN, case and any lot fields all narrow the lines.
            CommonMethod.GetSqlWhereByModel<ReceiptDetailEditDTO, v_receipt_detail_list>(parameter, searchDto);

            // Only lines with quantity still open are taken. For example, expected 10 and rejected
            // 2 leaves 8, so a line with 7 received is included and one with 8 is not.
            var result = _crud.GetQueryableByQuery<v_receipt_detail_list>(x => true).Where(parameter.QueryModel)
                .Where(w => w.RECEIVED_QTY < (w.EXPECTED_QTY - w.REJECTED_QTY)).AsNoTracking().ToList();

            if (result == null || !result.Any())
            {
                throw new BusinessException(C.R("InboundReceivingService_Check5"));
            }

            // Details and lots are fetched with two IN lists rather than exact pairs. Extra rows
            // can come back, so each line is matched on both RECEIPT_ID and LINE_ID in the loop.
            List<string> receiptIds = result.Select(g => g.RECEIPT_ID).Distinct().ToList();
            List<decimal> lienIds = result.Select(g => g.LINE_ID).Distinct().ToList();

            List<receipt_detail> receivedData = _crud
                 .GetQueryableByQuery<receipt_detail>
                 (x => receiptIds.Contains(x.RECEIPT_ID) && lienIds.Contains(x.LINE_ID)).ToList();


            List<receipt_detail_lot> receivedlotData = _crud
                   .GetQueryableByQuery<receipt_detail_lot>
                   (x => receiptIds.Contains(x.RECEIPT_ID) && lienIds.Contains(x.LINE_ID)).ToList();

            List<ReceiptDetailHistoryEditDTO> receivingDatas = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item in result)
            {
                // First throws if a matching receipt_detail or receipt_detail_lot row is missing,
                // which aborts the whole receiving call.
                var recceiptLine = receivedData.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.LINE_ID);
                var recceiptLotLine = receivedlotData.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.LINE_ID);
                var receivingData=_inboundFunction.GenerateReceiptDetailHistory(recceiptLine, recceiptLotLine);
                
                // The property-name list passed to Extend holds every ReceiptDetailEditDTO
                // property except those whose names contain "_QTY" or "LINE_ID", so quantities and
                // line identity are kept out of it.
                if (toSaveDto != null)
                    receivingData.Extend(toSaveDto, null, false, null,
                        typeof(ReceiptDetailEditDTO).GetProperties()
                            .Where(w => !w.Name.Contains("_QTY") && !w.Name.Contains("LINE_ID"))
                            .Select(s => s.Name).ToArray());
                receivingDatas.Add(receivingData);
            }
            return receivingDatas;
        }

        /// <summary>
        /// 收货LPN或CASE
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> DetailLpnReceiving(ReceiptDetailLpnEditDTO searchDto, ReceiptDetailLpnEditDTO toSaveDto)
        {
            SearchParameters parameter = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(parameter, searchDto);
            var query = _crud.GetQueryableByQuery<receipt_detail_lpn>(x => true).Where(parameter.QueryModel);

            // An LPN row counts as not yet received when IS_RECEIVED is "N" or null. Any other
            // value is skipped, so rows already marked "Y" are not received twice.
            List<receipt_detail_lpn> result = query.Where(w => w.IS_RECEIVED == "N" || w.IS_RECEIVED == null).ToList();
            if (result == null || !result.Any())
            {
                throw new BusinessException("InboundReceivingService_Check6");
            }

            List<string> receiptIds = result.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // The join key here is RECEIPT_LINE_ID on the LPN row, matched against LINE_ID on
            // receipt_detail and receipt_detail_lot.
            List<decimal> receiptLienIds = result.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();

            List<receipt_detail> receivedData1 = _crud
                .GetQueryableByQuery<receipt_detail>
                (x => receiptIds.Contains(x.RECEIPT_ID) && receiptLienIds.Contains(x.LINE_ID)).ToList();


            List<receipt_detail_lot> receivedlotData = _crud
                .GetQueryableByQuery<receipt_detail_lot>
                (x => receiptIds.Contains(x.RECEIPT_ID) && receiptLienIds.Contains(x.LINE_ID)).ToList();

            List<ReceiptDetailHistoryEditDTO> receivingDatas = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item in result)
            {
                var recceiptLine = receivedData1.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                var recceiptLotLine = receivedlotData.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                // This overload also takes the LPN row, so the history row is built from the line,
                // the LPN and the lot together.
                var receivingData=_inboundFunction.GenerateReceiptDetailHistory(recceiptLine, item, recceiptLotLine);
                
                // The same property-name list is built here from ReceiptDetailLpnEditDTO's
                // properties, without those whose names contain "_QTY" or "LINE_ID".
                if (toSaveDto != null)
                    receivingData.Extend(toSaveDto, null, false, null,
                        typeof(ReceiptDetailLpnEditDTO).GetProperties()
                            .Where(w => !w.Name.Contains("_QTY") && !w.Name.Contains("LINE_ID"))
                            .Select(s => s.Name).ToArray());
                // The LPN entity is flagged as received on the loaded row. This query has no
                // AsNoTracking, unlike the one in DetailReceiving.
                item.IS_RECEIVED = "Y";
                receivingDatas.Add(receivingData);
            }

            return receivingDatas;
        }
    }
}
