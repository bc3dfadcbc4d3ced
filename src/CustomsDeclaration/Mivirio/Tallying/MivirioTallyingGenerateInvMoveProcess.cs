/*
 * Plans tidy-up moves that empty partly occupied location groups into free locations in other
 * groups. GetProcessData walks the location groups held by the base class. For each group whose
 * size and number of occupied locations match the allowed patterns, it filters and sorts the
 * movable inventory, and BuildInvMoveDetail then gives each row a suggested empty location.
 * Assigned locations go into filterLocs, so later groups in the same run do not get them again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.Tallying
{
    public  class MivirioTallyingGenerateInvMoveProcess: MivirioDefaultGenerateInvMoveProcess
    {
        /// <summary>
        /// 货位放下标记处理 (the work context's location sorter)
        /// </summary>
        private MivirioCommonProcess putdownProcess => unity.Resolve<MivirioCommonProcess>();

        public MivirioTallyingGenerateInvMoveProcess(IWmsWorkContext _unity):base(_unity)
        {
           
        }
        public override List<InvMoveDetailEditDTO> GetProcessData()
        {
            var moves = new List<InvMoveDetailEditDTO>();          
            try
            {
                // Clears the put-down flags on the shared common process before any group is
                // planned.
                putdownProcess.ResetIsPutdown();
                foreach (var locGroup in invLocGroupIdList)
                {
                    var locGroupLoc = locList.Where(x => x.LOC_GROUP == locGroup).ToList();
                    var locGroupCount = locGroupLoc.Count();
                    LogEx.LogInfo($"理货货位组{locGroup}有货位{locGroupCount}个");

                    var groupInvLoc = invLocList.Where(x => x.LOC_GROUP == locGroup).ToList();
                    var locGroupInvLocs = groupInvLoc.Select(x => x.LOC).Distinct().ToList();
                    LogEx.LogInfo($"货位组{locGroup}存在库存货位" + string.Join(",",locGroupInvLocs));
                    var locGroupInvLocCount = locGroupInvLocs.Count();
                     // A group whose every location holds inventory is skipped, as is any group
                     // whose size is neither _8LocCount nor _4LocCount.
                     if(locGroupCount != locGroupInvLocCount)
                    {

                        bool match = false;
                        bool single = false;
                        // A group qualifies when exactly one location is occupied, which also sets
                        // single; when _2LocCount locations are occupied; or, only for a group of
                        // _8LocCount locations, when up to _4LocCount are occupied. Example: a
                        // group of _4LocCount locations with one occupied location gives match and
                        // single both true, so one location is requested.
                        if (locGroupCount == _8LocCount || locGroupCount == _4LocCount)
                        {
                            if (locGroupInvLocCount == 1)
                            {
                                match = true;
                                single = true;
                            }
                            else if (locGroupInvLocCount == _2LocCount)
                            {
                                match = true;
                            }
                            else if (locGroupInvLocCount <= _4LocCount && locGroupCount == _8LocCount)
                            {
                                match = true;
                            }
                            if (match)
                            {
                                FilterCanMoveInv(locGroup,groupInvLoc);           
                                var sortInvLoc = SortLocInv(locGroupLoc,groupInvLoc);
                                // The number of occupied locations is passed as the count of empty
                                // locations to request.
                                moves.AddRange(BuildInvMoveDetail(locGroup,sortInvLoc, locGroupInvLocCount,single));
                            }

                        }
                       
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, and moves already planned for earlier
                // groups are still returned.
                LogEx.LogError(ex);
            }

            if (moves.IsEmpty())
            {
                LogEx.LogInfo("没有需要理货的记录");
            }
            return moves;
        }

        public override List<InvMoveDetailEditDTO> BuildInvMoveDetail(string locGroup,List<vinventory_location> locInvList, int emptyCount, bool isSingleLoc)
        {
            var list = new List<InvMoveDetailEditDTO>();
            // Suggestions exclude locations already in filterLocs and every location of the group
            // being emptied.
            suggestLocProcess.Init(string.Empty, toZoneId,  isSingleLoc, "", x => !filterLocs.Contains(x.LOC) && x.LOC_GROUP != locGroup, null);
            LogEx.LogInfo("需要理货的货位:" + string.Join(",", locInvList.Select(x => x.LOC).ToList()));
            var recommendLoc = suggestLocProcess.GetEmptyLocGroupLoc(emptyCount);
            if (recommendLoc.IsEmpty())
            {
                LogEx.LogInfo($"货位组{locGroup}未找到建议货位");
                return list;
            }
            LogEx.LogInfo("获取推荐货位:" + string.Join(",", recommendLoc));
            foreach (var item in locInvList)
            {
                  // Each inventory row, not each location, takes one recommended location, so rows
                  // beyond the number of suggestions get no move.
                  if (recommendLoc.Count < 1)
                {
                    break;
                }
                var moveDetail = new InvMoveDetailEditDTO();
                moveDetail.Extend(item, string.Empty);
                moveDetail.MOVE_QTY = item.INV_QTY;
                moveDetail.TO_LOC = recommendLoc.FirstOrDefault();
                // Recording the target in filterLocs keeps later groups' suggestions from reusing
                // it, and RemoveAt then moves on to the next recommendation.
                filterLocs.Add(recommendLoc.FirstOrDefault());
                list.Add(moveDetail);
                recommendLoc.RemoveAt(0);
            }
            return list;
        }

      
    }
}
