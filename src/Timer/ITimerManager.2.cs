/*
 * Declares a timer manager that loads a timer by id and builds its job trigger DTO.
 */
using SCM.WebWork.DTO.Edit;

namespace SCM.WMS7.Service.Timer
{
    /// <summary>
    /// 定时器管理
    /// </summary>
    public interface ITimerManager
    {
        void Init(string timerId);
        QrtzTriggersEditDTO GenerateJobTrigger();
    }
}
