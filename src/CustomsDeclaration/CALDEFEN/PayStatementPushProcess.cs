/*
 * Pushes one approved payable statement to the DEC feedback API in stages. Init stores the id;
 * Execute loads the statement and its details, validates them, then sends the single interface
 * call for the first unfinished stage: header, then details, then the ShenHe call. The header
 * flags O_BPS_UDF1 and O_BPS_UDF6 and each detail's O_BPSD_UDF1 mark the stages, and O_BPS_UDF3
 * holds a retry count; this class reads them but writes none of them.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.CALDEFEN
{
    public class PayStatementPushProcess
    {
        private CrudRepositoryBase repo;

        private string id;
        private billing_pay_statement order;
        private List<billing_pay_statement_detail> details;

        private DECClient client;

        private WHConfigQueryDTO whModel;
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold (repository, work context, the DEC client and the warehouse), from the container (no constructor set them).</summary>
        public PayStatementPushProcess(CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unity = unity;
            client = unity.Resolve<DECClient>();
            whModel = unity.Resolve<WHConfigQueryDTO>();
        }

        public void Init(string id)
        {
            this.id = id;
        }

        public void Execute()
        {
            // Loading comes first because every check and the push read order and details. Within
            // Validation, CheckOrder must also run first, since the other checks dereference
            // order.
            SetRalationData();
            Validation();

            Push();
        }

        private void Push()
        {
            // The stages are checked in order and each returns after its push, so one Execute
            // sends at most one call. With the header flag at Y, one detail at N and UDF6 at N,
            // only the detail interface is sent.
            if (order.O_BPS_UDF1 != "Y")
            {
                PushDec("FeedbackPayStatement2Bms");
                return;
            }

            if (order.O_BPS_UDF1 == "Y")
            {
                if (details.Any(a => (a.O_BPSD_UDF1) != "Y"))
                {
                    PushDec("FeedbackPayStatementDetail2Bms");
                    return;
                }
            }

            // An empty detail list counts as all details done, so the ShenHe call follows the
            // header stage directly.
            if (order.O_BPS_UDF1 == "Y" && order.O_BPS_UDF6 != "Y")
            {
                if (!details.Any(a => (a.O_BPSD_UDF1) != "Y"))
                {
                    PushDec("FeedbackPayStatement2BmsShenHe");
                }
            }
        }

        private void PushDec(string interfaceStr)
        {
            DECClient.DECArgs<string> dECClient = new DECClient.DECArgs<string>();
            dECClient.TTID = UserContext.GetLoginUser()?.TTID;
            dECClient.Whs = whModel.WH_GID;
            dECClient.Interface = interfaceStr;
            dECClient.ExArg1 = id;

            // The path is fixed, and the host is read from the cached system setting on every
            // push, so a changed setting applies to the next call; the response is not read.
            var url = $"Pro/FeedbackApi/";
            var host = CacheSysSetting.GetSettingValue(unity, "SYS-CALDEFEN-10002");

            client.SetBaseUrl(host);

            client.Post<object, object>(url, dECClient);
        }

        private void Validation()
        {
            CheckOrder();
            CheckOrderStatus();
            CheckRetry();
            CheckHasComplete();
        }

        private void SetRalationData()
        {
            order = repo.GetByID<billing_pay_statement>(id);
            details = repo.GetByQuery<billing_pay_statement_detail>(a => a.STATEMENT_ID == id).ToList();
        }

        private void CheckOrder()
        {
            if (order == null)
            {
                throw new BusinessException(C.R($"应付对账[{id}]不存在，请检查"));
            }
        }

        private void CheckOrderStatus()
        {
            if (order.STATEMENT_STATUS != 20)
            {
                throw new BusinessException(C.R($"应付对账[{id}]不是批准状态，请检查"));
            }
        }

        private void CheckRetry()
        {
            int num = 0;
            // A missing or non-numeric count parses as 0 and passes; a count of 3 or more stops
            // the push.
            int.TryParse(order.O_BPS_UDF3, out num);
            if (num >= 3)
            {
                throw new BusinessException(C.R($"应付对账[{id}]重试次数已超过三次，请检查"));
            }
        }

        private void CheckHasComplete()
        {
            // Because this throws when every stage is flagged, any statement that passes
            // validation leaves Push exactly one stage to send.
            if (order.O_BPS_UDF1 == "Y" && order.O_BPS_UDF6 == "Y")
            {
                if (!details.Any(a => (a.O_BPSD_UDF1) != "Y"))
                {
                    throw new BusinessException(C.R($"应付对账[{id}]已推送完成，请检查"));
                }
            }
        }

    }

}
