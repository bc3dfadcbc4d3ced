using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>
    /// 分配库存提供
    /// </summary>
    public interface IAllocationInvProvide
    {
        /// <summary>
        /// Takes the owner whose stock this provider works on. It returns void, unlike the chaining
        /// setters, so it cannot sit inside a call chain and is called as a separate statement.
        /// Three setters accept a QueryModel. The unnamed SetCondition overload takes the location
        /// condition, while SetLotCondition and SetLpnCondition take the lot and LPN conditions, so
        /// the method name decides which filter a query lands in.
        /// </summary>
        void Init(string ownerId);
        /// <summary>
        /// 设置库存条件
        /// </summary>
        /// <param name="invKey"></param>
        /// <returns></returns>
        IAllocationInvProvide SetCondition(InvKey invKey);
        /// <summary>
        /// 设置批次属性的条件
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <param name="trackingLotFields"></param>
        /// <param name="forceMatchFields"></param>
        /// <returns></returns>
        IAllocationInvProvide SetCondition(LotAttributeDTO lotCondition, string[] trackingLotFields, List<string> forceMatchFields = null);
        /// <summary>
        /// 设置批次属性的条件
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <returns></returns>
        IAllocationInvProvide SetLotCondition(QueryModel lotCondition);

        /// <summary>
        /// 设置动态查询条件
        /// </summary>
        /// <param name="locCondition"></param>
        /// <returns></returns>
        IAllocationInvProvide SetCondition(QueryModel locCondition);

        /// <summary>
        /// 设置动态查询条件
        /// </summary>
        /// <param name="lpnCondition"></param>
        /// <returns></returns>
        IAllocationInvProvide SetLpnCondition(QueryModel lpnCondition);

        /// <summary>
        /// 设置轮询规则
        /// </summary>
        /// <param name="rotationRuleId"></param>
        /// <returns></returns>
        IAllocationInvProvide SetRotationRuleId(string rotationRuleId, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo> appendSort = null);

        /// <summary>
        /// 获取满足条件的库存
        /// </summary>
        /// <returns></returns>
        List<vinventory> GetInvs(List<string> skuIds);

        /// <summary>
        /// GetCondition
        /// </summary>
        /// <param name="lot"></param>
        /// <param name="trackingLotFields"></param>
        /// <returns></returns>
        QueryModel GetCondition(LotAttributeDTO lot, string[] trackingLotFields, List<string> forceMatchFields);

    }
}
