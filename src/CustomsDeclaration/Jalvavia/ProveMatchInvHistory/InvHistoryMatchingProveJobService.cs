/*
 * Runs the storage billing matching job. Execute validates the request, builds the search
 * conditions, then hands off to Handle, and turns any BusinessException from these steps into an
 * error log entry instead of letting it escape. BuildSearch fixes the search to
 * BILLING_BUSINESS_TYPE_SC = Storage. InitData may append a creation-date lower bound to
 * _conditionItems, the list returned by the ConditionItemExtend override. GetReceivableIds and
 * GetPayableIds page through billing_receivable and billing_payable with the search parameters
 * built for that type and keep only the key column, so InitData must run before them for the day
 * limit to apply.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.Jalvavia;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Jobs;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia.ProveMatchInvHistory
{
    public partial class InvHistoryMatchingProveJobService : BaseJobService<InvHistoryMatchingProveDTO>
    {
        private List<ConditionItem> _conditionItems;
        private List<string> _receiptIds;

        public InvHistoryMatchingProveJobService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _conditionItems = new List<ConditionItem>();

        }
        protected override List<ConditionItem> ConditionItemExtend => _conditionItems;

        protected override Dictionary<string, object> BuildSearch()
        {
            return new Dictionary<string, object>() {
                { "BILLING_BUSINESS_TYPE_SC", "Storage"}
            };
        }

        /// <summary>
        /// 1.校验入参
        /// 2.初始化数据
        /// 3.处理
        /// </summary>
        public override void Execute()
        {
            // A BusinessException from any step skips the steps after it; exceptions of other
            // types are not caught here.
            try
            {
                ValidateParameter();
                InitData();
                Handle();
            }
            catch (BusinessException ex)
            {
                AddErrorLog(ex.Message);
            }
        }

        private void InitData()
        {
            // A blank SELECT_DAYS adds no date limit. For SELECT_DAYS = 7, the item keeps rows
            // created on or after midnight seven days before today, because Now.Date drops the
            // time of day.
            if(!string.IsNullOrEmpty(_requestParam.SELECT_DAYS))
            {
                if(int.TryParse(_requestParam.SELECT_DAYS, out int days) && days > 0)
                {
                    _conditionItems.Add(new ConditionItem()
                    {
                        Field = "CREATED_DATE",
                        Method = QueryMethod.GreaterThanOrEqual,
                        Value = System.DateTime.Now.Date.AddDays(-days)
                    });
                }
                else
                {
                    // Values such as "0", "-3" or "abc" end up here, and Execute logs the message.
                    throw new BusinessException("参数SELECT_DAYS转换失败，只能维护整数");
                }
            }
        }

        private List<string> GetReceivableIds()
        {
            var result = _repo.GetByPage<billing_receivable>(BuildSearchParameters<billing_receivable>(), GetSqlWhereValue(),true)
                    .Select(x => x.RECEIVABLE_ID).ToList();

            return result;
        }

        private List<string> GetPayableIds()
        {
            var result = _repo.GetByPage<billing_payable>(BuildSearchParameters<billing_payable>(), GetSqlWhereValue(), true)
                    .Select(x => x.PAYABLE_ID).ToList();
            return result;
        }
    }
}
