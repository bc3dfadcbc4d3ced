/*
 * Uploads a batch of form files to FTP and records one attachment row per file against a business
 * record. Init must run first: it stores the files and module, builds a dated FTP folder and
 * starts a base record keyed by the module's GUID or Id. Execute then works through fixed steps.
 * It validates the active upload setting and every file name, and fills the base record from the
 * module, the business data and the configured defaults. It checks authorization against that
 * record, then uploads each file and clones the base record for it. Last, it sends all the records
 * to the configuration client in one call.
 */
using Microsoft.AspNetCore.Http;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Attachment;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Core;

namespace SCM.Configration.Service.Common.Attachment
{
    public partial class UploadProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public UploadProcessor(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }
        private ModuleInfo moduleInfo;

        /// <summary>
        /// Per-upload state; Init replaces all of it except the cached setting, and starts a new
        /// empty record list.
        /// </summary>
        private IEnumerable<IFormFile> files;
        private string ftpPath;
        private AttachmentInfoEditDTO baseAttachmentInfo;
        private List<AttachmentInfoEditDTO> attachmentInfos;
        private UDFSettingDTO uDFSettingDTO;
        private AttachmentSettingEditDTO attachmentSetting;

        /// <summary>
        /// Loads the active setting on first read; a null result is not kept, so each read queries
        /// again while no setting exists.
        /// </summary>
        private AttachmentSettingEditDTO AttachmentSetting
        {
            get {
                if (attachmentSetting == null) attachmentSetting = GetAttachmentSetting();
                return attachmentSetting;
            }
        }

        public void Init(IEnumerable<IFormFile> files, ModuleInfo moduleInfo, UDFSettingDTO uDFSettingDTO = null)
        {
            this.files = files;
            this.moduleInfo = moduleInfo;

            // Builds a folder of the form "SCM_TMS/<TTID>/<yyyyMMdd>/", and the trailing slash
            // lets FILE_PATH be this folder joined directly to the remote name.
            this.ftpPath = string.Format("{0}/{1}/{2:yyyyMMdd}/", "SCM_TMS", UserContext.GetLoginUser().TTID, DateTime.Now);

            // Falls back to moduleInfo.Id when the module GUID is null or empty; SetDefaultData
            // uses this GUID as the key to find the business record.
            baseAttachmentInfo = new AttachmentInfoEditDTO() {
                GUID = string.IsNullOrEmpty(moduleInfo.GUID) ? moduleInfo.Id : moduleInfo.GUID
            };

            attachmentInfos = new List<AttachmentInfoEditDTO>();

            this.uDFSettingDTO = uDFSettingDTO;
        }

        public void Execute()
        {
            // Validate runs first so a missing setting or a bad file name throws before anything
            // reaches FTP. The base record is complete before CheckAuthorized, which receives it.
            // Records are built during Upload, so they exist before CreateAttachmentInfo sends
            // them.
            Validate();

            FillBaseData();

            FillDefaultValue();

            CheckAuthorized();

            Upload();

            CreateAttachmentInfo();
        }

        /// <summary>
        /// Tells the table provider that the GUID property holds the primary key of an attachment
        /// record.
        /// </summary>
        private Dictionary<TableProperty, System.Reflection.PropertyInfo> BuildPropertyInfo()
        {
            System.Type editType = typeof(AttachmentInfoEditDTO);

            return new Dictionary<TableProperty, System.Reflection.PropertyInfo>()
            {
                { TableProperty.PrimaryField, editType.GetPropertyInfoFromCache("GUID") }
            };
        }

        private void FillBaseData()
        {
            // The copy from the business record runs first, so the fixed values set below
            // overwrite any same-named fields it brought in.
            SetDefaultData();
            baseAttachmentInfo.FROM_SYS = "WMS";
            baseAttachmentInfo.MODULE_NAME = moduleInfo.Module;
            // AttachmentSetting is non-null here because Validate has already thrown when no
            // active setting exists.
            baseAttachmentInfo.STATUS = AttachmentSetting.DEFAULT_STATUS;
            baseAttachmentInfo.BUS_ORDER_ID = moduleInfo.Id;
            baseAttachmentInfo.EXTERNAL_ORDER_ID = moduleInfo.ExternalId;
            baseAttachmentInfo.RELATED_ORDER_ID = moduleInfo.RelatedId;
            baseAttachmentInfo.RELATED_GUID = moduleInfo.GUID;
            baseAttachmentInfo.WH_ID = CommonMethod.GetWhGid(unity);
            // Without an attach type from the module, ATTACHMENT_TYPE keeps whatever
            // SetDefaultData copied.
            if (!string.IsNullOrEmpty(moduleInfo.AttachType))
            {
                baseAttachmentInfo.ATTACHMENT_TYPE = moduleInfo.AttachType;
            }
        }

        private IDataDefaultProcessor defaultData;
        /// <summary>
        /// Resolved once and shared by SetDefaultData and FillDefaultValue, so both steps work on
        /// the same processor.
        /// </summary>
        private IDataDefaultProcessor DefaultData => defaultData ??= unity.Resolve<IDataDefaultProcessor>();

        /// <summary>
        /// Same-named copy for every basic property from the business record of the module, keyed
        /// by the base record's GUID.
        /// </summary>
        private void SetDefaultData()
        {
            // The module's table provider is given the base record and its key property, then
            // registered with the processor before any rule is applied.
            var tableProvide = unity.Resolve<TableDataFactory>().Create(moduleInfo.Module);
            tableProvide.InitDefaultData(baseAttachmentInfo);
            tableProvide.InitPropertyInfo(BuildPropertyInfo());
            DefaultData.InitDataRegister(tableProvide);
            // One rule per basic property of the record, each copying the business field of the
            // same name.
            DefaultData.InitRule(CommonMethod.GetBasicProperties<AttachmentInfoEditDTO>().Select(s => new DataDefaultConfigSetting()
            {
                FIELD = s.Name,
                FROM_FIELD = s.Name,
            }).ToList());
            // The base record's GUID is the only key value used to look up the business row.
            DefaultData.SetDataDefault(moduleInfo.Module, new object[] { baseAttachmentInfo.GUID }, baseAttachmentInfo);
        }

        /// <summary>
        /// The module's configured defaults: a fixed value, or a copy from another table and field.
        /// </summary>
        private void FillDefaultValue()
        {
            var settingDefaults = GetAttachmentSettingDefaults();
            // With no configured defaults the base record stays as FillBaseData left it.
            if (settingDefaults == null || !settingDefaults.Any())
            {
                return;
            }
            DefaultData.InitRule(settingDefaults.Select(s => new DataDefaultConfigSetting()
            {
                DEFAULT_VALUE = s.FIXED_DEFAULT_VALUE,
                FIELD = s.FIELD,
                FROM_FIELD = s.FROM_FIELD,
                FROM_TABLE = s.FROM_TABLE_NAME,
                TABLE = s.TABLE_NAME,
                IS_MUST_EVALUATION = s.IS_MUST_EVALUATION
            }).ToList());
            DefaultData.SetDataDefault(baseAttachmentInfo);
        }

        private void Upload()
        {
            // A single FTP connection serves every file and is disposed after the loop, also when
            // an upload throws.
            using (var ftp = new Quantum.FrameWorkCore.FileEx.QuantumFile.QuantumFtp(SCMConfigrationClinet.GetInstance().GetFtpInfo()))
            {
                foreach (var file in files)
                {
                    // The stored name is a new GUID plus the file's extension, so two uploads with
                    // the same name don't overwrite each other; the original name is kept in
                    // ATTACHMENT_NAME.
                    var remoteName = CommonMethod.GenerateGUID() + OperImage.GetFileExt(file.FileName);
                    ftp.UpLoad(file.OpenReadStream(), remoteName, ftpPath, true);
                    attachmentInfos.Add(GenerateAttacmentInfo(file, remoteName));
                }
            }
        }

        private void CheckAuthorized()
        {
            SCMConfigrationClinet.GetInstance().CheckAuthorized(AttachmentOperation.On.OrdinalCode(), baseAttachmentInfo);
        }

        private AttachmentInfoEditDTO GenerateAttacmentInfo(IFormFile file, string remoteName)
        {
            // Maps a new copy of the base record, so the per-file fields set next don't carry over
            // to the next file's record.
            var result = SCM.WMS7.Service.WmsAutoMapper.Mapper.Map<AttachmentInfoEditDTO>(baseAttachmentInfo);
            result.ATTACHMENT_NAME = file.FileName;
            result.ATTACHMENT_FORMAT = OperImage.GetFileExt(file.FileName);
            result.FILE_PATH = ftpPath + remoteName;
            SetUdf(result);
            return result;
        }

        private void SetUdf(AttachmentInfoEditDTO editDTO)
        {
            // UDF values are applied only when Init was given a UDF setting.
            if (uDFSettingDTO == null) return;
            WMS7.DTO.AutoMapper.Extend(editDTO, uDFSettingDTO, "AT_");
        }

        private void CreateAttachmentInfo()
        {
            // Every record is sent in one call, only after all files have been uploaded.
            SCMConfigrationClinet.GetInstance().CreateAttachmentInfos(attachmentInfos);
        }

        private AttachmentSettingEditDTO GetAttachmentSetting()
        {
            // Page size 1 with FROM_SYS "WMS", the module and IS_ACTIVE "Y"; the first match is
            // returned, or null when none or no list comes back.
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = 1;
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "FROM_SYS", Method = QueryMethod.Equal, Value = "WMS" });
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "MODULE", Method = QueryMethod.Equal, Value = moduleInfo.Module });
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });

            List<AttachmentSettingEditDTO> settings = SCMConfigrationClinet.GetInstance().GetAttachmentSettings(searchParameters);

            if (settings == null) return null;
            return settings.FirstOrDefault();
        }

        private List<AttachmentSettingDefaultQueryDTO> GetAttachmentSettingDefaults()
        {
            // Defaults are filtered by system and module only, with no active flag and no page
            // size.
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "FROM_SYS", Method = QueryMethod.Equal, Value = "WMS" });
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "MODULE", Method = QueryMethod.Equal, Value = moduleInfo.Module });

            return SCMConfigrationClinet.GetInstance().GetAttachmentSettingDefaults(searchParameters);
        }

        #region check
        private void Validate()
        {
            // The setting is checked once, then each file name in turn; the first failure throws
            // and ends Execute before any upload.
            CheckUploadSettingExist();
            foreach (var file in files)
            {
                CheckFileNameLength(file.FileName);
                CheckFileNameAvailable(file.FileName);
            }
        }

        private void CheckUploadSettingExist()
        {
            if (AttachmentSetting == null)
            {
                throw new Exception(C.R("上传设置不存在"));
            }
        }

        private void CheckFileNameLength(string fileName)
        {
            // Names of up to 200 characters pass; 201 or more throw.
            if (fileName.Length > 200)
            {
                throw new Exception(C.R("文件上传失败文件名长度不能超过200个字符"));
            }
        }

        private void CheckFileNameAvailable(string fileName)
        {
            // A name with '#' or '&' anywhere in it is rejected.
            if (fileName.Contains("#") || fileName.Contains("&"))
                throw new Exception(C.R("上传文件失败") + "," + C.R("文件名包含非法字符"));
        }
        #endregion
    }
}
