/*
 * Declares a chained source of stock rows for allocation. Init takes an owner id. The Set methods
 * add stock-key, lot, location, LPN and rotation-rule conditions, and each returns
 * IAllocationInvProvide so calls can chain. GetInvs returns the vinventory rows for a list of SKU
 * ids.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide;

public interface IAllocationInvProvide
{

    #region 初始化分配

    void Init(string ownerId);

    IAllocationInvProvide SetCondition(InvKey invKey);

    /// <summary>
    /// GetCondition takes the same three lot arguments but returns the QueryModel instead of the
    /// provider, so the built lot condition can be read without setting it.
    /// </summary>
    IAllocationInvProvide SetCondition(DTO.Query.LotAttributeDTO lotCondition, string[] trackingLotFields, List<string> forceMatchFields = null);
    #endregion

    #region Lot条件设置

    /// <summary>
    /// 设置批次条件
    /// </summary>
    /// <param name="lotCondition"></param>
    /// <returns></returns>
    IAllocationInvProvide SetLotCondition(QueryModel lotCondition);

    #endregion

    #region ICaching<QueryModel去除Lot,SKU筛选条件>


    IAllocationInvProvide SetCondition(QueryModel locCondition);
    IAllocationInvProvide SetLpnCondition(QueryModel lpnCondition);

    #endregion

    #region 对于SKU ID和Lot ID定义的设置

    IAllocationInvProvide SetRotationRuleId(string rotationRuleId, List<PageInfo> appendSort = null);

    #endregion

    #region 获取库存信息
    /// <summary>
    /// 获取库存信息
    /// </summary>
    /// <param name="skuIds"></param>
    /// <returns></returns>
    List<vinventory> GetInvs(List<string> skuIds);

    QueryModel GetCondition(DTO.Query.LotAttributeDTO lot, string[] trackingLotFields, List<string> forceMatchFields);



    #endregion
}
