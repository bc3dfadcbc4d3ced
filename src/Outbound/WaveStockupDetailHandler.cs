/*
 * Fills in display columns of wave stockup detail rows, but only for waves whose template turns on
 * LPN splitting with the ThisLpn task constraint. Processing loads the wave and then its template
 * to check that setting. It then runs two scoped tasks side by side: one sets container type and
 * capacity limits, the other sets stockup volume and weight. After both finish, ProcessingPrec
 * turns those values into percentage strings. Container capacities are cached per handler under a
 * customer and location-group key, so rows that share that key reuse the first lookup.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.Framework.IServices;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.QuantumContexts;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Method;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup.CalculatorLpnGroupAbstrator;

namespace SCM.WMS7.Service.Outbound
{
    public partial class WaveStockupDetailHandler
    {
        /// <summary>
        /// Repository used for the wave, wave template, sampled LPN and system code lookups.
        /// </summary>
        private CrudRepositoryBase _dbContext;
        /// <summary>
        /// Works out which container and capacity fit a location's pending packs.
        /// </summary>
        private ContainersTypeTotalCapacityGenerate _totalCapacityGenerate;
        public WaveStockupDetailHandler(CrudRepositoryBase dbContext, ContainersTypeTotalCapacityGenerate totalCapacityGenerate)
        {
            this._dbContext = dbContext;
            this._totalCapacityGenerate = totalCapacityGenerate;
            // Starts empty and is filled by ProcessingContainer as capacities are found, for the
            // life of this handler.
            this.DicCONTAINER_TYPE = new Dictionary<string, CapacityInfo>();
        }

        // 是否拆LPN任务
        public bool CheckLpnTaskConstraint(SearchParameters seachParameters)
        {
            // Returns true only when a WAVE_ID condition is present, its wave has a template, and
            // that template has IS_LPN_SPLIT "Y" with LPN_TASK_CONSTRAINT equal to the ThisLpn
            // enum name. A lookup exception also yields false.
            try
            {
                // 波次号
                var defaultWaveId = seachParameters.QueryModel.Items.FirstOrDefault((ConditionItem x) => x.Field == "WAVE_ID")?.Value;
                if (defaultWaveId == null)
                {
                    return false;
                }
                // 获取波次模板
                SCM.WMS7.Model.Models.wave wave_temp = this._dbContext.GetByID<SCM.WMS7.Model.Models.wave>(defaultWaveId);
                if (string.IsNullOrWhiteSpace(wave_temp?.WAVE_TEMPLATE_ID))
                {
                    return false;
                }
                SCM.WMS7.Model.Models.wave_template model = this._dbContext.GetByID<wave_template>(wave_temp.WAVE_TEMPLATE_ID);
                // 是否进行LPN拆分
                if ("Y".Equals(model?.IS_LPN_SPLIT) && LPN_TASK_CONSTRAINTS.ThisLpn.ToString() == model?.LPN_TASK_CONSTRAINT)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Processing(List<VWaveStockupDetailQueryDTO> list)
        {
            try
            {
                // An empty or null list leaves nothing to fill, and the wave id is taken from the
                // first row.
                if (list == null || !list.Any())
                {
                    return;
                }
                string waveId = list.First().WAVE_ID;
                // 获取波次模板
                SCM.WMS7.Model.Models.wave wave_temp = this._dbContext.GetByID<SCM.WMS7.Model.Models.wave>(waveId);
                if (string.IsNullOrWhiteSpace(wave_temp?.WAVE_TEMPLATE_ID))
                {
                    return;
                }
                SCM.WMS7.Model.Models.wave_template model = this._dbContext.GetByID<wave_template>(wave_temp.WAVE_TEMPLATE_ID);
                // 是否进行LPN拆分
                if ("Y".Equals(model?.IS_LPN_SPLIT) && LPN_TASK_CONSTRAINTS.ThisLpn.ToString() == model?.LPN_TASK_CONSTRAINT)
                { }
                else
                {
                    return;
                }
                // The two tasks write different fields of each row: the container task sets
                // CONTAINER_TYPE and the pallet limits, and the pack task sets STOCKUP_VOL and
                // STOCKUP_WGT.
                List<Task> taskList = new List<Task> { ProcessingContainerAsync(list), ProcessingPackAsync(list) };
                Task.WaitAll(taskList.ToArray());
                // Runs only after both tasks finish, because the percentages read the stockup
                // values and pallet limits those tasks set.
                this.ProcessingPrec(list);
            }
            catch (Exception ex)
            {
                // Errors, including an AggregateException from WaitAll, are logged and not
                // rethrown, so rows may be left partly filled.
                LogEx.LogError(ex);
            }
        }

        private void ProcessingPrec(List<VWaveStockupDetailQueryDTO> list)
        {
            string waveId = list.First().WAVE_ID;
            // Sampled LPN rows for the wave are loaded once and searched in memory for each row.
            var lpns = _dbContext.GetByQuery<wave_stockup_lpn_sampled_dtl>(x => x.WAVE_ID == waveId);
            foreach (var item in list)
            {
                // 待拣重量占比 = 待拣重量/容器额定装载重量限制
                decimal converStockupWgt = CommonMethod.ConverPackQty(item.PALLET_WEIGHT_LIMIT);
                decimal converPalletWgtLimit = CommonMethod.ConverPackQty(item.STOCKUP_WGT);
                if (converStockupWgt > 0 && converPalletWgtLimit > 0)
                {
                    // Ratio is STOCKUP_WGT over PALLET_WEIGHT_LIMIT, both passed through
                    // ConverPackQty. For example, 45.6 over 100 gives 0.456, which rounds to 0.46,
                    // times 100 is 46.00, shown as "46.00%".
                    item.PREC_WEIGHT = (Math.Round((converPalletWgtLimit / converStockupWgt), 2) * 100).ToString() + "%";
                }
                else
                {
                    // A zero or negative value on either side gives "0.00%" and avoids dividing by
                    // zero.
                    item.PREC_WEIGHT = "0.00%";
                }
                // 待拣体积占比 = 待拣体积/容器额定装载体积限制
                decimal converStockupVol = CommonMethod.ConverPackQty(item.PALLET_VOLUME_LIMIT);
                decimal converPalletVolLimit = CommonMethod.ConverPackQty(item.STOCKUP_VOL);
                if (converStockupVol > 0 && converPalletVolLimit > 0)
                {
                    // Same rounding as the weight ratio, using STOCKUP_VOL over
                    // PALLET_VOLUME_LIMIT.
                    item.PREC_VOLUME = (Math.Round((converPalletVolLimit / converStockupVol), 2) * 100).ToString() + "%";
                }
                else
                {
                    item.PREC_VOLUME = "0.00%";
                }

                // 根据LPNId查询所对应的大小号箱
                string containerType = lpns.Find(x => x.LPN_ID == item.TO_LPN_ID)?.CONTAINER_TYPE;
                // When the target LPN has a sampled container type, its name replaces the one set
                // by the container task. Otherwise the earlier value stays.
                if (!string.IsNullOrWhiteSpace(containerType))
                {
                    item.CONTAINER_TYPE = GetContainerName(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>(), containerType);
                }
            }
        }

        private Task ProcessingContainerAsync(List<VWaveStockupDetailQueryDTO> list)
        {
            return ScopedTask.Run(taskUnity =>
            {
                foreach (var item in list)
                {
                    // Cache key joins customer and location group, for example "C01-G1".
                    string dicKey = item.CUSTOMER_ID + "-" + item.LOC_GROUP;
                    // 根据容器类型 查找容器的体积、重量，与容器名称
                    if (DicCONTAINER_TYPE.ContainsKey(dicKey))
                    {
                        // On a cache hit, name, volume and weight come from the stored capacity
                        // without calling the capacity calculator.
                        item.CONTAINER_TYPE = GetContainerName(taskUnity, DicCONTAINER_TYPE[dicKey]?.CONTAINER_SYS_CODE);
                        item.PALLET_VOLUME_LIMIT = DicCONTAINER_TYPE[dicKey]?.Volume;
                        item.PALLET_WEIGHT_LIMIT = DicCONTAINER_TYPE[dicKey]?.Weight;
                    }
                    else
                    {
                        this.ProcessingContainer(taskUnity,item, dicKey);
                    }

                }
            });
        }

        /// <summary>
        /// Capacity per customer and location-group key, shared by all later calls on this handler.
        /// </summary>
        private readonly Dictionary<string, CapacityInfo> DicCONTAINER_TYPE;

        /// <summary>
        /// 容器类型名称: the display name of a container type code (system code ContainersType).
        /// </summary>
        private string GetContainerName(IWmsWorkContext unity, string containerType)
        {
            // A new SysCodeSetting is built in the given work context on each call.
            return new SysCodeSetting(SysCodeSetting.CONTAINERS_TYPE, unity).GetDetailName(containerType);
        }

        // 处理容器类型
        private void ProcessingContainer(IWmsWorkContext taskUnity,VWaveStockupDetailQueryDTO dto, string dicKey)
        {
            string performLocation = dto.TO_LOC_ID;

            // Entry and finish times are written through LogError as timing traces.
            LogEx.LogError("进入函数时间："+DateTime.Now);

            var dicAllocationContainer = new Dictionary<string, List<VWaveStockupDetailQueryDTO>>();
            if (dicAllocationContainer.ContainsKey(performLocation)) {
                // 获取相同一个库位的，实际上库存加和容器不能超过库存的
                var curToPackList = dicAllocationContainer[performLocation];
                if (curToPackList.Any()) {
                    curToPackList.Add(dto);
                    // The row is added to the location's pending list, and the calculator returns
                    // a result per pack, looked up by this row's PackInfo.
                    var stockupByContainer = _totalCapacityGenerate.CurToPackQtyALLocation(taskUnity, dto.CUSTOMER_ID, dto.LOC_GROUP_ID, curToPackList);
                    string containerId = string.Empty;
                    if (stockupByContainer.ContainsKey(dto.PackInfo))
                    {
                        var curPack = stockupByContainer[dto.PackInfo];
                        containerId = curPack?.ContainerId;
                        if (DicContainerName == null)
                        {
                            // Loaded on first need and then reused for later rows and calls on
                            // this handler.
                            DicContainerName = _dbContext.GetByQueryN<sys_code_detail>(x => x.SYS_CODE == "CTN_FULL_TYPE").ToDictionary(x => x.SYS_CODE, x => x.SYS_CODE_DESCR_CH);
                        }
                        // The name is set only when the chosen container id appears in the loaded
                        // names.
                        if (DicContainerName != null && DicContainerName.ContainsKey(containerId))
                        {
                            dto.CONTAINER_TYPE = DicContainerName[containerId];
                        }
                        if (curPack?.CapacityInfo != null)
                        {
                            // Storing the capacity under dicKey lets later rows with the same
                            // customer and location group take the cached path in
                            // ProcessingContainerAsync.
                            DicCONTAINER_TYPE.Add(dicKey, curPack?.CapacityInfo);
                            dto.PALLET_VOLUME_LIMIT = curPack?.CapacityInfo.Volume;
                            dto.PALLET_WEIGHT_LIMIT = curPack?.CapacityInfo.Weight;
                        }
                    }
                    LogEx.LogError("处理完成时间：" + DateTime.Now);
                }
            }
        }

        private Task ProcessingPackAsync(List<VWaveStockupDetailQueryDTO> list)
        {
            return ScopedTask.Run(taskUnity =>
            {
                foreach (var item in list)
                {
                    // The stockup volume and weight come directly from VOLUME3 and TARE3 of the
                    // same row.
                    item.STOCKUP_VOL = item.VOLUME3;
                    item.STOCKUP_WGT = item.TARE3;
                }
            });
        }
        /// <summary>
        /// Container names from sys_code_detail rows with SYS_CODE "CTN_FULL_TYPE", keyed by
        /// SYS_CODE to the Chinese description. The map stays null until ProcessingContainer loads
        /// it.
        /// </summary>
        private Dictionary<string, string> DicContainerName;

    }
}
