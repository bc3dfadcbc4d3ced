/*
 * Declares conversion of an object using field values. One overload takes primary data settings
 * and the other takes sub-data settings.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.DataConversion
{
    public interface IDataConversion
    {
        void Convert(object data, PrimaryDataSetting primaryDataSetting, Dictionary<string, object> fieldVals);

        void Convert(object data, DataSetting dataSetting, Dictionary<string, object> fieldVals);
    }
}
