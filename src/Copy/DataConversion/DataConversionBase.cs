/*
 * Applies field values to a copied record through a chain of conversions run in order. The base
 * instance is first in the chain, and its DoConvert sets each named property by reflection.
 * Convert then appends a subclass step when the setting asks for it:
 * IgnoreSysCreatedDataConversion for a primary setting with IgnoreSysCreated, and
 * GUIDDataConversion for a data setting with HasGUID. Because those steps run after the base step,
 * their values overwrite any IS_SYS_CREATED or GUID given in fieldVals.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.DataConversion
{
    /// <summary>
    /// 每个字段，依次执行
    /// 数据库存在的字段，修改值
    /// </summary>
    public class DataConversionBase:IDataConversion
    {
        /// <summary>
        /// Steps run in insertion order by both Convert overloads.
        /// </summary>
        List<DataConversionBase> conversion;

        /// <summary>
        /// Puts the instance itself first, so its DoConvert applies fieldVals before any added
        /// step.
        /// </summary>
        public DataConversionBase()
        {
            conversion = new List<DataConversionBase>();

            //自己
            AddDataConversion(this);
        }

        public void AddDataConversion(DataConversionBase next)
        {
            conversion.Add(next);
        }

        /// <summary>
        /// 转换数据，转换过程，每个转换各自按规则进行转换
        /// </summary>
        public void Convert(object data, PrimaryDataSetting primaryDataSetting, Dictionary<string, object> fieldVals)
        {
            if (primaryDataSetting.IgnoreSysCreated)
            {
                AddDataConversion(new IgnoreSysCreatedDataConversion());
            }

            foreach (var conver in conversion)
            {
                conver.DoConvert(data, fieldVals);
            }
        }

        public void Convert(object data, DataSetting dataSetting, Dictionary<string, object> fieldVals)
        {
            if (dataSetting.HasGUID)
            {
                AddDataConversion(new GUIDDataConversion());
            }

            foreach (var conver in conversion)
            {
                conver.DoConvert(data, fieldVals);
            }
        }

        public virtual void DoConvert(object data, Dictionary<string, object> fieldVals)
        {
            var tableType = data.GetType();
            foreach (var val in fieldVals)
            {
                // Each key must name a public property of the record: an unknown key gives a null
                // PropertyInfo and throws, and a value of the wrong type makes SetValue throw.
                tableType.GetProperty(val.Key).SetValue(data, val.Value);
            }
        }
    }
}
