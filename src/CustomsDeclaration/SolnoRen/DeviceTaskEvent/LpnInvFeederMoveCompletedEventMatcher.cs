/*
 * Matches a completed LpnInvFeederMove device task from the EquipmentTask module and builds a
 * LpnInvFeederMoveCompletedEvent from its arguments.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Dto._Core.EventTrigger;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class LpnInvFeederMoveCompletedEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched
        {
            get
            {
                // Both the type and the module must match a completed task; any other case returns
                // false and no event is built.
                return args =>
                {
                    if (TheTaskIsCompleted(args))
                    {
                        if (args.Task.TASK_TYPE == nameof(DeviceTaskType.LpnInvFeederMove))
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
                return args => new LpnInvFeederMoveCompletedEvent(args);
            }
        }
    }
}
