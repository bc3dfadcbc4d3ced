using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// CreateDetails is overloaded for ConstraintsDetailEditDTO lists and for constraints_detail
    /// lists. GenerateProcessData converts the first kind into the second. GetDetailsByIdNew
    /// returns DTOs, where GetDetailsById returns entities.
    /// </summary>
    public interface IConstraintService
    {
        /// <summary>
        /// Each element is an object array rather than a single string id.
        /// </summary>
        bool DeleteConstraintById(List<object[]> constraintIDs);

        ConstraintEditDTO GetConstraintEditDTOById(string constraintId);

        List<ConstraintQueryDTO> GetConstraintQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// Returns a bool, while Create returns nothing.
        /// </summary>
        bool SaveConstraint(ConstraintEditDTO constraintDto);

        #region 约束通用API

        /// <summary>
        /// 创建约束（约束主表和约束明细表记录）
        /// </summary>
        /// <param name="constraintDto">constraintDto中包含constraint entityModel 和constraints_detail entityModel集合对象</param>
        void Create(ConstraintEditDTO constraintDto);

        /// <summary>
        /// 获取约束明细：根据约束Id
        /// </summary>
        /// <param name="constraintId">约束Id</param>
        List<constraints_detail> GetDetailsById(string constraintId);

        /// <summary>
        /// 获取约束明细:根据多个约束Id
        /// </summary>
        /// <param name="constraintIds">约束Id集合 </param>
        List<constraints_detail> GetDetailsByIds(List<string> constraintIds);

        /// <summary>
        /// 创建约束明细：根据约束明细对象集合
        /// </summary>
        /// <param name="detailDtos">约束明细对象</param>
        void CreateDetails(List<ConstraintsDetailEditDTO> detailDtos);

        /// <summary>
        /// 根据约束Id，删除主约束表和相关联的约束明细表记录
        /// </summary>
        /// <param name="constraintId">约束Id</param>
        void Delete(string constraintId);

        /// <summary>
        /// 根据约束Id，删除相关联的约束明细表记录
        /// </summary>
        /// <param name="constraintId">约束Id</param>
        void DeleteDetails(string constraintId);

        /// <summary>
        /// 生成约束表ConstraintId
        /// </summary>
        /// <param name="moduleId">模块Id</param>
        /// <returns>返回约束ConstraintId</returns>
        string GenerateConstraintId(string moduleId);
        /// <summary>
        /// With no extra arguments, a call binds to the single-argument overload above, because C#
        /// prefers the normal form over the params expansion.
        /// </summary>
        string GenerateConstraintId(string moduleId, params object[] ids);
        #endregion 约束通用API
        #region 约束新API 修改id类型
        /// <summary>
        /// 获取约束明细：根据约束Id
        /// </summary>
        /// <param name="constraintId">约束Id</param>
        List<ConstraintsDetailEditDTO> GetDetailsByIdNew(string constraintId);
        /// <summary>
        /// 创建约束对象：约束主表和约束明细表记录
        /// </summary>
        /// <param name="detailDtos">约束明细集合</param>
        List<constraints_detail> GenerateProcessData(List<ConstraintsDetailEditDTO> detailDtos);
        /// <summary>
        /// 创建约束明细：根据约束明细对象集合
        /// </summary>
        /// <param name="details">约束明细对象</param>
        void CreateDetails(List<constraints_detail> details);
        #endregion 约束新API 修改id类型
    }
}
