/*
 * Loads container capacity settings (weight, volume and SKU-count limits) for a wave pick task,
 * either from the task's customer or from its pick route. Each provider shares a base class that
 * holds the repository and an optional container type. When SetContainerType has been called with
 * a non-empty value before GetSettings, the query is narrowed to that container code; otherwise
 * every matching row is returned. The base class also offers helpers that scale a limit by a
 * percentage coefficient and reject coefficients outside 0 to 99.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingDataProvide
{
    /// <summary>
    ///容器设置类 
    /// </summary>
    public abstract class ContainerSettingDataProvideBase : IContainerSettingDataProvide
    {
        /// <summary>
        /// Set only through SetContainerType; an empty or null value means the query is not
        /// filtered by container type.
        /// </summary>
        private string containerType;
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        public abstract List<ContainerSetting> GetSettings(WavePickTaskReturn task);

        public ContainerSettingDataProvideBase(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void SetContainerType(string containerType)
        {
            this.containerType = containerType;
        }

        /// <summary>
        /// 计算限额, [限额*系数]
        /// </summary>
        /// <param name="coefficient">0 ~ 99</param>
        protected decimal CalcLimit(decimal limitQty, decimal coefficient)
        {
            //系数为0, 表示全量
            if (coefficient <= 0)
            {
                return limitQty;
            }
            else
            {
                return limitQty * coefficient / 100;
            }
        }

        /// <summary>
        /// 检查系数应为 0~99
        /// </summary>
        protected void CheckCoefficientRange(decimal coefficient, string provideName, string id, string coefficientField)
        {
            // Throws when the coefficient is below 0 or above 99; 0 is accepted, and CalcLimit
            // treats it as the full limit.
            if (coefficient < 0 || coefficient > 99)
            {
                throw new BusinessException(string.Format(C.R("[{0}][{1}]{2}范围必须在1~99内"), provideName, id, coefficientField));
            }
        }

        /// <summary>
        /// 构造容器搜索条件
        /// </summary>
        protected QueryModel BuildTypeCondition(string containerTypeField)
        {
            var queryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            // With no container type set, the model has no items, so no type condition is applied.
            if (!string.IsNullOrEmpty(containerType))
            {
                queryModel.Items.Add(new ConditionItem() { Field = containerTypeField, Value = containerType });
            }
            return queryModel;
        }
    }

    /// <summary>
    /// 容器设置工厂
    /// </summary>
    public class ContainerSettingDataProvideFactory : IContainerSettingDataProvideFactory
    {
        Quantum.Framework.IWmsWorkContext iocContainer;
        ITaskContainerRuleRelatedData ruleRelatedData;

        /// <summary>
        /// Keeps the work context and the rule data passed in, for use by this factory.
        /// </summary>
        public ContainerSettingDataProvideFactory(Quantum.Framework.IWmsWorkContext iocContainer, ITaskContainerRuleRelatedData ruleRelatedData)
        {
            this.iocContainer = iocContainer;
            this.ruleRelatedData = ruleRelatedData;
        }
    }

    /// <summary>
    /// 客户
    /// </summary>
    public class CustomerContainerSettingDataProvide : ContainerSettingDataProvideBase
    {
        public CustomerContainerSettingDataProvide(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo) : base(repo)
        {
        }

        public override List<ContainerSetting> GetSettings(WavePickTaskReturn task)
        {
            // Takes only rows for the task's customer, applies the optional type condition, and
            // sorts by container code before mapping.
            return repo.GetQueryableByQuery<Model.Models.customer_container>(n => n.CUSTOMER_ID == task.CUSTOMER_ID, false)
                .Where(BuildTypeCondition("CONTAINER_SYS_CODE"), "")
                .OrderBy(n => n.CONTAINER_SYS_CODE)
                .ToList()
                .Select(n =>
                {
                    return new ContainerSetting()
                    {
                        TYPE = n.CONTAINER_SYS_CODE,
                        WEIGHT_LIMIT = n.WEIGHT_LIMIT,
                        VOLUME_LIMIT = n.VOLUME_LIMIT,
                        SKU_COUNT_LIMIT = n.SKU_COUNT_LIMIT.GetValueOrDefault(),
                        CUSTOMER_ID = n.CUSTOMER_ID
                    };
                })
                .ToList();
        }
    }

    /// <summary>
    /// 拣货路线容器设置
    /// </summary>
    public class LocGroupContainerSettingDataProvide : ContainerSettingDataProvideBase
    {
        public LocGroupContainerSettingDataProvide(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo) : base(repo)
        {
        }

        public override List<ContainerSetting> GetSettings(WavePickTaskReturn task)
        {
            // Pick route rows are matched on the task's LOC_GROUP value, then filtered and sorted
            // by container code.
            return repo.GetQueryableByQuery<location_pick_route_container>(n => n.PICK_ROUTE_ID == task.LOC_GROUP , false)
                .Where(BuildTypeCondition("CONTAINER_SYS_CODE"), "")
                .OrderBy(n => n.CONTAINER_SYS_CODE)
                .ToList()
                .Select(n =>
                {
                    return new ContainerSetting()
                    {
                        TYPE = n.CONTAINER_SYS_CODE,
                        WEIGHT_LIMIT = n.WEIGHT_LIMIT,
                        VOLUME_LIMIT = n.VOLUME_LIMIT,
                        SKU_COUNT_LIMIT = n.SKU_COUNT_LIMIT.GetValueOrDefault(),
                        IsMainContaner = n.IS_MAIN == "Y",
                    };
                })
                .ToList();
        }
    }
}
