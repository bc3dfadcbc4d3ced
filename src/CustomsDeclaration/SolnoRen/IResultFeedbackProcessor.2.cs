/*
 * Declares a processor that is initialised with QC result feedback info and then executed.
 */
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public interface IResultFeedbackProcessor
    {
        void Init(QcResultFeedbackInfo qcResultFeedbackInfo);

        void Execute();
    }
}
