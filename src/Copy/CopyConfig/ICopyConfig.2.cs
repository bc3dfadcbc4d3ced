/*
 * Declares copy configuration for one module. Init takes a module id, and the properties expose
 * the table name and type, the primary settings and field, the config, and settings keyed by
 * sub-type.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.CopyConfig
{
    public interface ICopyConfig
    {
        void Init(string moduleID);

        string TableName { get; }

        PrimaryDataSetting PrimaryDataSetting { get; }

        copy_data_config Config { get; }

        Type TableType { get; }

        Dictionary<Type, DataSetting> SubTypes { get; }

        string PrimaryField { get; }
    }
}
