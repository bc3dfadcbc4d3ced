/*
 * Loads one KPI assessment result by the guid stored through Init and works out two types from its
 * BUSINESS_TYPE: a model class in SCM.WMS7.Model.Models and a query DTO type. It then reads the
 * rows of that model's table whose primary keys are listed in the result's ABNORMAL_ORDER_ID and
 * maps them to a list of that DTO type. Init must run before GetOrderData, because the Order
 * property loads by the stored guid. DTOType and ModelType are worked out again on each access
 * from the cached Order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.KPICode;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.WhKPIResult;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Copy;
using System;
using System.Collections;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Result
{
    public partial class SearchBusinessOrderQueryData : ISearchBusinessOrderQueryData
    {
        private string guid;
        private CrudRepositoryBase repo;
        private IWmsWorkContext wmsWorkContext;
        /// <summary>
        /// Cache for Order, filled on the first lookup that finds a record.
        /// </summary>
        private Model.Models.wh_kpi_assessment_result order;
        public SearchBusinessOrderQueryData(CrudRepositoryBase repo, IWmsWorkContext wmsWorkContext)
        {
            this.repo = repo;
            this.wmsWorkContext = wmsWorkContext;
        }
        private Model.Models.wh_kpi_assessment_result Order
        {
            get
            {
                // Once the record has been loaded it is kept, so a later Init with another guid
                // does not change Order. A lookup that finds nothing leaves the field null, and
                // the next access queries again.
                if (order == null)
                {
                    order = repo.GetByID<Model.Models.wh_kpi_assessment_result>(guid);
                }
                return order;
            }
        }
        public Type DTOType
        {
            get { return GetDTOType(); }
        }
        public Type ModelType
        {
            get { return GetModelType(); }
        }
        public void Init(string guid)
        {
            this.guid = guid;
        }
        public IList GetOrderData(string guid, SearchParameters search)
        {
            // A guid with no stored result gives null rather than an exception.
            if (Order == null)
            {
                return null;
            }
            // The DTO check runs before the model check, so when both types are missing only the
            // DTO message is raised.
            CheckDTOExist();
            CheckModelExist();
            IDynamicRepository resository = GenerateDynamicRepo();
            // This adds a condition to the caller's SearchParameters, so reusing the same instance
            // for another call keeps the earlier condition as well.
            AppendConditionItem(search);
            // Both list types are built at run time, because the model and DTO types are only
            // known from the loaded result.
            return WmsAutoMapper.Mapper.Map(resository.GetByPage(search), typeof(System.Collections.Generic.List<>).MakeGenericType(ModelType), typeof(System.Collections.Generic.List<>).MakeGenericType(DTOType)) as IList;
        }
        /// <summary>
        /// A repository of the business type's table (ModelType), chosen at run time.
        /// </summary>
        private IDynamicRepository GenerateDynamicRepo()
        {
            return (IDynamicRepository)wmsWorkContext.ServiceProvider.GetService(typeof(DynamicRepository<>).MakeGenericType(ModelType));
        }
        private void AppendConditionItem(SearchParameters search)
        {
            // The filter field is the first primary key column of the model type. Its value is
            // ABNORMAL_ORDER_ID split on commas, so "A1,A2" becomes ["A1","A2"]. The condition
            // uses QueryMethod.指定数据.
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = repo.GetFindPrimaryKey(ModelType).FirstOrDefault(),
                Method = QueryMethod.指定数据,
                Value = Order.ABNORMAL_ORDER_ID.Split(",").ToList()
            });
        }
        private void CheckModelExist()
        {
            if (ModelType == null)
            {
                throw new BusinessException(string.Format(C.R("模块[{0}],未匹配到对应Model!"), StringExtensions.ToEnum<AssessmentBusinessType>(Order.BUSINESS_TYPE).Description()));
            }
        }
        private void CheckDTOExist()
        {
            if (DTOType == null)
            {
                throw new BusinessException(string.Format(C.R("模块[{0}],未匹配到对应DTO!"), StringExtensions.ToEnum<AssessmentBusinessType>(Order.BUSINESS_TYPE).Description()));
            }
        }
        private string GetModelName()
        {
            // ToEnum gives a nullable value. A BUSINESS_TYPE that does not parse leaves no model
            // name, and GetModelType then builds no usable class name.
            var businesstype = StringExtensions.ToEnum<AssessmentBusinessType>(Order.BUSINESS_TYPE);
            if (!businesstype.HasValue)
            {
                return null;
            }
            // The enum's code goes through Utility.MapField from NamedMethod.驼峰 to NamedMethod.蛇形
            // and is then lowercased. The result must equal a class name in SCM.WMS7.Model.Models
            // for GetModelType to find it.
            return Utility.MapField(EnumExtensions.Code(businesstype), NamedMethod.驼峰,NamedMethod.蛇形).ToLower();
        }
        private Type GetDTOType()
        {
           // Passes an empty first argument, the business type's enum code and the suffix
           // "KPIResultQueryDTO" to CommonMethod.GetType, constrained to IKPIResultQueryDTO. A
           // null result is reported by CheckDTOExist.
           return CommonMethod.GetType<IKPIResultQueryDTO>("", EnumExtensions.Code(StringExtensions.ToEnum<AssessmentBusinessType>(Order.BUSINESS_TYPE)), "KPIResultQueryDTO");
        }
        private Type GetModelType()
        {
            // The lookup uses an assembly-qualified name in the SCM.WMS7.Model assembly. It
            // ignores case and is told not to throw, so a name with no matching class yields null
            // and CheckModelExist raises a business error.
            var type = System.Type.GetType("SCM.WMS7.Model.Models." + GetModelName() + ",SCM.WMS7.Model", false, true);
            if (type == null)
            {
                return null;
            }
            return type;
        }
    }
}
