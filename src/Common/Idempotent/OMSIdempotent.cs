/*
 * Idempotency check keyed on an OMS id. Init stores the incoming object, and GetIdempotentKey
 * reads the property named by OmsIdField from it by reflection. GetOrderId looks up a T row whose
 * same field matches the key and returns that row's first key column as a string. Subclasses
 * change only the field name, and Init must be called before IsValid or GetIdempotentKey.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Linq;
using Z.EntityFramework.Plus;

namespace SCM.WMS7.Service.Common.Idempotent
{
    /// <summary>
    /// 通用的OMS幂等方案
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    public class OMSIdempotent<T> : IIdempotent where T: class,new()
    {
        /// <summary>
        /// 对象
        /// </summary>
        object obj;
        CrudRepository<T> repo;
        UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        public OMSIdempotent(CrudRepository<T> repo, UnitOfWork<Model.Models.scmwmsContext> unitOfWork)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }
        /// <summary>
        /// 初始化幂等
        /// </summary>
        public void Init(object obj)
        {
            this.obj= obj;
        }
        /// <summary>
        /// 幂等键是否有效
        /// </summary>
        public bool IsValid()
        {
            // Null and empty keys both count as invalid, for example when the object lacks the
            // property or its OMS_ORDER_ID value is null.
            return !string.IsNullOrEmpty(GetIdempotentKey());
        }
        /// <summary>
        /// 返回幂等键
        /// </summary>
        public virtual string GetIdempotentKey()
        {
            if (obj == null)
            {
                return null;
            }
            var prop = obj.GetType().GetProperty(OmsIdField);
            if (prop == null)
            {
                return null;
            }
            // Convert.ToString turns a null property value into an empty string, which IsValid
            // then rejects.
            return Convert.ToString(prop.GetValue(obj));
        }
        protected virtual string OmsIdField
        {
            get{
                return "OMS_ORDER_ID";
            }
        }
        public string GetOrderId(string idempotentKey)
        {
            SearchParameters sp = new SearchParameters();
            sp.QueryModel.Items.Add(CommonMethod.BuildConditionItem<T>(OmsIdField, idempotentKey));
            // Only one row is fetched. If several rows share the key, the first one GetByPage
            // returns is used.
            sp.PageInfo.PageSize = 1;
            var obj = repo.GetByPage(sp).FirstOrDefault();
            if (obj == null)
            {
                return null;
            }
            // Only the first name from GetKeyNames is used, so for a composite key only that one
            // column's value is returned.
            var prop = unitOfWork.DataContext.GetKeyNames<T>().FirstOrDefault();
            return Convert.ToString(obj.GetType().GetProperty(prop).GetValue(obj));
        }
    }
}
