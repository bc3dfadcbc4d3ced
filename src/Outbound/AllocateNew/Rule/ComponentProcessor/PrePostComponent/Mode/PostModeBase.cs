/*
 * Base for post modes: Init stores the component that subclasses read through Component while
 * processing, so Init must precede Process.
 */
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    public abstract class PostModeBase : IPostMode
    {
        protected pre_post_component Component { get; private set; }

        public void Init(pre_post_component component)
        {
            this.Component = component;
        }
        public abstract void Process();
    }
}
