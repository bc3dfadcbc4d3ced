/*
 * Submits outbound transit records, turning each one into an inbound receipt in its destination
 * warehouse and then marking the transit as submitted. SubmitShippingIntransit loads the transit
 * headers named in a comma-separated ID string and processes each one inside its own try/catch. A
 * failure on one record becomes a failed SyncResult, and the loop moves on to the next record. For
 * each valid record, OutboundFunction.OutTransferIn builds a receipt DTO. The receipt, its process
 * steps, its detail, lot, UDF and serial rows, and its arrival, transport, trade-partner and UDF
 * header rows are then written and committed through a child container scoped to the destination
 * warehouse. After that, the source transit header and details move to Submit status, two
 * operation-history entries are written, and the source unit of work is committed.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryParm.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Edit.WithDetails;
using SCM.WMS7.DTO.Other.JobManage;
using SCM.WMS7.DTO.QueryParm.Inventory;
using SCM.WMS7.Service.JobManage;
using SCM.WMS7.Service.Others;
using SCM.WMS7.Service.Msg;

namespace SCM.WMS7.Service
{
    #region 出库中转单

    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// Returns one SyncResult per transit header found, with IS_OK "Y" or "N". IDs that match
        /// no record get no entry. The only exception is when nothing matches at all: the result is
        /// then a single failure with no DATA_ID. oTranferType is passed through unchanged to
        /// OutTransferIn.
        /// </summary>
        public List<SyncResult> SubmitShippingIntransit(string intransitids, WHConfigQueryDTO wh = null, string oTranferType = "Transfer")
        {
            // wh is passed by reference, so the value later handed to OutTransferIn is whatever
            // this call leaves in it. Everything resolved from this scope works against the source
            // warehouse.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var wmsContext = scope.WorkContext as IWmsWorkContext;
                var listResult = new List<SyncResult>();
                var _intransit = wmsContext.Resolve<CrudRepository<shipping_intransit>>();
                var _intransitDetail = wmsContext.Resolve<CrudRepository<shipping_intransit_detail>>();
                var _outboundFunction = wmsContext.Resolve<OutboundFunction>();
                var _outOper = wmsContext.Resolve<OutboundCommonMethod>();
                // The source-side unit of work. It is committed once per successfully processed
                // transit, after the destination receipt has already been committed in its own
                // unit of work.
                var _wmsUow = wmsContext.Resolve<UnitOfWork<scmwmsContext>>();
                var loginUser = UserContext.GetLoginUser();
                // Empty entries are dropped, so an input such as "A,,B," yields the two IDs A and
                // B. Duplicate IDs are not removed here, but the Contains query still returns each
                // matching record only once.
                var intransitidlist = intransitids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var intransitMainList =
                    _intransit.GetByQuery(q => intransitidlist.Contains(q.INTRANSIT_ID));
                // With no matching record, the method returns before any per-record work and
                // before any warehouse lookup.
                if (!intransitMainList.Any())
                {
                    return new List<SyncResult> { new SyncResult
                                                 {
                                                     IS_OK ="N",
                                                     ERROR_MSG = C.R("OutboundInfoService_000206")
                                                 } };
                }
                // These are the distinct destination warehouse IDs. They limit the warehouse
                // configs loaded below to the ones these transits can target.
                var whgids = intransitMainList.Select(s => s.DEST_WHGID).Distinct().ToList();

                var querymodel = new SearchParameters();
                querymodel.PageInfo.PageSize = 9999;
                querymodel.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "IS_ACTIVE",
                    Method = QueryMethod.EqualTo,
                    Value = "Y"
                });
                querymodel.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "TTID",
                    Method = QueryMethod.EqualTo,
                    Value = loginUser.TTID
                });
                querymodel.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "WH_GID",
                    Method = QueryMethod.ContainsIn,
                    Value = whgids
                });
                // Loaded once before the loop and searched per record by DEST_WHGID. A destination
                // with no config here becomes a per-record failure rather than an exception.
                var whconfigs = CommonMethod.GetWhconfigs().Where(n => whgids.Contains(n.WH_GID)).ToList();
                foreach (var intransitMain in intransitMainList)
                {
                    string intransitid = intransitMain.INTRANSIT_ID;

                    // Exceptions thrown anywhere inside this block, including BusinessException
                    // from validation, are caught below and turned into a failed result for this
                    // transit only.
                    try
                    {
                        // Only transits still in New status can be submitted. A record already
                        // submitted is reported as failed and skipped, without being touched.
                        if (!intransitMain.INTRANSIT_STATUS.Equals(IntransitStatus.New))
                        {
                            listResult.Add(new SyncResult()
                            {
                                WH_ID = intransitMain.WH_ID,
                                DATA_ID = intransitid,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000207"), intransitid) 
                            });
                            continue;
                        }
                        // Both a shipping order and a destination warehouse are required. If
                        // either is empty, the else branch throws, and that exception ends up as a
                        // failed result.
                        if (!string.IsNullOrEmpty(intransitMain.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(intransitMain.DEST_WHGID))
                        {
                            var s = whconfigs.FirstOrDefault(f => f.WH_GID == intransitMain.DEST_WHGID);
                            if (s == null)
                            {
                                listResult.Add(new SyncResult()
                                {
                                    WH_ID = intransitMain.WH_ID,
                                    DATA_ID = intransitid,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000208"), intransitid)
                                });
                                continue;
                            }
                            #region 生成入库值对象

                            // OutTransferIn builds the inbound receipt DTO from the transit and
                            // its shipping order, using the destination config s. A null result
                            // aborts this transit before anything is written.
                            var receiptDto = _outboundFunction.OutTransferIn(intransitMain.INTRANSIT_ID, intransitMain.SHIPPING_ORDER_ID, s, wmsContext, wh, oTranferType);
                            if (receiptDto == null) throw new BusinessException("生成入库数据错误");

                            #endregion


                            #region 创建入库单
                            // A second child container is built from the destination config. The
                            // repositories and the unit of work resolved from it write the new
                            // receipt into the destination warehouse's context, not the source
                            // one.
                            using (var scope1 = UnityTool.GetCreateChildContainer(s))
                            {
                                var wms7Context = scope1.WorkContext as IWmsWorkContext;
                                var _receipt = wms7Context.Resolve<CrudRepository<receipt>>();
                                var _receiptarrival = wms7Context.Resolve<CrudRepository<receipt_arrival>>();
                                var _receipttransport = wms7Context.Resolve<CrudRepository<receipt_transport>>();
                                var _receipttradepartner = wms7Context.Resolve<CrudRepository<receipt_trade_partner>>();
                                var _receiptudf = wms7Context.Resolve<CrudRepository<receipt_udf>>();
                                var _ownerrpsetting = wms7Context.Resolve<CrudRepository<owner_rp_setting>>();
                                var _ownerrpsettinglist = wms7Context.Resolve<CrudRepository<owner_rp_setting_list>>();
                                var _receiptprocess = wms7Context.Resolve<CrudRepository<receipt_process>>();
                                var _nextNumGen = wms7Context.Resolve<NextNumGenService>();
                                var _inboundCommonMethod = wms7Context.Resolve<InboundCommonMethod>();
                                var _uow = wms7Context.Resolve<UnitOfWork<scmwmsContext>>();
                                var cacheown = wms7Context.Resolve<CacheOwnerInfo>();
                                #region 自动创建作业
                                //获取货主作业设置
                                owner_rp_setting owner_rp_settingmodel = null;
                                // Active receipt-process settings are looked up for the receipt's
                                // SKU owner and receipt type. When several match,
                                // ReturnSettngFilter chooses the one to use.
                                var ownerrpsetting = _ownerrpsetting.GetByQuery(d => d.OWNER_ID == receiptDto.SKU_OWNER_ID
                                                                        && d.RECEIPT_TYPE_SC == receiptDto.RECEIPT_TYPE_SC
                                                                        && d.IS_ACTIVE.Equals("Y")).ToList();
                                if (ownerrpsetting != null && ownerrpsetting.Count > 0)
                                {
                                    owner_rp_settingmodel = _inboundCommonMethod.ReturnSettngFilter(wms7Context, receiptDto, ownerrpsetting);
                                }
                                // The receipt type must exist in the destination's ReceiptType
                                // system codes. The dictionary value is also used as the readable
                                // type name in the error message below.
                                var receipttype = CommonMethod.GetSysCodeDictonary("ReceiptType", wms7Context, null);
                                if (!receipttype.ContainsKey(receiptDto.RECEIPT_TYPE_SC))
                                {
                                    throw new BusinessException(string.Format("{0}:{1},{2}:{3},{4}", C.R("WH_NAME"), s.WH_NAME, C.R("RECEIPT_TYPE_SC"),
                                                 receiptDto.RECEIPT_TYPE_SC, C.R("NO_DATA")));
                                }
                                // A receipt cannot be created without a matching owner process
                                // setting, so the transit fails here.
                                if (owner_rp_settingmodel == null)
                                {
                                    throw new BusinessException(string.Format("{0}," + C.R("BaseInfoService_000010") + "{1}[{2}]," + C.R("OutboundInfoService_000209"),
                                        intransitid, receiptDto.OWNER_ID, receipttype[receiptDto.RECEIPT_TYPE_SC]));
                                }
                                //获取单号
                                receiptDto.RECEIPT_ID = _nextNumGen.GenNextNumStr("RECEIPT", s);
                                //获取配置规则
                                var list = new List<owner_rp_setting_list>();
                                if (owner_rp_settingmodel != null)
                                {
                                    list = _ownerrpsettinglist.GetByQuery(d => d.ORPS_GUID == owner_rp_settingmodel.ORPS_GUID);
                                    // A process setting without any step rows is treated as a
                                    // configuration error, and the transit fails.
                                    if (list.Count == 0)
                                    {
                                        throw new BusinessException(string.Format("{0},"+ C.R("BaseInfoService_000010") + "{1} "+ C.R("RECEIPT_TYPE_SC") +":[{2}]," + C.R("OutboundInfoService_000210") + C.R("OutboundInfoService_000017"),
                                            intransitid, receiptDto.OWNER_ID, receiptDto.RECEIPT_TYPE_SC));
                                    }
                                    //转换操作流程
                                    receipt_process receipt_processmodel = null;
                                   
                                    // Copies the owner setting's step flags and operation flow
                                    // onto the new receipt's process record, keyed by the
                                    // generated receipt ID.
                                    receipt_processmodel = new receipt_process()
                                    {
                                        RECEIPT_ID = receiptDto.RECEIPT_ID,
                                        IS_RECEIPT_ARRIVAL = owner_rp_settingmodel.IS_ARRIVAL,
                                        IS_RECEIPT_PREQC = owner_rp_settingmodel.IS_PREQC,
                                        IS_RECEIPT_PALLETIZED = owner_rp_settingmodel.IS_PALLETIZED,
                                        IS_RECEIPT_QC = owner_rp_settingmodel.IS_QC,
                                        IS_RECEIPT_PTQC = owner_rp_settingmodel.IS_PTQC,
                                        IS_RECEIPT_PUTAWAY = owner_rp_settingmodel.IS_PUTAWAY,
                                        RECEIPT_OPERATION_FLOW = owner_rp_settingmodel.RECEIPT_OPERATION_FLOW,
                                        WH_ID = s.WH_GID
                                    };
                                    AutoFillModelData(receipt_processmodel);
                                    var receipt_processlists = new List<receipt_process_list>();
                                    // One process-list row is created per configured step, keeping
                                    // the step's SEQ_NO and code.
                                    foreach (var item in list)
                                    {
                                        var receipt_processlist = new receipt_process_list();
                                        receipt_processlist.GUID = Guid.NewGuid().ToString("N");
                                        receipt_processlist.RECEIPT_ID = receiptDto.RECEIPT_ID;
                                        receipt_processlist.SEQ_NO = item.SEQ_NO;
                                        receipt_processlist.EXECUTE_RPSTEP_SC = item.EXECUTE_STEP_SC;
                                        receipt_processlist.EXECUTE_RPSTEP_DESCR = item.EXECUTE_STEP_DESCR;

                                        // The step whose code equals ReceiptStatus.New is recorded
                                        // as already Complete, with begin and end times set to
                                        // now, because creating the receipt performs it. Every
                                        // other step starts as New with no dates.
                                        receipt_processlist.PROCESS_STATUS = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? ProcessStatus.Complete : ProcessStatus.New;
                                        receipt_processlist.EXECUTE_B_DATE = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? DateTime.Now : (DateTime?)null;
                                        receipt_processlist.EXECUTE_E_DATE = item.EXECUTE_STEP_SC.Equals(ReceiptStatus.New) ? DateTime.Now : (DateTime?)null;
                                        receipt_processlist.WH_ID = s.WH_GID;
                                        AutoFillModelData(receipt_processlist);
                                        receipt_processlists.Add(receipt_processlist);
                                    }
                                    // The process-list rows are added straight to the data context
                                    // rather than through a repository. They are saved by the
                                    // _uow.Commit at the end of this block.
                                    _uow.DataContext.receipt_process_list.AddRange(receipt_processlists);
                                    // The operation flow is recomputed from the built step list
                                    // with direction "IN". For that reason it must run after the
                                    // loop above and before the process record is inserted.
                                    receipt_processmodel.RECEIPT_OPERATION_FLOW =
                                        CommonMethod.GetOperationFlowStatus(receiptDto.RECEIPT_ID, receipt_processmodel.RECEIPT_OPERATION_FLOW,
                                            receipt_processlists, "IN", true);

                                    _receiptprocess.Insert(receipt_processmodel);
                                }

                                #endregion

                                #region
                                var datadefaultinbounddetailprocessor = wms7Context.Resolve<DataDefaultRuleInboundDetailProcessor>();
                                // The detail default-rule processor is initialised with OWNER_ID.
                                // SKU lookups below use skuOwner instead.
                                datadefaultinbounddetailprocessor.Init(receiptDto.OWNER_ID, null);
                                // Uses the SKU owner when it is set and falls back to the receipt
                                // owner, because SKUs may belong to a different owner than the
                                // receipt.
                                var skuOwner = string.IsNullOrEmpty(receiptDto.SKU_OWNER_ID) ? receiptDto.OWNER_ID : receiptDto.SKU_OWNER_ID;
                                if (receiptDto.ReceiptDetailList != null && receiptDto.ReceiptDetailList.Count > 0)
                                {
                                    var receipt_detailList = new List<receipt_detail>();
                                    var receipt_detail_lotList = new List<receipt_detail_lot>();
                                    var receipt_detail_udfList = new List<receipt_detail_udf>();
                                    // Preloads all SKUs of the detail lines into the owner cache
                                    // in one call, so the per-line GetSku checks read from the
                                    // cache.
                                    cacheown.AddSkus(skuOwner, receiptDto.ReceiptDetailList.Select(d => d.SKU_ID).ToArray());
                                    foreach (var editDto in receiptDto.ReceiptDetailList)
                                    {
                                        // A single unknown SKU aborts the whole receipt. Nothing
                                        // has been committed in the destination context at this
                                        // point.
                                        if (cacheown.GetSku(skuOwner, editDto.SKU_ID, false) == null)
                                        {
                                            throw new BusinessException("仓库:【" + s.WH_GID + "】,货主【" + skuOwner + "】货品【" + editDto.SKU_ID + "】不存在!");
                                        }
                                        editDto.RECEIPT_ID = receiptDto.RECEIPT_ID;
                                        // Accumulates the expected quantity onto the header total.
                                        // For example, lines of 10, 5 and 2 add 17 to
                                        // TOTAL_EXPECTED_QTY. The header is mapped to the entity
                                        // further down, after this loop, so the total is included.
                                        receiptDto.TOTAL_EXPECTED_QTY = CommonMethod.GetDecPlus(receiptDto.TOTAL_EXPECTED_QTY, editDto.EXPECTED_QTY);
                                        // Default rules are applied to each detail DTO only when
                                        // the owner has settings, and always before the DTO is
                                        // mapped to entities, so the defaults reach all three
                                        // rows.
                                        if (datadefaultinbounddetailprocessor.HasSetting)
                                        {
                                            datadefaultinbounddetailprocessor.SetReceiptDetailData(editDto);
                                            datadefaultinbounddetailprocessor.SetDataDefault(editDto);
                                        }
                                        // Each detail line produces three rows: the detail, the
                                        // lot and the UDF. All of them carry the destination
                                        // WH_ID.
                                        receipt_detail receipt_detailmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(editDto);
                                        receipt_detail_lot receipt_detail_lotmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(editDto);
                                        AutoFillModelData(receipt_detailmodel);
                                        receipt_detailmodel.WH_ID = s.WH_GID;
                                        receipt_detailList.Add(receipt_detailmodel);
                                        AutoFillModelData(receipt_detail_lotmodel);
                                        receipt_detail_lotmodel.WH_ID = s.WH_GID;
                                        // Every lot row created here is flagged so that its
                                        // mandatory lot attributes are checked.
                                        receipt_detail_lotmodel.IS_CHECK_MUSTLOT = "Y";
                                        receipt_detail_lotList.Add(receipt_detail_lotmodel);
                                        receipt_detail_udf receipt_detail_udfmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_udf>(editDto, new receipt_detail_udf());
                                        AutoFillModelData(receipt_detail_udfmodel);
                                        receipt_detail_udfmodel.WH_ID = s.WH_GID;
                                        receipt_detail_udfList.Add(receipt_detail_udfmodel);
                                    }
                                    // All detail-side rows are added in bulk to the data context
                                    // and saved by the same commit as the header.
                                    if (receipt_detailList.Any())
                                    {
                                        _uow.DataContext.receipt_detail.AddRange(receipt_detailList);
                                    }
                                    if (receipt_detail_lotList.Any())
                                    {
                                        _uow.DataContext.receipt_detail_lot.AddRange(receipt_detail_lotList);
                                    }
                                    if (receipt_detail_udfList.Any())
                                    {
                                        _uow.DataContext.receipt_detail_udf.AddRange(receipt_detail_udfList);
                                    }
                                }
                                #endregion

                                #region 处理入库界面的序列号数据
                                // Serial rows carried on the DTO are stamped with the new receipt
                                // ID and given fresh GUIDs. Their PACK_QTY is reset to 0.
                                if (receiptDto.SerialDetailList != null && receiptDto.SerialDetailList.Any())
                                {
                                    var receipt_serialList = new List<receipt_serial_detail>();
                                    foreach (var item in receiptDto.SerialDetailList)
                                    {
                                        item.RECEIPT_ID = receiptDto.RECEIPT_ID;
                                        var lm = WmsAutoMapper.Mapper.Map<ReceiptSerialDetailEditDTO, receipt_serial_detail>(item);
                                        lm.PACK_QTY = 0;
                                        lm.SERIAL_GUID = Guid.NewGuid().ToString("N");
                                        CommonMethod.AutoFillModelData(lm, wms7Context, true, true, null);
                                        receipt_serialList.Add(lm);
                                    }
                                    _uow.DataContext.receipt_serial_detail.AddRange(receipt_serialList);
                                }
                                #endregion
                                //------------------------生成model-----------------------------
                                //默认规则
                                var datadefaultinboundprocessor = wms7Context.Resolve<DataDefaultRuleInboundProcessor>();
                                // The header default rules are initialised and applied here, after
                                // the details, so they act on the DTO that already holds the
                                // accumulated total.
                                datadefaultinboundprocessor.Init(receiptDto.OWNER_ID, null);
                                if (datadefaultinboundprocessor.HasSetting)
                                {
                                    datadefaultinboundprocessor.SetReceiptData(receiptDto);
                                    datadefaultinboundprocessor.SetDataDefault(receiptDto);
                                }
                                // The receipt header is mapped from the DTO and then filled with
                                // audit fields through the destination context.
                                receipt receiptmodel = WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt>(receiptDto);
                                CommonMethod.AutoFillModelData(receiptmodel, wms7Context, true, true, null);
                                receiptmodel.WH_ID = s.WH_GID;
                                _receipt.Insert(receiptmodel);
                                // The arrival, transport, trade-partner and UDF header rows are
                                // each mapped from the same DTO into a new entity. Each one is
                                // auto-filled and then inserted.
                                var receiptarrivalmodel = new receipt_arrival();
                                WmsAutoMapper.Mapper.Map(receiptDto, receiptarrivalmodel);
                                AutoFillModelData(receiptarrivalmodel);
                                receiptarrivalmodel.ConvertNULL<receipt_arrival>(true);
                                receiptarrivalmodel.WH_ID = s.WH_GID;
                                _receiptarrival.Insert(receiptarrivalmodel);
                                var receipttransportmodel = new receipt_transport();
                                WmsAutoMapper.Mapper.Map(receiptDto, receipttransportmodel);
                                AutoFillModelData(receipttransportmodel);
                                receipttransportmodel.ConvertNULL<receipt_transport>(true);
                                _receipttransport.Insert(receipttransportmodel);
                                var receipttradepartnermodel = new receipt_trade_partner();
                                WmsAutoMapper.Mapper.Map(receiptDto, receipttradepartnermodel);
                                AutoFillModelData(receipttradepartnermodel);
                                receipttradepartnermodel.ConvertNULL<receipt_trade_partner>(true);
                                _receipttradepartner.Insert(receipttradepartnermodel);
                                var receiptudfmodel = new receipt_udf();
                                WmsAutoMapper.Mapper.Map(receiptDto, receiptudfmodel);
                                AutoFillModelData(receiptudfmodel);
                                receiptudfmodel.WH_ID = s.WH_GID;
                                _receiptudf.Insert(receiptudfmodel);
                                // Commits everything written in the destination warehouse. This
                                // happens before the source transit is updated, and the source
                                // changes are committed separately at the end of the try block.
                                _uow.Commit(true);
                            }
                            #endregion

                            //修改状态
                           intransitMain.RECEIPT_ID = receiptDto.RECEIPT_ID;
                           // The source transit now records the new receipt ID, the submitting
                           // user and the submit time, and moves to Submit status. This is why a
                           // repeated call will fail at the status check above.
                           intransitMain.SUBMIT_BY = loginUser.UserID;
                           intransitMain.SUBMIT_DATE = DateTime.Now;
                           intransitMain.INTRANSIT_STATUS = IntransitStatus.Submit;
                           AutoFillModelData(intransitMain);
                            _intransit.Update(intransitMain); 

                           // All detail rows of this transit are moved to Submit as well, so
                           // header and details keep the same status.
                           var intransitDetails = _intransitDetail.GetByQuery(q => q.INTRANSIT_ID == intransitid).ToList();
                           foreach (var detail in intransitDetails)
                          {
                             detail.INTRANSIT_STATUS = IntransitStatus.Submit;
                             AutoFillModelData(detail);
                            _intransitDetail.Update(detail);
                          }

                            //记录历史操作记录
                            _outOper.ShippingOrderOperationNew(intransitMain.SHIPPING_ORDER_ID, "", "OutboundInfoService_000001", "", "OutboundInfoService_000211", wmsContext, _wmsUow, null, null, "SHIPPING_INTRANSIT");
                            // Two history entries are written through the source context: one
                            // against the shipping order and one against the new receipt ID, both
                            // tagged SHIPPING_INTRANSIT.
                            _outOper.ShippingOrderOperationNew(intransitMain.RECEIPT_ID, "", "InboundInfoService_000333", "", "OutboundInfoService_000212", wmsContext, _wmsUow, null, null, "SHIPPING_INTRANSIT");  //入库单操作记录添加疯转中出库中转单需求的提交

                        }
                        else
                        {
                            // Reached when the shipping order or destination warehouse is missing.
                            // The catch below turns this into a failed result.
                            throw new BusinessException(string.Format("{0}," + C.R("OutboundInfoService_000213"), intransitid));
                        }
                        // IntransitStatus.Submit is parsed as an integer here. That works only
                        // when the constant holds a numeric string.
                        _outOper.UpdateShippingIntransitProcess(intransitid, Int32.Parse(IntransitStatus.Submit), wmsContext, false);
                        // Saves the source-side status updates, history and process update for
                        // this transit.
                        _wmsUow.Commit(true);
                        // Success results leave WH_ID empty. The early status and config failures
                        // above fill it with the transit's WH_ID.
                        listResult.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = intransitid,
                            DATA_LINE_ID = "",
                            IS_OK = "Y",
                            ERROR_MSG = C.R("OutboundInfoService_000214"),
                        });
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and its message is returned in the result, so
                        // one failed transit does not stop the others in the list.
                        LogEx.LogError(ex);
                        listResult.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = intransitid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }

                }
                // The list holds one entry per transit record that was found, in the order the
                // query returned them.
                return listResult;
            }
        }

    }

    #endregion

   
}
