/*
 * Records one palletized line for a receipt detail line. It checks the receipt, the process flag
 * and the receipt status, then builds a new receipt_detail_lpn from several layered sources and
 * fills in LPN, case and other ids from the palletizing rule. It then checks the quantity against
 * the line's open balance, raises the detail's palletized quantity and status, and may create or
 * update an lpn record. Finally it inserts the row, writes the operation log and runs the
 * operation update and commits. SetOpertionName and SetIsAutoCommit must be called before Exceute
 * to take effect.
 */
using System;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Repository;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
 
namespace SCM.WMS7.Service.Common.Processor.Inbounds
{
    public class PalletizedProcessor : InboundProcessor
    {
        /// <summary>
        /// Passed to UpdateOperation at the end of Exceute; it stays null unless SetOpertionName
        /// was called first.
        /// </summary>
        private string _opertionName;
 
        /// <summary>
        /// Defaults to true; when false the private Commit does nothing, but the NeedWorkUnit
        /// branch still calls newUnitofWork.Commit directly.
        /// </summary>
        private bool _isAutoCommit = true;
 
        public PalletizedProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// As PutawayProcessor.CancelAll: only sets reverse direction; nothing else is cancelled here.
        /// </summary>
        public override void CancelAll(string id)
        {
            IsForward = true;
        }
 
        protected override int Step
        {
            get { return ReceiptStep.Palletized; }
        }
 
        protected ReceiptOptions Options
        {
            get { return _options; }
        }
 
        protected override string Description
        {
            get { return C.R("Processor_DetailProcessor_000001"); }
        }
 
        /// <summary>
        /// A null detail is rejected first. Owner, SKU owner and SKU are each compared only when
        /// the DTO value is non-empty, so an empty DTO field places no constraint: SKU_ID "" passes
        /// any detail, while SKU_ID "A1" against detail "B2" throws.
        /// </summary>
        private void CheckDetail(receipt_detail detail,ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO)
        {
            if (detail == null)
            {
                throw new BusinessException(C.R("InboundInfoService_000184") + ";");
            }
 
            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.OWNER_ID) && !(detail.OWNER_ID == receiptdetailLpnEditDTO.OWNER_ID))
            {
                throw new BusinessException(C.R("InboundInfoService_000185") + ";");
            }
 
            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.SKU_OWNER_ID) && !(detail.SKU_OWNER_ID == receiptdetailLpnEditDTO.SKU_OWNER_ID))
            {
                throw new BusinessException(C.R("InboundInfoService_000186") + ";");
            }
 
            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.SKU_ID) && !(detail.SKU_ID == receiptdetailLpnEditDTO.SKU_ID))
            {
                throw new BusinessException(C.R("InboundInfoService_000187") + ";");
            }
        }
        /// <summary>
        /// Fills LPN_ID and CASE_ID only while they are still blank. A non-empty nextnum wins;
        /// under the LPN_ID/CASE_ID rule nextnum is "", so nextLpn and nextCase are used.
        /// </summary>
        private void SetNextLpnCaseId(receipt_detail_lpn newDetailLotModel,string nextnum, string nextLpn, string nextCase)
        {
            if (CommonMethod.CheckIsNull(newDetailLotModel.LPN_ID))
            {
                newDetailLotModel.LPN_ID = string.IsNullOrEmpty(nextnum)
                    ? (string.IsNullOrEmpty(nextLpn) ? "" : nextLpn)
                    : nextnum;
            }
            if (CommonMethod.CheckIsNull(newDetailLotModel.CASE_ID))
            {
                newDetailLotModel.CASE_ID = string.IsNullOrEmpty(nextnum)
                    ? (string.IsNullOrEmpty(nextCase) ? "" : nextCase)
                    : nextnum;
            }
        }
        public void SetOpertionName(string opertionName)
        {
            _opertionName = opertionName;
        }

        /// <summary>
        /// Applies only while switch SYS-10020 is off for the owner (default off). The open balance
        /// is expected − palletized − rejected − received. For example, 100 − 30 − 0 − 20 = 50, so
        /// a request of 60 throws and a request of 50 passes.
        /// </summary>
        private void CheckPalletizedQty(receipt_detail detail,decimal? palletizedQty)
        {
            //不允许超收，需要校验托盘数量
            if (
                !CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10020", detail.OWNER_ID, false))
            {
                if ((detail.EXPECTED_QTY-detail.PALLETIZED_QTY-detail.REJECTED_QTY-detail.RECEIVED_QTY) < palletizedQty)
                {
                    throw new BusinessException(C.R("InboundInfoService_000188"));
                }
            }
        }
        public void Exceute(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO)
        {
            WHConfigQueryDTO whvariable = _unity.Resolve<WHConfigQueryDTO>();
            InitUnity();
            NextNumGenService vm_nextNumGenService = _unity.Resolve<NextNumGenService>();
            Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crudRepositoryBase = _unity.Resolve<CrudRepositoryBase>();
 
            var receipt = _cacheReceiptInfo.Receipt;
            if (receipt == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("订单不存在或已删除"));
            }
            var process = _cacheReceiptInfo.Process;
            // Only the value "Y" allows palletizing; any other value, including null, is rejected.
            if ("Y" != process.IS_RECEIPT_PALLETIZED)
            {
                throw new BusinessException(C.R("InboundInfoService_000153") + ";");
            }

            _inboundfunction.CheckReceiptStatus(_unity, receipt.RECEIPT_ID, ReceiptStep.Palletized, false);

            //收货明细
            var detail = _cacheReceiptInfo.GetDetail(receiptdetailLpnEditDTO.RECEIPT_LINE_ID);

            // CheckDetail throws on a null detail, so detail is non-null from here on.
            CheckDetail(detail, receiptdetailLpnEditDTO);

            var sku = _cacheOwnerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID);

            var skuRule = _cacheOwnerInfo.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID);


            var owner = _cacheOwnerInfo.GetOwner(receipt.SKU_OWNER_ID);

            // The SKU-level rule takes precedence and the owner rule is the fallback;
            // palletizedRule may still be null, which later expressions check for.
            var palletizedRuleID = skuRule.PALLETIZED_RULE_ID ?? owner.PALLETIZED_RULE_ID;
            palletized_rule palletizedRule = null;

            palletizedRule = aips.GetByID<palletized_rule>(palletizedRuleID);

            //根据detail构造
            receipt_detail_lpn newDetailLotModel = new receipt_detail_lpn();
            //计算单品数
            var pack = aips.GetByID<pack_detail>(detail.PACK_ID, "1");

            //查询已存在的数据
            var detailLotModel = aips.GetByID<receipt_detail_lpn>(receiptdetailLpnEditDTO.RECEIPT_ID, Convert.ToDecimal(receiptdetailLpnEditDTO.RECEIPT_LINE_ID));
            // The row is built in this order: a copy of an existing lpn row for the same receipt
            // and line, then detail fields, then the DTO, then lot attributes.
            if (detailLotModel != null)
            {
                newDetailLotModel = CommonMethod.MapData(detailLotModel, new receipt_detail_lpn());
            }

            newDetailLotModel = CommonMethod.MapData(detail, newDetailLotModel ?? new receipt_detail_lpn());
            newDetailLotModel = CommonMethod.MapData(receiptdetailLpnEditDTO, newDetailLotModel);
            var lotModel = aips.GetByID<receipt_detail_lot>(receiptdetailLpnEditDTO.RECEIPT_ID,Convert.ToDecimal(receiptdetailLpnEditDTO.RECEIPT_LINE_ID));

                //从批次中复制批次属性，如果批次中有批次属性数据的话
                if (lotModel != null)
                {
                    newDetailLotModel = CommonMethod.MapData(lotModel, newDetailLotModel);
                }



            var nextnum = "";
            var nextLpn = "";
            var nextCase = "";
            bool isLpnIdCaseId = "LPN_ID/CASE_ID" == palletizedRule?.PALLETIZED_FIELD_SC;
            // New ids are drawn only when LPN_ID is still blank after mapping.
            if (CommonMethod.CheckIsNull(newDetailLotModel.LPN_ID))
            {
                if (isLpnIdCaseId)
                {
                    // "LPN_ID/CASE_ID" is split into two sequence names, and one number is drawn
                    // from each.
                    var lpnIdCaseId = palletizedRule.PALLETIZED_FIELD_SC.Split('/').ToList();
                    nextLpn = vm_nextNumGenService.GenNextNumStr(lpnIdCaseId[0], whvariable);
                    nextCase = vm_nextNumGenService.GenNextNumStr(lpnIdCaseId[1], whvariable);
                }
                else
                {
                    // Any other rule draws one number from the sequence named by the field itself;
                    // no rule, or "N/A", leaves nextnum as "".
                    nextnum = (palletizedRule != null && !palletizedRule.PALLETIZED_FIELD_SC.Equals("N/A"))
                        ? vm_nextNumGenService.GenNextNumStr(palletizedRule.PALLETIZED_FIELD_SC, whvariable) : "";
                }

            }

            CommonMethod.SetLotAttrDefault(_unity, newDetailLotModel, "IN",
                newDetailLotModel.SKU_OWNER_ID,
                newDetailLotModel.OWNER_ID,
                newDetailLotModel.SKU_ID);
            newDetailLotModel.PALLETIZED_QTY = receiptdetailLpnEditDTO.PALLETIZED_QTY;
            newDetailLotModel.LINE_ID = receiptdetailLpnEditDTO.LINE_ID;
            decimal weightDifferenceDouble = decimal.Zero;
            // A blank LINE_ID, or one that parses to zero such as "0" or "0.00", gets a number
            // from the RECEIPT_DETAIL_LPN sequence; any other value is kept.
            // weightDifferenceDouble is only scratch space here.
            newDetailLotModel.LINE_ID = string.IsNullOrEmpty(newDetailLotModel.LINE_ID) || (decimal.TryParse(newDetailLotModel.LINE_ID, out weightDifferenceDouble) && weightDifferenceDouble == decimal.Zero) ? vm_nextNumGenService.GenNextNumStr("RECEIPT_DETAIL_LPN", whvariable) : newDetailLotModel.LINE_ID;
            // With a single-field rule, nextnum goes to LPN_ID under "LPN_ID" and to CASE_ID under
            // "CASE_ID"; otherwise blank ids become "".
            newDetailLotModel.LPN_ID = CommonMethod.CheckIsNull(newDetailLotModel.LPN_ID) ? (palletizedRule != null && palletizedRule.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? nextnum : "") : newDetailLotModel.LPN_ID;
            newDetailLotModel.CASE_ID = CommonMethod.CheckIsNull(newDetailLotModel.CASE_ID) ? (palletizedRule != null && palletizedRule.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? nextnum : "") : newDetailLotModel.CASE_ID;
            // Under the combined rule, SetNextLpnCaseId then fills whatever CheckIsNull still
            // reports as blank.
            if (isLpnIdCaseId)
            {
                SetNextLpnCaseId(newDetailLotModel, nextnum, nextLpn, nextCase);
            }
            // OTHER_ID takes nextnum for any rule other than LPN_ID or CASE_ID; under "N/A" or the
            // combined rule nextnum is "".
            newDetailLotModel.OTHER_ID = CommonMethod.CheckIsNull(newDetailLotModel.OTHER_ID) ? (palletizedRule != null && !(palletizedRule.PALLETIZED_FIELD_SC.Equals("CASE_ID") || palletizedRule.PALLETIZED_FIELD_SC.Equals("LPN_ID")) ? nextnum : "") : newDetailLotModel.OTHER_ID;
            newDetailLotModel.IS_RECEIVED = "N";
            // Pack, pack quantity (null or 0) and UOM fall back to the detail's values.
            newDetailLotModel.PACK_ID = string.IsNullOrEmpty(newDetailLotModel.PACK_ID) ? detail.PACK_ID : newDetailLotModel.PACK_ID;
            newDetailLotModel.PACK_QTY = (newDetailLotModel.PACK_QTY == null || newDetailLotModel.PACK_QTY == 0) ? detail.PACK_QTY : newDetailLotModel.PACK_QTY;
            newDetailLotModel.UOM_ID = string.IsNullOrEmpty(newDetailLotModel.UOM_ID) ? detail.UOM_ID : newDetailLotModel.UOM_ID;
            // A numeric LOT_ATTR03 gives WEIGHT_DIFFERENCE = attribute − palletized qty, for
            // example "12.5" with qty 10 gives 2.5. A non-numeric value leaves the field
            // unchanged.
            if (!string.IsNullOrEmpty(newDetailLotModel.LOT_ATTR03) && decimal.TryParse(newDetailLotModel.LOT_ATTR03, out weightDifferenceDouble))
            {
                newDetailLotModel.WEIGHT_DIFFERENCE = weightDifferenceDouble - newDetailLotModel.PALLETIZED_QTY;
            }
            // Must run before the detail total is raised below, otherwise the new quantity would
            // be counted twice in the balance.
            CheckPalletizedQty(detail, newDetailLotModel.PALLETIZED_QTY);

            detail.PALLETIZED_QTY = CommonMethod.GetDecPlus(detail.PALLETIZED_QTY, newDetailLotModel.PALLETIZED_QTY);
            // Status only moves forward. A status already at or past Palletized is kept. Otherwise
            // the line becomes Palletized when the balance reaches exactly 0, for example 100
            // expected with 50 + 50 palletized, and PartPalletized in any other case.
            detail.RECEIPT_STATUS_SC = detail.RECEIPT_STATUS_SC >= ReceiptStatus.Palletized ?
                detail.RECEIPT_STATUS_SC :
                ((detail.EXPECTED_QTY - detail.PALLETIZED_QTY - detail.REJECTED_QTY - detail.RECEIVED_QTY) == 0 ? ReceiptStatus.Palletized : ReceiptStatus.PartPalletized);

            // The lpn record is touched only when the DTO carries both LPN_ID and LPN_DTO. A
            // missing record is inserted as STATUS "OK" and active; an existing one is remapped
            // from LPN_DTO.
            if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_ID) && receiptdetailLpnEditDTO.LPN_DTO != null)
            {
                var lpn = aips.GetByID<lpn>(receiptdetailLpnEditDTO.LPN_ID);
                if (lpn == null)
                {
                    lpn = new lpn();
                    AutoMapperTool.Map(receiptdetailLpnEditDTO.LPN_DTO, lpn);
                    CommonMethod.ConvertNULL(lpn,true);
                    lpn.STATUS = "OK";
                    lpn.IS_ACTIVE = "Y";
                    CommonMethod.AutoFillModelData(lpn,_unity, true);
                    aips.Insert(lpn);
                }
                else
                {
                    lpn = CommonMethod.MapData(receiptdetailLpnEditDTO.LPN_DTO, lpn);
                    CommonMethod.AutoFillModelData(lpn, _unity, true);
                }

                // UDF1 and UDF2 are copied only as a pair; if only one is set, neither is copied.
                if (!string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1)
                    && !string.IsNullOrEmpty(receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2)
                    )
                {
                    newDetailLotModel.RDL_UDF9 = receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF1;
                    newDetailLotModel.RDL_UDF10 = receiptdetailLpnEditDTO.LPN_DTO.LPN_UDF2;
                }
            }
                
            CommonMethod.AutoFillModelData(newDetailLotModel, _unity,true);
            CommonMethod.ConvertNULL(newDetailLotModel, true);
            // The tally fields are cleared after ConvertNULL, so they are stored as null.
            newDetailLotModel.TALLY_RULES_ID = null;
            newDetailLotModel.TALLY_GROUP_ID = null;
            // The row is always inserted as a new one; an existing row found earlier only seeds
            // its values.
            aips.Insert(newDetailLotModel);
            //记录操作日志
            _incommonmethod.ReceiptOperationNew(receipt.RECEIPT_ID, "", "InboundInfoService_000155", newDetailLotModel.RECEIPT_LINE_ID + "{1},{2}",
                "VAS_001310,InboundInfoService_000190", _unity, _unitofWork);
            //最后更新操作表
            Action action = () =>
            {
                UpdateOperation(_opertionName);
                Commit();

                if (SyncUpdateOrder)
                {
                    UpdateReceipt();
                    Commit();
                }
            };

            // The action runs between ProhibitCommit and Reset on newUnitofWork, and then one
            // Commit is issued on it regardless of _isAutoCommit.
            if (NeedWorkUnit)
            {
                newUnitofWork.ProhibitCommit();
                action();
                newUnitofWork.Reset();
                newUnitofWork.Commit();
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Keeps the local flag in step with the base class setting.
        /// </summary>
        public override void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
            base.SetIsAutoCommit(isAutoCommit);
        }

        /// <summary>
        /// Used by both commits inside Exceute's action.
        /// </summary>
        private void Commit()
        {
            if (_isAutoCommit)
                newUnitofWork.Commit();
        }
    }
}
