using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Attributes;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Query;
using System;
using SCM.WMS7.Model.Context;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 基础数据服务接口
    /// </summary>
    public interface IBaseDataServiceEx
    {
        /// <summary>
        /// 根据查询条件分页查询数据列表
        /// </summary>
        /// <typeparam name="TSource">数据源泛型,即要查询的目标表类型</typeparam>
        /// <typeparam name="TDestination">返回结果集泛型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>指定类型的数据列表</returns>
        List<TDestination> GetQueryModeList<TSource, TDestination>(SearchParameters searchParameters, string MercyType = "", List<TSource> sourceList = null, string EquipmentType = "PC")
            where TSource : class, new();

        /// <summary>
        /// 根据主表数据类型和目标类型以及主键值获取编辑对象
        /// </summary>
        /// <typeparam name="TSource">数据源泛型,即要查询的目标表类型</typeparam>
        /// <typeparam name="TDestination">返回结果集泛型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="keyValue">主键值</param>
        /// <returns>指定的泛型对象</returns>
        TDestination GetEditModel<TSource, TDestination>(params object[] keyValue)
            where TSource : class, new();

        /// <summary>
        /// 根据查询条件获取编辑对象
        /// </summary>
        /// <typeparam name="TSource">数据源泛型,即要查询的目标表类型</typeparam>
        /// <typeparam name="TDestination">返回结果集泛型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="exp">查询条件表达式</param>
        /// <returns>指定的泛型对象</returns>
        TDestination GetEditModel<TSource, TDestination>(Expression<Func<TSource, bool>> exp)
            where TSource : class, new();

        /// <summary>
        /// 保存数据实体（实体存在则更新，不存在则新增）
        /// </summary>
        /// <typeparam name="TSource">数据源泛型,即需要操作的原始表类型</typeparam>
        /// <typeparam name="TDestination">目标映射泛型,即实际操作的对象类型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="model">待保存实体</param>
        void SaveModel<TSource, TDestination>(TDestination model, params object[] keyValue)
            where TSource : class, new();

        /// <summary>
        /// 保存数据实体（实体存在则更新，不存在则新增）
        /// </summary>
        /// <typeparam name="TSource">数据源泛型,即需要操作的原始表类型</typeparam>
        /// <typeparam name="TDestination">目标映射泛型,即实际操作的对象类型,自动生成AutoMapper转换关系</typeparam>
        /// <param name="model">待保存实体</param>
        void SaveModel<TSource, TDestination>(TDestination model, bool needConvertNull, params object[] keyValue)
            where TSource : class, new();

        /// <summary>
        /// 删除指定主键数据
        /// </summary>
        /// <typeparam name="TSource">删除泛型,即需要操作的原始表类型</typeparam>
        /// <param name="keyValue">主键值</param>
        void Delete<TSource>(params object[] keyValue)
            where TSource : class, new();

        /// <summary>
        /// 删除指定主键按数据
        /// </summary>
        /// <typeparam name="TSource">删除泛型,即需要操作的原始表类型</typeparam>
        /// <param name="keyValues">主键列表</param>
        void Delete<TSource>(List<object[]> keyValues)
            where TSource : class, new();

        /// <summary>
        /// 根据范型和指定删除条件删除数据
        /// </summary>
        /// <typeparam name="TSource">删除泛型,即需要操作的原始表类型</typeparam>
        /// <param name="exp">删除条件表达式</param>
        void Delete<TSource>(Expression<Func<TSource, bool>> exp)
            where TSource : class, new();

        /// <summary>
        /// 批量保存数据
        /// </summary>
        /// <typeparam name="TSource">支持批量插入数据集范型</typeparam>
        /// <param name="list">目标集合对象</param>       
        void BatchInsert<TSource, TDestination>(List<TDestination> list)
            where TSource : class, new();

        /// <summary>
        /// Counts the TSource rows that match the query model; TDestination still has to be
        /// supplied for mapping.
        /// </summary>
        int Count<TSource, TDestination>(QueryModel queryModel)
            where TSource : class, new();
        /// <summary>
        /// Searches TModel directly with no AutoMapper step, unlike GetQueryModeList.
        /// </summary>
        List<TModel> Search<TModel>(SearchParameters searchParameters) where TModel : class, new();
    }
}
