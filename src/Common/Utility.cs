/*
 * Helpers for the warehouse service: a per-warehouse cache of whole tables, login and warehouse
 * lookups from the session, reflection-based type tests, string and date assembly, and small HTML
 * snippets for device icons and labels. Most methods stand alone and share no state beyond the
 * read-only Type fields. GetCacheData is the one that touches shared state, through the process
 * cache and a repository resolved from the work context. IsAllEmpty and IsAllFill both funnel into
 * one private loop, and ToType builds on the string overloads of the Is* tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using SCM.Contract.Common;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.Model.EFModel;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.WMS7.Model.DTO.Common;
using Quantum.Framework.Core.StandardLib.ExtendOrm;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.JsonEx;
using System.Linq;
using SCM.Contract.WMS7.Model.Enums.JOB;
using Quantum.Applications.DependencyInjection;
using Quantum.Applications.Caching;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration.Model.DTO;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Model.DTO;
using SCM.Contract.WMS7.Model.Enums;
using SCM.Contract.WMS7.Model.DTO.OUT;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common
{
    public class Utility
    {
        /// <summary>
        /// All rows of T, kept in the cache under the warehouse and the cache name and read from
        /// the database on first use.
        /// </summary>
        public static List<T> GetCacheData<T>(string cacheName, Quantum.Framework.IWmsWorkContext unity) where T : class
        {
            // A null context falls back to the container from UnityTool, so callers outside a
            // request can still pass null.
            unity = unity ?? global::SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            // The key is the warehouse GID followed by the lower-cased name: GID "A1" and name
            // "Items" give "A1items". With no warehouse it is just "items", shared by every caller
            // without one.
            var cacheKey = (CommonMethod.GetWh(unity)?.WH_GID ?? string.Empty) + cacheName.ToLower();
            var data = cache.Get<List<T>>(cacheKey);
            // Only a null result counts as a miss, so an empty list that was once stored is served
            // from the cache and the table is not read again.
            if (data == null)
            {
                // The always-true predicate loads every row of T, untracked, so the cached
                // entities are not attached to the repository's context.
                data = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByQuery<T>(n => true, isNoTracking: true);
                cache.Set(cacheKey, data);
            }
            return data;
        }

        /// <summary>
        /// Rewrites a property name from one naming to another (snake SHIPPING_ORDER_ID, Pascal
        /// ShippingOrderId).
        /// </summary>
        public static string MapField(string name, SCM.WMS7.DTO.Enum.NamedMethod from, SCM.WMS7.DTO.Enum.NamedMethod to)
        {
            return SCM.WMS7.DTO.AutoMapper.MapName(name, from, to);
        }
       

        /// <summary>
        /// 获取登陆用户信息
        /// </summary>
        /// <returns></returns>
        public static DTO_LOGIN_USER_INFO GetLoginUser()
        {
            return UserContext.GetLoginUser();
        }

        /// <summary>
        /// 获取登陆用户名
        /// </summary>
        public static string GetUserName()
        {
            // Null when there is no logged-in user rather than an exception.
            return GetLoginUser()?.UserName;
        }

        public static string GetUserSessionID()
        {
             return UserContext.GetUserSessionID();
        }

        public static DTO_WMS_WAREHOUSE_INFO GetWahouseInfo()
        {

            return CommonHelper.GetWarehouseFromSession();
        }

        /// <summary>
        /// Builds "Name=value&amp;Name=value" from the public instance properties, skipping nulls
        /// and DateTime.MinValue. For {Code="A", Qty=0, Date=MinValue} the result is
        /// "Code=A&amp;Qty=0", because zeros of other types are kept. A null object gives an empty
        /// string.
        /// </summary>
        public static string BuildWhere<T>(T t) where T : class
        {
            if (t == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo prop in t.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var obj = prop.GetValue(t);
                if (obj != null && !IsDefault(prop, obj))
                {
                    sb.AppendFormat("{0}={1}&", prop.Name, obj);
                }
            }

            if (sb.Length > 0)
            {
                // Drops the trailing '&' left by the last pair.
                sb.Remove(sb.Length - 1, 1);
            }


            return sb.ToString();
        }

        private static bool IsDefault(PropertyInfo prop, object value)
        {
            // Only a plain DateTime property counts, so a DateTime? property holding MinValue is
            // still written out.
            return (prop.PropertyType == typeof(DateTime) && (DateTime)value == DateTime.MinValue);
        }

        /// <summary>
        /// 首字母大写
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Capture(string str)
        {
            // The first letter is upper-cased and the rest lower-cased, so "hELLO" becomes
            // "Hello". Null and empty are returned as given.
            if (!string.IsNullOrEmpty(str))
            {
                if (str.Length == 1)
                {
                    str = str.ToUpper();
                }
                else
                {
                    str = str.Substring(0, 1).ToUpper() + str.Substring(1).ToLower();
                }
            }
            return str;
        }

        /// <summary>
        /// 获得系统代码
        /// </summary>
        /// <returns></returns>
        public static string GetSysId()
        {
            // A missing "SysID" setting yields an empty string instead of null.
            return StandardToolFactory.ToolInstanst.GetAppSetting("SysID") ?? "";
        }

        public static readonly Type StrType = typeof(string);
        public static readonly Type DateTimeType = typeof(DateTime);
        public static readonly Type NullableDateTimeType = typeof(DateTime?);
        public static readonly Type DecimalType = typeof(decimal);
        public static readonly Type NullableDecimalType = typeof(decimal?);
        public static readonly Type IntegerType = typeof(int);
        public static readonly Type NullableIntegerType = typeof(int?);
        public static readonly Type BooleanType = typeof(bool);
        public static readonly Type NullableBooleanType = typeof(bool?);
        /// <summary>
        /// Session key name for the global warehouse GID.
        /// </summary>
        public static readonly string SESSION_ID_WHGID = "GLOBAL_WHGID";

        /// <summary>
        /// 判断参数的值是否全部为空
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static bool IsAllEmpty(params string[] fields)
        {
            return IsAllEmptyOrFill(true, fields);
        }

        /// <summary>
        /// 判断参数的值是否全部非空
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        public static bool IsAllFill(params string[] fields)
        {
            return IsAllEmptyOrFill(false, fields);
        }

        /// <summary>
        /// 判断参数的值是否全部为空或者非空
        /// </summary>
        /// <param name="fields"></param>
        /// <returns>true 都为空 false 部分或者没有为空</returns>
        public static bool IsAllEmptyOrFill(params string[] fields)
        {
            return IsAllEmptyOrFill(null, fields);
        }

        /// <summary>
        /// 判断参数的值是否全部为空或者非空
        /// </summary>
        /// <param name="fields"></param>
        /// <returns>true 都为空 false 部分或者没有为空</returns>
        private static bool IsAllEmptyOrFill(bool? appointEmpty, params string[] fields)
        {
            // A null array counts as uniform.
            if (fields == null)
            {
                return true;
            }

            for (int i = 0; i < fields.Length; i++)
            {
                //第一次循环没有记录加载的Bool值，记录第一次加载的Bool值
                if (appointEmpty == null)
                {
                    appointEmpty = string.IsNullOrEmpty(fields[i]);
                }
                else
                {
                    // With an expected state of true (IsAllEmpty), a single non-empty field such
                    // as "a" makes the result false.
                    if (appointEmpty != string.IsNullOrEmpty(fields[i]))
                    {
                        return false;
                    }
                }

            }
            return true;
        }

        internal static bool IsString(Type propertyType)
        {
            return StrType == propertyType;
        }

        internal static bool IsString(string propertyName)
        {
            // Matches Type.Name case-insensitively, so "string" and "String" pass, but
            // "System.String" does not.
            return StrType.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsDateTime(Type propertyType)
        {
            return (DateTimeType == propertyType || NullableDateTimeType == propertyType);
        }

        internal static bool IsDateTime(string propertyName)
        {
            // Only the name "DateTime" matches; unlike the Type overload, there is no nullable
            // form here.
            return DateTimeType.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 判断是否可以转成数字
        /// </summary>
        /// <param name="val">判断字串</param>
        /// <returns>是否可以转成数字</returns>
        public static bool IsNumber(String val)
        {
            if (val == null) return false;
            decimal d = 0;
            // Parses with the current culture, so whether "1,5" is accepted depends on the
            // thread's culture.
            return decimal.TryParse(val, out d);
        }

        public static bool IsDecimal(Type propertyType)
        {
            return (DecimalType == propertyType || NullableDecimalType == propertyType);
        }

        internal static bool IsDecimal(string propertyName)
        {
            return DecimalType.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsInteger(Type propertyType)
        {
            return (IntegerType == propertyType || NullableIntegerType == propertyType);
        }

        internal static bool IsInteger(string propertyName)
        {
            // typeof(int).Name is "Int32", so "int" does not match.
            return IntegerType.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBoolean(Type propertyType)
        {
            return (BooleanType == propertyType || NullableBooleanType == propertyType);
        }

        public static bool IsBoolean(string propertyName)
        {
            return BooleanType.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase);
        }

        public static Type ToType(string propertyName)
        {
            // Tests run in order and the first match wins. An "Int32" name maps to the decimal
            // type. Names that match nothing, and empty input, give null.
            if (!String.IsNullOrEmpty(propertyName))
            {
                if (Utility.IsString(propertyName))
                {
                    return Utility.StrType;
                }
                else if (Utility.IsDecimal(propertyName))
                {
                    return Utility.DecimalType;
                }
                else if (Utility.IsInteger(propertyName))
                {
                    return Utility.DecimalType;
                }
                else if (Utility.IsDateTime(propertyName))
                {
                    return Utility.DateTimeType;
                }
            }
            return null;
        }

        public static DataSet JsonToDataSet(string strJson)
        {
            DataSet ds = new DataSet();
            // The JSON must be an object whose property names become table names and whose values
            // deserialize to DataTables.
            var idtDicList = JsonConvert.DeserializeObject<Dictionary<string, DataTable>>(strJson);
            foreach (KeyValuePair<string, DataTable> idtDic in idtDicList)
            {
                DataTable dt_json = idtDic.Value;
                dt_json.TableName = idtDic.Key;
                ds.Tables.Add(dt_json);
            }
            return ds;
        }

        /// <summary>
        /// 拼接日期
        /// </summary>
        /// <param name="day"></param>
        /// <param name="hours"></param>
        /// <param name="minutes"></param>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static DateTime JointDateTime(string day, string hours, string minutes, string seconds)
        {
            // Starts at today's midnight and adds the parts in turn: ("1","2","30","0") gives
            // tomorrow at 02:30:00. Non-numeric input makes Parse throw.
            DateTime datetime = DateTime.Today;
            // Rebuilding from Ticks gives a DateTime of Unspecified kind instead of the Local kind
            // of DateTime.Today.
            datetime = new DateTime(datetime.Ticks);
            datetime = datetime.AddDays(int.Parse(day));
            datetime = datetime.AddHours(double.Parse(hours));
            datetime = datetime.AddMinutes(double.Parse(minutes));
            datetime = datetime.AddSeconds(double.Parse(seconds));
            return datetime;
        }

        /// <summary>
        /// 列表字符串连接
        /// </summary>
        /// <param name="s"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static string Flatted(IEnumerable<string> s, string separator)
        {            
            // Null elements become empty strings between separators.
            return string.Join(separator, s);
        }

        /// <summary>
        /// 获得设备类型图标样式 
        /// div所占宽度固定25px 
        /// height: 20px;
        /// div位于label左侧需要加style="margin-left: 25px;"
        /// </summary>
        /// <param name="deviceType"></param>
        /// <returns></returns>
        public static string GetDeviceTypeStyle(string deviceType)
        {
            string tempStyle = "DeviceType-default";
            if (!String.IsNullOrEmpty(deviceType))
            {
                // Only the exact strings "10", "20" … "200" pick a specific class, so "30" gives
                // "DeviceType-30", while "05" or "010" fall back to the default.
                for (int i = 10; i < 210; i += 10)
                {
                    if (i.ToString().Equals(deviceType))
                    {
                        tempStyle = "DeviceType-" + i.ToString();
                        break;
                    }
                }
            }
            return "<div style=\"margin-left: 25px;\" class=\"" + tempStyle + "\"></div>";
        }

        public static string GetDeviceLabelStyle(string content, string color)
        {
            if (String.IsNullOrEmpty(content))
            {
                return String.Empty;
            }
            // The content and the colour go into the markup as given, without encoding.
            return "<span style=\"padding: 5px;margin-right:5px;color:#ffffff;background-color:" + color + "\">" + content + "</span>";
        }
    }
}
