using SCM.WMS7.DTO.Other.Job;
using SCM.WebWork.DTO.Edit;

namespace SCM.WMS7.Service.Job.Generate;

/// <summary>
/// job数据生成处理器
/// </summary>
public interface IGenerateJobDataProcessor
{
    /// <summary>
    /// 生成job的Key
    /// </summary>
    /// <returns></returns>
    JobKeyInfoDTO GenerateJobKey();

    /// <summary>
    /// 生成qrtz_job_detail数据
    /// </summary>
    /// <returns></returns>
    QrtzJobDetailsEditDTO GenerateDetail();

    /// <summary>
    /// 生成qrtz_trigger数据
    /// </summary>
    /// <returns></returns>
    QrtzTriggersEditDTO GenerateTrigger();
}
