/*
 * Receivable form of the matching process: it finds a billing_receivable by RECEIVABLE_ID and
 * marks it matched by setting RECEIVABLE_UDF10 to "Y". It rewrites INV_UDF1 on each given
 * inventory history row with one batch update per row. When conditions are built, it drops any
 * PAYABLE_UDF10 filter before the base class adds its own.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Logical;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia.ProveMatchInvHistory
{
  public class ReceivableMatchInvHistoryProcess : MatchInvHistoryBaseProcess<billing_receivable>
  {
    public ReceivableMatchInvHistoryProcess(IWmsWorkContext unity) : base(unity) { }

    public override string ProveType => "Receivable";

    protected override string PrimaryKey => "RECEIVABLE_ID";

    protected override string FlagField => "RECEIVABLE_UDF10";

    protected override void UpdateFlag()
    {
      // Writes the current entity's key into the shared query model's primary-key item, so the
      // batch update below reaches only this receivable.
      UpdateFlagQueryModel.Items.FirstOrDefault(x => x.Field == PrimaryKey).Value = Convert.ToString(PrimaryKeyProp.GetValue(_entity));
      _unitOfWorkWrap.BatchUpdate<billing_receivable>(UpdateFlagQueryModel, x => new billing_receivable() { RECEIVABLE_UDF10 = "Y" });
    }

    protected override void UpdateInvHistoryUdf(List<inventory_history> invHistorys)
    {
      foreach(var invHistory in invHistorys)
      {
        // Sets the shared GUID condition again for each row, so every update touches a single
        // history record.
        UpdateUdfQueryModel.Items.FirstOrDefault(x => x.Field == "GUID").Value = invHistory.GUID;
        var udfValue = GeneratesNewRecord(invHistory.INV_UDF1);
        _unitOfWorkWrap.BatchUpdate<inventory_history>(UpdateUdfQueryModel, x => new inventory_history() { INV_UDF1 = udfValue });
      }
    }

    public override void AddConditionItem(List<ConditionItem> items)
    {
      // Removes the payable flag condition so it does not restrict the receivable query.
      items.RemoveAll(x => x.Field == "PAYABLE_UDF10");
      base.AddConditionItem(items);
    }
  }

  
}
