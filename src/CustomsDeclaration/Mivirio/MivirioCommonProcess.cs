/*
 * Holds per-pallet and per-location context for dense-store and stacker device work. Init records
 * a pallet id and a location code. LpnData, Location, AllLocations and the two zone-setting values
 * are loaded from the repository on first read and cached on the instance. The zone settings feed
 * IsMiJiZoneId and IsDuiDuoJiZoneId, and SortLoc and GetSuggestLoc order locations by row using
 * the putdown flag set through SetIsPutdown and cleared by ResetIsPutdown. GetExecutingDeviceTask
 * lists unfinished device tasks from the recent window. Init must run before LpnData or Location
 * is read, and the flag must be set before sorting.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InboundHandleUnitReceiving;
using SCM.WMS7.Service.Common.Processor.InvMove;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    // 设备交互
    public partial class MivirioCommonProcess
    {
        private IWorkContext unity;
        private CrudRepositoryBase repo;
        private string loc;
        private List<location> allLocations;
        private location location;
        private string lpnId;
        private lpn lpnData;
        private string miJiSettingValue;
        private string duiDuoJiSettingValue;
        /// <summary>
        /// Chooses the row direction in SortLoc; it stays set until ResetIsPutdown or SetIsPutdown
        /// changes it, so one instance carries it across sort calls.
        /// </summary>
        private bool isPutdown = false;
        /// <summary>Ids of the sys_setting rows listing the dense-store and stacker zones; the tree shows no values, so each id is its name.</summary>
        private const string miJiSettingId = nameof(miJiSettingId);
        private const string duiDuoJiSettingId = nameof(duiDuoJiSettingId);
        /// <summary>Execute statuses of finished device tasks (succeeded or cancelled).</summary>
        private readonly List<int> executeStatusList = new List<int> { (int)SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.ExecuteStatus.Succeed, (int)SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.ExecuteStatus.Cancelled };

        public MivirioCommonProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Day offset (added to now) of the device-task search window: the last seven days, the window in which a
        /// pallet's earlier device task is found back when the pallet returns (as PELRIRELService.GetDeviceTask does).
        /// </summary>
        public int BackwardDays => -7;

        /// <summary>
        /// Only stores the keys; cached lpnData and location are not cleared, so after either was
        /// read, a second Init keeps returning the earlier object.
        /// </summary>
        public void Init(string _lpnId, string _loc)
        {
            lpnId = _lpnId;
            loc = _loc;
        }

        public lpn LpnData
        {
            get
            {
                // A pallet that is not found leaves lpnData null, so the lookup repeats on each
                // read and null is returned rather than an error.
                if (lpnData == null)
                {
                    lpnData = repo.GetByID<lpn>(lpnId);
                }
                return lpnData;
            }
        }

        public location Location
        {
            get
            {
                if (location == null)
                {
                    location = repo.GetByID<location>(loc);
                    // Unlike LpnData, a location that is not found is an error: BusinessException
                    // naming the code.
                    if (location == null)
                    {
                        throw new BusinessException("未找到货位" + loc);
                    }
                }
                return location;
            }
        }

        public List<location> AllLocations
        {
            get
            {
                // The list of locations not created by the system is queried again whenever the
                // cached list counts as empty under StringHelper.IsEmpty.
                if (StringHelper.IsEmpty(allLocations))
                {
                    allLocations = repo.GetByQuery<location>(x => x.IS_SYS_CREATED == "N",true);
                }
                return allLocations;
            }
        }

        /// <summary>
        /// 是否密集组
        /// </summary>
        public bool IsMiJiZoneId(string zoneId)
        {
            // A text containment test on the first part of the setting value; e.g. setting
            // "Z01,Z02;note" gives "Z01,Z02", and zone "Z02" is contained in it.
            return MiJiSettingValue.Contains(zoneId);
        }

        /// <summary>
        /// 是否堆垛机组
        /// </summary>
        public bool IsDuiDuoJiZoneId(string zoneId)
        {
            return DuiDuoJiSettingValue.Contains(zoneId);
        }

        /// <summary>
        /// 密集库组设置
        /// </summary>
        public string MiJiSettingValue
        {
            get
            {
                // GetSysSettingValue never returns empty, so after the first successful read the
                // value stays cached for the life of the instance.
                if (string.IsNullOrEmpty(miJiSettingValue))
                {
                    miJiSettingValue = GetSysSettingValue(miJiSettingId);
                }
                return miJiSettingValue;
            }
        }

        /// <summary>
        /// 堆垛机库组设置
        /// </summary>
        public string DuiDuoJiSettingValue
        {
            get
            {
                if (string.IsNullOrEmpty(duiDuoJiSettingValue))
                {
                    duiDuoJiSettingValue = GetSysSettingValue(duiDuoJiSettingId);
                }
                return duiDuoJiSettingValue;
            }
        }

        /// <summary>
        /// 获取密集库设置值
        /// 密集库;可插入密集库任务
        /// 堆垛机;可插入堆垛机任务
        /// </summary>
        private string GetSysSettingValue(string sysSettingId)
        {
            var setting = repo.GetByID<sys_setting>(sysSettingId);
            if (setting == null)
            {
                throw new BusinessException("未找到系统设置" + sysSettingId);
            }
            // VALUE must split on ';' into exactly two parts; "A;B;C" and "A" both fail here.
            if (string.IsNullOrEmpty(setting.VALUE) || setting.VALUE.Split(";").Length != 2)
            {
                throw new BusinessException("系统" + sysSettingId + "设置格式错误");
            }
            // Only the part before ';' is used; the part after it is not read.
            var value = setting.VALUE.Split(";")[0];
            if (string.IsNullOrEmpty(value))
            {
                throw new BusinessException("系统设置" + sysSettingId + "设置错误");
            }
            return value;
        }

        /// <summary>
        /// 设置下架排序
        /// </summary>
        /// <param name="isPutdownFlag"></param>
        public void SetIsPutdown(bool isPutdownFlag)
        {
            isPutdown = isPutdownFlag;
        }

        public void ResetIsPutdown()
        {
            isPutdown = false;
        }

        /// <summary>
        /// 排序
        /// 密集库:相同入口出库时，出库优先级逐排降低
        /// 堆垛机:1.入库时，货位推荐顺序为从库内侧推荐；2.出库时，从库外侧进行出库
        /// </summary>
        public List<location> SortLoc(List<location> locations)
        {
            if (StringHelper.IsEmpty(locations))
            {
                return locations;
            }
            // The first location's code decides the direction for the whole list, so every
            // location is ordered by the first one's marker.
            var location = locations.FirstOrDefault();
            bool isDesc = true;
            // The fourth character of LOC (index 3) is compared with "A"; a LOC shorter than four
            // characters makes Substring throw.
            if (location.LOC.Substring(3, 1) == "A")
            {
                if (isPutdown)
                {
                    isDesc = false;
                }
            }
            else
            {
                if (!isPutdown)
                {
                    isDesc = false;
                }
            }
            // isDesc true sorts ascending by ROW. Traced: marker "A" and not putdown gives
            // ascending, "A" and putdown gives descending; any other marker gives descending when
            // not putdown and ascending when putdown.
            if (isDesc)
            {
                // An empty ROW counts as 0, and a non-numeric ROW makes int.Parse throw; rows 3,
                // "", 1 sort as "", 1, 3.
                return locations.OrderBy(x => string.IsNullOrEmpty(x.ROW) ? 0 : int.Parse(x.ROW)).ToList();
            }
            else
            {
                return locations.OrderByDescending(x => string.IsNullOrEmpty(x.ROW) ? 0 : int.Parse(x.ROW)).ToList();
            }
        }

        /// <summary>
        /// 获取建议货位
        /// </summary>
        public List<string> GetSuggestLoc(List<location> locations)
        {
            // Returns only the codes, in SortLoc's order, so the putdown flag also decides the
            // order of suggestions.
            return SortLoc(locations).Select(x => x.LOC).ToList();
        }

        /// <summary>
        /// 获取待执行的任务
        /// </summary>
        /// <param name="equipmentCode"></param>
        /// <returns></returns>
        public List<device_interactive_task> GetExecutingDeviceTask(string equipmentCode)
        {
            // Loads every task whose status is neither succeeded nor cancelled and that was
            // created within the last seven days; the date bound uses DateTime.Now at call time.
            var data = repo.GetByQuery<device_interactive_task>(x => !executeStatusList.Contains(x.EXECUTE_STATUS) && x.CREATED_DATE >= DateTime.Now.AddDays(BackwardDays), true);
            if (!string.IsNullOrEmpty(equipmentCode))
            {
                // The equipment filter runs in memory on the loaded list; a null or empty code
                // returns all unfinished tasks.
                data = data.Where(x => x.EQUIPMENT_CODE == equipmentCode).ToList();
            }
            return data;
        }
    }

    /// <summary>
    /// Fixed labels for kinds of device operation: empty-pallet outbound and inbound, leftover
    /// return, putaway, tally move, stock transfer, outbound, count outbound and count return.
    /// </summary>
    public static class EquipmentCode
    {
        public static string EmptyLpnOutbound = "空托出库";
        public static string EmptyLpnInbound = "空托入库";
        public static string PickReturnLoc = "余料回库";
        public static string ReceiptPutaway = "上架";
        public static string TallyingMove = "理货移动";
        public static string InvMove = "倒库";
        public static string Outbound = "出库";
        public static string InvCountOutbound = "盘点出库";
        public static string InvCountReturnLoc = "盘点回库";
    }
}
