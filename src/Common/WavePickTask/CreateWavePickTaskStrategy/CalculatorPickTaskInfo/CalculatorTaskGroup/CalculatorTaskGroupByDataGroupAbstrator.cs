/*
 * Runs the base packing once per data group. The lines claimed by IsCurrentGroup are split by the
 * subclass's GroupData, and each group in turn gets: its key published through DateGroupKey, the
 * ChangeGroup hook, pick-walk sorting and packing. CalculatorTask builds a new container manager
 * for each group, so no container spans two groups, while all groups' containers collect in
 * ContainerArrangesList.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup
{
    /// <summary>
    /// 按数据分组抽象器:明细n组数据，数据之间毫无联系，循环分配n次即可
    /// 在循环调用时，会调用【ChangeGroup】方法，并通过关联属性【DateGroupKey】传入分组数据，
    /// 因而子类才可以自主实现在分组切分时，需要执行的逻辑，或者不实现ChangeGroup方法
    /// </summary>
    public abstract class CalculatorTaskGroupByDataGroupAbstrator : CalculatorTaskGroupAbstrator
    {
        /// <summary>
        /// 数据分组
        /// </summary>
        private List<KeyValuePair<object, List<WavePickTaskInfo>>> dataGroups;

        /// <summary>
        /// 分组的标识
        /// </summary>
        private object dateGroupKey;

        /// <summary>
        /// 分组数据
        /// </summary>
        protected abstract List<KeyValuePair<object, List<WavePickTaskInfo>>> GroupData(
            List<WavePickTaskInfo> processDetails);

        /// <summary>
        /// 获取数据分组的的标识，在【 GetGroupData】返回的元组中的【Key】值，子类可根据该标识，进行
        /// 自己的数据封装
        /// </summary>
        protected dynamic DateGroupKey => dateGroupKey;

        /// <summary>
        /// 设置当前处理组的货位信息
        /// </summary>
        private container containerData { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">unity对象</param>
        public CalculatorTaskGroupByDataGroupAbstrator(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 计算一批拣货任务（插件入口）
        /// </summary>
        public override void CalculatorOnePickTask(List<WavePickTaskInfo> details)
        {
            // Same extraction as the base class; lines of other groups stay in the caller's list.
            List<WavePickTaskInfo> processDetails = this.GetProcessDetails(details);
            if (processDetails.Count > 0)
            {
                // The grouped lists are held in a field for the rest of the run.
                this.dataGroups = GroupData(processDetails);

                //循环调用每一个分组，进行分组逻辑计算
                foreach (var data in this.dataGroups)
                {
                    // The key is set before ChangeGroup so that the hook, and any subclass code
                    // running during this group, sees the group being started.
                    this.dateGroupKey = data.Key;
                    this.ChangeGroup();
                    // GetPkLogicalDetails throws for a null or empty list, so GroupData must not
                    // return empty groups.
                    List<WavePickTaskInfo> orderDetails = GetPkLogicalDetails(data.Value);

                    //说明，数据可能由于传入的业务编号不存在时，返回的明细为空，则不需要再计算
                    if (processDetails.Count > 0)
                    {
                        // Each group starts its own container manager inside CalculatorTask, so
                        // the containers of two groups are never shared.
                        CalculatorTask(orderDetails);
                    }
                }
            }
        }

        /// <summary>
        /// 切换分组，切换分组相关的处理逻辑可在此方法中，子类根部需要，可以实现该方法
        /// </summary>
        protected virtual void ChangeGroup()
        {

        }
    }
}
