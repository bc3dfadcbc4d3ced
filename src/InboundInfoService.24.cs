/*
 * Records one manual palletizing entry against a single receipt line and returns any error text.
 * It first finds the receipt detail that matches the PO id, PO line and SKU. It then runs process,
 * status and owner/SKU checks, collecting most failures into a semicolon-separated string that is
 * returned before anything is written. Inside a database transaction it builds a
 * receipt_detail_lpn row by layering lot, detail and DTO values and fills an identifier from the
 * palletizing rule. In the same transaction it adds the quantity to the detail, recomputes the
 * line status, upserts the lpn record, inserts the row and writes the detail through a
 * database-specific SQL helper. After commit it refreshes receipt-level status and process flow,
 * either through the common method or in a child container.
 */
using Quantum.FrameWorkCore;
using System;

using System.Linq;


using Microsoft.EntityFrameworkCore;

using Quantum.FrameWorkCore.EFEx;

using Quantum.FrameWorkCore.BaseClass;

using Quantum.FrameWorkCore.BaseClass.Service;

using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Service.Tools;


using SCM.WMS7.Service.Common;

using SCM.WMS7.Service.Profiles;

using SCM.WMS7.Service.IService;

using SCM.WMS7.Service.Inbound;

using SCM.WMS7.Service.ConvertValue;

using Quantum.FrameWorkCore.ExceptionEx;

using SCM.WMS7.Model.Models;

using SCM.WMS7.DTO;

using SCM.WMS7.DTO.Edit;

using SCM.WMS7.DTO.Enum;

using SCM.WMS7.DTO.InvManage;

using SCM.WMS7.DTO.Query;

using SCM.WMS7.DTO.Result;

using SCM.WMS7.DTO.CreateContainer;


using SCM.RoleManage.DTO;

using Quantum.Framework;

using Quantum.Framework.WebApp;


using System.Net.Http;


using System.Net.Http.Headers;



namespace SCM.WMS7.Service
{
    /// <summary>

    ///     InboundInfo服务

    /// </summary>

    public partial class InboundInfoService : BaseService, IInboundInfoService

    {
        /// <summary>
        /// The Y/N flags control the steps: isCheckFlow enables the flow check and the post-commit
        /// status refresh, api picks the status rules and refresh path, ischeckLpn enables the
        /// pallet history check, and isCheckStatus blocks lines that are already fully palletized.
        /// The incoming id is replaced before it is used.
        /// </summary>
        public string SaveManualPalletizedForMIVETRO(vReceiptDetailLpnEditDTO vreceiptdetailLpnEditDTO, string id,
            WHConfigQueryDTO wh = null,
            string isCheckFlow = YesOrNo.Y,
            string api = YesOrNo.N,
            string ischeckLpn = YesOrNo.N,
            string isCheckStatus = YesOrNo.Y
)
        {
            // Collects validation messages, each ending in ";"; if anything is collected before
            // the transaction, the method returns it and writes nothing.
            var errorstr = string.Empty;

            // wh is passed by ref, so this call may replace it; later steps read wh for number
            // generation and wh.WH_DATABASE_TYPE.
            var container = UnityTool.GetUnityContainer(ref wh);



            var _skuRepo =
                container.Resolve<CrudRepository<sku>>();

            var _packRepo =
                container.Resolve<CrudRepository<pack>>();

            var _receiptUdfRepo =
             container.Resolve<CrudRepository<receipt_detail_udf>>();

            var _packDetailRepo =
                container.Resolve<CrudRepository<pack_detail>>();


            var _receiptRepo =
                container.Resolve<CrudRepository<receipt>>();

            var _receiptDetailRepo =
                container.Resolve<CrudRepository<receipt_detail>>();

            var _receiptDetailLotRepo =
             container.Resolve<CrudRepository<receipt_detail_lot>>();

            var _receiptDetailLpnRepo =
                container.Resolve<CrudRepository<receipt_detail_lpn>>();

            var _receiptProcessRepo =
                container.Resolve<CrudRepository<receipt_process>>();


            var _palletizedRuleRepo =
           container.Resolve<CrudRepository<palletized_rule>>();


            var _ownerRepo =
           container.Resolve<CrudRepository<owner>>();


            var _unitOfWork =
                container.Resolve<UnitOfWork<scmwmsContext>>();

            var _commonMethod =
                            container.Resolve<InboundCommonMethod>();
            var _inboundFunction =
                container.Resolve<InboundFunction>();
            var _lpnRepository =
                container.Resolve<CrudRepository<lpn>>();

            var _sqlRepo =
                container.Resolve<CrudRepositoryBase>();


            var receiptmodel = new receipt();
            // Exactly one detail must match PO id, PO line and SKU; zero or several matches return
            // a message. PO_LINE_ID goes through Convert.ToDecimal, so a non-numeric value throws
            // here.
            var list = _receiptDetailRepo.GetByQuery(n => n.PO_ID == vreceiptdetailLpnEditDTO.PO_ID
            && n.PO_LINE_ID == Convert.ToDecimal(vreceiptdetailLpnEditDTO.PO_LINE_ID)
            && n.SKU_ID == vreceiptdetailLpnEditDTO.SKU_ID);
            if (list.Count == 0 || list.Count > 1)
            {
                return C.R("InboundInfoService_Check25");
            }
            // The receipt id always comes from the matched detail, whatever the caller passed in
            // id.
            id = list.First().RECEIPT_ID;
            receiptmodel = _receiptRepo.GetByID(id);
            if (receiptmodel == null)
            {
                return C.R("InboundInfoService_Check26");
            }
            var receiptProcessmodel = new receipt_process();
            receiptProcessmodel = _receiptProcessRepo.GetByID(id);
            // Errors are appended rather than returned here, so one call reports every failed
            // check together.
            if (!receiptProcessmodel.IS_RECEIPT_PALLETIZED.Equals(YesOrNo.Y))
            {
                errorstr += C.R("InboundInfoService_000153") + ";";
            }


            if (isCheckFlow.Equals(YesOrNo.Y))
            {
                try
                {
                    // CheckReceiptStatus signals a wrong flow step by throwing; its message is
                    // added to errorstr instead of escaping.
                    _inboundFunction.CheckReceiptStatus(container, receiptmodel.RECEIPT_ID, ReceiptStep.Palletized);
                }
                catch (Exception e)
                {
                    errorstr += e.Message;
                }
            }
            var status = receiptmodel.RECEIPT_STATUS_SC;
            // A receipt still in New status whose process requires arrival has not arrived yet, so
            // palletizing is refused.
            if (status.Equals(ReceiptStatus.New))
            {
                if (receiptProcessmodel.IS_RECEIPT_ARRIVAL.Equals(YesOrNo.Y))
                {
                    errorstr += C.R("InboundInfoService_000156") + ";";
                }
            }


            palletized_rule rulemodel = null;

            var lineid = list.First().LINE_ID;
            // Re-reads the line by receipt id and line id without tracking. Its changed quantity
            // and status are persisted by PalletizedUpdateReceiptDetail below, not by SaveChanges.
            var receiptDetailmodel =
                _unitOfWork.DataContext.receipt_detail.AsNoTracking()
                    .FirstOrDefault(w => w.RECEIPT_ID == id && w.LINE_ID == lineid
                );
            if (receiptDetailmodel == null)
            {
                return C.R("InboundInfoService_000184") + ";";
            }

            if (isCheckStatus.Equals(YesOrNo.Y))
            {

                // Example: expected 10 and already palletized 10 returns at once. This check is
                // skipped when isCheckStatus is not Y.
                if (receiptDetailmodel.EXPECTED_QTY <= receiptDetailmodel.PALLETIZED_QTY)
                {
                    return C.R("InboundInfoService_Check27");

                }
            }
            // Each consistency check runs only when the DTO supplies that field; an empty DTO
            // value matches any line.
            if (!string.IsNullOrEmpty(vreceiptdetailLpnEditDTO.OWNER_ID))
            {
                if (receiptDetailmodel.OWNER_ID != vreceiptdetailLpnEditDTO.OWNER_ID)
                {
                    errorstr += C.R("InboundInfoService_000185") + ";";
                }
            }

            if (!string.IsNullOrEmpty(vreceiptdetailLpnEditDTO.SKU_OWNER_ID))
            {
                if (receiptDetailmodel.SKU_OWNER_ID != vreceiptdetailLpnEditDTO.SKU_OWNER_ID)
                {
                    errorstr += C.R("InboundInfoService_000186") + ";";
                }
            }
            if (!string.IsNullOrEmpty(vreceiptdetailLpnEditDTO.SKU_ID))
            {
                if (receiptDetailmodel.SKU_ID != vreceiptdetailLpnEditDTO.SKU_ID)
                {
                    errorstr += C.R("InboundInfoService_000187") + ";";
                }
            }
            if (!string.IsNullOrEmpty(errorstr))
            {
                return errorstr;
            }

            var sku = CommonMethod.GetSku(container, receiptDetailmodel.SKU_OWNER_ID, receiptDetailmodel.SKU_ID);

            //根据商品优先从商品配置中默认配置规则， 如果没有配置完全，则再使用货主配置的

            var skuRule = CacheMethod.GetSkuRule(receiptDetailmodel.SKU_OWNER_ID, receiptDetailmodel.SKU_ID, container);
            if (skuRule != null && !string.IsNullOrEmpty(skuRule.PALLETIZED_RULE_ID))
            {
                rulemodel = _palletizedRuleRepo.GetByID(skuRule.PALLETIZED_RULE_ID);

            }

            // The owner's rule is the fallback only when the SKU supplied none. rulemodel can stay
            // null, and then no identifier is generated.
            if (rulemodel == null)
            {
                var owner = _ownerRepo.GetByID(receiptmodel.OWNER_ID);
                if (owner != null && !string.IsNullOrEmpty(owner.PALLETIZED_RULE_ID))
                {
                    rulemodel = _palletizedRuleRepo.GetByID(owner.PALLETIZED_RULE_ID);
                }
            }





            // Every insert and update up to Commit shares this transaction. The finally block
            // always disposes it, so a failure before Commit leaves nothing committed.
            var _transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                //获取原包装编码
                var packModel = _packDetailRepo.GetByID(receiptDetailmodel.PACK_ID, "1");

                receipt_detail_lpn listmodellpn = null;

                // The lot row is keyed by receipt id and the line id as a decimal; when it exists,
                // its attributes seed the new row.
                var lotmodel = _receiptDetailLotRepo.GetByID(id, Convert.ToDecimal(receiptDetailmodel.LINE_ID));
                if(lotmodel != null)
                {
                    listmodellpn = CommonMethod.MapData<receipt_detail_lot, receipt_detail_lpn>(lotmodel,
    new receipt_detail_lpn());
                }
                // Lot, detail and DTO values are mapped in that order onto one target, so a field
                // set by a later source replaces the earlier value.
                listmodellpn = CommonMethod.MapData<receipt_detail, receipt_detail_lpn>(receiptDetailmodel, listmodellpn == null ? new receipt_detail_lpn() : listmodellpn);
                listmodellpn = CommonMethod.MapData<vReceiptDetailLpnEditDTO, receipt_detail_lpn>(vreceiptdetailLpnEditDTO, listmodellpn);

                // RECEIPT_LINE_ID links back to the receipt line, while LINE_ID below is a new
                // sequence value unique to this pallet row.
                listmodellpn.RECEIPT_LINE_ID = receiptDetailmodel.LINE_ID;
                var nextNum = "";
                // A number is drawn only when the mapped row has no LPN_ID and the rule field is
                // not "N/A". Otherwise nextNum stays "".
                if (CommonMethod.CheckIsNull(listmodellpn.LPN_ID))
                {
                    nextNum = rulemodel != null && !rulemodel.PALLETIZED_FIELD_SC.Equals("N/A") ? WorkContextExtensions.CR<NextNumGenService>(container, _nextNumberGenService).GenNextNumStr(rulemodel.PALLETIZED_FIELD_SC, wh) : "";

                }

                CommonMethod.SetLotAttrDefault(container, listmodellpn, LN.IN, listmodellpn.SKU_OWNER_ID, listmodellpn.OWNER_ID, listmodellpn.SKU_ID);
                listmodellpn.PALLETIZED_QTY = vreceiptdetailLpnEditDTO.PALLETIZED_QTY;
                listmodellpn.LINE_ID = WorkContextExtensions.CR<NextNumGenService>(container, _nextNumberGenService).GenNextNumStr("RECEIPT_DETAIL_LPN");
                // nextNum goes only to the field named by the rule, and only if that field is
                // still empty. With rule CASE_ID and all three ids blank: LPN_ID "", CASE_ID the
                // new number, OTHER_ID "". Any rule field other than LPN_ID or CASE_ID sends it to
                // OTHER_ID.
                listmodellpn.LPN_ID = CommonMethod.CheckIsNull(listmodellpn.LPN_ID) ? rulemodel != null && rulemodel.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? nextNum : "" : listmodellpn.LPN_ID;
                listmodellpn.CASE_ID = CommonMethod.CheckIsNull(listmodellpn.CASE_ID) ? rulemodel != null && rulemodel.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? nextNum : "" : listmodellpn.CASE_ID;


                listmodellpn.OTHER_ID = CommonMethod.CheckIsNull(listmodellpn.OTHER_ID) ?
                    rulemodel != null && !rulemodel.PALLETIZED_FIELD_SC.Equals("CASE_ID") && !rulemodel.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? nextNum : "" : listmodellpn.OTHER_ID;
                listmodellpn.IS_RECEIVED = YesOrNo.N;
                // PACK_ID, PACK_QTY and UOM_ID fall back to the receipt line when unset; a
                // PACK_QTY of 0 also counts as unset.
                listmodellpn.PACK_ID = string.IsNullOrEmpty(listmodellpn.PACK_ID) ? receiptDetailmodel.PACK_ID : listmodellpn.PACK_ID;
                //订单上架以包装包装数量为准
                listmodellpn.PACK_QTY = string.IsNullOrEmpty(listmodellpn.PACK_QTY.CTString()) || listmodellpn.PACK_QTY == 0 ? receiptDetailmodel.PACK_QTY : listmodellpn.PACK_QTY;
                listmodellpn.UOM_ID = string.IsNullOrEmpty(listmodellpn.UOM_ID) ? receiptDetailmodel.UOM_ID : listmodellpn.UOM_ID;
                decimal temp_decimal = 0;
                // Only a numeric LOT_ATTR03 sets a weight difference. Example: "12.5" with
                // palletized 10 gives 2.5.
                if (!string.IsNullOrEmpty(listmodellpn.LOT_ATTR03) && decimal.TryParse(listmodellpn.LOT_ATTR03, out temp_decimal))
                {
                    listmodellpn.WEIGHT_DIFFERENCE = temp_decimal - listmodellpn.PALLETIZED_QTY;
                }
                // The new running total on the line drives the status choice below. Example: 4
                // already palletized plus 6 now gives 10.
                receiptDetailmodel.PALLETIZED_QTY = CommonMethod.GetDecPlus(receiptDetailmodel.PALLETIZED_QTY, listmodellpn.PALLETIZED_QTY);
                // The api path marks any positive total PartPalletized, even when the line is
                // full. The other path compares expected with the total: 10 vs 6 gives
                // PartPalletized, 10 vs 10 gives Palletized, and a PartReceived line keeps its
                // status. A zero total falls back to Arrival or New, depending on the process
                // setting.
                if (isCheckFlow.Equals(YesOrNo.Y) && api.Equals(YesOrNo.Y))
                {
                    if (Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY) > 0)
                    {
                        receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                    }
                    else
                    {
                        if (receiptProcessmodel.IS_RECEIPT_ARRIVAL.Equals(YesOrNo.Y))
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC =
                                ReceiptStatus.Arrival;
                        }
                        else
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                        }
                    }
                }
                else
                {
                    if (Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY) > 0)
                    {
                        if (receiptDetailmodel.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived)
                        {
                            if (Convert.ToDecimal(receiptDetailmodel.EXPECTED_QTY) > Convert.ToDecimal(receiptDetailmodel.PALLETIZED_QTY))
                            {
                                receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                            }
                            else
                            {
                                receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                            }
                        }
                    }
                    else
                    {
                        if (receiptProcessmodel.IS_RECEIPT_ARRIVAL.Equals(YesOrNo.Y))
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC =
                                ReceiptStatus.Arrival;
                        }
                        else
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                        }
                    }
                }

                // The pallet master record is touched only when the DTO names an LPN. A new record
                // also gets status OK and active Y, while an existing one only has its UDFs and
                // remark overwritten.
                if (!string.IsNullOrEmpty(vreceiptdetailLpnEditDTO.LPN_ID))
                {
                    var lpn = _lpnRepository.GetByID(vreceiptdetailLpnEditDTO.LPN_ID);
                    if (lpn == null)
                    {
                        lpn = new lpn();
                        lpn.LPN_UDF1 = vreceiptdetailLpnEditDTO.LPN_UDF1;
                        lpn.LPN_UDF2 = vreceiptdetailLpnEditDTO.LPN_UDF2;
                        lpn.LPN_UDF3 = vreceiptdetailLpnEditDTO.LPN_UDF3;
                        lpn.LPN_UDF4 = vreceiptdetailLpnEditDTO.LPN_UDF4;
                        lpn.LPN_UDF5 = vreceiptdetailLpnEditDTO.LPN_UDF5;
                        lpn.LPN_UDF6 = vreceiptdetailLpnEditDTO.LPN_UDF6;
                        lpn.LPN_UDF7 = vreceiptdetailLpnEditDTO.LPN_UDF7;
                        lpn.LPN_UDF8 = vreceiptdetailLpnEditDTO.LPN_UDF8;
                        lpn.LPN_UDF9 = vreceiptdetailLpnEditDTO.LPN_UDF9;
                        lpn.LPN_UDF10 = vreceiptdetailLpnEditDTO.LPN_UDF10;
                        lpn.LPN_REMARK = vreceiptdetailLpnEditDTO.托盘备注;
                        lpn.LPN_ID = vreceiptdetailLpnEditDTO.LPN_ID;
                        CommonMethod.ConvertNULL(lpn);
                        lpn.STATUS = YesOrNo.OK;
                        lpn.IS_ACTIVE = YesOrNo.Y;
                        AutoFillModelData(lpn);
                        _lpnRepository.Insert(lpn);
                    }
                    else
                    {
                        lpn.LPN_UDF1 = vreceiptdetailLpnEditDTO.LPN_UDF1;
                        lpn.LPN_UDF2 = vreceiptdetailLpnEditDTO.LPN_UDF2;
                        lpn.LPN_UDF3 = vreceiptdetailLpnEditDTO.LPN_UDF3;
                        lpn.LPN_UDF4 = vreceiptdetailLpnEditDTO.LPN_UDF4;
                        lpn.LPN_UDF5 = vreceiptdetailLpnEditDTO.LPN_UDF5;
                        lpn.LPN_UDF6 = vreceiptdetailLpnEditDTO.LPN_UDF6;
                        lpn.LPN_UDF7 = vreceiptdetailLpnEditDTO.LPN_UDF7;
                        lpn.LPN_UDF8 = vreceiptdetailLpnEditDTO.LPN_UDF8;
                        lpn.LPN_UDF9 = vreceiptdetailLpnEditDTO.LPN_UDF9;
                        lpn.LPN_UDF10 = vreceiptdetailLpnEditDTO.LPN_UDF10;
                        lpn.LPN_REMARK = vreceiptdetailLpnEditDTO.托盘备注;
                        AutoFillModelData(lpn);
                        _lpnRepository.Update(lpn);
                    }

                }
                // The tally ids are cleared after the audit fill and null conversion, so values
                // carried over from lot, detail or DTO mapping are never stored.
                AutoFillModelData(listmodellpn);
                CommonMethod.ConvertNULL(listmodellpn);


                listmodellpn.TALLY_RULES_ID = null;
                listmodellpn.TALLY_GROUP_ID = null;

                _receiptDetailLpnRepo.Insert(listmodellpn);

                // The SQL helper is resolved by the upper-cased database type. The detail update
                // must affect exactly one row, or the exception rolls the whole entry back.
                var _outboundSql = container.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());

                if (_outboundSql.PalletizedUpdateReceiptDetail(receiptDetailmodel, listmodellpn.PALLETIZED_QTY.Value) != 1)
                {
                    throw new BusinessException(C.R("InboundInfoService_000189"));
                }

                //检查托盘号当前或者历史任务
                if (ischeckLpn == YesOrNo.Y)
                {
                    // In a child container it queries the pallet's current or past tasks; any row
                    // aborts the save. An open putaway task (waiting, assigned or started) gives
                    // one message, and any other row gives a message naming its receipt. Single
                    // quotes are doubled before the id is formatted into the SQL text.
                    using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var pres =
                          childContainer.Resolve<CrudRepositoryBase>().SqlQuery<ApiReceiptLpnUdfEditDTO>(string.Format(DBCustomizationSql.RECEIPT_CHECK_LPN, listmodellpn.LPN_ID?.Replace("'", "''")));

                        if (pres.Any())
                        {
                            if (pres.Any(a => a.TASK_STATUS.Equals(PUTAWAY_TASK_STATUS.WAIT_WORK)
                                              || a.TASK_STATUS.Equals(PUTAWAY_TASK_STATUS.ASSIGNED) ||
                                              a.TASK_STATUS.Equals(PUTAWAY_TASK_STATUS.PROCESS_START)))
                            {
                                throw new BusinessException((C.R(string.Format(C.R("InboundInfoService_Check28"), listmodellpn.LPN_ID))));
                            }
                            throw new BusinessException((C.R(string.Format(C.R("InboundInfoService_Check29"), listmodellpn.LPN_ID, pres.First().RECEIPT_ID))));

                        }
                    }
                }

                // Writes the receipt operation log entry inside the same transaction and unit of
                // work.
                _commonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, "",
                  "InboundInfoService_000155",
                  "{1}",
                  "InboundInfoService_000190", container, _unitOfWork);

                // Pending context changes are saved first, then the unit of work, then the
                // database transaction is committed.
                _unitOfWork.DataContext.SaveChanges();

                _unitOfWork.Commit(true);
                _transaction.Commit();
            }
            catch (Exception e)
            {
                // Any failure, including the business checks above, is rethrown as a single
                // BusinessException with a common prefix. Because the transaction is never
                // committed, nothing is kept.
                throw new BusinessException(C.R("InboundInfoService_000191") + e.Message);
            }
            finally
            {
                _transaction.Dispose();

            }

            // This refresh runs after commit and outside the transaction, so a failure here does
            // not undo the saved pallet row.
            if (isCheckFlow.Equals(YesOrNo.Y))
            {
                if (api.Equals(YesOrNo.N))
                {
                    // On the non-api path, the status update's returned text is appended to the
                    // result.
                    errorstr += _commonMethod.UpdateReceiptStatusAsync(id, ReceiptStep.Palletized, wh,false);
                }
                else
                {
                    // On the api path the refresh runs only for a positive total, using
                    // repositories from a child container that are committed separately.
                    if (receiptDetailmodel.PALLETIZED_QTY > 0)
                    {

                        using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var _receiptProcessListRepo =
    childContainer.Resolve<CrudRepository<receipt_process_list>>();

                            var _childReceiptProcessRepo =
                                childContainer.Resolve<CrudRepository<receipt_process>>();

                            var _childReceiptRepo =
                            childContainer.Resolve<CrudRepository<receipt>>();

                            var _unitWork =
                                childContainer.Resolve<UnitOfWork<scmwmsContext>>();


                            var newmodel = _childReceiptRepo.GetByID(id);
                            if (newmodel != null)
                            {
                                // The header status is recomputed through the outer container,
                                // which can already see the committed detail changes.
                                newmodel.RECEIPT_STATUS_SC = _commonMethod.GetReceiptStatus(id, container);
                                _childReceiptRepo.Update(newmodel);
                            }

                            var tlist = _receiptProcessListRepo.GetByQuery(q => q.RECEIPT_ID == receiptDetailmodel.RECEIPT_ID);

                            var tprocess =
                                tlist.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);

                            if (tprocess != null)
                            {
                                // The Palletized step is set to Processing. Its begin time is kept
                                // if already set, and its end time is cleared, since more pallets
                                // may follow.
                                tprocess.PROCESS_STATUS = ProcessStatus.Processing;
                                tprocess.EXECUTE_B_DATE =
                                    tprocess.EXECUTE_B_DATE == null ? DateTime.Now : tprocess.EXECUTE_B_DATE;
                                tprocess.EXECUTE_E_DATE = null;
                                AutoFillModelData(tprocess);
                                _receiptProcessListRepo.Update(tprocess);
                            }

                            var tHead = _childReceiptProcessRepo.GetByID(id);
                            if (tHead != null)
                            {
                                // The flow string is rebuilt from the same step list that was read
                                // before the update above.
                                tHead.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(id, tHead.RECEIPT_OPERATION_FLOW, tlist, LN.IN);
                                _childReceiptProcessRepo.Update(tHead);
                            }

                            _unitWork.Commit(true);
                        }
                    }

                }
            }
            // An empty string means success. Anything else is validation or status-update text,
            // since failures inside the transaction throw instead.
            return errorstr;
        }



    }

}
