/*
 * Carries the settings for a quality check. IsGood records the result, with true meaning pass, and
 * defaults to true. isUpdateReceiptDetailSkuProperty keeps the bool default of false unless a
 * caller sets it.
 */
using Quantum.Framework.Infrastructure.Services;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ResponseDTO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common.PrintTemplate.Base;

#nullable disable
namespace SCM.WMS7.Service.Inbound.Qc
{
    /// <summary>
    /// QC参数
    /// </summary>
    public class QcOptions
    {
        /// <summary>
        /// 质检结果: true=合格  false=不合格
        /// </summary>
        public bool IsGood { get; set; } = true;
        public bool isUpdateReceiptDetailSkuProperty { get; set; }
    }
}
