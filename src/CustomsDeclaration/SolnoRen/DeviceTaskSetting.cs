/*
 * Holds a fixed in-memory table of device move-task settings and lets callers look entries up by
 * predicate. Each entry maps a task type to a container attribute value, source and target
 * locations, and a country-of-origin code. The static constructor fills the table with two
 * entries. Get returns one match, and Srearch returns a filtered list or the whole table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 设备移库任务类型
    /// </summary>
    public class DeviceTaskInformation
    {
        /// <summary>
        /// 任务类型
        /// </summary>
        public string TaskType { get; set; }
        /// <summary>
        /// 容器属性18
        /// </summary>
        public string ContainerUDF18 { get; set; }
        /// <summary>
        /// 移出库位
        /// </summary>
        public string FromLoc { get; set; }
        /// <summary>
        /// 移入库位
        /// </summary>
        public string ToLoc { get; set; }
        /// <summary>
        /// 原产地
        /// </summary>
        public string CountryOfOrigin { get; set; }
    }
    /// <summary>
    /// 设备移库设置
    /// </summary>
    public static class DeviceTaskSetting
    {
        /// <summary>
        /// 任务类型信息
        /// </summary>
        public static List<DeviceTaskInformation> Items { get; private set; }
        /// <summary>
        /// Runs once, before the first use of Items, Get or Srearch, so the list is always filled
        /// when read.
        /// </summary>
        static DeviceTaskSetting()
        {
            Items = new List<DeviceTaskInformation>();
            Items.Add(new DeviceTaskInformation()
            {
                TaskType = "CBJ001",
                ContainerUDF18 = "货到人拣选",
                FromLoc = "E-XN-02-01",
                ToLoc = "E-XN-01-01",
                CountryOfOrigin = "HDRJX"
            });

            Items.Add(new DeviceTaskInformation()
            {
                TaskType = "CBJ002",
                ContainerUDF18 = "机器人拣选",
                FromLoc = "E-XN-03-04",
                ToLoc = "E-XN-03-01",
                CountryOfOrigin = "SJJX"
            });
        }

        /// <summary>
        /// Returns the first entry the predicate accepts, or null if none does.
        /// </summary>
        public static DeviceTaskInformation Get(Func<DeviceTaskInformation, bool> predicate)
        {
            return Items.FirstOrDefault(predicate);
        }
        /// <summary>
        /// With a predicate it returns a new list. Without one it returns the Items list itself, so
        /// adding to or removing from the result changes the shared table.
        /// </summary>
        public static List<DeviceTaskInformation> Srearch(Func<DeviceTaskInformation, bool> predicate = null)
        {
            if (predicate != null)
            {
                return Items.Where(predicate).ToList();
            }

            return Items;
        }
    }
}
