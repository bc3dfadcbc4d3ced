/*
 * Validates a case number and an LPN id before they are accepted, using per-owner length limits
 * read from a JSON system setting and a uniqueness check against receipt_detail_history.
 * CheckCaseAndLpnNo runs the optional length checks first and then calls CheckCaseNo in every path
 * that does not throw. Both methods report a rejected value by throwing BusinessException.
 */
using Dapper;
using SCM.Contract.Common.IService;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.CustomsDeclaration;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Global;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBUtility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Paging;
using Quantum.FrameWorkCore.WebUI;
using System;
using AutoMapper;
using SCM.WMS7.Service.Receipt;
using SCM.Contract.WebWork.IService;
using System.Transactions;
using SCM.WMS7.Service.Common.LkUtil;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        void CheckCaseAndLpnNo(string caseNo, string lpnid,string ownerid)
        {
            // The setting is looked up for the given owner; an empty or missing value skips both
            // length checks but not the uniqueness check.
            string vLimitInouCase = CacheSysSetting.GetSettingValue(_unity, "SYS-lorrovex-10006", ownerid, false);
            if (!string.IsNullOrEmpty(vLimitInouCase))
            {
                dynamic vObj = null;
                try
                {
                    // Invalid JSON is only logged, leaving vObj null, so a malformed setting
                    // disables the length limits.
                    vObj = JsonEx.JsonConvert.DeserializeObject<dynamic>(vLimitInouCase);
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                //逻辑校验规则
                if (vObj != null)
                {
                    //校验开关
                    if (!string.IsNullOrEmpty(caseNo) && (vObj.CASE_ID != null && vObj.CASE_ID.Value > 0
                        && caseNo.Length > vObj.CASE_ID.Value))
                    {
                        // Only values longer than the limit are rejected, and a limit of zero or
                        // absent disables the check: with CASE_ID 10, a 12-character case number
                        // throws while an 8-character one passes.
                        throw new BusinessException(string.Format(C.R("请输入正确的箱号,箱号{0}必须是{1}位字符"), caseNo, vObj.CASE_ID));
                    }

                    //校验开关
                    if (!string.IsNullOrEmpty(lpnid) && (vObj.LPN_ID != null && vObj.LPN_ID.Value > 0
                        && lpnid.Length > vObj.LPN_ID.Value))
                    {
                        // LPN_ID follows the same rule as CASE_ID.
                        throw new BusinessException(string.Format(C.R("请输入正确的托盘,托盘{0}必须是{1}位字符"), lpnid, vObj.LPN_ID));
                    }
                }
            }
            // Uniqueness is still checked when the setting is empty or unparsable.
            CheckCaseNo(caseNo);
        }

        /// <summary>
        /// 检验箱号是否唯一: a case number already in the receiving history cannot be received again.
        /// </summary>
        public void CheckCaseNo(string caseNo)
        {
            if (string.IsNullOrEmpty(caseNo))
            {
                return;
            }
            // The match is an exact equality on CASE_ID.
            if (_repo.GetQueryableByQuery<receipt_detail_history>(q => q.CASE_ID == caseNo).Any())
            {
                throw new BusinessException(string.Format(C.R("箱号{0}已存在"), caseNo));
            }
        }
    }
}
