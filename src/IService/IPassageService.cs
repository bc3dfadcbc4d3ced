using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 月台服务接口
    /// </summary>
    public interface IPassageService
    {
        /// <summary>
        /// 根据指定月台ID初始化月台信息
        /// </summary>
        /// <param name="passageId">月台ID</param>
        void Init(decimal passageId);

        /// <summary>
        /// 根据指定月台信息初始化月台信息
        /// </summary>
        /// <param name="passage">月台记录</param>
        void Init(passage passage);

        /// <summary>
        /// 根据ID获取月台实体
        /// </summary>
        /// <param name="passageId">月台ID</param>
        /// <returns>月台记录</returns>
        passage Get(decimal passageId);

        /// <summary>
        /// 根据条件查询月台
        /// </summary>
        /// <param name="param">搜索参数</param>
        /// <returns>月台记录集合</returns>
        List<passage> Search(SearchParameters param);

        /// <summary>
        /// 创建月台
        /// </summary>
        /// <param name="editDto">月台编辑DTO</param>
        void Create(PassageEditDTO editDto);

        /// <summary>
        /// 修改月台
        /// </summary>
        /// <param name="editDto">月台编辑DTO</param>
        void Edit(PassageEditDTO editDto);


        /// <summary>
        /// 删除月台
        /// </summary>
        /// <param name="passageId">月台ID</param>
        void Delete(decimal passageId);

        /// <summary>
        /// 修改月台状态
        /// </summary>
        /// <param name="editDto">月台状态DTO</param>
        void ModifyPassageStatus(PassageStatusDTO editDto);
    }
}
