/*
 * Contract for a scheduled job. It sets an IGenerateJobDataProcessor, then creates, deletes,
 * starts and pauses the job, and reads a nullable previous execution time.
 */
using SCM.WMS7.Service.Job.Generate;
using SCM.WMS7.Service.Job.Query;
using System;

namespace SCM.Configration.Service.Job
{
    public interface IJobProcessorService
    {
        void SetGenerateProcessor(IGenerateJobDataProcessor generateProcessor);
        void CreateJob();
        void DeleteJob();
        void StartJob();
        void PauseJob();
        DateTime? GetPrevExecuteTime();
    }
}
