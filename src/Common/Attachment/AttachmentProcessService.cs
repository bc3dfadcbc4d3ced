/*
 * Builds attachment records for a business module and fills their field defaults. Init must run
 * first, because FillDefaultValue and the private helpers all read the stored ModuleInfo.
 * GenerateAttachMentInfo works only from the ModuleInfo passed to it. FillDefaultValue runs two
 * passes. First, an optional module converter may rewrite the GUID, the table data provider is
 * primed with the record and registered with the default processor, and each property is copied
 * from the module row keyed by the GUID. Second, the default rows of the module's active WMS
 * attachment setting are fetched from the configuration client and applied as rules.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.Infrastructure.Exceptions;
using SCM.WMS7.DTO.Api.Attachment;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Attachment.Convert;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Attachment
{
    public class AttachmentProcessService : IAttachmentProcessService
    {
        /// <summary>
        /// Set only by Init. FillDefaultValue and the setting query read its Module, Id and Module
        /// again, so Init must be called before FillDefaultValue.
        /// </summary>
        private ModuleInfo moduleInfo;
        private readonly TableDataFactory tableDataProvideFactory;
        private readonly IDataDefaultProcessor defaultData;
        private readonly IWmsWorkContext unity;
        private readonly AttachmentModuleDataConvertFactory moduleDataConvertFactory;

        public AttachmentProcessService(IWmsWorkContext unity,
            TableDataFactory tableDataProvide,
            IDataDefaultProcessor defaultData,
            AttachmentModuleDataConvertFactory moduleDataConvertFactory)
        {
            this.unity = unity;
            this.tableDataProvideFactory = tableDataProvide;
            this.defaultData = defaultData;
            this.moduleDataConvertFactory = moduleDataConvertFactory;
        }

        public void Init(ModuleInfo moduleInfo)
        {
            this.moduleInfo = moduleInfo;
        }

        /// <summary>
        /// Errors inside either default pass are logged and swallowed, so the record comes back
        /// with whatever defaults were applied before the failure. The setting lookups between the
        /// passes are outside both try blocks.
        /// </summary>
        public AttachmentInfoEditDTO FillDefaultValue(AttachmentInfoEditDTO attachmentInfo)
        {
            try
            {
                var tableProvide = tableDataProvideFactory.Create(moduleInfo.Module);
                // The converter runs before the provider sees the record, so it can swap the
                // incoming GUID for another key. A module with no matching converter class yields
                // null, and the call is skipped.
                moduleDataConvertFactory.Create(moduleInfo.Module)?.Convert(attachmentInfo);
                tableProvide.InitDefaultData(attachmentInfo);
                // Marks the GUID property as the primary field, so the provider knows which value
                // is the row key.
                tableProvide.InitPropertyInfo(BuildPropertyInfo());
                defaultData.InitDataRegister(tableProvide);
                // With no GUID, the module's Id becomes the lookup key. For example, GUID null and
                // moduleInfo.Id "SO1" gives key "SO1" for the first pass.
                if (string.IsNullOrEmpty(attachmentInfo.GUID))
                {
                    attachmentInfo.GUID = moduleInfo.Id;
                }
                SetDefaultData(attachmentInfo);
            }
            catch (Exception ex)
            {
                LogEx.LogError($"AttachmentProcessService-SetDefaultData", ex);
            }

            // With no active setting, or a setting with no default rows, the record is returned
            // with the working GUID cleared, as on the normal path.
            var setting = GetAttachmentSetting();
            if (setting == null)
            {
                attachmentInfo.GUID = null;
                return attachmentInfo;
            }
            var settingDefaults = GetAttachmentSettingDefaults(setting.GUID);
            if (!settingDefaults.Any())
            {
                attachmentInfo.GUID = null;
                return attachmentInfo;
            }

            try
            {

                // Each setting default row becomes one rule. It sets a fixed value or a source
                // table and field, the target table and field, and the must-evaluate flag.
                defaultData.InitRule(settingDefaults.Select(s => new DataDefaultConfigSetting()
                {
                    DEFAULT_VALUE = s.FIXED_DEFAULT_VALUE,
                    FIELD = s.FIELD,
                    FROM_FIELD = s.FROM_FIELD,
                    FROM_TABLE = s.FROM_TABLE_NAME,
                    TABLE = s.TABLE_NAME,
                    IS_MUST_EVALUATION = s.IS_MUST_EVALUATION
                }).ToList());
                // Unlike SetDefaultData, this overload gets no module or key, so the rules act on
                // the record through the provider registered earlier.
                defaultData.SetDataDefault(attachmentInfo);
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("数据默认错误:", ex);
            }
            // The GUID was only a lookup key for the defaults, so it is cleared on this path as on
            // the early returns.
            attachmentInfo.GUID = null;
            return attachmentInfo;
        }

        /// <summary>
        /// Makes one rule per basic property of the DTO, with the field and its source field under
        /// the same name. Each property is then taken from the same-named column of the module row
        /// whose key is the record's GUID.
        /// </summary>
        private void SetDefaultData(AttachmentInfoEditDTO attachmentInfo)
        {
            var properties = CommonMethod.GetBasicProperties<AttachmentInfoEditDTO>();

            defaultData.InitRule(properties.Select(s => new DataDefaultConfigSetting()
            {
                FIELD = s.Name,
                FROM_FIELD = s.Name,
            }).ToList());
            defaultData.SetDataDefault(moduleInfo.Module, new object[] { attachmentInfo.GUID }, attachmentInfo);
        }

        /// <summary>
        /// 整体默认数据设定 中间表中取出默认数据PARENT_GUID为附件性质模块中GUID  其中PARENT_TABLE为实际查询控制表
        /// </summary>
        private AttachmentSettingEditDTO GetAttachmentSetting()
        {
            // Page size 1, because only the first matching setting is used. The three equality
            // conditions require source system "WMS", the current module and IS_ACTIVE "Y".
            var query = new SearchParameters();
            query.PageInfo.PageSize = 1;
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(AttachmentSettingEditDTO.FROM_SYS),
                Method = QueryMethod.Equal,
                Value = "WMS"
            });
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(AttachmentSettingEditDTO.MODULE),
                Method = QueryMethod.Equal,
                Value = moduleInfo.Module
            });
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(AttachmentSettingEditDTO.IS_ACTIVE),
                Method = QueryMethod.Equal,
                Value = "Y"
            });
            var result = SCMConfigrationClinet.GetInstance().GetAttachmentSettings(query);
            // A null result from the client is treated the same as no matching setting.
            if (result == null)
            {
                return null;
            }
            return result.FirstOrDefault();
        }

        private List<AttachmentSettingDefaultQueryDTO> GetAttachmentSettingDefaults(string guId)
        {
            // No page size is set, so every default row whose PARENT_GUID equals the setting's
            // GUID is requested.
            var query = new SearchParameters();
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(AttachmentSettingDefaultQueryDTO.PARENT_GUID),
                Method = QueryMethod.Equal,
                Value = guId
            });
            return SCMConfigrationClinet.GetInstance().GetAttachmentSettingDefaults(query);
        }

        /// <summary>
        /// 构建属性的特定信息
        /// </summary>
        /// <returns></returns>
        private Dictionary<TableProperty, PropertyInfo> BuildPropertyInfo()
        {
            // Only the primary field is mapped. It is the GUID property, read through the
            // reflection cache.
            var type = typeof(AttachmentInfoEditDTO);
            return new Dictionary<TableProperty, PropertyInfo>()
            {
                { TableProperty.PrimaryField,ReflectionTool.GetPropertyInfoFromCache(type,nameof(AttachmentInfoEditDTO.GUID))},
            };
        }

        /// <summary>
        /// Uses the argument, not the ModuleInfo stored by Init. FROM_SYS is fixed to "WMS", the
        /// same value GetAttachmentSetting filters on. BUS_ORDER_ID takes the module Id,
        /// RELATED_GUID takes the module GUID, and WH_ID comes from the work context. The record's
        /// own GUID is left unset.
        /// </summary>
        public AttachmentInfoEditDTO GenerateAttachMentInfo(ModuleInfo moduleInfo)
        {
            return new AttachmentInfoEditDTO()
            {
                FROM_SYS = "WMS",
                EXTERNAL_ORDER_ID = moduleInfo.ExternalId,
                VENDOR_ID = moduleInfo.VendorId,
                CARRIER_ID = moduleInfo.CarrierId,
                CUSTOMER_ID = moduleInfo.CustomerId,
                EXTERNAL_LOT = moduleInfo.ExternalLot,
                MODULE_NAME = moduleInfo.Module,
                BUS_ORDER_ID = moduleInfo.Id,
                RELATED_ORDER_ID = moduleInfo.RelatedId,
                OWNER_ID = moduleInfo.OwnerId,
                RELATED_GUID = moduleInfo.GUID,
                SKU_ID = moduleInfo.SkuId,
                RELATED_KEY = moduleInfo.RelatedKey,
                RELATED_TYPE = moduleInfo.Relatedtype,
                WH_ID = CommonMethod.GetWhGid(unity)
            };
        }
    }
}
