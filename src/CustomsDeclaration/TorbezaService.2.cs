/*
 * Settles customs payments against warehouse receivables and prepares messages for a POS payment
 * terminal, as one part of a partial service class. The payment methods find billing_receivable
 * rows whose RECEIVABLE_UDF6 equals a payment serial number. SerachPayment sums their charges,
 * UpdateTorbezaZFInfo validates them and marks them status 30, and ZFSuccess reports whether every
 * row has reached 30. SaveTallyData and GetPersonnelManageDatas write and read a comma-separated
 * TALLYMAN list on personnel_manage rows, and GetTallymanDatas pages users of a configured role
 * from the role-management client. GetSendPosData builds a fixed-width terminal message through
 * one of two builders, then saves it on a background task through SavePosRecord, which opens its
 * own container and commits on its own.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.Framework;
using Quantum.Framework.Tree;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ITorbezaService
    {
        /// <summary>
        /// 支付结果查询
        /// </summary>
        /// <param name="rpid"></param>
        /// <returns></returns>
        public string SerachPayment(string rpid)
        {
            try
            {
                // Several receivables can share one payment serial number, so the payable amount
                // is the sum over all of them.
                var result = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rpid);
                if (result.Any())
                {
                    // Sum skips null charges; the amount is formatted with the current culture's
                    // default decimal format.
                    return result.Sum(s => s.TOTAL_RECEIVABLE_CHARGE).GetValueOrDefault().ToString();
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a caller gets null both for a failure and for an
                // unknown rpid.
                LogEx.LogDebug(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 根据海关支付流水号更改WMS支付信息
        /// </summary>
        /// <param name="rpid"></param>
        /// <param name="zfAmount">支付成功金额</param>
        public void UpdateTorbezaZFInfo(string rpid, decimal zfAmount)
        {
            try
            {
                // The login user supplies EXECUTE_BY and UPDATED_BY for every row written below.
                var loginInfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                //根据支付流水号查询出wms系统的费用明细
                var result = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rpid);

                // An unknown rpid changes nothing and raises no error.
                if (result != null && result.Any())
                {
                    // A single row whose PAYMENT_MODE is not "10" rejects the whole batch before
                    // anything is written.
                    if (result.Any(a => a.PAYMENT_MODE != "10"))
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000117"));
                    }
                    // The paid amount must equal the sum exactly: for rows of 100.00 and 50.50,
                    // zfAmount must be 150.50, and 150.5 also matches because decimal equality
                    // ignores trailing zeros.
                    if (zfAmount != result.Sum(s => s.TOTAL_RECEIVABLE_CHARGE))
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_00118"));
                    }
                    foreach (var item in result)
                    {
                        //修改收费信息
                        decimal status = 30;
                        // Loads this receivable's invoice-status steps of type "10" with STATUS at
                        // most 30, ordered by SEQ_NO.
                        var ViewInvoiceStatus = _repo.GetQueryableByQuery<billing_invoice_status>(q => q.INVOICE_ID == item.RECEIVABLE_ID && q.INVOICE_TYPE == "10", false).OrderBy(o => o.SEQ_NO).Where(s => s.STATUS <= 30).ToList();
                        //发布状态（ 即时更新）
                        if (ViewInvoiceStatus != null && ViewInvoiceStatus.Count > 0)
                        {
                            foreach (var item1 in ViewInvoiceStatus)
                            {
                                //发布状态（ 即时更新）
                                if (item1.EXECUTE_DATE == null || item1.EXECUTE_DATE != null && item1.EXECUTE_DATE == default(DateTime))
                                {
                                    item1.EXECUTE_DATE = DateTime.Now;
                                    item1.EXECUTE_BY = loginInfo.UserID;
                                    _repo.Update(item1);
                                }
                            }
                        }
                        // Status 30 is the value that ZFSuccess treats as paid.
                        item.STATUS = status;
                        item.UPDATED_DATE = DateTime.Now;
                        item.UPDATED_BY = loginInfo.UserID;
                        _repo.Update<billing_receivable>(item);
                    }
                    // A single Commit after the loop writes all receivable and step updates
                    // together, so a throw inside the loop leaves nothing saved.
                    _unitofWork.Commit();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Answers "Y" with the summed amount only when at least one row exists and every row has
        /// STATUS 30; otherwise it answers "N" with a resource message.
        /// </summary>
        public SyncResult ZFSuccess(string rpid)
        {
            SyncResult result = new SyncResult();
            try
            {
                //根据支付流水号查询出wms系统的费用明细
                var zfResult = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rpid);

                // Covers all three failure cases at once: no result, no rows, or any row whose
                // status is not 30.
                if (zfResult == null || !zfResult.Any() || zfResult.Any(a => a.STATUS != 30))//30	 经费结算_已支付
                {
                    result.IS_OK = "N";
                    result.ERROR_MSG = C.R("CustomsDeclaration_000119");
                }
                else
                {
                    var zfList = zfResult.Select(s => s.STATUS).Distinct().ToList();
                    // Re-checks that the only distinct status is 30 before reporting the amount.
                    if (zfList.Count == 1 && zfList.First() == 30)//30	 经费结算_已支付
                    {
                        result.IS_OK = "Y";
                        result.DATA = zfResult.Sum(s => s.TOTAL_RECEIVABLE_CHARGE).GetValueOrDefault().ToString();
                    }
                    else
                    {
                        result.IS_OK = "N";
                        result.ERROR_MSG = C.R("CustomsDeclaration_000119");
                    }
                }
            }
            catch (Exception ex)
            {
                // IS_OK is not assigned on this path, and the exception text becomes ERROR_MSG.
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Makes personnelIds the set of personnel bound to tallyman: it adds tallyman to each
        /// listed row's comma list and removes it from other rows that hold it.
        /// </summary>
        public SyncResult SaveTallyData(string tallyman, List<string> personnelIds)
        {
            // The unit-of-work commit runs inside this explicit transaction, which commits only
            // after it, so the catch can roll back both.
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Also loads rows whose TALLYMAN merely contains tallyman as a substring so that
                // current bindings can be removed. The exact Split checks below leave rows such as
                // "AB12" untouched for "AB1".
                var datas = _repo.GetByQuery<personnel_manage>(q => personnelIds.Contains(q.PERSONNEL_ID) || q.TALLYMAN.Contains(tallyman));

                if (datas == null || !datas.Any())
                {
                    // If personnelIds is empty and no row holds tallyman, the call fails here.
                    throw new BusinessException(C.R("CustomsDeclaration_000120"));
                }

                // For example, "U1,U2" with tallyman "U3" becomes "U1,U2,U3", while a row that
                // already lists "U3" exactly is left unchanged, so no duplicates are added.
                foreach (var item in datas.Where(w => personnelIds.Contains(w.PERSONNEL_ID)))
                {
                    if (string.IsNullOrEmpty(item.TALLYMAN))
                    {
                        item.TALLYMAN = tallyman;
                        _repo.Update(item);
                    }
                    else if (!item.TALLYMAN.Split(',').Contains(tallyman))
                    {
                        var currentTallyman = item.TALLYMAN.Split(',').ToList();
                        currentTallyman.Add(tallyman);
                        item.TALLYMAN = string.Join(",", currentTallyman.ToArray());
                        _repo.Update(item);
                    }
                }

                // These rows came in only through the substring match and lose the binding if they
                // hold it exactly.
                var reduceData = datas.Where(w => !personnelIds.Contains(w.PERSONNEL_ID));
                if (reduceData != null && reduceData.Any())
                {
                    foreach (var item in reduceData)
                    {
                        if (!string.IsNullOrEmpty(item.TALLYMAN) && item.TALLYMAN.Split(',').Contains(tallyman))
                        {
                            var currentTallyman = item.TALLYMAN.Split(',').ToList();
                            // List.Remove drops only the first occurrence: "U1,U3,U2" becomes
                            // "U1,U2", and removing the only entry leaves an empty string.
                            currentTallyman.Remove(tallyman);
                            item.TALLYMAN = string.Join(",", currentTallyman.ToArray());
                            _repo.Update(item);
                        }
                    }
                }

                _unitofWork.Commit();
                trans.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // Pending unit-of-work changes are discarded before the rollback; a failure
                    // here is only logged, and the original error message is still returned.
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                return new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }

            return new SyncResult { IS_OK = "Y" };
        }

        /// <summary>
        /// 查询所有收单人
        /// </summary>
        /// <returns></returns>
        public List<PersonnelManageQueryDTO> GetPersonnelManageDatas(string tallyman, string isRelation = "A")
        {
            // Only personnel with IS_WORKING "Y" are ever listed.
            var queryStatus = _repo.GetQueryableByQuery<personnel_manage>(q => q.IS_WORKING == "Y", false);

            var result = new List<PersonnelManageQueryDTO>();

            // "A" returns bound rows followed by unbound rows, "Y" returns only bound rows, "N"
            // returns only unbound rows, and any other value returns an empty list.
            if (isRelation == "A" || isRelation == "Y")//查询已经绑定收单员
            {
                // The database filter matches substrings, then the in-memory Split keeps only
                // exact entries; rows are ordered by POSITION, then PERSONNEL_ID.
                var yesResult = WmsAutoMapper.Mapper.Map<List<personnel_manage>, List<PersonnelManageQueryDTO>>(
              queryStatus.Where(w => w.TALLYMAN.Contains(tallyman)).ToList().Where(w => w.TALLYMAN.Split(',').Contains(tallyman))
              .OrderBy(o => o.POSITION).ThenBy(o => o.PERSONNEL_ID).ToList());

                yesResult.ForEach(f =>
                {
                    f.IS_BINDING = "Y";
                }); //已绑定的收单员
                result.AddRange(yesResult);
            }
            if (isRelation == "A" || isRelation == "N")//查询为绑定收单员
            {
                // Unbound means TALLYMAN is empty, or repeat dispatch is allowed and tallyman is
                // not yet in the list. A row bound to someone else without repeat dispatch
                // therefore appears in neither list.
                var noResult = WmsAutoMapper.Mapper.Map<List<personnel_manage>, List<PersonnelManageQueryDTO>>(
                    queryStatus.Where(w => string.IsNullOrEmpty(w.TALLYMAN) || w.IS_ALLOW_REPEAT_DISPATCH == "Y").ToList()
                    .Where(w => string.IsNullOrEmpty(w.TALLYMAN) || (!w.TALLYMAN.Split(',').Contains(tallyman) && w.IS_ALLOW_REPEAT_DISPATCH == "Y"))
                    .OrderBy(o => o.POSITION).ThenBy(o => o.PERSONNEL_ID).ToList()
                    );

                noResult.ForEach(f =>
                {
                    f.IS_BINDING = "N";
                }); //未绑定的收单员
                result.AddRange(noResult);
            }

            return result;
        }

        /// <summary>
        /// 查询理货员角色下的用户
        /// </summary>
        /// <returns></returns>
        public List<TallymanDataQuery> GetTallymanDatas(string tallyman)
        {
            // Setting SYS-ZC-00005 holds the role ID that is searched; a missing, empty or
            // whitespace-only value is a business error.
            var sysPreSet = CacheMethod.GetSetting("SYS-ZC-00005", null, _unity);
            if (sysPreSet == null || string.IsNullOrEmpty(sysPreSet.VALUE) || string.IsNullOrEmpty(sysPreSet.VALUE.Trim()))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000121"));
            }
            var tallymanRoleId = sysPreSet.VALUE;
            //查询当前登录人
            var info = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();

            List<VUserRoleWHListDTO> datas = new List<VUserRoleWHListDTO>();

            SearchParameters searchPara = new SearchParameters();
            searchPara.PageInfo.PageSize = 1000;
            // Results are limited to the login user's TTID, the current warehouse and the
            // configured role.
            searchPara.QueryModel.Items.Add(new ConditionItem("TTID", QueryMethod.EqualTo, info.TTID));
            searchPara.QueryModel.Items.Add(new ConditionItem("WH_GID", QueryMethod.EqualTo, _wh.WH_GID));
            searchPara.QueryModel.Items.Add(new ConditionItem("ROLE_ID", QueryMethod.Contains, tallymanRoleId));
            if (!string.IsNullOrEmpty(tallyman))
            {
                // Both keyword conditions share OrGroup "USER_ID", so the keyword is tested
                // against both the user ID and the user name.
                searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "USER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains, Value = tallyman, OrGroup = "USER_ID" });
                searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "USER_NAME", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains, Value = tallyman, OrGroup = "USER_ID" });//名称
            }
            // Fetches pages of 1000 starting at CurrentPage and stops only when a page comes back
            // null or empty, or when the client throws.
            while (true)
            {
                var result = SCMRoleManageClinet.GetInstance().GetUserRoleWhList(searchPara);//调用查询角色人员接口只传入获取角色的ID
                if (result == null || !result.Any())
                {
                    break;
                }
                datas.AddRange(result);
                searchPara.PageInfo.CurrentPage = searchPara.PageInfo.CurrentPage + 1;
            }

            if (datas.Any())//根据userID分组后获取当前登录有角色下的理货员
            {
                // A user who appears in several role or warehouse rows is returned once for each
                // distinct USER_ID and USER_NAME pair.
                return datas.GroupBy(g => new { g.USER_ID, g.USER_NAME }).Select(s => new TallymanDataQuery { USER_ID = s.Key.USER_ID, USER_NAME = s.Key.USER_NAME }).ToList();
            }
            return new List<TallymanDataQuery>();
        }

        public SyncResult GetSendPosData(PosInfo posInfo)
        {
            SyncResult result = new SyncResult { IS_OK = "N" };
            //处理设备编号
            if (_wh.WH_ID.Length >= 8)
            {
                posInfo.PosNo = _wh.WH_ID.Substring(0, 8);
            }
            else
            {
                posInfo.PosNo = _wh.WH_ID.PadRight(8);
            }

            // The collector number is always sent as 8 spaces.
            posInfo.PosElempleeNo = "".PadLeft(8);

            PosTransRequestRecordEditDTO recquestDto = new PosTransRequestRecordEditDTO();
            try
            {
                //校验参数是否正确
                CheckPosInfo(posInfo);

                //根据交易类型获取对应的组装方法
                switch (posInfo.TransType)
                {
                    // "00" builds a payment message and "05" builds a sign-in message; any other
                    // type becomes an error reply.
                    case "00":
                        recquestDto = OrganizatePayData(posInfo);
                        break;
                    case "05":
                        recquestDto = OrganizateSignInData(posInfo);
                        break;
                    default:
                        throw new BusinessException("交易类型" + posInfo.TransType + "有误");
                }

                // This GUID replaces the one set in OrganizatePayData, so DATA_ID and the saved
                // record share the value assigned here.
                recquestDto.GUID = CommonMethod.GenerateGUID();

                //异步记录请求内容
                TaskContext task = new TaskContext();
                // The record is saved without waiting. The reply is already "Y" whether or not the
                // save succeeds, and the background task gets the user, session and warehouse
                // passed in explicitly.
                new ScopedTask(() => {
                    task.SetTaskContext();
                    AsyncRecordPosRequestData(recquestDto, LoginUser, UserSSID, _wh);
                }).Start();

                result.IS_OK = "Y";
                // DATA is the fixed-width message, and DATA_ID lets the caller match it to the
                // saved request record.
                result.DATA = recquestDto.SEND_DATA;
                result.DATA_ID = recquestDto.GUID;
            }
            catch (Exception ex)
            {
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }

        #region 组装下发数据

        /// <summary>
        /// 组装POS消费下发数据
        /// </summary>
        /// <param name="posInfo"></param>
        /// <returns></returns>
        private PosTransRequestRecordEditDTO OrganizatePayData(PosInfo posInfo)
        {
            PosTransRequestRecordEditDTO dto = new PosTransRequestRecordEditDTO();
            dto.GUID = CommonMethod.GenerateGUID();
            dto.RECORD_DATE = DateTime.Now.Date;
            dto.APP_TYPE = posInfo.AppType;
            dto.POS_NO = posInfo.PosNo;
            dto.POS_EMPLEE_NO = posInfo.PosElempleeNo;
            dto.TRANS_TYPE = posInfo.TransType;
            // The amount is formatted with two decimals, the point is removed, and the result is
            // left-padded with zeros to 12 characters: 12.5 becomes "12.50", then "1250", then
            // "000000001250".
            dto.TRANS_AMOUNT = ((decimal)posInfo.PayAmount).ToString("f2").Replace(".", "").PadLeft(12, '0');
            dto.TRANS_DATE_OLD = DateTime.Now.ToString("yyyyMMdd");
            dto.TRANS_REFER_NO = "".PadLeft(12);
            dto.BILL_NO = "".PadLeft(6);
            dto.LRC_CHECK = "".PadLeft(3);
            dto.MIX_CODE = "".PadLeft(50);
            dto.BANK_ORDER_NO = "".PadLeft(50);
            // The receivable ID is right-aligned in a 50-character field; when no ID is given, the
            // field is all spaces.
            dto.ERP_ORDER_NO = string.IsNullOrEmpty(posInfo.ReceivablePayableId) ? "".PadLeft(50) : posInfo.ReceivablePayableId.PadLeft(50);//应收支付单
            dto.C_TO_B_QRCODE = "".PadLeft(32);
            dto.APPIDKEY = "".PadLeft(300);

            // The append order fixes each field's position: app type, 8 device, 8 collector,
            // transaction type, 12 amount, 8 date, then fields of 12, 6, 3, 50, 50, 50, 32 and 300
            // characters. The app type and transaction type lengths come from the input as given.
            StringBuilder sb = new StringBuilder();
            sb.Append(dto.APP_TYPE);          //应用类型
            sb.Append(dto.POS_NO ?? "");            //设备号
            sb.Append(dto.POS_EMPLEE_NO ?? "");     //收单员编号
            sb.Append(dto.TRANS_TYPE);        //交易类型
            sb.Append(dto.TRANS_AMOUNT ?? "");      //金额
            sb.Append(dto.TRANS_DATE_OLD ?? "");    //交易日期
            sb.Append(dto.TRANS_REFER_NO ?? "");    //交易参考号
            sb.Append(dto.BILL_NO ?? "");           //筛选码
            sb.Append(dto.LRC_CHECK ?? "");         //校验位
            sb.Append(dto.MIX_CODE ?? "");          //备用字段
            sb.Append(dto.BANK_ORDER_NO ?? "");     //银行内部订单号
            sb.Append(dto.ERP_ORDER_NO ?? "");      //ERP订单号
            sb.Append(dto.C_TO_B_QRCODE ?? "");     //扫码支付
            sb.Append(dto.APPIDKEY ?? "");          //AppId&Key

            dto.SEND_DATA = sb.ToString();

            return dto;
        }

        /// <summary>
        /// 组装POS签到下发数据
        /// </summary>
        /// <param name="posInfo"></param>
        /// <returns></returns>
        private PosTransRequestRecordEditDTO OrganizateSignInData(PosInfo posInfo)
        {
            var data = string.Empty;
            PosTransRequestRecordEditDTO dto = new PosTransRequestRecordEditDTO();
            dto.RECORD_DATE = DateTime.Now.Date;
            dto.APP_TYPE = posInfo.AppType;
            dto.POS_NO = posInfo.PosNo;
            dto.POS_EMPLEE_NO = posInfo.PosElempleeNo;
            dto.TRANS_TYPE = posInfo.TransType;
            // The sign-in message uses the same layout as the payment message but carries an
            // all-zero amount and a blank ERP order number. It sets no GUID; GetSendPosData
            // assigns one.
            dto.TRANS_AMOUNT = "".PadLeft(12, '0');
            dto.TRANS_DATE_OLD = DateTime.Now.ToString("yyyyMMdd");
            dto.TRANS_REFER_NO = "".PadLeft(12);
            dto.BILL_NO = "".PadLeft(6);
            dto.LRC_CHECK = "".PadLeft(3);
            dto.MIX_CODE = "".PadLeft(50);
            dto.BANK_ORDER_NO = "".PadLeft(50);
            dto.ERP_ORDER_NO = "".PadLeft(50);
            dto.C_TO_B_QRCODE = "".PadLeft(32);
            dto.APPIDKEY = "".PadLeft(300);

            StringBuilder sb = new StringBuilder();
            sb.Append(dto.APP_TYPE);          //应用类型
            sb.Append(dto.POS_NO ?? "");            //设备号
            sb.Append(dto.POS_EMPLEE_NO ?? "");     //收单员编号
            sb.Append(dto.TRANS_TYPE);        //交易类型
            sb.Append(dto.TRANS_AMOUNT ?? "");      //金额
            sb.Append(dto.TRANS_DATE_OLD ?? "");    //交易日期
            sb.Append(dto.TRANS_REFER_NO ?? "");    //交易参考号
            sb.Append(dto.BILL_NO ?? "");           //筛选码
            sb.Append(dto.LRC_CHECK ?? "");         //校验位
            sb.Append(dto.MIX_CODE ?? "");          //备用字段
            sb.Append(dto.BANK_ORDER_NO ?? "");     //银行内部订单号
            sb.Append(dto.ERP_ORDER_NO ?? "");      //ERP订单号
            sb.Append(dto.C_TO_B_QRCODE ?? "");     //扫码支付
            sb.Append(dto.APPIDKEY ?? "");          //AppId&Key

            data = sb.ToString();

            dto.SEND_DATA = data;

            return dto;
        }

        #endregion

        /// <summary>
        /// Saves the POS request as a pos_trans_request_record row. It runs on a background task,
        /// so it uses its own scope and commits by itself.
        /// </summary>
        private void AsyncRecordPosRequestData(PosTransRequestRecordEditDTO dto, DTO_LOGIN_USER_INFO loginUser, string userSsid, WHConfigQueryDTO wh)
        {
            SavePosRecord<PosTransRequestRecordEditDTO, pos_trans_request_record>(dto, wh);
        }

        /// <summary>
        /// Saves the POS reply as a pos_trans_reponse_record row, in the same way as the request.
        /// </summary>
        private void AsyncRecordPosResponseData(PosTransReponseRecordEditDTO dto, DTO_LOGIN_USER_INFO loginUser, string userSsid, WHConfigQueryDTO wh)
        {
            SavePosRecord<PosTransReponseRecordEditDTO, pos_trans_reponse_record>(dto, wh);
        }

        /// <summary>
        /// Maps the DTO to the entity type, inserts it and commits through repositories resolved
        /// from a child container built from wh, so the background write never touches this
        /// request's _repo or _unitofWork.
        /// </summary>
        private static void SavePosRecord<TDto, TEntity>(TDto dto, WHConfigQueryDTO wh) where TEntity : class
        {
            using (var scope = Tools.UnityTool.GetCreateChildContainer(ref wh))
            {
                var taskUnity = scope.WorkContext as IWmsWorkContext;
                taskUnity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().Insert(WmsAutoMapper.Mapper.Map<TDto, TEntity>(dto));
                taskUnity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>().Commit();
            }
        }
    }
}
