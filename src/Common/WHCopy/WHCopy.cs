/*
 * Base for copiers that move rows from a source warehouse to a target warehouse through the
 * repositories of a WHSetting. A subclass implements Copy by reading source rows, looking up
 * target rows that already exist, removing those and passing the rest to UpdateToWhData, which
 * only inserts.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WHSetting;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public abstract class WHCopy
    {
        private WHSetting.WHSetting setting;
        public WHCopy(WHSetting.WHSetting setting)
        {
            this.setting = setting;
        }

        public abstract void Copy();

        /// <summary>
        /// Reads every row of T from the source warehouse.
        /// </summary>
        protected List<T> GetFromWhData<T>() where T : class, new()
        {
            return setting.GetFromCrud<T>().GetByQuery(n => true, true, false);
        }

        protected List<T> GetFromWhData<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return setting.GetFromCrud<T>().GetByQuery(exp, true, false);
        }

        /// <summary>
        /// Finds target rows whose prop value is in keys, querying at most 200 keys at a time to
        /// keep each Contains filter bounded; null or empty keys return an empty list without a
        /// query.
        /// </summary>
        protected List<T> GetToWhData<T>(string[] keys, PropertyInfo prop) where T : class, new()
        {
            var list = new List<T>();
            if (keys == null || keys.Length == 0)
            {
                return list;
            }

            var lambda = new DefaultLambdaExpression<T>();
            var crud = setting.GetToCrud<T>();
            var pageSize = 200;
            var i = 0;
            while (i < keys.Length)
            {
                // Example: 450 keys give slices of 200, 200 and 50, with i reaching 200, 400 and
                // 450.
                var slice = i + pageSize > keys.Length ? keys.Length - i : pageSize;
                var buf = new string[slice];
                Array.Copy(keys, i, buf, 0, slice);
                i += slice;

                // The expression builder is reused across slices, so it is reset before each slice
                // gets its Contains condition.
                lambda.Reset();
                lambda.Contains(prop, buf);
                list.AddRange(crud.GetByQuery(lambda.GetExpression(), true, false));
            }
            return list;
        }

        protected List<T> GetToWhData<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return setting.GetToCrud<T>().GetByQuery(exp, true, false);
        }

        protected void UpdateToWhData<T>(List<T> data) where T : class, new()
        {
            // Null or empty data does nothing; otherwise each row is inserted one at a time with
            // no check for an existing key, so callers remove existing keys first.
            if (data == null || data.Count == 0)
            {
                return;
            }

            var crud = setting.GetToCrud<T>();
            foreach (var d in data)
            {
                crud.Insert(d);
            }
        }

        protected PropertyInfo GetPrpertyInfo<T>(string name)
        {
            return typeof(T).GetProperty(name);
        }
    }
}
