/*
 * Model helpers: clearing the record-info fields of an entity by reflection, and checking that a
 * queried entity exists, throwing a localized BusinessException when it is null.
 */
using System;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Model扩展
    /// </summary>
    public static class ModelExtensions
    {
        /// <summary>
        /// 将model的记录信息置为null
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public static void ResetRecordInfo<T>(this T obj) where T : class
        {
            string[] resetFields = ModelRecordInfo.RecordFields;
            // Properties come from the static type T, so when T is a base type, record fields
            // declared only on a derived type are not cleared.
            foreach (var item in typeof(T).GetProperties().Where(n => resetFields.Contains(n.Name)))
            {
                if (item.PropertyType.IsValueType)
                {
                    // Value types get their default from Activator.CreateInstance, such as 0 for
                    // int; for a Nullable type this yields null.
                    item.SetValue(obj, Activator.CreateInstance(item.PropertyType));
                }
                else
                {
                    item.SetValue(obj, null);
                }
            }
        }

        /// <summary>
        /// 检查查询出的实体数据是否存在
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="msg"></param>
        /// <exception cref="BusinessException"></exception>
        public static T CheckExists<T>(this T obj, Tips tipsEnum = Tips.无, string msg = "")
        {
            // Returns the object when it exists. A null object always throws.
            if (obj == null)
            {
                // An explicit message takes precedence over the tips enum.
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    throw new BusinessException(C.R(msg));
                }
                string tips = tipsEnum.GetDescription();
                if (!string.IsNullOrWhiteSpace(tips))
                {
                    tips = C.R(tips);
                }
                // When the tips description is empty, the message starts with the comma before the
                // localized no-data text.
                throw new BusinessException($"{tips},{C.R("NO_DATA")}");
            }
            return obj;
        }
    }
}
