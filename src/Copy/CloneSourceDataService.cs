/*
 * Copies one record and its detail rows from a source ID to a new ID, following the copy settings
 * of a module. Callers construct the service, call Init with the source ID, target ID and module,
 * optionally call SetExtendConversionField, then call Excute. Excute checks the IDs and gathers
 * extra conversion values. It loads the module config and reads both IDs from a repository for the
 * configured table type. It stops if the source is missing or the target already exists. It then
 * inserts a converted copy of the primary row and, for each configured sub type, converted copies
 * of every detail row that points at the source, committing once at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.QConfigration;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Copy.CopyConfig;
using SCM.WMS7.Service.Copy.CopyConfig.CommonConfig;
using SCM.WMS7.Service.Copy.DataConversion;
using SCM.WMS7.Service.Copy.ExtendConversionField;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Transactions;

namespace SCM.WMS7.Service.Copy
{
    /// <summary>
    /// 克隆来源数据
    /// </summary>
    public partial class CloneSourceDataService
    {

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private string copyID;
        private string moduleID;
        protected IWmsWorkContext unity;
        protected ICopyConfig config;
        protected string fromID;
        public Dictionary<string, object> extendConversionVal;
        public CloneSourceDataService(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unitOfWork = unitOfWork;
            this.unity = unity;
        }

        /// <summary>
        /// Must run before Excute; CheckRequire throws a BusinessException if any of the three
        /// values is null or empty.
        /// </summary>
        public  void Init(string fromID, string copyID, string moduleID)
        {
            this.fromID = fromID;
            this.copyID = copyID;
            this.moduleID = moduleID;

        }

        /// <summary>
        /// A non-null dictionary set here before Excute takes the place of the module's own
        /// processor values.
        /// </summary>
        public void SetExtendConversionField(Dictionary<string, object> extendConversionVal) {
            this.extendConversionVal = extendConversionVal;
        }

        /// <summary>
        /// Ids are checked first so no processor or config is looked up with an empty value; the
        /// config must load before CreateRepo because it supplies TableType.
        /// </summary>
        public void Excute() {
            CheckRequire();
            // The module's own extra fields (its IExtendConversionFieldProcessor), unless the caller set them.
            if (extendConversionVal == null)
            {
                // A module with no processor gives null here, and a null result from
                // GetProcessData also falls back to an empty dictionary on the next lines.
                var processor = unity.Resolve<IExtendConversionFieldFactory>().GetInstance(moduleID);
                processor?.Init(fromID, copyID);
                extendConversionVal = processor?.GetProcessData() ?? new Dictionary<string, object>();
            }
            InitConfig();
            CheckConfigExist();
            IDynamicRepository crudRepository = CreateRepo(config.TableType);
            // Source and target are read from the same table, so the target ID is checked only
            // against rows of the primary type.
            var fromData=crudRepository.GetByID( fromID);
            var copyperData=crudRepository.GetByID(copyID);
            CheckExist(fromData, fromID);
            CheckAlreadyExist(copyperData, copyID);
            // The primary copy gets the extra values plus the primary field set to copyID.
            var primaryVal= BuildData(fromData, config.TableType, config.PrimaryDataSetting);
            // Commit runs only once, after the primary insert and every detail insert have been
            // issued.
            unitOfWork.Insert(primaryVal);
            // Each entry pairs a detail table type (Key) with its DataSetting (Value).
            foreach(var detailConfig in config.SubTypes)
            {
                IDynamicRepository subCrudRepository = CreateRepo(detailConfig.Key);
                var detailList=SearchFromDetailDatas(detailConfig.Value, subCrudRepository);
                foreach (var detail in detailList)
                {
                    var  detailData= BuildData(detail, detailConfig.Key, detailConfig.Value);
                    unitOfWork.Insert(detailData);
                }
            }
            unitOfWork.Commit();
        }

        private object BuildData(object detail,Type type,SCM.WMS7.DTO.Other.DataSetting dataSetting) {
            IDataConversion dataConversion = new DataConversionBase();
            var obj=Map(detail, type);
            var extendVal = new Dictionary<string, object>();
            // Re-points the copied detail at the new parent: with ReferenceField null and
            // PrimaryField "ORDER_ID", extendVal becomes {"ORDER_ID": copyID}.
            extendVal.Add(dataSetting.ReferenceField ?? config.PrimaryField, copyID);
            dataConversion.Convert(obj, dataSetting,  extendVal);
            return obj;
        }

        private object BuildData(object fromData, Type type, SCM.WMS7.DTO.Other.PrimaryDataSetting primaryDataSetting)
        {
            IDataConversion dataConversion = new DataConversionBase();
            var obj = Map(fromData, type);
            var extendVal = new Dictionary<string, object>();
            //复制前置数据
            foreach (var item in extendConversionVal)
            {
                extendVal.Add(item.Key, item.Value);
            }
            extendVal.Add(config.PrimaryField,copyID);
            dataConversion.Convert(obj, primaryDataSetting, extendVal);
            return obj;
        }

        /// <summary>
        /// Being virtual, it can be overridden; the default finds detail rows whose reference
        /// field, or the primary field when none is set, equals fromID.
        /// </summary>
        public virtual IList SearchFromDetailDatas(SCM.WMS7.DTO.Other.DataSetting value, IDynamicRepository crudRepository)
        {
            var list= crudRepository.Search(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
            {
                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                    {
                        Field=value.ReferenceField??config.PrimaryField,
                        Value=fromID
                    }
                }
            });
            return list;
        }

        /// <summary>
        /// Makes a fresh instance of the type, copies the values of data onto it, then clears its
        /// user info through ClearInDtoUserInfo.
        /// </summary>
        public object Map(object data, Type dataType)
        {
            object newObj = Activator.CreateInstance(dataType);
            DTO.AutoMapper.Extend(newObj, data, dataType, dataType);
            CommonMethod.ClearInDtoUserInfo(newObj, dataType);
            return newObj;
        }
        /// <summary>
        /// Loads the module's copy settings (copy_data_config).
        /// </summary>
        private void InitConfig()
        {
            // The config is rebuilt on every Excute, so a changed moduleID takes effect on the
            // next run.
            config = CreateCopyConfigFactory.CreateInstance(unity.Resolve<CrudRepositoryBase>());
            config.Init(moduleID);
        }

        /// <summary>
        /// A repository of the table type, chosen at run time.
        /// </summary>
        private IDynamicRepository CreateRepo(Type tableType)
        {
            // Closes DynamicRepository<> over the given type at run time, so one method serves the
            // primary table and every detail table.
            return (IDynamicRepository)unity.ServiceProvider.GetService(typeof(DynamicRepository<>).MakeGenericType(tableType));
        }

        private void CheckRequire()
        {
            if (string.IsNullOrEmpty(fromID))
            {
                throw new BusinessException(C.R("参数错误") + ":" + C.R("来源ID不能为空") + "！");

            }
            if (string.IsNullOrEmpty(copyID))
            {
                throw new BusinessException(C.R("参数错误") + ":" + C.R("目标ID不能为空") + "！");

            }
            if (string.IsNullOrEmpty(moduleID))
            {
                throw new BusinessException(C.R("参数错误") + ":" + C.R("模块不能为空") + "！");

            }

        }

        /// <summary>
        /// Used on the source row: a null read means the source ID cannot be copied.
        /// </summary>
        private void CheckExist(object data, string id)
        {
            if (data==null)
            {
                throw new BusinessException(id + ":" + C.R("数据不存在或已删除") + "！");
            }
        }

        /// <summary>
        /// A module whose Config is null has no copy settings, and Excute stops here before any
        /// read.
        /// </summary>
        private void CheckConfigExist()
        {
            if (config.Config == null)
            {
                throw new BusinessException(C.R("模块") + C.R(moduleID) + C.R("未配置")+"!");
            }
        }
        /// <summary>
        /// Used on the target row: any non-null read means copyID is taken, so nothing is inserted.
        /// </summary>
        private void CheckAlreadyExist(object data, string id)
        {
            if (data != null)
            {
                throw new BusinessException(id + C.R("数据已存在") + "！");

            }
        }
    }
}
