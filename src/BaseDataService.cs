/*
 * Generic CRUD service for one entity type, TSource, that moves data between the entity and DTO
 * types chosen by the caller, using the injected AutoMapper instance. List reads are paged and
 * filtered by the caller's identity, and key reads look up a single row; both map the entities to
 * DTOs and then fill in user-defined (UDF) field values. Upserts and deletes are staged in the
 * repository, and upserts also save their UDF data. Every write then commits the shared unit of
 * work once and clears the cache for TSource. The repository, unit of work and UDF helper are
 * reached only through unity.CR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.Validator;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Log;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// Marked obsolete with the error flag false, so callers compile with a warning only.
    /// BaseDataServiceEx offers the same operations, but takes the entity type as a type parameter
    /// on each method instead of on the class.
    /// </summary>
    [Obsolete("此类即将过期,请使用BaseDataServiceEx", false)]
    public class BaseDataService<TSource> : BaseService, IBaseDataService<TSource> where TSource : class, new()
    {
        /// <summary>
        /// Repository for TSource; every use of it in this class goes through unity.CR.
        /// </summary>
        private readonly CrudRepository<TSource> _baseDataRepository;
        /// <summary>
        /// Each write method ends with one Commit on this unit of work. Its DataContext is also
        /// handed to the UDF helper, so UDF reads and writes get the same context.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext unity;
        /// <summary>
        /// 用户自定义字段对象
        /// </summary>
        private UdfMethod _udfmethod;

        /// <summary>
        /// Maps entities to DTOs and back. Mapping into an existing TSource overwrites that
        /// instance's properties in place.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// Only stores the injected dependencies; no work happens until a method is called.
        /// </summary>
        public BaseDataService(IWmsWorkContext _unity, CrudRepository<TSource> BaseDataRepository, UnitOfWork<scmwmsContext> UnitofWork, UdfMethod Udfmethod, IMapper mapper)
        {
            this.unity = _unity;
            this._baseDataRepository = BaseDataRepository;
            this._unitofWork = UnitofWork;
            this._udfmethod = Udfmethod;
            this._mapper = mapper;
        }

        /// <summary>
        /// 无特殊情况尽量不要重写此方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Runs the shared CommonMethod fill with the work context first, then the BaseService
            // fill. SaveModel and BatchInsert call this right after mapping, so whatever it sets
            // wins over values copied from the DTO.
            CommonMethod.AutoFillModelData<T>(oraModel, unity);
            //清空最后更新时间和最后更新人
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="searchParameters"></param>
        public List<TDestination> GetQueryModeList<TDestination>(SearchParameters searchParameters, string MercyType = "", string EquipmentType = "PC")
        {
            // Builds an extra filter string from the search parameters and the caller's identity.
            // MercyType and EquipmentType (default "PC") feed only this filter.
            var filterStr = CommonMethod.FilterDataByUserIdentity<TDestination,TSource>(searchParameters, MercyType, EquipmentType);
            // ToList materialises the page, so the same entity list can be mapped and then handed
            // to the UDF step.
            var sourceList = unity.CR(_baseDataRepository).GetByPage(searchParameters, filterStr.ToString()).ToList();
            // Maps the whole list in one call; the UDF helper then receives both lists together
            // with the unit of work's context.
            var dtoList = _mapper.Map<List<TSource>, List<TDestination>>(sourceList);
            //处理扩展字段
            unity.CR(_udfmethod).GetUdfData(sourceList, dtoList, unity.CR(_unitofWork).DataContext);

            return dtoList;
        }

        /// <summary>
        /// 获取编辑对象
        /// </summary>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public TDestination GetEditModel<TDestination>(params object[] keyValue)
        {
            var sou = unity.CR(_baseDataRepository).GetByID(keyValue);
            var dest = _mapper.Map<TSource, TDestination>(sou);

            // The entity is mapped even when no row matches, but only a found row reaches
            // GetUdfData.
            if (sou != null)
            {
                //处理扩展字段
                unity.CR(_udfmethod).GetUdfData(sou, dest, unity.CR(_unitofWork).DataContext, true);
            }
            return dest;
        }

        /// <summary>
        ///  根据相关条件直取取一行记录
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public TDestination GetEditModel<TDestination>(System.Linq.Expressions.Expression<Func<TSource, bool>> exp)
        {
            // Takes the first match of the predicate. Unlike the key overload, no UDF data is
            // filled in.
            var sou = unity.CR(_baseDataRepository).GetByQuery(exp).FirstOrDefault();
            return _mapper.Map<TSource, TDestination>(sou);
        }

        /// <summary>
        /// 保存数据对象
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="model"></param>
        public void SaveModel<TDestination>(TDestination model, params object[] keyValue)
        {
            // Convenience overload that always passes needConvertNull as true.
            this.SaveModel<TDestination>(model, true, keyValue);
        }

        /// <summary>
        ///  保存数据对象
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="model"></param>
        /// <param name="needConvertNull">是否需要转换NULL</param>
        /// <param name="keyValue"></param>
        public void SaveModel<TDestination>(TDestination model, bool needConvertNull, params object[] keyValue)
        {
            // The key decides insert or update. For example, SaveModel(dto, 7) with no row 7
            // builds a new TSource from dto and inserts it; if row 7 exists, that row is updated
            // in place from dto.
            var sou = unity.CR(_baseDataRepository).GetByID(keyValue);
            if (sou == null)
            {
                sou = new TSource();
                // On insert the order is DTO values, then auto-fill, then optional null
                // conversion, so each step sees the results of the step before it.
                _mapper.Map<TDestination, TSource>(model, sou);
                this.AutoFillModelData(sou);

                if (needConvertNull)
                {
                    CommonMethod.ConvertNULL(sou);
                }
                unity.CR(_baseDataRepository).Insert(sou);
            }
            else
            {
                //对齐时间字段，因为前端有些对象是根据cteated_date创建时间存储的
                var sourceProperties = ReflectionTool.GetPropertyInfosFromCache(typeof(TDestination));
                var sourceModelProperties = ReflectionTool.GetPropertyInfosFromCache(typeof(TSource));
                // Properties are looked up by exact name. If either type lacks CREATED_BY or
                // CREATED_DATE, that copy is skipped.
                var sProperty = sourceProperties.FirstOrDefault(f => f.Name == "CREATED_BY");
                var smProperty = sourceModelProperties.FirstOrDefault(f => f.Name == "CREATED_BY");
                var sTimeProperty = sourceProperties.FirstOrDefault(f => f.Name == "CREATED_DATE");
                var smTimeProperty = sourceModelProperties.FirstOrDefault(f => f.Name == "CREATED_DATE");
                if (sProperty != null && smProperty != null)
                {
                    // Copies the stored creator onto the incoming DTO, so the map back into sou
                    // keeps the stored value rather than whatever the DTO carried. The caller's
                    // model object is changed by this.
                    sProperty.SetValue(model, smProperty.GetValue(sou));
                }
                if (sTimeProperty != null && smTimeProperty != null)
                {
                    // If setting CREATED_DATE throws (for example because the two property types
                    // differ), the error is only logged and the save continues with the DTO's own
                    // value.
                    try
                    {
                        sTimeProperty.SetValue(model, smTimeProperty.GetValue(sou));
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo(string.Format(C.R("BaseDataService_000001"), typeof(TDestination).ToString(), ex.Message));
                    }
                }
                // Maps into the loaded instance rather than a new object, so Update works on the
                // row that was read.
                _mapper.Map<TDestination, TSource>(model, sou);
                this.AutoFillModelData(sou);
                if (needConvertNull)
                {
                    CommonMethod.ConvertNULL(sou);
                }
                unity.CR(_baseDataRepository).Update(sou);
            }
            // UDF values are staged after the insert or update and before the single Commit.
            unity.CR(_udfmethod).SaveUdfData(sou, model, unity.CR(_unitofWork).DataContext);
            // If Commit throws, the cache clearing below is never reached.
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }

        /// <summary>
        /// 删除，可外部单独调用，也可以架构调用
        /// </summary>
        /// <param name="keyValue"></param>
        public void Delete(params object[] keyValue)
        {
            // Each call commits on its own, so the delete cannot be grouped with other pending
            // changes.
            unity.CR(_baseDataRepository).Delete(keyValue);
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }

        /// <summary>
        /// 批量删除，可外部单独调用，也可以架构调用
        /// </summary>
        /// <param name="keyValues"></param>
        public void Delete(List<object[]> keyValues)
        {
            // All deletes are staged first and committed once. An empty list still commits and
            // clears the cache.
            foreach (var keyValue in keyValues)
            {
                unity.CR(_baseDataRepository).Delete(keyValue);
            }
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }

        /// <summary>
        /// 根据条件删除
        /// </summary>
        /// <param name="exp"></param>
        public void Delete(System.Linq.Expressions.Expression<Func<TSource, bool>> exp)
        {
            // Deletes every row that matches the predicate, then commits.
            unity.CR(_baseDataRepository).Delete(exp);
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }
        /// <summary>
        /// 批量插入，大数据
        /// 可用于导入模式，直接导入数据
        /// </summary>
        /// <typeparam name="TDestination"></typeparam>
        /// <param name="list"></param>
        public void BatchInsert<TDestination>(List<TDestination> list)
        {
            // Automatic change detection is switched off for the loop, and DetectChanges is called
            // once before Commit, so the whole list is detected in one pass.
            unity.CR(_unitofWork).DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            foreach (var destination in list)
            {

                var sou = new TSource();
                _mapper.Map<TDestination, TSource>(destination, sou);
                // Unlike SaveModel, there is no key lookup and no null conversion: every item
                // becomes a new row.
                AutoFillModelData(sou);

                unity.CR(_baseDataRepository).Insert(sou);
            }
            unity.CR(_unitofWork).DataContext.ChangeTracker.DetectChanges();
            unity.CR(_unitofWork).Commit();
            //清除类型为TSource类型的缓存
            CacheMethod.ClearCache<TSource>();
        }
    }

}
