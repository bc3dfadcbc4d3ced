namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names task modules, one with a VAS prefix and the rest in Chinese, numbered from zero.
    /// </summary>
    public enum TaskModule
    {
        VAS加工管理,
        入库管理,
        出库备货,
        出库管理,
        容器管理,
        库存盘点管理,
        拆解管理,
        移库管理,
        组装管理,
        自定义数据源管理,
        行车路线管理,
        补货管理,
        设备交互管理,
    }
}
