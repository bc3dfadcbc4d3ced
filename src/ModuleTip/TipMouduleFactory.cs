/*
 * Creates tip providers by module name, using the work context from construction. MakeInstance
 * builds the Tip subclass named after the module, passing the context and a repository resolved
 * from it. The login user is read once, when the factory is constructed.
 */
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.ModuleTip
{
    /// <summary>
    /// 单据提示工厂类
    /// </summary>
    public class TipMouduleFactory : ITipMouduleFactory
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// Read from UserContext at construction; a later change of login user is not seen by this
        /// instance.
        /// </summary>
        private DTO_LOGIN_USER_INFO loginUser;

        public TipMouduleFactory(IWmsWorkContext unity)
        {
            // 初始化用户信息
            loginUser = UserContext.GetLoginUser();
            this.unity = unity;

        }

        /// <summary>
        /// The tip of the module: the class {module}Tip of this namespace (a Tip), null when the
        /// module has none.
        /// </summary>
        public ITip CreateTipProvide(TipModule module)
        {
            return Common.CommonMethod.MakeInstance<Tip>(module.ToString(), "", "Tip", unity, unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>());
        }
    }
}
