using Autofac;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Exceptions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Config.Lifecycle;
using SCM.WMS7.DTO.Event;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public class LifecycleService : BaseService, ILifecycleService
    {
        /// <summary>
        /// 数据库原子操作
        /// </summary>
        private BaseDataServiceEx BaseDataEx;

        /// <summary>
        /// 增删改
        /// </summary>
        private CrudRepositoryBase Crud;

        /// <summary>
        /// 事务
        /// </summary>
        private UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>
        /// 上下文
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>
        /// 构造function
        /// </summary>
        /// <param name="baseDataEx"></param>
        /// <param name="crud"></param>
        /// <param name="unitofWork"></param>
        /// <param name="unity"></param>
        public LifecycleService(BaseDataServiceEx baseDataEx, 
                                CrudRepositoryBase crud, 
                                UnitOfWork<scmwmsContext> unitofWork,
                                 Quantum.Framework.IWmsWorkContext unity)
        {
            this.BaseDataEx = baseDataEx;
            this.Crud = crud;
            this.unitofWork = unitofWork;
            this.unity = unity;
        }

        /// <summary>
        /// 判断事件是否为自动生产事件类型。
        /// </summary>
        /// <param name="eventType"></param>
        /// <returns></returns>
        public bool IsDocIndexTask(int eventType) => eventType == (int)ProcIdType.AutomationProcedure || eventType == (int)ProcIdType.SqlStoreProcedure;

        public void AutoFillModelData<T>(T malModel)
        {
            CommonMethod.AutoFillModelData(malModel, unity, true, true);
            base.AutoFillModelData(malModel);
        }

        #region 生命周期标题

        /// <summary>
        /// 保存生命周期标题
        /// </summary>
        /// <param name="lifecycle_MasterModel"></param>
        /// <returns></returns>
        public void SaveLifeCycleMaster(LifecycleMasterEditDTO lifecycle_MasterModel)
        {
            Lifecycle master = null;
            if (!string.IsNullOrEmpty(lifecycle_MasterModel.UUID))
            {
                master = Crud.GetByID<Lifecycle>(lifecycle_MasterModel.UUID);
            }
            // A new master gets its own UUID when the caller gives none, and is inserted; a known one is updated.
            var isNew = master == null;
            if (isNew)
            {
                master = new Lifecycle();
            }
            WmsAutoMapper.Mapper.Map(lifecycle_MasterModel, master);
            if (string.IsNullOrEmpty(master.UUID))
            {
                master.UUID = CommonMethod.GenerateGUID();
            }
            if (lifecycle_MasterModel.ENTITY_TYPE == ((int)LifecycleEntityType.PersonOneToOne).ToString())
            {
                master.NUMBER_OF_REPETITIONS = null;
            }
            CommonMethod.AutoFillModelData(master, unity, true, true);
            if (isNew)
            {
                Crud.Insert(master);
            }
            else
            {
                Crud.Update(master);
            }
            unitofWork.Commit();
        }

        /// <summary>
        /// 新建生命周期校验
        /// </summary>
        /// <param name="lifecycle_MasterModel"></param>
        /// <returns></returns>
        public bool CreateValidateLifeCycla(LifecycleMasterEditDTO lifecycle_MasterModel)
        {
            CacheMethod.ClearCache<Lifecycle>();
            return Crud.GetByWhere<Lifecycle>(n => n.PROCESS_ID == lifecycle_MasterModel.PROCESS_ID).Count() == 0;
        }

        /// <summary>
        /// 保存前校验
        /// </summary>
        /// <param name="lifecycle_MasterModel"></param>
        /// <returns></returns>
        public bool SaveValidate(LifecycleMasterEditDTO lifecycle_MasterModel)
        {
            var mal = Crud.GetByWhere<Lifecycle>(n => n.PROCESS_ID == lifecycle_MasterModel.PROCESS_ID).FirstOrDefault();
            return mal == null || mal.UUID == lifecycle_MasterModel.UUID;
        }
#if CANNOT_COMPILE // nothing calls it; GenParameterConditionList and SearchParameters.OrderInfo are written nowhere
        /// <summary>
        /// 生命周期全面分析查询语句生成函数.
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="process_id"></param>
        /// <returns></returns>
        public List<LifeCycleDTO> GetNewLifeCycleList(SearchParameters seachParameters, string process_id)
        {
            var paramConditions = GenParameterConditionList(() =>
            {
                var list = seachParameters.QueryModel?.Items?.CreateModelItems<LifeCycleDTO>(unity) ?? new List<ConditionItem>();
                if (!string.IsNullOrEmpty(process_id))
                {
                    list.Add(new ConditionItem() { Field = LifeCycleDTO.PROCESS_ID, Method = QueryMethod.Equal, Value = process_id, Unity = unity });
                }

                return list;
            });

            List<LifeCycleDTO> items =
                BaseDataEx.GetQueryModeList<Lifecycle, LifeCycleDTO>(seachParameters.PageInfo, seachParameters.OrderInfo, paramConditions());
            
            return items;
        }
#endif

        /// <summary>
        /// 获取生命周期标题
        /// </summary>
        /// <param name="conditionItems"></param>
        /// <returns></returns>
        public LifecycleMasterEditDTO GetLifecycleMasterEdit(List<ConditionItem> conditionItems)
        {
            return BaseDataEx.GetEditModel<Lifecycle, LifecycleMasterEditDTO>(conditionItems);
        }
        #endregion

        #region 生命周期明细
        /// <summary>
        /// 保存生命周期明细
        /// </summary>
        /// <param name="lifecycle_DetailModel"></param>
        /// <returns></returns>
        public void SaveLifeCycleDetail(LifecycleDetailEditDTO lifecycle_DetailModel)
        {
            Lifecycle_Detail detail = null;
            if (!string.IsNullOrEmpty(lifecycle_DetailModel.UUID))
            {
                detail = Crud.GetByID<Lifecycle_Detail>(lifecycle_DetailModel.UUID);
            }
            var isNew = detail == null;
            if (isNew)
            {
                detail = new Lifecycle_Detail();
            }
            WmsAutoMapper.Mapper.Map(lifecycle_DetailModel, detail);
            if (string.IsNullOrEmpty(detail.UUID))
            {
                detail.UUID = CommonMethod.GenerateGUID();
            }
            CommonMethod.AutoFillModelData(detail, unity, true, true);
            if (isNew)
            {
                Crud.Insert(detail);
            }
            else
            {
                Crud.Update(detail);
            }
            unitofWork.Commit();
        }

        /// <summary>
        /// 新建生命周期明细检验
        /// </summary>
        /// <param name="lifecycle_DetailModel"></param>
        /// <returns></returns>
        public bool CreateValidateLifeCyclaDetail(LifecycleDetailEditDTO lifecycle_DetailModel)
        {
            CacheMethod.ClearCache<Lifecycle_Detail>();
            return Crud.GetByWhere<Lifecycle_Detail>(n => n.PROCESS_ID == lifecycle_DetailModel.PROCESS_ID && n.CHG_TYPE == lifecycle_DetailModel.CHG_TYPE && n.STATUS == lifecycle_DetailModel.STATUS).ToList().Count() > 0;
        }

        /// <summary>
        /// 保存生命周期明细检验
        /// </summary>
        /// <param name="lifecycle_DetailModel"></param>
        /// <returns></returns>
        public bool SaveLifeCyclaDetailValidate(LifecycleDetailEditDTO lifecycle_DetailModel)
        {
            var detail = Crud.Get<Lifecycle_Detail>(n => n.PROCESS_ID == lifecycle_DetailModel.PROCESS_ID && n.CHG_TYPE == lifecycle_DetailModel.CHG_TYPE && n.STATUS == lifecycle_DetailModel.STATUS);
            return detail == null || detail.UUID == lifecycle_DetailModel.UUID;
        }

#if CANNOT_COMPILE // nothing calls it; GenParameterConditionList and SearchParameters.OrderInfo are written nowhere
        /// <summary>
        /// 生命周期明细全面分析查询语句生成函数.
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="process_id"></param>
        /// <returns></returns>
        public List<Lifecycle_DetailDTO> GetNewLifeCycleDetailList(SearchParameters seachParameters, string process_id)
        {
            var paramConditions = GenParameterConditionList(() =>
            {
                var list = seachParameters.QueryModel?.Items?.CreateModelItems<Lifecycle_DetailDTO>(unity) ?? new List<ConditionItem>();
                if (!string.IsNullOrEmpty(process_id))
                {
                    list.Add(new ConditionItem() { Field = LifeCycleDTO.PROCESS_ID, Method = QueryMethod.Equal, Value = process_id, Unity = unity });
                }

                return list;
            });

            List<Lifecycle_DetailDTO> items =
                BaseDataEx.GetQueryModeList<Lifecycle_Detail, Lifecycle_DetailDTO>(seachParameters.PageInfo, seachParameters.OrderInfo, paramConditions());
            return items;
        }
#endif

        /// <summary>
        /// 获取生命周期明细
        /// </summary>
        /// <param name="conditionItems"></param>
        /// <returns></returns>
        public LifecycleDetailEditDTO GetLifecycleDetailEdit(List<ConditionItem> conditionItems)
        {
            return BaseDataEx.GetEditModel<Lifecycle_Detail, LifecycleDetailEditDTO>(conditionItems);
        }
        #endregion
    }
}
