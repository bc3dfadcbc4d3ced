using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// 分配规则 库存提供类
    /// </summary>
    public interface IAllocationRuleInvProvide
    {
        /// <summary>
        /// 注册 分配规则ID
        /// </summary>
        void Register(string ruleId, ExcuteMode ExcuteMode = default);


        /// <summary>
        /// 设置 分配数量信息 主要是控制库存 所需的分配数量
        /// </summary>
        /// <param name="allocateQtyDatas"></param>
        void SetAllocateQtyDatas(List<AllocationRuleInvProvideQtyData> allocateQtyDatas);

        /// <summary>
        /// 获取 分配规则明细 分配规则明细按照line_id排序
        /// </summary>
        /// <returns></returns>
        List<allocate_rule_detail> GetRuleDetails(string ownerId, LotAttributeDTO lot = null, string[] trackingLotFields = null, string rotationRuleId = null);

        /// <summary>
        /// 获取 详细对应的 库存数据 库存数据 是对应货主的，其交由用户端获取,服务端只做功能参数设置
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds);
    }
}
