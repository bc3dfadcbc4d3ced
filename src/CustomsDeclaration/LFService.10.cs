/*
 * Receives one pallet (LPN) against a receipt detail line and returns a short summary of the
 * receipt history row it produces. RECEIVEING checks the pallet code, the location, the line and
 * the pack unit, and converts the entered quantity to base units. A new pallet goes through an
 * overage check and is registered through the inbound service; the receipt is then posted through
 * PalletizedReceivingLines. When the line's total palletized quantity exceeds the expected
 * quantity, the expected quantity is raised only while that posting runs and is set back
 * afterwards. RunRestoringExpectedQty sets it back when the posting throws. The unit of work is
 * committed at several points, so the order of steps matters.
 */
using MySqlConnector;
using Quantum.Extension.UtilityBase;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Dynamic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Interfaces;
using Quantum.FrameWorkCore.Session;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.OtherChannelOrder;
using SCM.WMS7.DTO.Query.WPR;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.ConvertValue;
using SCM.WMS7.Service.Common.WavePickRelease;
using SCM.WMS7.Service.DAL;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.TMSPostXml;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : BaseService, ILFService, IAppService
    {
        /// <summary>
        /// 方法目的 卡板收货
        /// </summary>
        /// <param name="lpnEditDTO">收货信息</param>
        /// <param name="IsAutoGenralLpn">是否自动生成托盘号</param>
        /// <returns>收货结果</returns>
        public object RECEIVEING(ReceiptDetailLpnEditDTO lpnEditDTO, bool IsAutoGenralLpn)
        {
            try
            {
                int _cnt = 1;
                int _constNum = 100;
                // A pallet code must be 12 to 23 characters long; empty codes are rejected.
                if (string.IsNullOrEmpty(lpnEditDTO?.LPN_ID) || lpnEditDTO.LPN_ID.Length < 12 || lpnEditDTO.LPN_ID.Length > 23)
                {
                    throw new BusinessException(("托盘码" + lpnEditDTO.LPN_ID + "格式不正确").R());
                }

                InboundInfoService _inboundBll = _unity.Resolve<InboundInfoService>();
                InboundCommonMethod _inBoundCommon = _unity.Resolve<InboundCommonMethod>();
                if (lpnEditDTO.LPN_DTO == null)
                {
                    lpnEditDTO.LPN_DTO = new LpnEditDTO() { LPN_ID = lpnEditDTO.LPN_ID };
                }

                // The caller's UDF5 is set aside and blanked, so it is not passed into the pallet
                // save below. It is written to the receipt's user-defined record near the end.
                var UDF5Value = lpnEditDTO.RDL_UDF5;
                lpnEditDTO.RDL_UDF5 = "";
                var loc = _repo.Get<location>(d => d.LOC == lpnEditDTO.LOC);
                if (loc == null)
                {
                    throw new BusinessException($"货位{lpnEditDTO.LOC}不存在".R());
                }
                var receipt = _repo.Get<receipt_detail>(d => d.RECEIPT_ID == lpnEditDTO.RECEIPT_ID
            && d.LINE_ID == lpnEditDTO.RECEIPT_LINE_ID);
                if (receipt == null)
                {
                    throw new BusinessException($"收货单{lpnEditDTO.RECEIPT_ID}明细{lpnEditDTO.RECEIPT_LINE_ID}不存在".R());
                }
                //查询包装单位
                var PackDetail = _repo.GetByQuery<pack_detail>(p => p.PACK_ID == receipt.PACK_ID && p.UOM_ID == lpnEditDTO.UOM_ID)?.First();
                if (PackDetail == null)
                {
                    throw new BusinessException(("包装" + receipt.PACK_ID + "未维护单位" + receipt.UOM_ID + "的信息").R());
                }
                // Converts the entered quantity from the chosen unit to base units, using 1 when
                // the pack quantity is null. For example, 3 cases with PACK_QTY 12 become 36.
                lpnEditDTO.PALLETIZED_QTY = lpnEditDTO.PALLETIZED_QTY * (PackDetail.PACK_QTY ?? _cnt);
                lpnEditDTO.PACK_QTY = PackDetail.PACK_QTY; //包装单位,明细入库时用到
                // Only pallets not yet received on this line are loaded. They are used to tell
                // whether this pallet is already registered.
                var lpnlist = _repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_LINE_ID == lpnEditDTO.RECEIPT_LINE_ID
                  && d.RECEIPT_ID == lpnEditDTO.RECEIPT_ID && d.IS_RECEIVED != "Y", true);

                var lpnYs = lpnlist?.FindAll(d => d.LPN_ID == lpnEditDTO.LPN_ID);
                // For a pallet that is already registered, its quantity is replaced rather than
                // added to, and the overage check below is skipped.
                if (lpnYs != null && lpnYs.Count > 0)
                {
                    lpnYs.First().PALLETIZED_QTY = lpnEditDTO.PALLETIZED_QTY;
                }
                if (receipt != null)
                {
                    //查找验证规则
                    if (lpnYs == null || lpnYs.Count == 0)
                    {
                        // The SKU's inbound validation rule takes priority; the owner's rule is
                        // the fallback. If neither has one, receiving stops.
                        var sku = _repo.Get<sku_rule>(d => d.SKU_ID == receipt.SKU_ID);
                        var virID = sku?.VALIDATION_IN_RULE_ID;
                        if (string.IsNullOrEmpty(virID))
                        {
                            var owner = _repo.Get<owner>(d => d.OWNER_ID == receipt.OWNER_ID);
                            if (string.IsNullOrEmpty(owner?.VALIDATION_IN_RULE_ID))
                            {
                                throw new Exception($"货主{receipt.OWNER_ID}货品{receipt.SKU_ID}未设置收货验证规则");
                            }
                            else
                            {
                                virID = owner?.VALIDATION_IN_RULE_ID;
                            }
                        }
                        // Only rule details with a positive ASN overage percentage count, and the
                        // first one found is used.
                        var virdlist = _repo.GetByQuery<validation_in_rule_detail>(
                            d => (d.VALIDATION_IN_RULE_ID == virID) && (d.PERCENT_OVERAGE_ASN != null) && (d.PERCENT_OVERAGE_ASN > 0), true);
                        if (virdlist == null || virdlist.Count == 0)
                        {
                            throw new Exception($"货主{receipt.OWNER_ID}收货验证规则未设置有效ASN超收百分比");
                        }
                        var per = virdlist.First().PERCENT_OVERAGE_ASN;
                        var palletizedQty = lpnEditDTO.PALLETIZED_QTY;
                        //计算收货数量上线
                        var qty = ((_cnt + (per / (decimal)_constNum)) * receipt.EXPECTED_QTY) - receipt.PALLETIZED_QTY;
                        if (palletizedQty > qty)
                        {
                            throw new Exception("收货量不能大于订单量");
                        }
                        lpnEditDTO.RDL_UDF1 = "Y";
                        // A non-empty string returned by the save is an error message.
                        var res = _inboundBll.SaveManualPalletized(lpnEditDTO, lpnEditDTO.RECEIPT_ID, null, "Y", "N", "Y", "N");
                        if (!string.IsNullOrEmpty(res))
                        {
                            throw new BusinessException(res.R());
                        }
                        // Reloaded so lpnYs holds the newly saved pallet row that gets posted
                        // below.
                        lpnYs = _repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_LINE_ID == lpnEditDTO.RECEIPT_LINE_ID
                        && d.RECEIPT_ID == lpnEditDTO.RECEIPT_ID && d.LPN_ID == lpnEditDTO.LPN_ID && d.IS_RECEIVED != "Y");
                    }
                }
                // This time received rows are included too, so the sum is the whole line's
                // palletized total.
                lpnlist = _repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_LINE_ID == lpnEditDTO.RECEIPT_LINE_ID
              && d.RECEIPT_ID == lpnEditDTO.RECEIPT_ID);

                receipt.PALLETIZED_QTY = lpnlist?.Sum(d => d.PALLETIZED_QTY);
                decimal recQty = 0;
                // Example: expected 100 and total 110 give recQty 100. Expected stays 110 while
                // posting and is set back to 100 afterwards. A recQty of 0 means nothing was
                // raised.
                if (receipt.PALLETIZED_QTY > receipt.EXPECTED_QTY)
                {
                    recQty = receipt.EXPECTED_QTY.Value;

                    //订单收货超过订单的话，订单数量记录为收货数量，状态为15
                    receipt.EXPECTED_QTY = receipt.PALLETIZED_QTY;
                    receipt.RECEIPT_STATUS_SC = 15; //收货超过(等于)订单需求量，状态为订单收货完成
                }

                // The booking line reference is copied onto each row to be posted.
                lpnYs.ForEach(d =>
                {
                    d.RDL_UNC1 = lpnEditDTO.RDL_UNC1;//预约单明细号需要传进去
                });
                // Saves the row edits and any raised expected quantity before the posting runs.
                _unitofWork.Commit();
                DTO_LOGIN_USER_INFO _userInfo = UserContext.GetLoginUser() as DTO_LOGIN_USER_INFO;
                // If posting throws, the wrapper restores the original expected quantity before
                // the exception continues.
                var Status = RunRestoringExpectedQty(() => _inboundBll.PalletizedReceivingLines(lpnYs, _userInfo, _userInfo.UserID, null), receipt, recQty);

                //如果需要同步，则同时更新主表的数量
                if (recQty > 0)
                {
                    // The posting succeeded, so the original expected quantity is put back.
                    receipt.EXPECTED_QTY = recQty;
                    _repo.Update(receipt);
                    _unitofWork.Commit();
                }
                // Posting reports per-line results; the first failed line's message becomes the
                // error.
                var Ers = Status?.FindAll(d => d.IS_OK == "N");
                if (Ers != null && Ers.Count > 0)
                {
                    throw new Exception(Ers.FirstOrDefault()?.ERROR_MSG);
                }
                WHConfigQueryDTO _whConfigQuery = _unity.Resolve<WHConfigQueryDTO>();
                // All posted rows were filtered by the same receipt ID, so the first row's ID
                // identifies the receipt.
                _inBoundCommon.UpdateReceiptStatusAsync(lpnYs.FirstOrDefault().RECEIPT_ID, ReceiptStep.Receiving, _whConfigQuery, false);

                // The history row for this pallet and receipt provides the returned values. Its
                // absence is treated as a failed receipt.
                receipt_detail_history rds = _repo.Get<receipt_detail_history>(d => d.LPN_ID == lpnEditDTO.LPN_ID && lpnEditDTO.RECEIPT_ID == d.RECEIPT_ID);
                if (rds == null)
                {
                    throw new Exception("未找到对应的收货记录");
                }
                var userDefine = _repo.Get<receipt_udf>(d => d.RECEIPT_ID == lpnEditDTO.RECEIPT_ID);
                if (userDefine != null)
                {
                    userDefine.R_UDF5 = UDF5Value;
                }
                _unitofWork.Commit();
                // The property code is swapped for its display name from the SkuProperty group.
                // This happens after the last commit, only to shape the response.
                var attrCode = _repo.Get<lot_attribute_code>(p => p.CODE_ID == rds.SKU_PROPERTY && p.GROUP_ID == "SkuProperty");
                if (attrCode != null)
                {
                    rds.SKU_PROPERTY = attrCode.CODE_NAME;
                }
                // QTY converts back to the pack unit: 36 received with PACK_QTY 12 gives 3.
                return new
                {
                    LPN = rds.LPN_ID,
                    LOC = rds.LOC,
                    QTY = rds.RECEIVED_QTY / rds.PACK_QTY,
                    Unit = rds.UOM_ID,
                    Prop = rds.SKU_PROPERTY,
                };
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs the receiving call; if it throws, the original expected quantity is written back.
        /// </summary>
        private T RunRestoringExpectedQty<T>(Func<T> action, receipt_detail receipt, decimal recQty)
        {
            try
            {
                return action();
            }
            catch
            {
                // Restores only when the expected quantity was raised before the call.
                if (recQty > 0)
                {
                    receipt.EXPECTED_QTY = recQty;
                    _repo.Update(receipt);
                    _unitofWork.Commit();
                }
                // Rethrows the original exception unchanged after the restore.
                throw;
            }
        }
    }
}
