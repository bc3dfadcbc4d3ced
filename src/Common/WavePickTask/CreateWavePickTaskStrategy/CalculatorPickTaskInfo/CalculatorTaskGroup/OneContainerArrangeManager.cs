/*
 * Keeps a sequence of containers measured against one total capacity in weight, volume and/or
 * quantity, and decides how many units of a line fit into the open container. Callers must call
 * Init with a total and open a container with NewCapacity (or turn on IsAutoTurnNewContainer)
 * before AddCapacity. AddCapacity returns true when nothing was added; otherwise AddCapacityQty
 * and IsAllAddCapacity tell how much went in, and GetId names the container. Every container
 * opened through NewCapacity is kept in OneContainerArrangesList in opening order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup
{
    /// <summary>
    /// 单次容器码托管理
    /// </summary>
    public class OneContainerArrangeManager
    {
        /// <summary>
        /// 单次容器组盘列表
        /// </summary>
        private List<OneContainerArrange> oneContainerArrangesList;

        /// <summary>
        /// 容器容量位
        /// </summary>
        private OneContainerArrange container;

        /// <summary>
        /// 总量配置
        /// </summary>
        private CapacityInfo total;

        /// <summary>
        /// 客户
        /// </summary>
        private string customerId;

        /// <summary>
        /// 区域
        /// </summary>
        private area areaModel;
        /// <summary>
        /// 是否允许单量放入多个明细
        /// </summary>
        public bool AllowPutInSingle { get; set; }

        /// <summary>
        /// 当前单量累计的数量，
        /// 默认值为0
        /// 当调用AddCapacity方法，并向容器单量中添加了容量后，该属性会记录这件量放入的总量
        /// </summary>
        public decimal AddCapacityQty { get; private set; }

        /// <summary>
        /// 为true时，调用AddCapacity方法，在装满最后一次容量位时，会自动开启下一个容量位，并将下一个赋给当前操作容量
        /// </summary>
        public bool IsAutoTurnNewContainer { get; set; }

        /// <summary>
        /// 是否全部添加
        /// </summary>
        public bool IsAllAddCapacity { get; private set; }

        /// <summary>
        /// 容器名称
        /// </summary>
        public string ContainerName { get; set; }

        /// <summary>
        /// 最大箱数：表示无限制箱数
        /// </summary>
        private readonly decimal infiniteQty = decimal.MaxValue;

        /// <summary>
        /// 构造函数
        /// </summary>
        public OneContainerArrangeManager()
        {
            // This default name only appears in error messages; the group calculator replaces it
            // with its own container name.
            this.ContainerName = C.R("WavePickTask_CreateWavePickTaskStrategy_000044");
            oneContainerArrangesList = new List<OneContainerArrange>();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(decimal volume)
        {
            // Only Volume is set, so Weight and Qty stay null and place no limit.
            this.Init(new CapacityInfo { Volume = volume });
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(CapacityInfo total)
        {
            // At least one dimension must be present and non-negative. Comparisons with null are
            // false, so a total with all three null is rejected, which also guarantees
            // GetCapacityMaxCapacityQty a non-empty list.
            if (total == null || !(total.Weight >= 0 || total.Volume >= 0 || total.Qty >= 0))
            {
                throw new ArgumentException("total", C.R("WavePickTask_CreateWavePickTaskStrategy_000045"));
            }

            // Kept by reference and shared as TotalCapacity by every container opened later.
            this.total = total;
        }

        /// <summary>
        /// 设置当前开放的单量
        /// </summary>
        public void SetContainer(OneContainerArrange currentContainer)
        {
            // The given container becomes current without being added to OneContainerArrangesList
            // and without marking the previous one full.
            this.container = currentContainer;
        }

        /// <summary>
        /// 设置当前客户
        /// </summary>
        public void SetCustomerId(string customId)
        {
            this.customerId = customId;
        }

        /// <summary>
        /// 设置区域
        /// </summary>
        public void SetArea(area area)
        {
            this.areaModel = area;
        }

        /// <summary>
        /// 单量量列表
        /// </summary>
        public List<OneContainerArrange> OneContainerArrangesList => oneContainerArrangesList;

        /// <summary>
        /// 生成一个新的容量位置
        /// </summary>
        public void NewCapacity()
        {
            if (container != null)
            {
                // The previous container is marked full even if it still has room.
                container.IsFull = true;
            }
            container = this.GetNewContainer();
            // The new container becomes current and is appended, so the list holds containers in
            // opening order.
            oneContainerArrangesList.Add(container);
        }

        /// <summary>
        /// 增加容量配置属性，超出容量未添加时返回true
        /// </summary>
        /// <param name="singleCapacity">容器配置属性</param>
        /// <param name="qty">容量分配量</param>
        public bool AddCapacity(CapacityInfo singleCapacity, decimal qty = 1)
        {
            if (singleCapacity == null
                || !(singleCapacity.Weight >= 0 || singleCapacity.Volume >= 0 || singleCapacity.Qty >= 0))
            {
                // Same rule as Init: a unit capacity that is null, all-null or negative in every
                // set dimension is rejected.
                throw new ArgumentException("singleCapacity", C.R("WavePickTask_CreateWavePickTaskStrategy_000046"));
            }

            if (qty <= 0)
            {
                throw new ArgumentException("qty", C.R("WavePickTask_CreateWavePickTaskStrategy_000047"));
            }

            // These defaults describe a full add; the fitting branch below narrows them.
            IsAllAddCapacity = true;
            AddCapacityQty = qty;

            // 针对某些波次模板，将需要装入多次单量的明细拆分为多行，将允许多个明细完全放入一个单量配置中进行计算
            if (AllowPutInSingle)
            {
                if (container == null && IsAutoTurnNewContainer)
                {
                    this.NewCapacity();
                }

                // The number of whole units of this line that still fit, limited by the tightest
                // dimension configured on the container.
                decimal addQty = GetCapacityMaxCapacityQty(singleCapacity);

                //当前容器已无可分配量
                if (addQty == 0)
                {
                    // With no whole unit left, the whole quantity is tried at once through
                    // AddCapacity2. That returns true for a non-empty container that overflows,
                    // and throws for an empty one.
                    return AddCapacity2(singleCapacity, qty);
                }

                // Example: room for 3 and qty 5 gives AddCapacityQty 3 and IsAllAddCapacity false.
                // Room for 8, or no limit, gives all 5. A qty of 2.5 with room for 2 gives 2,
                // leaving 0.5 for the caller.
                if (addQty == infiniteQty || addQty >= qty)
                {
                    AddCapacityQty = qty;
                }
                else
                {
                    AddCapacityQty = addQty;
                }

                IsAllAddCapacity = AddCapacityQty == qty;
                // Returns true (nothing added) when the fitted amount is not positive. Otherwise
                // it adds the fitted part and returns AddCapacity2's result.
                return !(AddCapacityQty > 0) || AddCapacity2(singleCapacity, AddCapacityQty);
            }

            // Without AllowPutInSingle a line is never split: it goes in whole or not at all, and
            // IsAllAddCapacity stays true.
            return AddCapacity2(singleCapacity, qty);
        }

        /// <summary>
        /// 获取最大的可分配的量
        /// </summary>
        /// <param name="singleCapacity">条件</param>
        private decimal GetCapacityMaxCapacityQty(CapacityInfo singleCapacity)
        {
            // One entry per dimension that the container total sets, and the smallest entry wins.
            // Example: weight room for 3 and volume room for 5 gives 3.
            List<decimal> allowQtyRes = new List<decimal>();
            if (container.TotalCapacity.Weight != null)
            {
                //由于容量设置时，到放入单量标签时，已经验证的重量，容量，因此这里可以不验证可分配量，0认为不限制
                if (singleCapacity.Weight == 0)
                {
                    // A zero unit value means this dimension never limits the line.
                    allowQtyRes.Add(infiniteQty);
                }
                else
                {
                    // Rounded down to whole units: room 6 with unit 4 gives 1. A null unit value
                    // makes the quotient null, which is read as 0.
                    allowQtyRes.Add(Math.Floor(((container.TotalCapacity.Weight - container.UsedCapacity.Weight) /
                              singleCapacity.Weight).GetValueOrDefault()));
                }
            }

            if (container.TotalCapacity.Volume != null)
            {
                //由于容量设置时，到放入单量标签时，已经验证的重量，容量，因此这里可以不验证可分配量，0认为不限制
                if (singleCapacity.Volume == 0)
                {
                    allowQtyRes.Add(infiniteQty);
                }
                else
                {
                    allowQtyRes.Add(Math.Floor(((container.TotalCapacity.Volume - container.UsedCapacity.Volume) /
                              singleCapacity.Volume).GetValueOrDefault()));
                }
            }

            if (container.TotalCapacity.Qty != null)
            {
                //由于容量设置时，到放入单量标签时，已经验证的重量，容量，因此这里可以不验证可分配量，0认为不限制
                if (singleCapacity.Qty == 0)
                {
                    allowQtyRes.Add(infiniteQty);
                }
                else
                {
                    allowQtyRes.Add(Math.Floor(((container.TotalCapacity.Qty - container.UsedCapacity.Qty) /
                              singleCapacity.Qty).GetValueOrDefault()));
                }
            }

            return allowQtyRes.Min();
        }

        /// <summary>
        /// 添加单量量实现
        /// </summary>
        private bool AddCapacity2(CapacityInfo singleCapacity, decimal qty)
        {
            // The container is only missing when NewCapacity was never called;
            // IsAutoTurnNewContainer then decides between opening one and throwing.
            if (container == null)
            {
                if (IsAutoTurnNewContainer)
                {
                    this.NewCapacity();
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000048"), ContainerName));
                }
            }

            if (!IsOverLimit(singleCapacity, qty))
            {
                container.IsEmpty = false;

                // Only the unit's non-null dimensions are added, each as unit value times qty.
                if (singleCapacity.Volume != null)
                {
                    container.UsedCapacity.Volume += singleCapacity.Volume * qty;
                }

                if (singleCapacity.Qty != null)
                {
                    container.UsedCapacity.Qty += singleCapacity.Qty * qty;
                }

                if (singleCapacity.Weight != null)
                {
                    container.UsedCapacity.Weight += singleCapacity.Weight * qty;
                }

                //未超出容量，添加成功
                return false;
            }

            // A line that does not fit even an empty container can never be placed, so this throws
            // instead of returning true.
            if (container.IsEmpty)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000049"), ContainerName, ContainerName));
            }

            // With auto-turn on, the next container is opened here, but true is still returned and
            // the caller has to add again.
            if (IsAutoTurnNewContainer)
            {
                this.NewCapacity();
            }

            return true;
        }

        /// <summary>
        /// 判断是否超出单量量
        /// </summary>
        /// <param name="singleCapacity">每次加单量量</param>
        /// <param name="qty">数量</param>
        private bool IsOverLimit(CapacityInfo singleCapacity, decimal qty)
        {
            //不超过，每一个不成立则说明超过量，吧超过的量算给最终的结果
            bool isOverLimit = false;
            // Dimensions are checked in the order weight, volume, qty, stopping at the first
            // overflow. A null unit value makes the sum null and the comparison false, so that
            // dimension counts as fitting.
            if (container.TotalCapacity.Weight != null)
            {
                isOverLimit = container.TotalCapacity.Weight < container.UsedCapacity.Weight + singleCapacity.Weight * qty;
            }

            if (!isOverLimit && container.TotalCapacity.Volume != null)
            {
                isOverLimit = container.TotalCapacity.Volume <
                              container.UsedCapacity.Volume + singleCapacity.Volume * qty;
            }
            if (!isOverLimit && container.TotalCapacity.Qty != null)
            {
                isOverLimit = container.TotalCapacity.Qty < container.UsedCapacity.Qty + singleCapacity.Qty * qty;
            }

            return isOverLimit;
        }

        /// <summary>
        /// 获得一个新的单量
        /// </summary>
        /// <returns>返回新单量</returns>
        protected virtual OneContainerArrange GetNewContainer()
        {
            // All containers share the same total object; only UsedCapacity belongs to each
            // container. Used starts at zero in all three dimensions so the += additions never
            // start from null.
            return new OneContainerArrange
            {
                Id = GenerateId(),
                UsedCapacity = new CapacityInfo { Weight = 0, Qty = 0, Volume = 0 },
                TotalCapacity = total,
                IsEmpty = true,
                Area = areaModel,
                CustomerId = customerId
            };
        }

        /// <summary>
        /// 生成拣货号
        /// </summary>
        public Func<string> GenerateIdFunc { get; set; }

        /// <summary>
        /// 生成Id
        /// </summary>
        private string GenerateIdDefault()
        {
            return CommonMethod.GenerateGUID();
        }

        /// <summary>
        /// 生成Id
        /// </summary>
        public string GenerateId()
        {
            // Falls back to a GUID when no generator has been set.
            if (this.GenerateIdFunc == null)
            {
                return this.GenerateIdDefault();
            }

            return this.GenerateIdFunc.Invoke();
        }

        /// <summary>
        /// 获取当前操作的ID
        /// </summary>
        public string GetId()
        {
            if (this.container == null)
            {
                // Null means no container is open yet.
                return null;
            }
            return this.container.Id;
        }
    }
}
