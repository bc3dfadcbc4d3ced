/*
 * Setter-injection contract: an implementer receives an IAssemblyOrderRelatedData through
 * SetRelatedData.
 */
using Quantum.Infrastructure.Unity;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasAssemblyRelatedData
    {
        /// <summary>
        /// 设置数据
        /// </summary>
        /// <param name="relatedData"></param>
        void SetRelatedData(IAssemblyOrderRelatedData relatedData);
    }
}
