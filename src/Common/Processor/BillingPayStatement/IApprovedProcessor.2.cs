/*
 * SetData takes a statement id and a work-unit flag defaulting to false; Cancel is parameterless.
 */
namespace SCM.WMS7.Service.Common.Processor.BillingPayStatement
{
    public interface IApprovedProcessor
    {
        void SetData(string statementId, bool needWorkUnit = false);

        void Cancel();
    }
}
