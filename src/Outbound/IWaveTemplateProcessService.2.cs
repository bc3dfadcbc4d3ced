using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound
{
    public interface IWaveTemplateProcessService
    {
        /// <summary>
        /// Delete, RefreshWaveTemplateFilter and DeleteFilter take no arguments, so they act on the
        /// template set here.
        /// </summary>
        void Init(string waveTemplateId);
        /// <summary>
        /// 即将处理的波次选单
        /// </summary>
        public string WaveTemplateId { get; }

        /// <summary>
        /// 创建波次选单
        /// </summary>
        /// <param name="editDTO"></param>
        void Create(WaveTemplateEditDTOV1 editDTO);

        /// <summary>
        /// 编辑波次选单
        /// </summary>
        /// <param name="editDTO"></param>
        void Edit(WaveTemplateEditDTOV1 editDTO);

        /// <summary>
        /// 作废波次选单
        /// </summary>
        void Delete();

        /// <summary>
        /// 设置主题约束
        /// </summary>
        /// <param name="dirConstraints"></param>
        void SetConstraint(Dictionary<string, string> dirConstraints);

        /// <summary>
        /// 刷新波次选单过滤条件
        /// </summary>
        void RefreshWaveTemplateFilter();

        /// <summary>
        /// Kept apart from Delete, which voids the template itself.
        /// </summary>
        void DeleteFilter();
    }
}
