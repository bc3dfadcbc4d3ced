/*
 * Wave template maintenance: Init takes a template id, exposed as WaveTemplateId. Delete,
 * DeleteFilter and RefreshWaveTemplateFilter take no id of their own, while Create and Edit take a
 * WaveTemplateEditDTOV1.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound;

public interface IWaveTemplateProcessService
{
    void Init(string waveTemplateId);

    /// <summary>
    /// 波次模板Id
    /// </summary>
    string WaveTemplateId { get; }



    void Create(WaveTemplateEditDTOV1 editDTO);

    void Edit(WaveTemplateEditDTOV1 editDTO);

    void Delete();


    /// <summary>
    /// 设置分拣规则模板
    /// </summary>
    /// <param name="dirConstraints">挂靠单据与分拣约束关系</param>
    void SetConstraint(Dictionary<string, string> dirConstraints);

    void RefreshWaveTemplateFilter();

    void DeleteFilter();
}
