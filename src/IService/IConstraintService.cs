using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// A constraint is a header with its details; the id form varies by method: object arrays for
    /// delete, strings elsewhere.
    /// </summary>
    public interface IConstraintService
    {
        /// <summary>
        /// 删除约束
        /// </summary>
        /// <param name="constraintIDs">约束标识集合</param>
        /// <returns></returns>
        bool DeleteConstraintById(List<object[]> constraintIDs);
        /// <summary>
        /// 按主键获取约束编辑对象
        /// </summary>
        /// <param name="constraintId">约束标识</param>
        /// <returns></returns>
        ConstraintEditDTO GetConstraintEditDTOById(string constraintId);
        /// <summary>
        /// 约束查询
        /// </summary>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        List<ConstraintQueryDTO> GetConstraintQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存约束
        /// </summary>
        /// <param name="constraintDto">约束编辑对象</param>
        /// <returns></returns>
        bool SaveConstraint(ConstraintEditDTO constraintDto);

        /// <summary>
        /// 创建对象
        /// </summary>
        /// <param name="constraintDto">对象dto</param>
        void Create(ConstraintEditDTO constraintDto);

        /// <summary>
        /// 获取约束明细
        /// </summary>
        /// <param name="constraintId">约束标识</param>
        /// <returns></returns>
        List<constraints_detail> GetDetailsById(string constraintId);
        /// <summary>
        /// 获取约束明细
        /// </summary>
        /// <param name="constraintIds">约束标识集合</param>
        /// <returns></returns>
        List<constraints_detail> GetDetailsByIds(List<string> constraintIds);

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="detailDtos">约束信息</param>
        /// <returns></returns>
        void CreateDetails(List<ConstraintsDetailEditDTO> detailDtos);


        /// <summary>
        /// 删除约束
        /// </summary>
        /// <param name="constraintId">约束标识</param>
        void Delete(string constraintId);

        /// <summary>
        /// 删除约束明细
        /// </summary>
        /// <param name="constraintId">约束标识</param>
        void DeleteDetails(string constraintId);


        /// <summary>
        /// 获取约束标识
        /// </summary>
        /// <param name="moduleId">模块标识</param>
        /// <returns></returns>
        string GenerateConstraintId(string moduleId);

        /// <summary>
        /// 获取约束标识
        /// </summary>
        /// <param name="moduleId">模块标识</param>
        /// <param name="ids">规则整个分量标识</param>
        /// <returns></returns>
        string GenerateConstraintId(string moduleId, params object[] ids);


        /// <summary>
        /// Returns edit DTOs, whereas GetDetailsById returns entities for the same id.
        /// </summary>
        List<ConstraintsDetailEditDTO> GetDetailsByIdNew(string constraintId);

        /// <summary>
        /// 生成处理的数据用于界面展示
        /// </summary>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        List<constraints_detail> GenerateProcessData(List<ConstraintsDetailEditDTO> detailDtos);
        /// <summary>
        /// Overload of CreateDetails that takes entities, for example the output of
        /// GenerateProcessData.
        /// </summary>
        void CreateDetails(List<constraints_detail> details);
    }
}
