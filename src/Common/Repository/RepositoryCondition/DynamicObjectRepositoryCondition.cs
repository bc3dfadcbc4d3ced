/*
 * Builds a SQL WHERE clause by reflection from the public properties of example objects, joining
 * one equality test per populated property with AND. SetObjectsTableNameMap can supply a table
 * prefix and a field whitelist for each object instance. SetObjects reads that map while it builds
 * the text, so the map must be set first. GetWhere returns only the result of the last SetObjects
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public class DynamicObjectRepositoryOption
    {
        public string TableName { get; set; }
        public List<string> SpecifyFields { get; set; }
    }

    public class DynamicObjectRepositoryCondition : IRepoWhere
    {
        CrudRepositoryBase repo;
        /// <summary>
        /// The map is keyed by the objects themselves, so a lookup matches only the same instances
        /// passed to SetObjects, or objects equal to them by their own Equals.
        /// </summary>
        Dictionary<object, DynamicObjectRepositoryOption> objOptionMap;

        string where;

        public DynamicObjectRepositoryCondition(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void SetObjects(List<object> objs)
        {
            Reset();

            StringBuilder sbWhere = new StringBuilder();

            foreach (var obj in objs)
            {
                // A null entry aborts the whole build, and because where was already reset,
                // GetWhere then returns null.
                if (obj == null)
                {
                    throw new ArgumentNullException("objs", "SetObjects");
                }
                var propertyInfo = obj.GetType().GetProperties();
                foreach (var property in propertyInfo)
                {
                    object value = property.GetValue(obj);

                    // With a whitelist, a listed field that is null or an empty string becomes an
                    // explicit null test: an empty NAME gives "(T.NAME IS NULL OR T.NAME = '') AND
                    // ". Without a whitelist, null properties are simply skipped.
                    if (objOptionMap != null && objOptionMap.ContainsKey(obj) && objOptionMap[obj].SpecifyFields != null) /* 指定Fields */
                    {
                         if (!objOptionMap[obj].SpecifyFields.Contains(property.Name))
                        {
                            continue;
                        }
                        if (value == null || (Utility.IsString(property.PropertyType) && string.IsNullOrEmpty(Convert.ToString(value))))
                        {
                            sbWhere.Append("(");
                            AppendTableName(sbWhere, obj);
                            sbWhere.Append(property.Name + " IS NULL");
                            if (Utility.IsString(property.PropertyType))
                            {
                                sbWhere.Append(" OR ");
                                AppendTableName(sbWhere, obj);
                                sbWhere.Append(property.Name + " = ''");
                            }
                            sbWhere.Append(") AND ");
                            continue;
                        }
                    }
                    else if (value == null)
                    {
                        continue;
                    }

                    // Empty strings add no condition, so an object whose properties are all empty
                    // produces no WHERE at all.
                    if (Utility.IsString(property.PropertyType) && string.IsNullOrEmpty(Convert.ToString(value)))
                    {
                        continue;
                    }

                    // Zero numbers are skipped even for whitelisted fields, so a value of 0 cannot
                    // be filtered on. Non-zero values are written unquoted, as in QTY = 5.
                    if (Utility.IsDecimal(property.PropertyType) || Utility.IsInteger(property.PropertyType))
                    {
                        if (Convert.ToDecimal(value) == 0)
                        {
                            continue;
                        }

                        AppendTableName(sbWhere, obj);
                        sbWhere.Append(string.Format("{0} = {1}", property.Name, value));
                    }
                    else if (Utility.IsDateTime(property.PropertyType))
                    {
                        AppendTableName(sbWhere, obj);
                        // Dates are compared as quoted text produced by the ToDateTime formatting
                        // extension.
                        sbWhere.Append(property.Name + " = '" + Convert.ToDateTime(value).ToDateTime("-", ":") + "'");
                    }
                    else
                    {
                        AppendTableName(sbWhere, obj);
                        // Every other type goes through Convert.ToString and EscapeLiteral before
                        // it is quoted.
                        sbWhere.Append(string.Format("{0} = '{1}'", property.Name, EscapeLiteral(Convert.ToString(value))));
                    }

                    sbWhere.Append(" AND ");
                }
            }

            // Each condition ends with " AND " (five characters). Cutting the last four drops the
            // final AND and leaves a trailing space. With no conditions, where stays null.
            if (sbWhere.Length > 0)
            {
                where = sbWhere.ToString().Substring(0, sbWhere.Length - 4);
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes, so O'Neil becomes O''Neil and a\b becomes a\\b.
        /// </summary>
        private static string EscapeLiteral(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return text.Replace("\\", "\\\\").Replace("'", "''");
        }

        private void AppendTableName(StringBuilder sb, object obj)
        {
            // Objects missing from the map, or with an empty TableName, get unqualified column
            // names.
            if (objOptionMap != null && objOptionMap.ContainsKey(obj))
            {
                DynamicObjectRepositoryOption option = objOptionMap[obj];
                if (!string.IsNullOrEmpty(option.TableName))
                {
                    sb.Append(option.TableName + ".");
                }
            }
        }

        private void Reset()
        {
            where = null;
        }

        public string GetWhere()
        {
            return where;
        }

        /// <summary>
        /// Keeps the caller's dictionary by reference, so later changes to it affect the next
        /// SetObjects calls.
        /// </summary>
        public void SetObjectsTableNameMap(Dictionary<object, DynamicObjectRepositoryOption> objTableNameMap)
        {
            objOptionMap = objTableNameMap;
        }
    }
}
