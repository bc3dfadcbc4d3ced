/*
 * Declares a device task processor that registers a task confirmation, executes, and then runs an
 * after-execute step.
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
