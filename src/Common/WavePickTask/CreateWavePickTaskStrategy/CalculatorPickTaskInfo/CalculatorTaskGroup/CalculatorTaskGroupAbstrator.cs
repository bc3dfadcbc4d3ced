/*
 * Packs the pick lines that a subclass claims into capacity-limited containers and gives each line
 * a task id and a sequence number. The subclass chooses the lines (IsCurrentGroup), the capacity
 * of one unit (GetCapacityInfo) and the container total (TotalVolume). CalculatorOnePickTask takes
 * those lines out of the caller's list and sorts them into pick-walk order. CalculatorTask then
 * feeds them one by one to a fresh OneContainerArrangeManager. When only part of a line fits, the
 * line is split and the remainder goes into the next container; split-off lines leave this class
 * only through NotifySplitDetails. The containers of each run are appended to
 * ContainerArrangesList, so they accumulate across calls on one instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup
{
    /// <summary>
    /// 拣货任务计算器(按组区分，将需要同一拣货任务号作为一组)
    /// </summary>
    public abstract partial class CalculatorTaskGroupAbstrator
    {
        #region 构造函数
        /// <summary>
        /// unity对象
        /// </summary>
        private readonly IWmsWorkContext unity;

        /// <summary>
        /// 货主数据
        /// </summary>
        private CacheOwnerInfo ownerData;

        /// <summary>
        /// 拣货货位缓存数据
        /// </summary>
        private CacheLocationData locData;

        /// <summary>
        /// 批次生成服务对象
        /// </summary>
        private CacheLotData lotData;

        /// <summary>
        /// 生成号服务
        /// </summary>
        private NextNumGenService genService;

        /// <summary>
        /// 获取Sku包装服务
        /// </summary>
        private ISkuPackService skuPackService;

        /// <summary>
        /// CRUD操作对象
        /// </summary>
        private CrudRepositoryBase crud;

        protected CalculatorTaskGroupAbstrator(IWmsWorkContext unity)
        {
            this.unity = unity;
            // Every dependency is resolved once, here, from the work context. skuPackService is
            // shared, and its Init call changes what CasePack and EAPack return afterwards.
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.lotData = unity.Resolve<CacheLotData>();
            this.genService = unity.Resolve<NextNumGenService>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.crud = unity.Resolve<CrudRepositoryBase>();
        }
        #endregion

        #region 成员变量
        /// <summary>
        /// 允许容器量为0创建任务，默认为false
        /// </summary>
        private bool isAllowCapacityZero;

        /// <summary>
        /// 容器列表
        /// </summary>
        // The container arrangements of every grouping run (ContainerArrangesList).
        private List<OneContainerArrange> containerArrangesList = new List<OneContainerArrange>();
        #endregion

        #region 属性
        /// <summary>
        /// 容器量的名称
        /// </summary>
        public abstract string PickTaskContainerName { get; }

        /// <summary>
        /// 分组类型
        /// </summary>
        public abstract string GroupType { get; }

        /// <summary>
        /// 容器的总量（如实际的箱容量，或者EA量）
        /// </summary>
        public abstract decimal TotalVolume { get; }

        /// <summary>
        /// 容器量，暂用于体积的输入
        /// </summary>
        public abstract decimal ContainerVolume { get; }

        /// <summary>
        /// 区域信息，在自动组盘时，如果当前明细未指定区域时，将会使用该参数作为区域
        /// </summary>
        public abstract area Area { get; }

        /// <summary>
        /// 客户
        /// </summary>
        public abstract string CustomerId { get; }

        /// <summary>
        /// 获取明细的量
        /// </summary>
        protected abstract decimal GetVolume(WavePickTaskInfo d);

        /// <summary>
        /// 获取明细的容量信息及对应的拣货量
        /// </summary>
        protected abstract Tuple<CapacityInfo, decimal> GetCapacityInfo(WavePickTaskInfo d);

        /// <summary>
        /// 明细是否属于当前组
        /// </summary>
        protected abstract bool IsCurrentGroup(WavePickTaskInfo detail);

        /// <summary>
        /// 货位相关数据
        /// </summary>
        protected LocationRelatedData LocData => locData;

        /// <summary>
        /// 容器集
        /// </summary>
        public List<OneContainerArrange> ContainerArrangesList => containerArrangesList;

        /// <summary>
        /// 货主数据对象
        /// </summary>
        protected CacheOwnerInfo OwnerData => ownerData;

        /// <summary>
        /// CRUD操作对象
        /// </summary>
        protected CrudRepositoryBase Crud => crud;

        /// <summary>
        /// 是否允许同一容量位量放入多个明细，如箱条码与（拆零的EA条码，库存不足的存在计算量多个放一个表中），默认为true
        /// 理论上允许放入多个明细的，一个行对应增加一个对应的条码，但是若单箱对应多个EA条码，则会让管理阶段很隐晦，因为是以框容对应条码
        /// 不直观。
        /// 因此为兼容定制需求，将该参数设为true处理，为取消设为false
        /// </summary>
        protected virtual bool AllowPutInSingle => true;

        /// <summary>
        /// 容器单量还是明细单量处理完后的回调
        /// </summary>
        public Action<WavePickTaskInfo, WavePickTaskInfo> NotifySplitDetails { get; set; }
        #endregion

        #region 业务方法

        #region 对外主方法
        /// <summary>
        /// 计算一批拣货任务（插件入口）
        /// </summary>
        public virtual void CalculatorOnePickTask(List<WavePickTaskInfo> details)
        {
            // This call removes the claimed lines from the caller's list, so the calculators run
            // afterwards see only the lines left over. Nothing is packed when no line matches.
            List<WavePickTaskInfo> processDetails = GetProcessDetails(details);
            if (processDetails.Count > 0)
            {
                List<WavePickTaskInfo> orderDetails = GetPkLogicalDetails(processDetails);
                this.CalculatorTask(orderDetails);
            }
        }

        /// <summary>
        /// 获取将要处理的明细，并清除旧的数据明细
        /// </summary>
        /// <param name="details">明细</param>
        /// <returns>获取当前可以计算的数据</returns>
        protected List<WavePickTaskInfo> GetProcessDetails(List<WavePickTaskInfo> details)
        {
            List<WavePickTaskInfo> result = new List<WavePickTaskInfo>();
            //倒序遍历目的是为了从集合中按索引移除元素
            for (int i = details.Count - 1; i >= 0; i--)
            {
                WavePickTaskInfo detail = details[i];
                if (this.IsCurrentGroup(detail))
                {
                    details.Remove(detail);
                    result.Add(detail);
                }
            }
            // Example: with details [A, B, C] where A and C match, the loop collects C and then A.
            // Reversing gives [A, C], and details is left holding [B].
            result.Reverse();//保存下按条件提取出来的顺序
            return result;
        }

        /// <summary>
        /// 一组的计算明细
        /// </summary>
        protected virtual void CalculatorTask(List<WavePickTaskInfo> details)
        {
            // Lines sent to a container of their own always get 1 from here. Packed lines are
            // numbered per task id with headIndex below.
            int seqNo = 1;
            // A new manager is made for each call, so a container never continues from an earlier
            // call. Init(decimal) fills only Volume, so volume is the only limit.
            // IsAutoTurnNewContainer stays false, which leaves opening the next container to the
            // private CalculatorTask.
            OneContainerArrangeManager containerManager = new OneContainerArrangeManager();
            containerManager.GenerateIdFunc = this.GenerateTaskId;
            containerManager.Init(this.TotalVolume);
            containerManager.ContainerName = PickTaskContainerName;
            containerManager.AllowPutInSingle = this.AllowPutInSingle;

            containerManager.SetArea(this.Area);
            containerManager.SetCustomerId(this.CustomerId);

            // The first container is opened before the loop, so the manager always has a current
            // container. It stays in the list even if no line is ever packed into it.
            containerManager.NewCapacity();
            string preTaskId = null;
            int headIndex = 0;
            foreach (WavePickTaskInfo detail in details)
            {
                //若单箱对应多个EA明细，则一个容器生成一个箱即可分配完数量，则分配一个容器对应一个明细
                //并且刚好是单箱，则作为一个容器管理
                if (this.IsOneItemOneContainer(detail))
                {
                    // This id comes straight from the generator and is not registered as a manager
                    // container, so it never appears in ContainerArrangesList.
                    detail.TaskId = containerManager.GenerateId();
                    detail.ContainerVolumn = this.ContainerVolume;
                    detail.SeqNo = seqNo;
                    //第一笔明细信息
                    if (!AllowPutInSingle)
                    {
                        continue;
                    }

                    //当一个拣货量需要分配多个箱显示时，将当前明细拆至一箱量分配，剩余重新分配容量
                    while (detail.TaskQty > 1M)
                    {
                        // Example: TaskQty 3 keeps id1, and the loop splits off two lines of 1
                        // with id2 and id3, leaving the original at 1. A TaskQty of 2.5 would
                        // leave the original at 0.5. The split lines are not added to details, so
                        // the caller sees them only through NotifySplitDetails.
                        WavePickTaskInfo newDetail = this.SplitDetail(detail, 1M);
                        newDetail.TaskId = containerManager.GenerateId();

                        newDetail.ContainerVolumn = this.ContainerVolume;
                        newDetail.SeqNo = seqNo;
                    }

                    continue;
                }

                // Packs as much of the line as fits, writes the id of the container that took it
                // into TaskId, and returns the quantity left over.
                decimal surplusQty = CalculatorTask(containerManager, detail);

                //每个明细对应的框容拣货号获取并赋值一次即可
                if (string.IsNullOrEmpty(preTaskId) || detail.TaskId != preTaskId)
                {
                    // headIndex numbers lines within one task id and restarts at 1 whenever the id
                    // differs from the previous line's. Example: A and B placed in T1 get 1 and 2,
                    // and the overflow of B placed in T2 gets 1. Only consecutive lines are
                    // compared, which matches the manager filling containers one after another.
                    preTaskId = detail.TaskId;
                    headIndex = 1;
                }
                detail.SeqNo = headIndex++;

                //计算本框容能装的数量，足额的分配则循环分配下个明细
                WavePickTaskInfo preDetail = detail;
                // The original line keeps the quantity that fitted, and the leftover is split into
                // a new line and packed again. This repeats until a container takes everything.
                // Each new line is split from the previous one, so the chain's quantities always
                // add up to the first line's TaskQty.
                while (surplusQty > 0)
                {
                    WavePickTaskInfo newDetail = SplitDetail(preDetail, surplusQty);
                    preDetail = newDetail;

                    surplusQty = CalculatorTask(containerManager, newDetail);

                    if (string.IsNullOrEmpty(preTaskId) || newDetail.TaskId != preTaskId)
                    {
                        preTaskId = newDetail.TaskId;
                        headIndex = 1;
                    }
                    newDetail.SeqNo = headIndex++;
                }
            }
            // Results from every call are added to one list.
            containerArrangesList.AddRange(containerManager.OneContainerArrangesList);
        }

        /// <summary>
        /// 是否一条值对应一个单独的容器
        /// </summary>
        protected virtual bool IsOneItemOneContainer(WavePickTaskInfo d)
        {
            // Subclasses can override this. By default a line gets its own container when its
            // volume is larger than the container total.
            return IsOverTotalVolume(d);
        }

        /// <summary>
        /// 优化如单箱对应多个EA明细的情况
        /// </summary>
        private bool IsOverTotalVolume(WavePickTaskInfo d)
        {
            return this.TotalVolume < this.GetVolume(d);
        }

        /// <summary>
        /// 计算单个拣货明细信息
        /// </summary>
        /// <returns>剩余的分配量</returns>
        private decimal CalculatorTask(OneContainerArrangeManager containerManage, WavePickTaskInfo d)
        {
            // Item1 is the capacity of a single unit and Item2 the number of units to place.
            var tuple = this.GetCapacityInfo(d);
            CheckCapacityInfo(d, tuple.Item1);

            decimal surplusQty = 0;//剩余的量
            string taskId = this.CalculatorTaskIdByCapacity(containerManage, tuple.Item1, tuple.Item2, out surplusQty);
            // A null id means nothing fitted into the current container, so that container is
            // marked full, a new one is opened and the same quantity is tried again. If the line
            // does not fit an empty container either, the manager throws a BusinessException
            // instead of returning null.
            if (string.IsNullOrEmpty(taskId))
            {
                containerManage.NewCapacity();
                taskId = this.CalculatorTaskIdByCapacity(containerManage, tuple.Item1, tuple.Item2, out surplusQty);
            }
            d.TaskId = taskId;
            d.ContainerVolumn = this.ContainerVolume;
            return surplusQty;
        }

        /// <summary>
        /// 结合AllowCapacityZero方法，验证容量信息
        /// </summary>
        /// <param name="d">明细信息</param>
        /// <param name="item">容量信息</param>
        private void CheckCapacityInfo(WavePickTaskInfo d, CapacityInfo item)
        {
            // Once AllowCapacityZero has been called, the check is skipped for every later line of
            // this instance. Null dimensions are never checked.
            if (isAllowCapacityZero)
            {
                return;
            }

            // A configured dimension at or below zero stops the whole calculation, with a message
            // naming the SKU, the pack and GroupType.
            if (item.Volume != null && item.Volume <= 0)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000050"), C.R("SKU_ID"), d.Inv.SKU_ID, C.R("PACK_ID"), d.Inv.PACK_ID, this.GroupType));
            }
            if (item.Weight != null && item.Weight <= 0)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000051"), C.R("SKU_ID"), d.Inv.SKU_ID, C.R("PACK_ID"), d.Inv.PACK_ID, this.GroupType));
            }
            if (item.Qty != null && item.Qty <= 0)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000052"), C.R("SKU_ID"), d.Inv.SKU_ID, C.R("PACK_ID"), d.Inv.PACK_ID, this.GroupType));
            }
        }

        /// <summary>
        /// 拆分一行明细
        /// </summary>
        /// <param name="d">需求拆分的行</param>
        /// <param name="suplureQty">拆分量</param>
        private WavePickTaskInfo SplitDetail(WavePickTaskInfo d, decimal suplureQty)
        {
            WavePickTaskInfo newDetail = new WavePickTaskInfo
            {
                //一定要赋同一个对象，后面在判断时用得着
                Mode = d.Mode,
                Inv = d.Inv,
                Loc = d.Loc,
                CustomerId = d.CustomerId,
                TaskQty = suplureQty,
                ToLoc = d.ToLoc,
                SkuRep = d.SkuRep,
                WholeCaseFlag = d.WholeCaseFlag,
                PackQty = d.PackQty,
                PackId = d.PackId,
                IsEA = d.IsEA
            };
            // The original line gives up the split quantity, so the two lines together keep the
            // original TaskQty. The new line shares Inv, Loc and the other references with the
            // original and has no TaskId or SeqNo yet; the caller assigns them.
            d.TaskQty -= newDetail.TaskQty;
            if (NotifySplitDetails != null)
            {
                // The subscriber receives the line that was split (now reduced) and the new line.
                // Without a subscriber, nothing outside this class keeps the new line.
                NotifySplitDetails.Invoke(d, newDetail);
            }
            return newDetail;
        }

        /// <summary>
        /// 根据容量信息来计算拣货任务号(一箱箱数为null则表示无限制箱数，blnLimitBoxCount是对应的Box转型)
        /// </summary>
        /// <param name="containerManage">容器管理对象</param>
        /// <param name="signle">单次计算容量</param>
        /// <param name="qty">当前容量信息对应的拣货量</param>
        /// <param name="suplureQty">返回拆分量</param>
        /// <returns>拣货任务号</returns>
        private string CalculatorTaskIdByCapacity(OneContainerArrangeManager containerManage, CapacityInfo signle,
            decimal qty, out decimal suplureQty)
        {
            suplureQty = 0;
            //超出容量，添加失败
            if (containerManage.AddCapacity(signle, qty))
            {
                // AddCapacity returns true when nothing was added.
                return null;
            }

            //部分成功
            if (!containerManage.IsAllAddCapacity)
            {
                // Example: a container with total volume 10 and 4 used, unit volume 2, qty 5.
                // Three units fit, so AddCapacityQty is 3; the leftover returned is 2, and this
                // container's id is still returned.
                suplureQty = qty - containerManage.AddCapacityQty;
            }
            return containerManage.GetId();
        }
        #endregion

        #region 业务方法子集
        /// <summary>
        /// 获取拣货的逻辑顺序明细
        /// </summary>
        /// <param name="details">需要排序的明细</param>
        /// <returns>拣货的逻辑顺序明细</returns>
        protected List<WavePickTaskInfo> GetPkLogicalDetails(List<WavePickTaskInfo> details)
        {
            if (details == null || details.Count == 0)
            {
                throw new ArgumentNullException(nameof(details), C.R("ShippingWaveStockupModeStrategy_Store_000011"));
            }
            // OrderBy and ThenBy are stable, so lines at the same location keep their extraction
            // order. Every line must have Loc set, or this throws.
            return details.OrderBy(n => n.Loc.LOC_GROUP).ThenBy(n => n.Loc.PK_LOGICAL_LOC).ThenBy(n => n.Loc.LOC).ToList();
        }

        /// <summary>
        /// 获取包装数量明细
        /// </summary>
        protected pack_detail GetCasePackDetail(string packId)
        {
            // The shared pack service is re-initialised on each call, so the returned detail
            // reflects packId only until the next Init on that service.
            this.skuPackService.Init(packId);
            return this.skuPackService.CasePack;
        }

        /// <summary>
        /// 获取包装数量明细
        /// </summary>
        protected pack_detail GetEAPackDetail(string packId)
        {
            this.skuPackService.Init(packId);
            return this.skuPackService.EAPack;
        }

        /// <summary>
        /// 允许容量为0创建任务
        /// </summary>
        public CalculatorTaskGroupAbstrator AllowCapacityZero()
        {
            // The flag stays on for the rest of this instance's life. Returning this lets the call
            // be chained after construction.
            this.isAllowCapacityZero = true;
            return this;
        }
        #endregion
        #endregion

        /// <summary>
        /// A new key grouping the pick lines of one task (the task number is given when the task is saved).
        /// </summary>
        protected string GenerateTaskId()
        {
            return CommonMethod.GenerateGUID();
        }
    }
}
