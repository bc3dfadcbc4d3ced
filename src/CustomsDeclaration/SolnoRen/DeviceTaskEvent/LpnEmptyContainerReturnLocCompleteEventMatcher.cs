/*
 * Handles a completed LpnEmptyContainerReturnLoc device task from the EquipmentTask module. The
 * event takes the locations named in the task details, loads them, and sets each one's STATUS to
 * OK. It throws when no detail names a location or when none of the named locations exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Dto._Core.EventTrigger;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Location = SCM.WMS7.Model.Models.location;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class LpnEmptyContainerReturnLocCompleteEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched
        {
            get
            {
                return args =>
                {
                    if (TheTaskIsCompleted(args))
                    {
                        if (args.Task.TASK_TYPE == nameof(DeviceTaskType.LpnEmptyContainerReturnLoc))
                        {
                            return args.Task.MODULE == nameof(Module.EquipmentTask);
                        }
                    }

                    return false;
                };
            }
        }

        public override Func<EventArgs, BaseEvent> BuildEvent
        {
            get
            {
                return args => new LpnEmptyContainerReturnLocCompleteEvent(args);
            }
        }
    }

    public class LpnEmptyContainerReturnLocCompleteEvent : BaseEvent
    {

        protected List<string> LocIds;

        public LpnEmptyContainerReturnLocCompleteEvent(EventArgs args) : base(args)
        {
            // Details with a null or empty LOC are skipped. Duplicates stay in the list, but the
            // Contains query still returns each location once.
            LocIds = task.Details.Where(x => !String.IsNullOrEmpty(x.LOC)).Select(x => x.LOC).ToList();
        }

        protected override void Handle()
        {
            this.GetLocations().ForEach(l =>
            {
                // The status is set on the tracked location entities; nothing is saved explicitly
                // here.
                l.STATUS = nameof(Location_Status.OK);
            });
        }

        protected List<Location> GetLocations()
        {
            if (!this.LocIds.Any())
            {
                throw new BusinessException("没有找到任务明细中的货位数据");
            }

            // Locations that are not found are ignored, as long as at least one matches.
            var locs = dbContext.locations.Where(x => LocIds.Contains(x.LOC)).ToList();
            if (!locs.Any())
            {
                throw new BusinessException("没有找到匹配的货位");
            }

            return locs;
        }
    }
}
