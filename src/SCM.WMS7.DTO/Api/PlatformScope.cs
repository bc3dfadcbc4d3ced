namespace SCM.WMS7.DTO.Api
{
    using global::Quantum.Framework;
    using global::SCM.RoleManage.DTO;

    /// <summary>
    /// The work context of the platform: the same services as the given context, but its
    /// warehouse is the platform's (PlatformConfig.PlatformWhGid), so that locks and keys taken
    /// through it hold across all warehouses of a shared platform database.
    /// </summary>
    public class PlatformScope : DefaultWmsWorkContext, IWorkContext, IWmsWorkContext
    {
        private readonly WHConfigQueryDTO platformWh;

        public PlatformScope(IWmsWorkContext unity) : base(unity.ServiceProvider)
        {
            platformWh = new WHConfigQueryDTO { WH_GID = PlatformConfig.PlatformWhGid };
            SetWhGid(platformWh.WH_GID);
        }

        public new T Resolve<T>()
        {
            if (typeof(T) == typeof(WHConfigQueryDTO))
                return (T)(object)platformWh;
            return base.Resolve<T>();
        }
    }
}
