/*
 * Converts an object under either a primary or a child data setting, given field values by name.
 * Both overloads return void, so any result has to land in the passed objects.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.DataConversion
{
    public interface IDataConversion
    {
        void Convert(object data, PrimaryDataSetting primaryDataSetting, Dictionary<string,object> fieldVals);
        void Convert(object data, DataSetting dataSetting, Dictionary<string,object> fieldVals);
    }
}
