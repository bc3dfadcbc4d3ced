/*
 * Fills default values into a target object from a list of DataDefaultConfigSetting rules.
 * InitRule and InitDataRegister must run before either SetDataDefault overload. The item overload
 * keeps only the settings whose constraint matches through IConstraintMatchData. For each
 * remaining setting it copies a value from the source table field, and when no copy happens it
 * falls back to CommonMethod's default-value handling. The module overload copies from every row
 * GetAllTableProcessData returns, with no constraint check.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class DataDefaultAbstractProcessor : IDataDefaultProcessor
    {
        private IWmsWorkContext Unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public DataDefaultAbstractProcessor(IWmsWorkContext unity)
        {
            this.Unity = unity;
            // The constraint matcher is resolved once from the context and shared by every call on
            // this instance.
            this.data = unity.Resolve<IConstraintMatchData>();
        }

        private List<DataDefaultConfigSetting> Settings;
        protected string table;
        protected ITableDataProvide dataRegister;
        protected IConstraintMatchData data;

        public void InitRule(List<DataDefaultConfigSetting> setting)
        {
            Settings = setting;
        }

        public void InitDataRegister(ITableDataProvide dataRegister)
        {
            this.dataRegister = dataRegister;
        }

        public void SetDataDefault<T>(T item)
        {
            // Settings is overwritten with the filtered list, so any later call starts from the
            // settings that passed this time and can only narrow them further.
            Settings = Settings.Where(w => data.IsMatch(w.CONSTRAINTS_ID, dataRegister)).ToList();
            foreach (DataDefaultConfigSetting s in Settings)
            {
                // A setting whose source value was copied skips the default-value step. Every
                // other setting falls through to DefaultValueSetting.
                if (DefaultDataSetting<T>(item, s))
                {
                    continue;
                }
                DefaultValueSetting<T>(item, s);
            }
        }

        /// <summary>
        /// Returns false, leaving the item unchanged, when the source object, the source property,
        /// the source value or the target property is missing. It also returns false when the
        /// target already holds a value and IS_MUST_EVALUATION is not "Y". For example, a target
        /// holding "A" with source "B" and flag "N" is kept as "A".
        /// </summary>
        private bool DefaultDataSetting<T>(T item, DataDefaultConfigSetting setting)
        {
            Type targetType = item.GetType();

            object data = dataRegister.GetData(setting.FROM_TABLE, setting.FROM_FIELD);
            if (data == null)
            {
                return false;
            }
            // GetProperty with no binding flags matches public instance properties by exact,
            // case-sensitive name.
            var fromValue = data.GetType().GetProperty(setting.FROM_FIELD)?.GetValue(data);
            if (fromValue == null)
            {
                return false;
            }


            PropertyInfo targetProp = targetType.GetProperty(setting.FIELD);
            if (targetProp == null)
            {
                return false;
            }
            object val = targetProp.GetValue(item);

            // 值不为空
            if (CommonMethod.CheckFieldValIsNotNull(targetProp, val) && setting.IS_MUST_EVALUATION != "Y")
            {
                return false;
            }

            // A Nullable target converts to its underlying type. Convert.ChangeType throws for a
            // value that cannot convert, for example "abc" into an int.
            targetProp.SetValue(item, Convert.ChangeType(fromValue, Nullable.GetUnderlyingType(targetProp.PropertyType) ?? targetProp.PropertyType));
            return true;
        }

        private void DefaultValueSetting<T>(T item, DataDefaultConfigSetting setting)
        {
            // Passes a one-item list, so CommonMethod applies only this setting.
            CommonMethod.SetDataDefault(item, new List<DataDefaultConfigSetting> { setting });
        }

        public void SetDataDefault<T>(string module, object[] paramkey, T item)
        {
            List<object> tableData = dataRegister.GetAllTableProcessData(module, paramkey);

            var targetType = item.GetType();

            // With no process data there is nothing to copy from, so the item is returned
            // untouched.
            if (tableData.IsEmpty())
            {
                return;
            }


            // For each setting the rows are scanned in order, and the first row with a non-null
            // FROM_FIELD value decides. For example, with rows [null, "X"] the target gets "X".
            // After the first set attempt, whether it succeeds or fails, the scan stops. This path
            // neither checks IS_MUST_EVALUATION nor skips targets that already hold a value.
            foreach (DataDefaultConfigSetting settingItem in Settings)
            {
                foreach (object o in tableData)
                {
                    var fieldValue = o.GetType().GetProperty(settingItem.FROM_FIELD)?.GetValue(o);
                    if (fieldValue != null)
                    {
                        PropertyInfo prop = targetType.GetProperty(settingItem.FIELD);
                        if (prop != null)
                        {
                            try
                            {
                                // If conversion fails the raw value is kept, and SetValue may then
                                // throw, which the next block logs.
                                fieldValue = Convert.ChangeType(fieldValue, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                            }
                            catch { }

                            try
                            {
                                prop.SetValue(item, fieldValue);
                                break;
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogError($"SetDataDefault异常,字段:{prop.Name},目标值:{fieldValue}", ex);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
