/*
 * After detail lines of an order are saved, this flow may auto-allocate them and then auto-confirm
 * them. Init must run first: it stores the order id, line ids and flags, and lets the subclass
 * push options to its service. Process then reads a per-module level from a cached system setting
 * and allocates when the level is at least 20 or the caller asked for it. It narrows the lines
 * through the subclass filter and confirms when lines remain, the level is at least 30 and the
 * optional attachment check passes. Results of the steps that run are gathered into one list.
 */
using System;
using System.Collections.Generic;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.AttachmentValidation;

namespace SCM.WMS7.Service.Inv
{
    public  abstract  class ProcessAfterSaveDetail : IProcessAfterSaveDetail
    {
        public class ProcessAfterSaveDetailOptions
        {
            public bool IsIgnoreStatusCheck { get; set; }
        }

        #region Option

        /// <summary>
        /// Backing field for Options; it stays null until Options is first read or
        /// SetOptions(options) assigns it.
        /// </summary>
        private ProcessAfterSaveDetailOptions options;

        
        #endregion Option
        protected IWmsWorkContext _unity;
        protected CrudRepositoryBase _repo;
        private IAttachmentValidation _attachmentValidationService;

        protected ProcessAfterSaveDetail(IWmsWorkContext unity, IAttachmentValidation attachmentValidationService)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _attachmentValidationService = attachmentValidationService;
        }


        private string SysSetting { get { return "SYS-10170"; } }

        #region Property
        protected string OrderId { get; private set; }
        protected List<decimal> LineIds { get; private set; }
        protected bool IsAllocate { get; private set; }
        protected virtual void SetOptions()
        {
            
        }
        protected ProcessAfterSaveDetailOptions Options
        {
            get 
            {
                if (options == null)
                {
                    options = new ProcessAfterSaveDetailOptions();
                }
                return options; 
            }
        }
        protected bool IsAllowedPartAllocate { get; private set; }
        
        protected abstract Module ModuleName { get; }
        protected abstract Func<string,List<decimal>,List<SyncResult>> allocateFunc { get; }

        protected abstract List<decimal> FilterLineId(List<decimal> LineIds);
        protected abstract Func<string, List<decimal>, List<string>, List<SyncResult>> confirmFunc { get; }
        #endregion Property

        public void Init(ProcessAfterSaveDetailInfo processAfterSaveDetailInfo)
        {
            this.OrderId = processAfterSaveDetailInfo.OrderId;
            this.LineIds = processAfterSaveDetailInfo.LineIds;
            // Only the exact string "Y" turns on requested allocation; any other value, including
            // null, leaves it off.
            this.IsAllocate = processAfterSaveDetailInfo.IsAllocate == "Y";
            this.IsAllowedPartAllocate = processAfterSaveDetailInfo.IsAllowedPartAllocate;
            SetOptions();
        }

        public List<SyncResult> Process()
        {
            List<SyncResult> result = new List<SyncResult>();
            int level = GetSysValue();
            // Example: level 20 allocates but never confirms, level 30 does both, and the default
            // 10 allocates only when IsAllocate is set.
            if (level >= 20 || IsAllocate)
            {
                result.AddRange(allocateFunc(OrderId, LineIds));
            }

            // 过滤回传数据的行号
            LineIds = FilterLineId(LineIds);

            // LineIds has just been replaced by the filtered list, so confirmation sees only kept
            // lines. The attachment check runs last, and only when the earlier conditions hold,
            // because && stops early.
            if (!LineIds.IsNullOrEmpty() && level >= 30 && AttachmentValidation(result))
            {
                result.AddRange(confirmFunc(OrderId, LineIds,null));
            }

            return result;
        }

        /// <summary>
        /// Returns true when no validator was given. Otherwise a thrown validation error is added
        /// to the caller's list as a failed result for the order (IS_OK "N" with the exception
        /// message), and false blocks confirmation.
        /// </summary>
        private bool AttachmentValidation(List<SyncResult> results)
        {

            if (_attachmentValidationService == null)
            {
                return true;
            }

            try
            {
                _attachmentValidationService.Init(new AttachmentValidationInfo(OrderId, "Confirm"));
                _attachmentValidationService.Valid();
            }
            catch (Exception ex)
            {
                results.Add(new SyncResult
                {
                    DATA_ID = OrderId,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
                return false;
            }
            return true;
        }
        private int GetSysValue()
        {
            int defaultValue = 10;
            // A missing or empty setting value gives the default level 10.
            string settingValue = CacheSysSetting.GetSettingValue(_unity, SysSetting, null, false);

            if (String.IsNullOrEmpty(settingValue))
            {
                return defaultValue;
            }

            dynamic obj = null;

            try
            {
                // The value is parsed as JSON and the level is read from a member named after the
                // module. A parse failure is logged and gives the default, as does any module
                // other than the two handled below.
                obj = JsonConvert.DeserializeObject<object>(settingValue);
            }
            catch (Exception ex)
            {
                string msg = C.R(string.Format("[{0}],[{1}]反序列化异常[{2}]", SysSetting, (object)obj, JsonConvert.JsonSerializer(ex, false)));

                msg.LogInfo();

                return defaultValue;
            }

            if (obj != null)
            {
                switch (ModuleName)
                {
                    case Module.OTransfer:
                        return Convert.ToInt32(obj.InvOtransfer);
                    case Module.InvTransfer:
                        return Convert.ToInt32(obj.InvTransfer);
                }
            }

            return defaultValue;
        }

          public void SetOptions(ProcessAfterSaveDetailOptions options)
        {
            // Replaces the options wholesale, then reruns the subclass hook so the service
            // receives the new values.
            this.options = options;
            SetOptions();
        }

    }
}
