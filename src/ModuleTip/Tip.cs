/*
 * Abstract base for module tips: each subclass builds its tip text from a TipDataSource. The
 * factory creates subclasses by name and passes a work context and a repository.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.ModuleTip
{
    using Quantum.Framework;

    public abstract class Tip : ITip
    {
        private IWmsWorkContext unity;

        public Tip(IWmsWorkContext unity,CrudRepositoryBase repo)
        {
            this.unity = unity;

        }

        /// <summary>
        /// 按模块获取Tip
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public abstract string GetTip( TipDataSource data);
    }
}
