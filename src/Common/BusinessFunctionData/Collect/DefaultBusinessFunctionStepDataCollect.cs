/*
 * Records one step of a business function: when it started and ended, its input and output,
 * whether and why it was skipped, an exception, and errors for single items. Start is taken when
 * the object is built. Collect, Skip and Error settle the outcome. Restart() clears everything but
 * Start, and Restart(DateTime) can only move Start earlier.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 默认业务功能分步数据采集
    /// </summary>
    public class DefaultBusinessFunctionStepDataCollect : IBusinessFunctionStepDataCollect
    {
        private Exception exception;

        /// <summary>
        /// Each entry pairs an item's input with the exception raised for it. Adding entries does
        /// not change IsSkipStep.
        /// </summary>
        private List<Tuple<object, Exception>> partErrors;
        public DefaultBusinessFunctionStepDataCollect()
        {
            this.Reset();
        }

        /// <summary>
        /// Both the constructor and Restart() call this, so a restart also drops every part error
        /// collected so far.
        /// </summary>
        private void Reset()
        {
            this.IsSkipStep = false;
            this.SkipReason = null;
            this.exception = null;
            this.Start = DateTime.Now;
            this.End = null;
            this.Input = null;
            this.Output = null;
            this.partErrors= new List<Tuple<object, Exception>>();
        }

        public string StepName
        {
            get;
            set;
        }

        public bool IsSkipStep
        {
            get;
            private set;
        }

        public DateTime Start
        {
            get;
            private set;
        }

        public DateTime? End
        {
            get;
            private set;
        }

        public string SkipReason
        {
            get;
            private set;
        }

        public object Input
        {
            get;
            private set;
        }

        public object Output
        {
            get;
            private set;
        }

        public bool HasPartError
        {
            get 
            {
                return this.partErrors != null && this.partErrors.Count > 0;
            }
        }

        public void Skip(string reason)
        {
            this.IsSkipStep = true;
            // A null or empty reason marks the step skipped but leaves End and SkipReason as they
            // were. A fresh step therefore keeps End null.
            if (string.IsNullOrEmpty(reason)) return;
            this.End = DateTime.Now;
            this.SkipReason = reason;
        }

        public void Collect(object input, object output)
        {
            // This clears an earlier skip flag but not SkipReason, so a step that was skipped and
            // then collected still carries the old reason.
            this.IsSkipStep = false;
            this.End = DateTime.Now;
            this.Input = input;
            this.Output = output;
        }

        public void Error(Exception ex)
        {
            // The exception message becomes the skip reason. An empty message leaves End unset, as
            // in Skip.
            this.Skip(ex.Message);
            this.exception = ex;
        }

        public void PartError(object input, Exception ex)
        {
            this.partErrors.Add(new Tuple<object, Exception>(input, ex));
        }

        public object GetPartErrors()
        {
            // Returns the live list, so part errors added later also appear in a list obtained
            // earlier.
            return this.partErrors;
        }

        /// <summary>
        /// 重启
        /// </summary>
        public void Restart()
        {
            // Reset stamps a new Start, so the old value is saved first and then put back.
            var start = this.Start;
            this.Reset();
            this.Start = start;
        }

        /// <summary>
        /// 重启
        /// </summary>
        public void Restart(DateTime start)
        {
            // Only moves Start earlier, and nothing else is reset. Example: with Start at 10:05,
            // start 10:00 gives 10:00, while start 10:10 leaves 10:05.
            if (start < this.Start) this.Start = start;
        }
    }
}
