/*
 * Init takes a move id, its line ids and suggestion settings; Execute generates suggested
 * locations and returns a list of SyncResult.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.MoveDetailGenerateSuggestLoc
{
    public interface IMoveDetailGenerateSuggestLoc
    {
        void Init( string moveId, List<decimal> lineIds , MoveSuggestLocEditDTO suggestLocSetting);

        List<SyncResult> Execute();
    }
}
