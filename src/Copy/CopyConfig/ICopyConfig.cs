/*
 * Exposes copy configuration for one module once Init has received its id. It gives the table name
 * and Type, the primary field and primary setting, and the copy_data_config row. It also gives a
 * DataSetting for each child Type. Because SubTypes is keyed by Type, each child type has exactly
 * one setting.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.CopyConfig
{
    public interface ICopyConfig
    {
        void Init(String moduleID);
        /// <summary>
        /// 表名
        /// </summary>
        string TableName { get; }
        /// <summary>
        /// 主表设置
        /// </summary>
        PrimaryDataSetting PrimaryDataSetting { get; }
        /// <summary>
        /// 配置表
        /// </summary>
        copy_data_config Config { get; }
        /// <summary>
        /// 表类型
        /// </summary>
        Type TableType { get; }
        /// <summary>
        /// 子表
        /// </summary>
        Dictionary<Type, DataSetting> SubTypes { get; }

        string PrimaryField { get; }
    }
}
