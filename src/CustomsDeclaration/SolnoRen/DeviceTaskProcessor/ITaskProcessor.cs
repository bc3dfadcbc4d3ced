/*
 * Collects task confirmations, then runs Execute and AfterExecute.
 */
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    public interface ITaskProcessor
    {
        void RegisterTaskOperation(TaskConfirmDTO taskOperation);

        void Execute();

        void AfterExecute();
    }
}
