/*
 * Handles invoicing for receivable bills: it submits invoice requests to an external invoicing
 * client, cancels them, writes back returned invoice numbers, checks that invoicing is complete
 * and confirms charges. FPSubmit gathers all receivables that share one RECEIVABLE_UDF6 value,
 * looks up the billing party's configuration and a print site the user is authorised for, and
 * sends the titles built by GenerateInvoice. UpdateTorbezaFPInfo later matches a callback to a
 * receivable by RECEIVABLE_UDF7 and stores its INVOICE_NO. FPSuccess and CostInvoiceConfirmCharge
 * then depend on those numbers. Repository, unit of work and warehouse are resolved once per
 * instance, and outcomes are reported as SyncResult with IS_OK "Y" or "N".
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Quantum.Applications;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Wms.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.CustomsDeclaration;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : BaseService, ITorbezaService
    {
        /// <summary>
        /// Work context used to resolve every dependency in the constructor and passed to the
        /// settings lookup behind OmsUrl.
        /// </summary>
        private IWmsWorkContext _unity;

        #region Property

        private IBaseDataServiceEx _baseDataEx;

        private CrudRepositoryBase _repo;

        /// <summary>
        /// Repository updates in this service are followed by Commit(true) on this unit of work,
        /// and its DataContext opens the transaction in CostInvoiceConfirmCharge.
        /// </summary>
        private UnitOfWork<WMS7.Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// Its WH_GID accompanies every submit and cancel call sent to TorbezaClient.
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _wh;

        public TorbezaService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseDataEx = unity.Resolve<IBaseDataServiceEx>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<WMS7.Model.Models.scmwmsContext>>();
            _wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
        }

        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Cached after the first successful lookup; a null result is looked up again on the next
        /// access.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private string _omsUrl;
        /// <summary>
        /// Reads setting SYS-ZC-00004 until a non-empty value is found, so a missing setting
        /// returns null and is retried on each access; the value selects the TorbezaClient
        /// instance.
        /// </summary>
        private string OmsUrl
        {
            get
            {
                if (string.IsNullOrEmpty(_omsUrl))
                {
                    var omsUrl = CacheMethod.GetSetting("SYS-ZC-00004", null, _unity);
                    if (omsUrl != null && !string.IsNullOrEmpty(omsUrl.VALUE))
                    {
                        _omsUrl = omsUrl.VALUE;
                    }
                }
                return _omsUrl;
            }
        }

        private string _ssid;
        /// <summary>
        /// Cached once non-null, like LoginUser.
        /// </summary>
        private string UserSSID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }

                return _ssid;
            }
        }

        #endregion

        #region WMS6.0的接口

        /// <summary>
        /// 回写发票信息
        /// </summary>
        /// <param name="fpdata"></param>
        /// <returns></returns>
        public SyncResult UpdateTorbezaFPInfo(ReturnInvoiceInfo fpdata)
        {
            // Starts as "N", so when no receivable matches, the call reports failure with no error
            // message.
            SyncResult result = new SyncResult {IS_OK ="N" };
            try
            {
                // RECEIVABLE_UDF7 is the value GenerateInvoice sends as FPQQLSH, which ties the
                // returned invoice to the receivable it was requested for.
                var rData = _repo.Get<billing_receivable>(q => q.RECEIVABLE_UDF7 == fpdata.FPQQLSH);
                if(rData != null)
                {
                    rData.INVOICE_NO = fpdata.FPDM_FPHM;

                    // Equipment is linked through SHIPPING_EQUIPMENT_UDF1, which holds the
                    // receivable ID; when no equipment exists, only the receivable is updated.
                    var equipData = _repo.Get<shipping_equipment_detail>(q => q.SHIPPING_EQUIPMENT_UDF1 == rData.RECEIVABLE_ID);

                    if (equipData != null)
                    {
                        equipData.SHIPPING_EQUIPMENT_UDF3 = "Y";//是否已开票
                        _repo.Update(equipData);
                    }

                    //其他数据更新
                    _repo.Update<billing_receivable>(rData);

                    // One commit covers both the equipment flag and the invoice number.
                    _unitofWork.Commit(true);
                    result.IS_OK = "Y";
                }

            }
            catch (Exception ex)
            {
                // IS_OK stays "N" from its initial value.
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }

        public SyncResult FPSubmit(InvoiceData data)
        {
            // IS_OK is only set in the branches below, so when no receivable matches rid, the
            // result keeps its default values.
            SyncResult result = new SyncResult();
            try
            {
                var user = UserContext.GetLoginUser();

                //增加开票抬头
                if (!string.IsNullOrEmpty(data.FP_TITLE) || !string.IsNullOrEmpty(data.COMPANY_NAME) )
                {                    
                    // A billing title is saved only if none with the same INVOICE_TITLE exists, so
                    // repeated submissions do not create duplicates.
                    var sp = new SearchParameters();

                    // FP_TITLE is preferred for the lookup and for the saved record, falling back
                    // to COMPANY_NAME when it is empty.
                    string name = !string.IsNullOrEmpty(data.FP_TITLE) ? data.FP_TITLE : data.COMPANY_NAME;

                    sp.QueryModel.Items.Add(new ConditionItem { Field = "INVOICE_TITLE", Method = QueryMethod.Equal, Value = name});
                    var iTitles = SCMConfigrationClinet.GetInstance().SearchBillingInfoByPage(sp);
                    if (iTitles == null || !iTitles.Any())
                    {
                        SCMConfigrationClinet.GetInstance().SaveBillingInfo(new BillingInfoEditDTO
                        {
                            INVOICE_TITLE = name,
                            TAX_NUMBER = data.FP_TAX_NO,
                            BANK_OF_DEPOSIT = data.FP_OPENING_BANK_ACCOUNT_NUMBER,
                            TAX_REGISTRATION_ADDRESS = data.FP_TAX_ADDRESS,
                            IS_ACTIVE = "Y"
                        });
                    }
                }


                string rid = data.RECEIVABLE_PAYABLE_ID;
                // Every receivable sharing this RECEIVABLE_UDF6 value goes into one submission,
                // one invoice title per receivable.
                var rlist = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rid); //应收账单

                if (rlist.Any())
                {
                    var receivableids = rlist.Select(s => s.RECEIVABLE_ID).ToList();

                    var details = _repo.GetByQuery<billing_receivable_detail>(q => receivableids.Contains(q.RECEIVABLE_ID));  //应收表体

                    var parameters = new SearchParameters();
                    // The first active billing-data record for the party supplies the tax number,
                    // party name and the submit URL.
                    parameters.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" }); //IS_ACTIVE
                    parameters.QueryModel.Items.Add(new ConditionItem { Field = "BILLING_PARTY", Method = QueryMethod.EqualTo, Value = data.BILLING_PARTY }); //开票方
                    var bdata = SCMConfigrationClinet.GetInstance().SearchBillingDataByPage(parameters).FirstOrDefault();     //发票开票方

                    // With IS_ACTIVE removed, print sites are filtered by billing party alone.
                    parameters.QueryModel.Items.RemoveAll(r => r.Field == "IS_ACTIVE");
                    var equipsites = SCMConfigrationClinet.GetInstance().SearchBillingDataPrintSite(parameters);//开票点
                    // Runs backwards so Remove does not shift elements that are still to be
                    // visited. A site is kept only when its comma-separated AUTHORIZED_USERS
                    // contains the user ID exactly; for example, "u1,u2" keeps the site for u2 and
                    // drops it for u3, and an empty list drops it.
                    for (int i = equipsites.Count - 1; i > -1; i--)
                    {
                        var equip = equipsites[i];

                        if (!string.IsNullOrWhiteSpace(equip.AUTHORIZED_USERS))
                        {
                            if (!equip.AUTHORIZED_USERS.Split(',').Contains(user.UserID))
                            {
                                equipsites.Remove(equip);
                            }
                        }
                        else
                        {
                            equipsites.Remove(equip);
                        }
                    }

                    // The first authorised site supplies ORGCODE; when no site remains,
                    // GenerateInvoice sends an empty ORGCODE.
                    var titles = GenerateInvoice(data, bdata, rlist, details, equipsites.FirstOrDefault());  //发票数据

                    var torbezaResult = TorbezaClient.GetInstance(OmsUrl).SubmitFpInfo(bdata.INVOICE_INTERFACE_URL, new InvoiceArgs{ InvoiceTitles = titles }, _wh.WH_GID); //应收账单提交成功

                    // On failure nothing is committed, and the client's msg becomes the error.
                    if (torbezaResult.code == TorbezaResultCode.Success)
                    {
                        // On success only BILLING_PARTY is written back; invoice numbers arrive
                        // later through UpdateTorbezaFPInfo.
                        rlist.ForEach(f => {
                            f.BILLING_PARTY = data.BILLING_PARTY;//开票方
                        });

                        // Persists the BILLING_PARTY set on each tracked receivable above.
                        _unitofWork.Commit(true);
                        result.IS_OK = "Y";
                    }
                    else
                    {
                        result.IS_OK = "N";
                        result.ERROR_MSG = torbezaResult.msg;
                    }
                }
            }
            catch (Exception ex)
            {
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }


        public SyncResult CancelInvoice(ReturnInvoiceInfo data)
        {
            // Changes no local data: it looks up the party's cancel URL (INVOICE_C_INTERFACE_URL)
            // and forwards the request data unchanged.
            SyncResult result = new SyncResult();
            try
            {
                var parameters = new SearchParameters();
                parameters.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" });
                parameters.QueryModel.Items.Add(new ConditionItem { Field = "BILLING_PARTY", Method = QueryMethod.EqualTo, Value = data.BILLING_PARTY });
                var bdata = SCMConfigrationClinet.GetInstance().SearchBillingDataByPage(parameters).FirstOrDefault();

                var torbezaResult = TorbezaClient.GetInstance(OmsUrl).CancelFpInfo(bdata.INVOICE_C_INTERFACE_URL, data, _wh.WH_GID);


                if (torbezaResult.code == TorbezaResultCode.Success)
                {
                   
                    result.IS_OK = "Y";
                }
                else
                {
                    result.IS_OK = "N";
                    result.ERROR_MSG = torbezaResult.msg;
                }
            }
            catch (Exception ex)
            {
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }



            return result;
        }

        /// <summary>
        /// 开票成功
        /// </summary>
        /// <returns></returns>
        public SyncResult FPSuccess(string rpid)
        {
            // Checks whether every receivable in the group has an invoice number, which
            // UpdateTorbezaFPInfo writes.
            SyncResult result = new SyncResult();
            try
            {
                var rlist = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rpid);

                // One missing number fails the whole group; for example, three receivables with
                // one empty INVOICE_NO return "N".
                if (rlist == null || !rlist.Any() || rlist.Any(a => string.IsNullOrEmpty(a.INVOICE_NO)))
                {
                    result.IS_OK = "N";
                    result.ERROR_MSG = R("CustomsDeclaration_000111");
                }
                else
                {
                    result.IS_OK = "Y";
                }
                // The list is serialised whatever the outcome, so the caller can see which
                // receivables still lack numbers; an empty list gives "[]".
                result.DATA = JsonConvert.SerializeObject(rlist);
            }
            catch (Exception ex)
            {
                // IS_OK is not set here, so it keeps its default value.
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }

        #endregion

        private List<InvoiceTitle> GenerateInvoice(InvoiceData data, BillingDataEditDTO bdata, List<billing_receivable> rlist, List<billing_receivable_detail> rDetails, BillingDataPrintSiteQueryDTO bPrintSite)
        {

            // Active ChargeType codes map each charge type to its Chinese description (item name)
            // and its English description (SPBM); ToDictionary throws on a duplicate SYS_CODE, and
            // FPSubmit's catch reports that.
            var sysCodetemp = _repo.GetByQuery<sys_code_detail>(s => s.SYS_CODE_TYPE == "ChargeType" && s.IS_ACTIVE.Equals("Y"));
            Dictionary<string, string> sysCodeCHDic = sysCodetemp.ToDictionary(k => k.SYS_CODE, v => v.SYS_CODE_DESCR_CH);
            Dictionary<string, string> sysCodeENList = sysCodetemp.ToDictionary(k => k.SYS_CODE, v => v.SYS_CODE_DESCR_EN);
            // Details are grouped by receivable, so a receivable without details yields no title.
            // JSHJ is the sum of the group's charges; for example, details of 100 and 50.5 give
            // 150.5. Each detail becomes one item, and a charge type missing from the code lists
            // gets empty strings. rlist.First always finds the receivable, because the details
            // were queried by these IDs.
            return rDetails.GroupBy(g => g.RECEIVABLE_ID).Select(s => new InvoiceTitle
            {
                FPQQLSH = rlist.First(f => f.RECEIVABLE_ID == s.Key).RECEIVABLE_UDF7,
                FPLX = "4", //负数发票为红冲
                XSF_NSRSBH = bdata.TAX_NUMBER,
                XSF_MC = bdata.BILLING_PARTY,
                GMF_NSRSBH = data.FP_TAX_NO,
                GMF_MC = data.COMPANY_NAME,
                GMF_DZDH = data.FP_TAX_ADDRESS,
                GMF_YHZH = data.FP_OPENING_BANK_ACCOUNT_NUMBER,
                KPR = bdata.BILLING_PARTY,
                JSHJ = Convert.ToDouble(s.Sum(s1 => s1.RECEIVABLE_CHARGE)), //价税合计
                BZ = data.FP_REMARK,
                ORGCODE = bPrintSite != null ? bPrintSite.PRINT_SITE_NO : string.Empty,
                Items = s.Select(s1 => new InvoiceDetail
                {
                    XMMC = sysCodeCHDic.ContainsKey(s1.CHARGE_TYPE_SC) ? sysCodeCHDic[s1.CHARGE_TYPE_SC] : string.Empty, //项目名称
                    XMJSHJ = Convert.ToDouble(s1.RECEIVABLE_CHARGE), // 项目价税合计
                    SL = Convert.ToDouble(s1.TAX_RATE), // 税率
                    SPBM = sysCodeENList.ContainsKey(s1.CHARGE_TYPE_SC) ? sysCodeENList[s1.CHARGE_TYPE_SC] : string.Empty,  //商品编码
                    GGXH = rlist.First(f => f.RECEIVABLE_ID == s.Key).RECEIVABLE_UDF5, //规格型号
                    DW = R("CustomsDeclaration_000112"), //单位
                    XMSL = Convert.ToDouble(s1.BILLING_QTY)
                }).ToList()
            }).ToList();

        }


        

        public SyncResult CostInvoiceConfirmCharge(string rpid)
        {
            string ssid = UserContext.GetUserSessionID();

            DTO_LOGIN_USER_INFO loginU = UserContext.GetLoginUser();

            // The outer transaction spans the per-item Commit(true) calls, so a failure on a later
            // receivable rolls back updates already committed for earlier ones.
            using (var b = _unitofWork.DataContext.Database.BeginTransaction())
            {

                try
                {
                    //账单信息
                    var rlist = _repo.GetByQuery<billing_receivable>(q => q.RECEIVABLE_UDF6 == rpid);

                    // No receivables is an error, unlike in FPSubmit, which silently does nothing.
                    if (!rlist.Any())
                    {
                        throw new BusinessException(R("CustomsDeclaration_000113"));
                    }

                    //获取付款方式
                    string paymentmode = rlist.First().PAYMENT_MODE;

                    // The first receivable's payment mode decides for the whole group; mode "30"
                    // skips the invoice-number requirement.
                    if (paymentmode != "30")
                    {
                        if (rlist.Any(a => string.IsNullOrEmpty(a.INVOICE_NO)))
                        {
                            throw new BusinessException(R("CustomsDeclaration_000114"));
                        }
                    }

                    var receivableids = rlist.Select(s=>s.RECEIVABLE_ID).ToList();

                    var equips = _repo.GetByQuery<shipping_equipment_detail>(q => receivableids.Contains(q.SHIPPING_EQUIPMENT_UDF1));

                    // All receivables are assumed to belong to the first equipment's order; an
                    // empty equipment list makes First throw, which rolls back.
                    string orderid = equips.First().SHIPPING_ORDER_ID;

                    var order = _repo.GetByID<shipping_order>(orderid);

                    foreach (var item in rlist)
                    {
                        var equip = equips.FirstOrDefault(f => f.SHIPPING_EQUIPMENT_UDF1 == item.RECEIVABLE_ID);

                        // Mode "S100" raises a message event carrying order and bill fields; a
                        // result with Flag false aborts the whole confirmation.
                        if (item.PAYMENT_MODE == "S100")
                        {
                            var retResult = SCMMessageClinet.GetInstance().ExcuteEvent("", R("Processor_BillingVoucher_000018"), loginU.TTID, Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new[]
                                {
                                    order.OUTBOUND_ID,     //业务NO
                                    R("Processor_BillingVoucher_000024"),    //业务类型
                                    order.SHIPPING_ORDER_ID,//相关单据
                                    item.TOTAL_CONTRACT_CHARGE+"",        //总费用
                                    order.WH_ID.Split('.').LastOrDefault(),    //仓库
                                    item.CHARGE_OBJECT_ID,//客户编码
                                    item.CHARGE_OBJECT_NAME,//客户名称 
                                    R("Processor_BillingVoucher_000021"),
                                    loginU.UserID
                                })
                            );

                            if (retResult != null && retResult.Flag == false)
                            {
                                throw new BusinessException(R(string.Format(R("CustomsDeclaration_000116"), retResult.Msg)));                               
                            }
                        }

                        // Unless the mode or the current status is 30, the receivable's status
                        // becomes that of the last invoice-status row (type "10", STATUS at most
                        // 30, ordered by SEQ_NO) whose status is not 15. Rows without an execution
                        // date are stamped along the way. For example, rows with statuses 10, 15
                        // and 30 in that order leave the status at 30. If no row qualifies, the
                        // status keeps its current value.
                        decimal status = item.STATUS;
                        if (item.PAYMENT_MODE != "30" && status!= 30)
                        {
                            var result = _repo.GetQueryableByQuery<billing_invoice_status>(q => q.INVOICE_ID == item.RECEIVABLE_ID && q.INVOICE_TYPE == "10", false).OrderBy(o=>o.SEQ_NO).Where(s=>s.STATUS <= 30).ToList();
                                if (result !=null && result.Count >0)
                                {
                                foreach (var biStatus in result)
                                {
                                    if (biStatus.STATUS+""!="15")
                                    {
                                        if (biStatus.EXECUTE_DATE == null || biStatus.EXECUTE_DATE== new DateTime())
                                        {
                                            biStatus.EXECUTE_DATE = DateTime.Now;
                                            biStatus.EXECUTE_BY = loginU.UserID;
                                            _repo.Update(biStatus);
                                        }
                                        status = (decimal)biStatus.STATUS;
                                    }
                                }
                                }
                            item.STATUS = status;
                            item.UPDATED_DATE = System.DateTime.Now;
                            item.UPDATED_BY = loginU.UserID;
                            _repo.Update(item);

                            _unitofWork.Commit(true);
                        }
                        // Mode "10" cannot be confirmed before the status reaches 30; throwing
                        // here rolls back everything done so far.
                        if (item.PAYMENT_MODE == "10" && item.STATUS != 30)
                        {
                            throw new BusinessException("未付款完成不能确认");
                        }
                        if (equip != null)
                        {
                            // Marks the linked equipment as cost-checked; receivables without
                            // equipment skip this.
                            equip.EQIPMENT_STATUS = OrderEquipmentStatus.CostCheck.ToString();
                            equip.UPDATED_DATE = System.DateTime.Now;
                            equip.UPDATED_BY = loginU.UserID;
                            _repo.Update(equip);
                            _unitofWork.Commit(true);
                        }


                    }
                    // Completes the transaction only after every receivable has passed its checks.
                    b.Commit();
                }
                catch(Exception e)
                {
                    try
                    {
                        // A failed rollback is only logged, so the caller still receives the
                        // original error message.
                        b.Rollback();
                    }
                    catch (Exception fe)
                    {
                        LogEx.LogDebug(fe.Message);
                    }
                    return new SyncResult { IS_OK = "N", ERROR_MSG = e.Message };
                }
            }

            return new SyncResult { IS_OK = "Y" };
        }
    }
}
