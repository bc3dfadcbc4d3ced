using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class TaskModule
    {
        public static string VAS加工管理 { get; set; }
        public static string 入库管理 { get; set; }
        public static string 出库备货 { get; set; }
        public static string 出库管理 { get; set; }
        public static string 容器管理 { get; set; }
        public static string 库存盘点管理 { get; set; }
        public static string 拆解管理 { get; set; }
        public static string 移库管理 { get; set; }
        public static string 组装管理 { get; set; }
        public static string 自定义数据源管理 { get; set; }
        public static string 行车路线管理 { get; set; }
        public static string 补货管理 { get; set; }
        public static string 设备交互管理 { get; set; }
    }
}
