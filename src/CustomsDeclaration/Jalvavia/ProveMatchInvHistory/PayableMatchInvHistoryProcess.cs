/*
 * Applies the shared matching flow to billing_payable. The key is PAYABLE_ID, a matched record
 * gets PAYABLE_UDF10 = Y, and each matched inventory_history row gets the key added to INV_UDF2
 * through GeneratesNewRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia.ProveMatchInvHistory
{
    public class PayableMatchInvHistoryProcess : MatchInvHistoryBaseProcess<billing_payable>
    {
        public PayableMatchInvHistoryProcess(IWmsWorkContext unity) : base(unity)
        {
        }

        public override string ProveType => "Payable";

        protected override string PrimaryKey => "PAYABLE_ID";

        protected override string FlagField => "PAYABLE_UDF10";

        protected override void UpdateFlag()
        {
            // Points the reused query model at the current PAYABLE_ID, so the batch update touches
            // only this record.
            UpdateFlagQueryModel.Items.FirstOrDefault(x => x.Field == PrimaryKey).Value = Convert.ToString(PrimaryKeyProp.GetValue(_entity));
            //生成更新表达式
            Expression<Func<billing_payable, billing_payable>> updateFlagValueExpression =
                x => new billing_payable() { PAYABLE_UDF10 = BoolString.Y };

            _unitOfWorkWrap.BatchUpdate(UpdateFlagQueryModel, updateFlagValueExpression);
        }

        protected override void UpdateInvHistoryUdf(List<inventory_history> invHistorys)
        {
            // Each row gets its own batch update because the new INV_UDF2 value depends on that
            // row's current value; the same GUID model is retargeted each time.
            foreach (var invHistory in invHistorys)
            {
                //更新查询条件
                UpdateUdfQueryModel.Items.FirstOrDefault(x => x.Field == "GUID").Value = invHistory.GUID;
                //追加新值，最多保留前3个值
                var udfValue = GeneratesNewRecord(invHistory.INV_UDF2);
                //生成表达式
                Expression<Func<inventory_history, inventory_history>> updateUdfValueExpression =
                    x => new inventory_history() { INV_UDF2 = udfValue };

                _unitOfWorkWrap.BatchUpdate(UpdateUdfQueryModel, updateUdfValueExpression);
            }
        }

        public override void AddConditionItem(List<ConditionItem> items)
        {
            // A RECEIVABLE_UDF10 condition would filter on a receivable flag, so it is removed
            // before the PAYABLE_UDF10 filter is appended.
            items.RemoveAll(x => x.Field == "RECEIVABLE_UDF10");

            base.AddConditionItem(items);
        }
    }
}
