/*
 * Copies configuration records from the current warehouse to one or more target warehouses, using
 * a module-specific copier from MultiWhCopyFactory. The source warehouse comes from the work
 * context given to the constructor. Copy rejects an empty target list, and any failed item turns
 * into a single exception.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.WHCopy.MultiWhCopy;

namespace SCM.WMS7.Service.WhConfig
{
    public class CopyWhInfoProcessor
    {

        IWmsWorkContext wmsWorkContext;
        public CopyWhInfoProcessor(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }

        public void Copy(List<string> ids, List<string> toWhGids, string moduleName, string isForceCopy)
        {
            string fromWhGid = CommonMethod.GetWhGid(wmsWorkContext);
            CheckToWhgidExist(toWhGids);
            // The copier for moduleName is built with the source, the targets and the ids. When
            // none exists, the generic DataBalance copier is tried with moduleName prepended to
            // the same arguments; if that is also missing, the copy throws.
            ICopy copyInstance = MultiWhCopyFactory.CreateInstance(moduleName, new object[] { fromWhGid, toWhGids, ids });
            if (copyInstance == null)
            {
                copyInstance = MultiWhCopyFactory.CreateInstance("DataBalance", new object[] { moduleName, fromWhGid, toWhGids, ids });
                if (copyInstance == null) throw new BusinessException(("没有对应[" + moduleName + "]的配置,请检查!").R());
            }
            copyInstance.SetIsForceCopy(isForceCopy == "Y");
            List<SyncResult> resultList = copyInstance.Copy();
            // Any N result fails the whole call: the failure messages are joined with semicolons
            // into one exception, so failures A and B give A;B.
            if (resultList.Any(p => p.IS_OK == "N"))
            {
                throw new BusinessException(string.Join(";", resultList.Where(p => p.IS_OK == "N").Select(p => p.ERROR_MSG).ToList()).R());
            }
        }

        static void CheckToWhgidExist(List<string> toWhGids)
        {
            // Empty targets are rejected before any copier is created.
            if (toWhGids.IsEmpty()) {
                throw new BusinessException("目标仓库不能为空,请检查!".R());
            }
        }

    }
}
