/*
 * A custom cancel-pick handler that holds the repository and the InvCaseProcess inner-package
 * handler given to its reflection-invoked constructor, plus an inner-case flag that is set
 * separately.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;


namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 取消拣货自定义处理流程
    /// </summary>
    public class CustomizeCanCelPickProcess : ICustomizeCanCelPickProcess
    {
        /// <summary>
        /// 反射调用构造函数
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="invCaseProcess"></param>
        public CustomizeCanCelPickProcess(CrudRepositoryBase repo, InvCaseProcess invCaseProcess)
        {
            this.repo = repo;
            this.invCaseProcess = invCaseProcess;
        }
        InvCaseProcess invCaseProcess;
        CrudRepositoryBase repo;
        bool IsInnerCase;
        /// <summary>
        /// The flag starts as false and changes only through this setter, after construction.
        /// </summary>
        public void SetIsInnerCase(bool isInnerCase)
        {
            IsInnerCase = isInnerCase;
        }
    }
}
