/*
 * Declares a processor that produces a job key, a job detail edit DTO and a trigger edit DTO.
 */
using SCM.WMS7.DTO.Other.Job;
using SCM.WebWork.DTO.Edit;

namespace SCM.WMS7.Service.Job.Generate
{
    public interface IGenerateJobDataProcessor
    {
        JobKeyInfoDTO GenerateJobKey();
        QrtzJobDetailsEditDTO GenerateDetail();
        QrtzTriggersEditDTO GenerateTrigger();
    }
}
