using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using System.Collections.Generic;
using SCM.WMS7.Model.Repository.IRepository;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Attributes;
using Quantum.Framework.Core.StandardLib;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 基础数据服务接口
    /// </summary>
    [System.Obsolete("接口即将过期,请使用IBaseDataServiceEx", false)]
    public interface IBaseDataService<TSource>
    {
        /// <summary>
        /// 根据查询条件分页查询数据列表
        /// </summary>
        /// <typeparam name="TDestination">返回结果集泛型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>指定类型的数据列表</returns>
        List<TDestination> GetQueryModeList<TDestination>(SearchParameters searchParameters, string MercyType = "", string EquipmentType = "PC");

        /// <summary>
        /// 根据主表数据类型和目标类型以及主键值获取编辑对象
        /// </summary>
        /// <typeparam name="TDestination">返回结果集泛型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="keyValue">主键值</param>
        /// <returns>指定的泛型对象</returns>
        TDestination GetEditModel<TDestination>(params object[] keyValue);

        /// <summary>
        /// 根据查询条件获取编辑对象
        /// </summary>
        /// <typeparam name="TDestination">返回结果集泛型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="exp">查询条件表达式</param>
        /// <returns>指定的泛型对象</returns>
        TDestination GetEditModel<TDestination>(Expression<System.Func<TSource, bool>> exp);

        /// <summary>
        /// 根据范型和指定删除条件删除数据
        /// </summary>
        /// <param name="exp">删除条件表达式</param>
        void Delete(Expression<System.Func<TSource, bool>> exp);

        /// <summary>
        /// 删除指定主键数据
        /// </summary>
        /// <param name="keyValue">主键值</param>
        void Delete(params object[] keyValue);

        /// <summary>
        /// 删除指定主键按数据
        /// </summary>
        /// <param name="keyValues">主键列表</param>
        void Delete(List<object[]> keyValues);

        /// <summary>
        /// 保存数据实体（实体存在则更新，不存在则新增）
        /// </summary>
        /// <typeparam name="TDestination">目标映射泛型,即实际操作的对象类型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="model">待保存实体</param>
        void SaveModel<TDestination>(TDestination model, params object[] keyValue);

        /// <summary>
        /// 批量保存数据
        /// </summary>
        /// <typeparam name="TDestination">支持批量插入数据集范型</typeparam>
        /// <param name="list">目标集合对象</param>       
        void BatchInsert<TDestination>(List<TDestination> list);

        /// <summary>
        /// needConvertNull controls how null values are converted before saving. The other
        /// SaveModel overload has no such flag.
        /// </summary>
        void SaveModel<TDestination>(TDestination model, bool needConvertNull, params object[] keyValue);
    }
}
