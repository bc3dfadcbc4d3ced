/*
 * Requires at least one attachment on an order, but only when a JSON system setting switches the
 * check on for the subclass's module. Init stores the order id. Valid then reads the setting and,
 * if the module's flag is true, queries the configuration service for attachments keyed by
 * warehouse and order id. It throws a BusinessException when no attachments come back. A missing,
 * empty or unparsable setting turns the check off.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.OptionEx;
using Quantum.FrameWorkCore.OptionEx.OptionDrivers;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;

namespace SCM.WMS7.Service.Inv.AttachmentValidation
{
    public abstract class AttachmentValidation : IAttachmentValidation
    {
        private IWmsWorkContext _unity;
        private string _orderId;
        private string _operation;
        private string _whId;

        private string SysSetting => "SYS-10183";

        /// <summary>
        /// Resolved on first read and then cached; the lookup runs again while the cached value is
        /// null or empty.
        /// </summary>
        protected string WhId
        {
            get
            {
                if (_whId.IsNullOrEmpty())
                {
                    _whId = CommonMethod.GetWhGid(_unity);
                }

                return _whId;
            }
        }

        protected abstract Module ModuleName { get; }
        protected abstract string RelatedType { get; }

        protected AttachmentValidation(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        public void Init(AttachmentValidationInfo attachmentValidationInfo)
        {
            _orderId = attachmentValidationInfo.Id;
            _operation = attachmentValidationInfo.Operation;
        }

        public void Valid()
        {
            if (!IsValid())
            {
                return;
            }

            // Init must run first, since the order id fills BUS_ORDER_ID and RELATED_KEY. The key
            // joins warehouse id and order id with a dot, so warehouse W1 and order 5 give "W1.5".
            var attachmentInfo = new AttachmentInfoEditDTO()
            {
                FROM_SYS = "WMS",
                MODULE_NAME = ModuleName.ToString(),
                WH_ID = WhId,
                TT_ID = UserContext.GetLoginUser().TTID,
                BUS_ORDER_ID = _orderId,
                RELATED_KEY = $"{this.WhId}.{_orderId}",
                RELATED_TYPE = RelatedType
            };
            var list = SCMConfigrationClinet.GetInstance().GetAttachmentWithAuthFilter(attachmentInfo);
            if (!list.IsEmpty())
            {
                return;
            }

            // Reached only when the switch is on and the filtered attachment list is empty.
            throw new BusinessException("未查询到附件，请先上传附件后再确认".R());
        }

        private bool IsValid()
        {
            bool isValid = false;
            var swValue = CacheSysSetting.GetSettingValue(this._unity, SysSetting);
            if (string.IsNullOrEmpty(swValue))
            {
                return isValid;
            }

            dynamic swObj = null;
            try
            {
                swObj = JsonConvert.DeserializeObject<object>(swValue);
            }
            catch (Exception e)
            {
                LogEx.LogInfo(string.Format("[{0}],[{1}]反序列化异常[{2}]", SysSetting, swObj, JsonConvert.JsonSerializer(e, false)).R());
                return isValid;
            }

            if (swObj != null)
            {
                // Only the two listed modules read a flag; any other module leaves the result
                // false. For example, a setting whose InvAdj member is true turns the check on for
                // Module.入库调整.
                switch (this.ModuleName)
                {
                    case Module.入库调整:
                        isValid = Convert.ToBoolean(swObj.InvAdj);
                        break;

                    case Module.库存移动:
                        isValid = Convert.ToBoolean(swObj.InvTransfer);
                        break;
                }
            }

            return isValid;
        }
    }
}
