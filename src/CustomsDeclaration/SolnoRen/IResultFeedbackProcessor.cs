/*
 * Takes QC result feedback data through Init and processes it in a parameterless Execute.
 */
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public interface IResultFeedbackProcessor
    {
        /// <summary>
        /// 初始化质检结果反馈数据
        /// </summary>
        /// <param name="qcResultFeedbackInfo"></param>
        void Init(QcResultFeedbackInfo qcResultFeedbackInfo);


        void Execute();

    }
}
