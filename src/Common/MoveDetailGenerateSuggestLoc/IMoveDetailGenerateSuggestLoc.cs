/*
 * Init takes a move id, line ids and a suggest-location setting, and Execute returns a list of
 * SyncResult entries.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.MoveDetailGenerateSuggestLoc
{
    public interface IMoveDetailGenerateSuggestLoc
    {
        void Init(string moveId,List<decimal> lineIds, MoveSuggestLocEditDTO suggestLocSetting);

        List<SyncResult> Execute();
    }
}
