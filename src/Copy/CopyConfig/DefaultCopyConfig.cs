/*
 * Reads a module's copy settings: Init loads its copy_data_config row and parses the COPY_CONFIG
 * JSON into a PrimaryDataSetting. The properties expose the primary table name and key field, and
 * they map table names to model types in SCM.WMS7.Model.Models. SubTypes pairs each sub-table's
 * type with its DataSetting. Resolved types are cached per table name, so repeated lookups skip
 * reflection. Init must run first; no properties except Config and TableName check for missing
 * settings.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService.Copy;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Copy.CopyConfig
{
    /// <summary>
    /// 默认的 复制配置
    /// </summary>
    public class DefaultCopyConfig : ICopyConfig
    {
        CrudRepositoryBase repo;

        /// <summary>
        /// Null when no row matches the module id.
        /// </summary>
        copy_data_config config;
        /// <summary>
        /// Parsed from config.COPY_CONFIG only when a row was found.
        /// </summary>
        PrimaryDataSetting primaryDataSetting;
        /// <summary>
        /// Cache of table name to model type, keyed by the name exactly as given.
        /// </summary>
        Dictionary<string, Type> tableTypes;

        public DefaultCopyConfig(CrudRepositoryBase repo)
        {
            this.repo = repo;

            tableTypes = new Dictionary<string, Type>();
        }

        public void Init(string moduleID)
        {
            config = repo.GetByID<copy_data_config>(moduleID);
            if (config!=null)
            {
                primaryDataSetting = JsonConvert.DeserializeObject<PrimaryDataSetting>(config.COPY_CONFIG);
            }
        }

        public copy_data_config Config
        {
            get { return config; }
        }

        public string TableName
        {
            get
            {
                // Gives null when no settings were parsed.
                return primaryDataSetting?.TableName;
            }
        }

        public string PrimaryField
        {
            get
            {
                return primaryDataSetting.PrimaryField;
            }
        }

        public Type TableType
        {
            get
            {
                return GetType(TableName);
            }
        }

        public Dictionary<Type, DataSetting> SubTypes
        {
            get
            {
                // Builds a new dictionary on every read. Two sub-settings naming the same table,
                // even in different case such as "Order" and "order", resolve to one type, and
                // ToDictionary throws on the duplicate key.
                return primaryDataSetting
                    .DataSettings
                    .Select(s => new { Type=GetType(s.TableName), Setting=s})
                    .ToDictionary(t => t.Type, v => v.Setting);
            }
        }

        public PrimaryDataSetting PrimaryDataSetting
        {
            get
            {
                return primaryDataSetting;
            }
        }

        /// <summary>
        /// 获取类型，保存在字典中，以便反复使用
        /// </summary>
        Type GetType(string tableName)
        {
            if(!tableTypes.ContainsKey(tableName))
            {
                // The name is lowercased and looked up case-insensitively in the SCM.WMS7.Model
                // assembly without throwing; e.g. "Receipt" becomes
                // "SCM.WMS7.Model.Models.receipt,SCM.WMS7.Model".
                var tableType = Type.GetType("SCM.WMS7.Model.Models." + tableName.ToLower() + ",SCM.WMS7.Model", false, true);
                if (tableType == null)
                {
                    // An unknown table becomes a BusinessException rather than a null type.
                    throw new BusinessException(string.Format("命名空间[SCM.WMS7.Model.Models]没有类型[{0}]", tableName));
                }

                tableTypes.Add(tableName, tableType);
            }

            return tableTypes[tableName];
        }
    }
}
