/*
 * Names a table and its primary field with a list of data settings; IgnoreSysCreated reads false
 * unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PrimaryDataSetting
    {
        public List<DataSetting> DataSettings { get; set; }
        public bool IgnoreSysCreated { get; set; }
        public string PrimaryField { get; set; }
        public string TableName { get; set; }
    }
}
