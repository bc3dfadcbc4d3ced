/*
 * Holds the condition_component passed to Init, which must run before Decide, and leaves Decide
 * and the go-next flag to subclasses.
 */
using Quantum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Web;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    public abstract class ConditionModeBase : IConditionMode
    {
        /// <summary>
        /// Only subclasses set this, and ConfigureConditionMode does so during Decide.
        /// </summary>
        public bool IsCanGoNextIfNoMatchResult { get; protected set; }

        protected condition_component Component { get; private set; }

        public void Init(condition_component component)
        {
            this.Component = component;
        }

        public abstract string Decide();
    }
}
