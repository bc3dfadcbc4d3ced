/*
 * Copies one owner flow setting header and all its list, filter and UDF rows under a new key. The
 * constructor resolves a repository per entity type. It then loads the source rows whose key
 * property, named by GetGuidFieldName, equals fromGuid. Each CopyTo call clones the header and
 * every child row through a DTO mapping round trip, lets the subclass set keys and target type,
 * fills model data and inserts. Since the source rows are read once, repeated CopyTo calls copy
 * the same snapshot to several targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Enum;

namespace SCM.WMS7.Service.Common.OwnerFlowSetting
{
    /// <summary>
    /// 貨主流程設定
    /// </summary>
    public abstract partial class OwnerFlowSetting<T, TList, TFilter, TUDF, TDTO, TListDTO, TFilterDTO, TUDFDTO> : BaseService, ICopyOwnerFlowSetting
        where T : class, new()
        where TList : class, new()
        where TFilter : class, new()
        where TUDF : class, new()
    {
        /// <summary>
        /// Source rows, loaded once in the constructor and reused by every CopyTo call.
        /// </summary>
        private T orgSetting;
        private List<TList> orgList;
        private List<TFilter> orgFilters;
        private List<TUDF> orgUDFs;

        private CrudRepository<T> settingCrud;
        private CrudRepository<TList> listCrud;
        private CrudRepository<TFilter> filterCrud; 
        private CrudRepository<TUDF> udfCrud;
        /// <summary>
        /// Filter expressions cached per entity type; GetGuidExp fills and reads this.
        /// </summary>
        private Dictionary<Type, LambdaExpression> settingGuidExp;

        private string fromGuid;
        private T last;
        /// <summary>
        /// Overrides must not rely on derived-class fields, because the base constructor calls this
        /// through InitOrginalData before any derived constructor body has run.
        /// </summary>
        protected abstract string GetGuidFieldName();

        protected abstract void SetToOtherType(T newSetting, string guid, string businessSysGuid, string typeSysGuid);

        /// <summary>
        /// CopyTo passes one child row at a time with the other two as default (null), so overrides
        /// null-check each argument.
        /// </summary>
        protected abstract void SetGuid(T newSetting, TList newList, TFilter newFilter, TUDF newUDF);

        private IWmsWorkContext _unity;

        protected OwnerFlowSetting(IWmsWorkContext unity, string fromGuid)
        {
            _unity = unity;
            settingCrud = unity.Resolve<CrudRepository<T>>();
            listCrud = unity.Resolve<CrudRepository<TList>>();
            filterCrud = unity.Resolve<CrudRepository<TFilter>>();
            udfCrud = unity.Resolve<CrudRepository<TUDF>>();
            // Must come after the four Resolve calls, since loading uses every repository.
            InitOrginalData(unity, fromGuid);
        }

        public void AutoFillModelData<T0>(T0 oraModel)
        {
            // Runs the shared CommonMethod fill first, then BaseService's own fill on the same
            // object.
            CommonMethod.AutoFillModelData(oraModel, _unity ,false, true);
            base.AutoFillModelData((object)oraModel);
        }

        private void InitOrginalData(IWmsWorkContext unity, string fromGuid)
        {
            this.fromGuid = fromGuid;
            // The header is fetched as a single row, while each child set may hold many rows.
            orgSetting = settingCrud.Get(GetGuidExp<T>(fromGuid));
            orgList = listCrud.GetByQuery(GetGuidExp<TList>(fromGuid));
            orgFilters = filterCrud.GetByQuery(GetGuidExp<TFilter>(fromGuid));
            orgUDFs = udfCrud.GetByQuery(GetGuidExp<TUDF>(fromGuid));
        }

        public void CopyTo(string businessSysGuid, string typeSysGuid)
        {
            // Mapping to the edit DTO and back yields a new object, so keys can be overwritten
            // without touching orgSetting. Only fields carried by both maps are copied.
            var settingDTO = WmsAutoMapper.Mapper.Map<T, TDTO>(orgSetting);
            var setting = WmsAutoMapper.Mapper.Map<TDTO, T>(settingDTO);
            if (last == null)
            {
                last = setting; 
            }

            // SetToOtherType puts the new key on the header before insert, so SetGuid can copy it
            // onto each child row.
            var newGuid = GenerateNewGuid();
            SetToOtherType(setting, newGuid, businessSysGuid, typeSysGuid);

            AutoFillModelData(setting);
            settingCrud.Insert(setting);

            // Children are inserted after the header, each linked to the new key through SetGuid.
            if (orgList != null)
            {
                foreach (var orgItem in orgList)
                {
                    var listItemDTO = WmsAutoMapper.Mapper.Map<TList, TListDTO>(orgItem);
                    var item = WmsAutoMapper.Mapper.Map<TListDTO, TList>(listItemDTO);
                    SetGuid(setting, item, default, default);

                    AutoFillModelData(item);
                    listCrud.Insert(item);
                }
            }

            if (orgFilters != null)
            {
                foreach (var item in orgFilters)
                {
                    var filterDTO = WmsAutoMapper.Mapper.Map<TFilter, TFilterDTO>(item);
                    var filter = WmsAutoMapper.Mapper.Map<TFilterDTO, TFilter>(filterDTO);
                    SetGuid(setting, default, filter, default);

                    AutoFillModelData(filter);
                    filterCrud.Insert(filter);
                }
            }

            udfCrud.GetByQuery(GetGuidExp<TUDF>(newGuid));
            if (orgUDFs != null)
            {
                foreach (var orgItem in orgUDFs)
                {
                    var udfDTO = WmsAutoMapper.Mapper.Map<TUDF, TUDFDTO>(orgItem);
                    var udf = WmsAutoMapper.Mapper.Map<TUDFDTO, TUDF>(udfDTO);
                    SetGuid(setting, default, default, udf);

                    AutoFillModelData(udf);
                    udfCrud.Insert(udf);
                }
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        protected string GenerateNewGuid()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Builds an equality filter on the GetGuidFieldName property of TGuid. Each type's filter
        /// is cached with the guid from its first request, so later calls for that type return that
        /// first filter whatever guid they pass. For every type, InitOrginalData makes the first
        /// request with fromGuid.
        /// </summary>
        private Expression<Func<TGuid, bool>> GetGuidExp<TGuid>(string guid)
        {
            if (settingGuidExp == null)
            {
                settingGuidExp = new Dictionary<Type, LambdaExpression>();
            }

            var type = typeof(TGuid);
            if (!settingGuidExp.ContainsKey(type))
            {
                var exp = new Quantum.FrameWorkCore.CommonClass.DefaultLambdaExpression<TGuid>();
                exp.Append(type.GetProperty(GetGuidFieldName()), guid);
                settingGuidExp.Add(type, exp.GetExpression());
            }

            return settingGuidExp[type] as Expression<Func<TGuid, bool>>;
        }
    }
}
