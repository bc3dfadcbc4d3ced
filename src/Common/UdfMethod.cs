/*
 * Loads and saves user-defined field (UDF) values for entities through the configuration service
 * client. A destination model takes part only when it has a ListUdfRecords property and a user is
 * logged in. Field definitions (set lines) are looked up by the model's short assembly type name.
 * Stored values are found through a record ID built by concatenating primary key values. Each
 * stored record holds a JSON dictionary of field name to value, which SetUdfRecordValue expands
 * into UdfRecord objects and SaveUdfData writes back from them.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Udf;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.Configration.DTO.Udf;
using SCM.Contract.ConvertValue.Configration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    public class UdfMethod
    {
        /// <summary>
        /// 获取Udf属性
        /// </summary>
        public void GetUdfData<TSource, TDestination>(TSource srcModel, TDestination destModel, scmwmsContext dataContext, bool isDisplayName = true) where TSource : class
        {
            // Without the ListUdfRecords property on the destination type, the method does
            // nothing.
            var udfProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TDestination), nameof(UdfRecordSet.ListUdfRecords));
            if (udfProperty != null && UserContext.IsLogin())
            {
                //DFModel程序集简称 
                var ormModelType = Quantum.FrameWorkCore.WebUI.Base.GetOraModelAssemblyByShort(typeof(TDestination));
                var primaryKeyString = GetPrimaryKeyString<TSource, TDestination>(srcModel, dataContext);
                // A page size of 9999 on page 1 is meant to fetch all matching rows in one call.
                var searchParam = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters
                {
                    PageInfo = new PageInfo
                    {
                        PageSize = 9999,
                        CurrentPage = 1
                    }
                };

                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(UdfRecordSetLine.TypeName), Method = QueryMethod.Equal, Value = ormModelType });
                var udfSetLines = SCMConfigrationClinet.GetInstance().SearchUdfRecordSetLine(ref searchParam);
                if (udfSetLines != null && udfSetLines.Count > 0)
                {
                    // The RecordID condition is added to the same parameters that already carry
                    // the TypeName condition, so the record search filters on both.
                    searchParam.QueryModel.Items.Add(new ConditionItem { Field = "RecordID", Method = QueryMethod.Equal, Value = primaryKeyString });
                    var records = SCMConfigrationClinet.GetInstance().SearchUdfRecord(ref searchParam);
                    // Only the first record is used. When no record exists, SetUdfRecordValue
                    // returns early and leaves the destination's list untouched.
                    SetUdfRecordValue<TSource, TDestination>(srcModel, destModel, dataContext, udfSetLines, records.FirstOrDefault(), udfProperty, isDisplayName);
                }
            }
        }

        /// <summary>
        /// Source and destination items are paired by index. The loops run to destList.Count, so
        /// srcList needs at least that many items.
        /// </summary>
        public void GetUdfData<TSource, TDestination>(List<TSource> srcList, List<TDestination> destList, scmwmsContext dataContext) where TSource : class
        {
            var udfProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TDestination), nameof(UdfRecordSet.ListUdfRecords));
            if (udfProperty != null && UserContext.IsLogin())
            {
                //DFModel程序集简称 
                var ormModelType = Quantum.FrameWorkCore.WebUI.Base.GetOraModelAssemblyByShort(typeof(TDestination));
                var searchParam = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters
                {
                    PageInfo = new PageInfo
                    {
                        PageSize = 9999,
                        CurrentPage = 1
                    }
                };

                searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(UdfRecordSetLine.TypeName), Method = QueryMethod.Equal, Value = ormModelType });
                var udfSetLines = SCMConfigrationClinet.GetInstance().SearchUdfRecordSetLine(ref searchParam);
                if (udfSetLines != null && udfSetLines.Count > 0)
                {
                    // Each item contributes two candidate record IDs: its entity key read through
                    // the data context, and its key built from [PrimaryKey] properties on the
                    // destination. Collecting both lets a single Contains query fetch the records
                    // for the whole list.
                    List<String> primaryKeys = new List<string>();
                    for (int i = 0; i < destList.Count; i++)
                    {
                        string primaryKeyString = GetPrimaryKeyString<TSource, TDestination>(srcList[i], dataContext);
                        primaryKeys.Add(primaryKeyString);
                        string primaryKeyString1 = GetPrimaryKeyString<TDestination>(destList[i]);
                        primaryKeys.Add(primaryKeyString1);
                    }
                    // Fresh parameters are built so that the earlier set-line query's condition
                    // list is not reused.
                    searchParam = new SearchParameters
                    {
                        PageInfo = new PageInfo
                        {
                            PageSize = 9999,
                            CurrentPage = 1
                        }
                    };

                    searchParam.QueryModel.Items.Add(new ConditionItem { Field = nameof(UdfRecordSetLine.TypeName), Method = QueryMethod.Equal, Value = ormModelType });
                    searchParam.QueryModel.Items.Add(new ConditionItem { Field = "RecordID", Method = QueryMethod.Contains, Value = primaryKeys.ToArray() });
                    var records = SCMConfigrationClinet.GetInstance().SearchUdfRecord(ref searchParam);
                    for (int j = 0; j < destList.Count; j++)
                    {
                        var primaryKeyString = GetPrimaryKeyString<TSource, TDestination>(srcList[j], dataContext);
                        var primaryKeyString1 = GetPrimaryKeyString<TDestination>(destList[j]);
                        // A record is matched to an item when its RecordID equals either of that
                        // item's two keys. The list overload always asks for display names.
                        SetUdfRecordValue<TSource, TDestination>(srcList[j], destList[j], dataContext, udfSetLines, records.FirstOrDefault(x => x.RecordID == primaryKeyString || x.RecordID == primaryKeyString1), udfProperty, true);
                    }
                }
            }
        }

        public void SaveUdfData<TSource, TDestination>(TSource srcModel, TDestination destModel, scmwmsContext dataContext) where TSource : class
        {
            // Saving happens only under the same two conditions that reading requires.
            if (ReflectionTool.GetPropertyInfoFromCache(typeof(TDestination), nameof(UdfRecordSet.ListUdfRecords)) != null && UserContext.IsLogin())
            {
                var primaryKeyString = GetPrimaryKeyString<TSource, TDestination>(srcModel, dataContext);
                var udfRecords = ReflectionTool.GetPropertyValue(nameof(UdfRecordSet.ListUdfRecords), destModel) as List<UdfRecord>;
                var ttid = UserContext.GetLoginUser().TTID;
                // An empty or missing list saves nothing, so whatever is already stored for the
                // record stays as it is.
                if (udfRecords != null && udfRecords.Any())
                {
                    string ormModelType = Quantum.FrameWorkCore.WebUI.Base.GetOraModelAssemblyByShort(typeof(TDestination));
                    // Fields with empty values are left out of the saved JSON. Two records with
                    // the same SetLine.Name would make ToDictionary throw.
                    var udfData = udfRecords.Where(x => !string.IsNullOrEmpty(x.RecordValue)).ToDictionary(udfRecord => udfRecord.SetLine.Name, udfRecord => udfRecord.RecordValue);
                    // The record is stored under the concatenated entity key, the model's type
                    // name and the user's tenant.
                    SCMConfigrationClinet.GetInstance().SaveUdfRecord(new UdfRecordQueryDTO
                    {
                        RecordID = primaryKeyString,
                        TypeName = ormModelType,
                        TTID = ttid,
                        RecordValue = JsonEx.JsonConvert.JsonSerializer(udfData, false)
                    });
                }



            }
        }

        #region 辅助方法
        private static string GetPrimaryKeyString<TSource, TDestination>(TSource srcModel, scmwmsContext dataContext) where TSource : class
        {
            // Key values are joined with no separator. For example, the keys "A1" and 23 give
            // "A123". TDestination is not used in this overload.
            return EntityKeyHelper.Instance.GetKeys(srcModel, dataContext).Aggregate("", (current, o) => current + o.ToString());
        }

        private static string GetPrimaryKeyString<TDestination>(TDestination destModel)
        {
            // Only properties carrying PrimaryKeyAttribute contribute to the key.
            List<PropertyInfo> keyList = typeof(TDestination).GetProperties().Where(a =>
                ReflectionTool.GetCustomAttributeEx<PrimaryKeyAttribute>(a) != null).ToList();


            string key = string.Empty;
            foreach (var info in keyList)
            {
                // A null key value adds nothing to the string.
                key += info.GetValue(destModel)?.ToString();
            }
            return key;
        }
        private static void SetUdfRecordValue<TSource, TDestination>(TSource srcModel, TDestination destModel, scmwmsContext dataContext, List<UdfRecordSetLineQueryDTO> listSetLine, UdfRecordQueryDTO udfRecordEntity, PropertyInfo udfProperty, bool isDisplayName = true) where TSource : class
        {
            List<UdfRecord> udfRecords = new List<UdfRecord>();
            // With no stored record, the destination's UDF list is not replaced at all.
            if (udfRecordEntity == null) return;

            // RecordValue is expected to be the JSON object written by SaveUdfData.
            var recordDic = udfRecordEntity.RecordValue.DeserializeObject<Dictionary<string, string>>();
            foreach (var setLine in listSetLine)
            {
                try
                {
                    var primaryKeyString = GetPrimaryKeyString<TSource, TDestination>(srcModel, dataContext);
                    Dictionary<string, string> sysCodeList = new Dictionary<string, string>();
                    // For system-code fields, a code-to-name dictionary is loaded from the field's
                    // DropDownListSource.
                    if (setLine.DataType == (decimal)DataTypes.SysCode)
                    {
                        sysCodeList = ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>()
                            .GetConvertDictionary(setLine.DropDownListSource);
                    }
                    // Set lines with no entry in the stored JSON produce no UdfRecord.
                    if (recordDic.Keys.Contains(setLine.Name))
                    {
                        UdfRecord udfRecord = new UdfRecord
                        {
                            RecordID = primaryKeyString,
                            RecordValue = "",
                            SetLine = WmsAutoMapper.Mapper.Map<UdfRecordSetLineQueryDTO, UdfRecordSetLine>(setLine),
                        };

                        if (!String.IsNullOrEmpty(recordDic[setLine.Name]))
                        {
                            if (isDisplayName && sysCodeList.Any() && sysCodeList.Keys.Contains(recordDic[setLine.Name]))
                            {
                                // The name replaces the code in recordDic as well, so it is a
                                // display value and would not be a code if written back.
                                recordDic[setLine.Name] = sysCodeList[recordDic[setLine.Name]];
                            }
                            // An empty stored value keeps RecordValue as "", and the field still
                            // gets an entry in the list.
                            udfRecord.RecordValue = recordDic[setLine.Name];
                        }
                        udfRecords.Add(udfRecord);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one set line is logged at debug level and skipped, and the
                    // other fields are still filled.
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
                }
            }

            // The list replaces whatever the destination held before.
            udfProperty.SetValue(destModel, udfRecords);
        }
        #endregion
    }
}
