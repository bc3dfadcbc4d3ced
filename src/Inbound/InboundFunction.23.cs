using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.WMS7.IService.Inbound;
using SCM.Contract.WMS7.IService.Master;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Constant;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Interal.Master;
using Panda.DynamicWebApi.Attributes;
using SCM.RoleManage.Contract.Consts;
using SCM.RoleManage.DTO;
using Panda.DynamicWebApi;
using Dapper;
using System.Data;
using Quantum.FrameWorkCore.EFEx.Entity;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
#if CANNOT_COMPILE // nothing calls it; it runs an undeclared task delegate cceoptional
        /// <summary>
        /// Creates the quality-check order for a receipt, or reuses the one it already has, and
        /// adds check lines for its receipt lines. Returns the check order's ID. The receipt must
        /// exist, because its flag is set at the end.
        /// </summary>
        public string CreateReceiptQc(ReceiptEditDTO REditDto, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, WHConfigQueryDTO wh)
        {
            var receiptProcessRepository = unity.Resolve<CrudRepository<receipt_process>>();
            var receiptProcessListRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetailHisRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var receiptDetailLotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var qcRepository = unity.Resolve<CrudRepository<qc>>();
            var qcDetailRepository = unity.Resolve<CrudRepository<qc_detail>>();
            var qcRuleRepository = unity.Resolve<CrudRepository<qc_rule>>();
            var qcRuleDetailRepository = unity.Resolve<CrudRepository<qc_rule_detail>>();
            var ownerworksettingRepository = unity.Resolve<CrudRepository<owner_work_setting>>();
            var syssettingRepository = unity.Resolve<CrudRepository<sys_setting>>();
            var vendorrepository = unity.Resolve<CrudRepository<vendor>>();
            var ownerrepository = unity.Resolve<CrudRepository<owner>>();
            var commServie = unity.Resolve<InboundCommonMethod>();
            var receiptdetailrepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var cacheownerinfo = unity.Resolve<CacheOwnerInfo>();
            var ruleprocessdetail = unity.Resolve<DataDefaultRuleQcDetailProcessor>();


            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            string skipQc = string.Empty;

            //查询货主是否免检
            if (!string.IsNullOrEmpty(REditDto.VENDOR_ID))
            {
                // Exemption is read from the vendor record. Only the exact value "Y" exempts; a
                // missing vendor or an empty VENDOR_ID leaves checking on.
                var vendorinfo = vendorrepository.GetByID(REditDto.VENDOR_ID);
                if (vendorinfo != null && vendorinfo.IS_SKIP_QC == "Y")
                {
                    skipQc = "Y";
                }
            }

            // There is at most one check order per receipt. A new one is created only when none is
            // found by RECEIPT_ID.
            var qcmodel = qcRepository.GetByQuery(d => d.RECEIPT_ID.Equals(REditDto.RECEIPT_ID)).FirstOrDefault();
            if (qcmodel == null)
            {
                qcmodel = new qc
                {
                    WH_ID = REditDto.WH_ID,
                    QC_ID = NextNumGenService.GetInstance().GenNextNumStr("QC", wh),
                    OWNER_ID = REditDto.OWNER_ID,
                    RECEIPT_ID = REditDto.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = REditDto.EXTERNAL_RECEIPT_ID,
                    PO_ID = REditDto.PO_ID,
                    INBOUND_ID = REditDto.INBOUND_ID,
                    QC_TYPE_SC = "Normal",
                    QC_STATUS_SC = QcStatus.New,
                    QC_FLOW_SC = QcFlow.PreQc,
                    IS_RECEIVED = "N",
                    IS_QC = "Y",
                    VENDOR_ID = REditDto.VENDOR_ID,
                    VENDOR_NAME = REditDto.VENDOR_NAME,
                    QC_BY = UserContext.GetLoginUser().UserID,
                    QC_DATE = DateTime.Now
                };
                AutoFillModelData(qcmodel);
                CommonMethod.ConvertNULL(qcmodel);
                CommonMethod.CheckQty(qcmodel);
                qcRepository.Insert(qcmodel);
                ScopedTask.Run(cceoptional); //树结构操作,添加或修改
            }

            var receiptetaildtos = REditDto.ReceiptDetailList;
            decimal line = 0;

            var qcdetailalls = qcDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(REditDto.RECEIPT_ID));
            if (qcdetailalls.Count > 0)
            {
                // New lines continue after the highest existing LINE_ID. With lines 1 to 4 already
                // present, the next new line is 5, so repeated calls do not reuse line numbers.
                line = qcdetailalls.Max(d => d.LINE_ID);
            }

            //是否全部预检
            if (receiptetaildtos.Any() && qcmodel.QC_STATUS_SC == QcStatus.Complete)
            {
                var lineids = qcdetailalls.Select(s => s.RECEIPT_LINE_ID)
                    .Distinct().ToList();

                receiptetaildtos = receiptetaildtos.Where(w => !lineids.Contains(w.LINE_ID)).ToList();

                // Every receipt line is already covered. This returns early, without adding lines
                // or touching the receipt flag.
                if (!receiptetaildtos.Any())//说明已经全部预检
                {
                    return qcmodel.QC_ID;
                }

                // New lines arrived for a completed order, so the order is moved back to
                // processing before lines are added.
                UpdateQcToProcessing(unity, qcmodel, ReceiptStep.PreQc);
            }


            var qcDetailModels = new List<qc_detail>();

            foreach (var receiptdetaildto in receiptetaildtos)
            {
              
                var item = receiptdetaildto.ToConvertValue<ReceiptDetailEditDTO>(false, 5);

                //查询SKU设定和规则质检比例是否存在
                var skuRuleModel = skuRuleRepository.GetByID(item.OWNER_ID, item.SKU_ID);
                qc_rule_detail qc_rule_detail = null;
                decimal qcqty = 0;
                string QcRuleId = string.Empty;

                //SKU设定中的质检规则存在取质检规则，不存在取货主质检规则
                if (skuRuleModel != null && !string.IsNullOrEmpty(skuRuleModel.QC_RULE_ID))
                {
                    QcRuleId = skuRuleModel.QC_RULE_ID;
                }
                if (string.IsNullOrEmpty(QcRuleId))
                {
                    var ownerInfo = ownerrepository.GetByID(item.OWNER_ID);

                    if (ownerInfo != null && !string.IsNullOrEmpty(ownerInfo.QC_RULE_ID))
                    {
                        QcRuleId = ownerInfo.QC_RULE_ID;
                    }
                }
                //判断SKU设定中是否启用质检
                if (skuRuleModel?.IS_QC == "N")
                {
                    //清空质检规则
                    QcRuleId = string.Empty;
                }

                //质检数兼容包装数
                item.EXPECTED_QTY = item.EXPECTED_QTY * item.PACK_QTY.Value;

                if (!string.IsNullOrEmpty(QcRuleId))
                {
                    // A rule line matches when it is active and checking is enabled, its
                    // RECEIPT_TYPE_SC contains the receipt's type, and MIN_SKU_QTY <= quantity <=
                    // MAX_SKU_QTY, with both bounds inclusive. When several match, the common
                    // filter picks one.
                    var qcRuleDetails = qcRuleDetailRepository.GetByQuery(d =>
                        d.QC_RULE_ID.Equals(QcRuleId)
                        && d.RECEIPT_TYPE_SC.Contains(REditDto.RECEIPT_TYPE_SC)
                        && d.IS_ACTIVE.Equals("Y")
                        && d.IS_QC.Equals("Y")
                        && d.MAX_SKU_QTY >= item.EXPECTED_QTY
                        && d.MIN_SKU_QTY <= item.EXPECTED_QTY).ToList();

                    var reDto = GetReceiptDetailDto(unity, item.RECEIPT_ID, item.LINE_ID);

                    qc_rule_detail = commServie.QcRuleDetailFilter(unity, qcRuleDetails, REditDto, reDto);
                }

                //预检数量
                qcqty = 0;

                //货主免检
                if (skipQc != "Y")
                {
                    if (qc_rule_detail != null)
                    {
                        qcqty = GetQcQtyByQcRule(qc_rule_detail, CommonMethod.GetDecValue(item.EXPECTED_QTY), skuRuleModel?.IS_WEIGHTED);
                    }
                }

                line++;
                var qcdetailModel = new qc_detail
                {
                    WH_ID = REditDto.WH_ID,
                    QC_ID = qcmodel.QC_ID,
                    LINE_ID = line,
                    QC_STATUS_SC = QcStatus.New,
                    RECEIPT_ID = item.RECEIPT_ID,
                    RECEIPT_LINE_ID = item.LINE_ID,
                    RECEIVED_ID = "",
                    OWNER_ID = item.OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    PACK_ID = item.PACK_ID,
                    UOM_ID = item.UOM_ID,
                    EA_UOM_ID = item.EA_UOM_ID,
                    PACK_QTY = item.PACK_QTY,
                    EXPECTED_QTY = item.EXPECTED_QTY,
                    QC_QTY = qcqty,
                    QC_SKIP_QTY = CommonMethod.GetDecValue(item.EXPECTED_QTY) - qcqty,
                    QCD_SKIP_QTY = 0,
                    QCD_QTY = 0,
                    GOOD_QTY = 0,
                    DAMAGE_QTY = 0,
                    HOLD_QTY = 0,
                    QC_RESULT_SC = "",
                    LOT = "N/A",
                    KEY_LOT = "N/A",
                    LOC = item.LOC,
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    LOT_ATTR01 = item.LOT_ATTR01,
                    LOT_ATTR02 = item.LOT_ATTR02,
                    LOT_ATTR03 = item.LOT_ATTR03,
                    LOT_ATTR04 = item.LOT_ATTR04,
                    LOT_ATTR05 = item.LOT_ATTR05,
                    LOT_ATTR06 = item.LOT_ATTR06,
                    LOT_ATTR07 = item.LOT_ATTR07,
                    LOT_ATTR08 = item.LOT_ATTR08,
                    LOT_ATTR09 = item.LOT_ATTR09,
                    LOT_ATTR10 = item.LOT_ATTR10,
                    LOT_ATTR11 = item.LOT_ATTR11,
                    LOT_ATTR12 = item.LOT_ATTR12,
                    LOT_ATTR13 = item.LOT_ATTR13,
                    LOT_ATTR14 = item.LOT_ATTR14,
                    LOT_ATTR15 = item.LOT_ATTR15,
                    LOT_ATTR16 = item.LOT_ATTR16,
                    LOT_ATTR17 = item.LOT_ATTR17,
                    LOT_ATTR18 = item.LOT_ATTR18,
                    LOT_ATTR19 = item.LOT_ATTR19,
                    LOT_ATTR20 = item.LOT_ATTR20,
                    LOT_ATTR21 = item.LOT_ATTR21,
                    LOT_ATTR22 = item.LOT_ATTR22,
                    LOT_ATTR23 = item.LOT_ATTR23,
                    LOT_ATTR24 = item.LOT_ATTR24,
                    LOT_ATTR25 = item.LOT_ATTR25,
                    LOT_ATTR26 = item.LOT_ATTR26,
                    LOT_ATTR27 = item.LOT_ATTR27,
                    LOT_ATTR28 = item.LOT_ATTR28,
                    LOT_ATTR29 = item.LOT_ATTR29,
                    LOT_ATTR30 = item.LOT_ATTR30,
                    FACTORY_CODE = item.FACTORY_CODE,
                    STORAGE_LOCATION = item.STORAGE_LOCATION,
                    EXTERNAL_LOT = item.EXTERNAL_LOT,
                    PRODUCE_DATE = item.PRODUCE_DATE,
                    EXPIRE_DATE = item.EXPIRE_DATE,
                    SKU_PROPERTY = item.SKU_PROPERTY,
                    RECEIPT_DATE = item.RECEIPT_DATE,
                    VENDOR_ID = item.VENDOR_ID,
                    VOLUME = item.VOLUME,
                    GROSS_WGT = item.GROSS_WGT,
                    NET_WGT = item.NET_WGT,
                    UNIT_PRICE = item.UNIT_PRICE,
                    QC_RULE_ID = qc_rule_detail == null ? "" : qc_rule_detail.QC_RULE_ID,
                    QC_RULE_LINE_ID = qc_rule_detail?.LINE_ID ?? 0
                };

                // Default rule data is applied first. Auto-fill and null conversion then run on
                // the filled model.
                CreateQcSetDefaultRuleData(unity, REditDto, qcmodel, qcdetailModel);
                AutoFillModelData(qcdetailModel);
                CommonMethod.ConvertNULL(qcdetailModel);
                qcDetailModels.Add(qcdetailModel);
            }

            // The lines are only added to the context here. Saving is left to the unit of work
            // owned by the caller.
            if (qcDetailModels.Count > 0)
            {
                _unitofWork.DataContext.qc_detail.AddRange(qcDetailModels);
            }

            //修改receipt表的预检状态 'Y'表示已经预检,其他表示未预检(为创建对象)
            var receipt = receiptRepository.GetByID(REditDto.RECEIPT_ID);
            receipt.IS_GENERATE_QC = "Y";
            receiptRepository.Update(receipt);

            return qcmodel.QC_ID;
        }
#endif

        /// <summary>
        /// Puts a completed QC order back to processing when lines are added to it, and reopens
        /// the receipt's process step of that QC (clearing its end date).
        /// </summary>
        private void UpdateQcToProcessing(IWmsWorkContext unity, qc qcmodel, int step)
        {
            qcmodel.QC_STATUS_SC = QcStatus.Processing;
            unity.Resolve<CrudRepository<qc>>().Update(qcmodel);

            var processListRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var process = processListRepository.GetByQuery(d => d.RECEIPT_ID == qcmodel.RECEIPT_ID && d.EXECUTE_RPSTEP_SC == step).FirstOrDefault();
            if (process != null && process.PROCESS_STATUS == ProcessStatus.Complete)
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
                process.EXECUTE_E_DATE = null;
                processListRepository.Update(process);
            }
        }
    }
}
