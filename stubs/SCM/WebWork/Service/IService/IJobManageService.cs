// Stand-in for another system of the suite (SCM.WebWork.Service.IService, the scheduled-job manager), which
// can't be had: declared from its uses in src/.
using System.Collections.Generic;
using SCM.WebWork.DTO.Edit;

namespace SCM.WebWork.Service.IService
{
    public interface IJobManageService
    {
        void SaveQrtzJobDetails(QrtzJobDetailsEditDTO jobDetails);
        void SaveJobParameters(QrtzJobDetailsEditDTO jobDetails);
        void SaveQrtzTrigger(QrtzTriggersEditDTO trigger);
        void DeleteQrtzJobDetails(List<JobKeyDTO> jobKeys);
        void ChangeScheduleJobStatus(string status, string jobName);
        QrtzTriggersEditDTO GetQrtzTriggerByName(string triggerName, string triggerGroup);
    }
}
