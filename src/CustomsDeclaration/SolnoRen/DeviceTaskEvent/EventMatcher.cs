/*
 * Pairs a predicate that decides whether an event applies to given EventArgs with a factory that
 * builds that event; subclasses supply both.
 */
using Quantum.Framework;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public abstract class EventMatcher
    {
        /// <summary>
        /// True only when the task's EXECUTE_STATUS equals MoveComplete; subclasses combine it with
        /// their own checks.
        /// </summary>
        protected Func<EventArgs, bool> TheTaskIsCompleted = args => args.Task.EXECUTE_STATUS == (int)DTO.Enum.DeviceInterActiveTaskStatus.MoveComplete;

        public abstract Func<EventArgs, bool> IsMatched { get; }

        public abstract Func<EventArgs, BaseEvent> BuildEvent { get; }
    }
}
