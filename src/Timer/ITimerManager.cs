/*
 * Init takes a timer id; GenerateJobTrigger then builds a QrtzTriggersEditDTO.
 */
using SCM.WebWork.DTO.Edit;

namespace SCM.WMS7.Service.Timer
{
    public interface ITimerManager
    {
        void Init(string timerId);

        QrtzTriggersEditDTO GenerateJobTrigger();
    }
}
