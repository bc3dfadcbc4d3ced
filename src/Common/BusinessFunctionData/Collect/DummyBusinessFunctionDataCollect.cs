/*
 * Null-object versions of the business function data-collection interfaces.
 * DummyBusinessFunctionDataCollects reports every function as present and hands out one shared
 * EmptyBusinessFunctionDataCollect. That collector in turn hands out one shared step collector,
 * which always reports skipped and discards whatever it is given.
 * NotExistBusinessFunctionDataCollect has no steps and refuses Add and Get.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    public class DummyBusinessFunctionDataCollects : IBusinessFunctionDataCollects
    {
        /// <summary>
        /// One instance serves every Get, and Get overwrites its Name. For example, after Get(A)
        /// then Get(B), both returned references are the same object named B.
        /// </summary>
        EmptyBusinessFunctionDataCollect emptyCollect;

        public DummyBusinessFunctionDataCollects(
            EmptyBusinessFunctionDataCollect notExistCollect)
        {
            emptyCollect = notExistCollect;
        }

        /// <summary>
        /// True for any name, so callers always go on to Get and never see a missing function.
        /// </summary>
        public bool Contains(FunctionName functionName)
        {
            return true;
        }

        /// <summary>
        /// Add, Remove and Restart do nothing, so no collector is ever registered or replaced.
        /// </summary>
        public void Add(FunctionName functionName, IBusinessFunctionDataCollect collect)
        {
        }

        public void Remove(FunctionName functionName)
        {
        }

        public void Restart(FunctionName functionName)
        {
        }

        public IBusinessFunctionDataCollect Get(FunctionName functionName)
        {
            emptyCollect.Name = functionName;
            return emptyCollect;
        }

        /// <summary>
        /// No steps are recorded, so there is never a start date.
        /// </summary>
        public DateTime? GetStartDate(FunctionName functionName, string stepName)
        {
            return null;
        }
    }

    public class EmptyBusinessFunctionDataCollect : IBusinessFunctionDataCollect
    {
        /// <summary>
        /// Shared by all Get calls, with StepName overwritten each time, like the function
        /// collector above.
        /// </summary>
        EmptyBusinessFunctionStepDataCollect step;

        public EmptyBusinessFunctionDataCollect(
            EmptyBusinessFunctionStepDataCollect step)
        {
            this.step = step;
            // An empty array exposed as IList, so it is fixed-size and adding to it throws
            // NotSupportedException.
            StepNames = new string[] { };
        }

        public IList<string> StepNames { get; private set; }

        public FunctionName Name { get; set; }

        public void Add(string stepName, IBusinessFunctionStepDataCollect step)
        {
        }

        public IBusinessFunctionStepDataCollect Get(string stepName)
        {
            step.StepName = stepName;
            return step;
        }

        /// <summary>
        /// No step ever runs, so there is no last step name.
        /// </summary>
        public string GetLastStepName()
        {
            return null;
        }
    }

    public class EmptyBusinessFunctionStepDataCollect : IBusinessFunctionStepDataCollect
    {
        public EmptyBusinessFunctionStepDataCollect()
        {
            // IsSkipStep is get-only and set true here, so every caller that checks it skips the
            // step. Skip does nothing, and SkipReason stays empty.
            IsSkipStep = true;
        }

        public string StepName { get; set; }

        public bool IsSkipStep { get; }

        /// <summary>
        /// Input and Output are never assigned, so both are always null.
        /// </summary>
        public object Input { get; }

        public object Output { get; }

        /// <summary>
        /// Start gives the current time on every read, so two reads can differ. End is always null.
        /// </summary>
        public DateTime Start => DateTime.Now;

        public bool HasPartError => false;

        public DateTime? End => null;

        public string SkipReason => string.Empty;

        public void Skip(string reason)
        {
        }

        /// <summary>
        /// Collect, Error, PartError and Restart discard their arguments. That is why HasPartError
        /// stays false and GetPartErrors returns null.
        /// </summary>
        public void Collect(object input, object output)
        {
        }

        public void Error(Exception ex)
        {
        }

        public void PartError(object input, Exception ex)
        {
        }

        public void Restart()
        {
        }

        public object GetPartErrors()
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the empty collector, this one throws NotSupportedException from Add and Get. Only
    /// Name, the empty StepNames and the null last step are usable.
    /// </summary>
    public class NotExistBusinessFunctionDataCollect :
        IBusinessFunctionDataCollect
    {
        public NotExistBusinessFunctionDataCollect()
        {
            StepNames = new string[] { };
        }

        public FunctionName Name { get; set; }

        public IList<string> StepNames { get; private set; }

        public void Add(string stepName, IBusinessFunctionStepDataCollect step)
        {
            throw new NotSupportedException();
        }

        public IBusinessFunctionStepDataCollect Get(string stepName)
        {
            throw new NotSupportedException();
        }

        public string GetLastStepName()
        {
            return null;
        }
    }
}
