using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Invoice (FP), payment (ZF), tally-sheet and POS flows; most calls report back through
    /// SyncResult.
    /// </summary>
    public interface ITorbezaService
    {
        SyncResult UpdateTorbezaFPInfo(ReturnInvoiceInfo fpdata);
        SyncResult FPSubmit(InvoiceData data);
        /// <summary>
        /// 开票成功
        /// </summary>
        /// <param name="rpid"></param>
        /// <returns></returns>
        SyncResult FPSuccess(string rpid);

        /// <summary>
        /// Returns a plain string, unlike the SyncResult of the other rpid calls.
        /// </summary>
        string SerachPayment(string rpid);
        /// <summary>
        /// 更新支付状态
        /// </summary>
        /// <param name="rpid"></param>
        /// <returns></returns>
        SyncResult ZFSuccess(string rpid);

        //更新费用确认状态
        SyncResult CostInvoiceConfirmCharge(string rpid);
        /// <summary>
        /// 撤回费用发票确认单
        /// </summary>
        /// <param name="data"></param>
        SyncResult CancelInvoice(ReturnInvoiceInfo data);


        /// <summary>
        /// 保存理货单数据
        /// </summary>
        /// <param name="tallyman">理货单号</param>
        /// <param name="personnelIds">理货人员集合</param>
        /// <returns></returns>
        SyncResult SaveTallyData(string tallyman, List<string> personnelIds);


        /// <summary>
        /// 获取理货单人员信息
        /// </summary>
        /// <param name="tallyman">理货单号</param>
        /// <param name="isRelation">是否关联理货人员数据，查询所有(A)，查询已关联(Y)，查询未关联(N)</param>
        /// <returns></returns>
        List<PersonnelManageQueryDTO> GetPersonnelManageDatas(string tallyman, string isRelation = "A");

        /// <summary>
        /// 获取理货单明细数据
        /// </summary>
        /// <param name="tallyman">理货单号</param>
        /// <returns></returns>
        List<TallymanDataQuery> GetTallymanDatas(string tallyman);

        /// <summary>
        /// 获取POS终端收款订单
        /// </summary>
        /// <param name="posInfo"></param>
        SyncResult GetSendPosData(PosInfo posInfo);
        /// <summary>
        /// 返回处理POS终端收款
        /// </summary>
        /// <param name="posInfo"></param>
        /// <returns></returns>
        SyncResult ProssPosReturnData(PosInfo posInfo);
        /// <summary>
        /// 获取POS终端地址
        /// </summary>
        /// <param name="sysSettingId"></param>
        /// <returns></returns>
        string GetPosPayUrl(string sysSettingId);
    }
}
