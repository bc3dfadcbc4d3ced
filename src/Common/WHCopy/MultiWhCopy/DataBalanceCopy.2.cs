/*
 * Binds a module id to the generic warehouse data-balance copy. It forwards the source, targets
 * and ids to WhDataBalanceCopyBase, stores the id, passes it to SetModuleId, and exposes it
 * through ModuleId.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 数据复制核心逻辑类
    /// </summary>
    public class DataBalanceCopy : WhDataBalanceCopyBase
    {
        private string moduleId;

        #region 构造函数
        public DataBalanceCopy(string moduleId, string fromWhGid, List<string> toWhGids, List<string> ids) : base(fromWhGid, toWhGids, ids)
        {
            this.moduleId = moduleId;
            SetModuleId(moduleId);
        }
        #endregion
        protected override string ModuleId => moduleId;
    }


}
