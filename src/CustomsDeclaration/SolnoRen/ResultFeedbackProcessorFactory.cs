/*
 * Chooses the QC flow from a system setting: a value of "1" gives QcFlow.Qc and a value of "2"
 * gives QcFlow.PreQc.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.CommonBaseService.BaseService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class ResultFeedbackProcessorFactory
    {
        private Quantum.Framework.IWmsWorkContext unity;

        public ResultFeedbackProcessorFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public string GetQcType()
        {
            var qcType = Common.Cache.CacheSysSetting.GetSettingValue(unity, "SYS-Solnoren-10028");
            // A missing or empty setting throws instead of falling back to a default.
            if (qcType.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("系统设置[SYS-Solnoren-10028]未维护值"));
            }

            if(qcType == "1")
            {
                return QcFlow.Qc;
            }
            if(qcType == "2")
            {
                return QcFlow.PreQc;
            }
            // Any other value gives an empty string rather than an exception, so callers must
            // handle that result.
            return string.Empty;
        }
    }
}
