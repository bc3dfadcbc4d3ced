using System;

namespace FENLARIA.WMS7.Service
{
    /// <summary>
    /// The enum helpers of the service layer (<see cref="global::SCM.WMS7.Service.EnumExtensions"/>),
    /// under the FENLARIA services' namespace.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>The member's number as text ("1" for a member of value 1).</summary>
        public static string OrdinalCode(this Enum e) => global::SCM.WMS7.Service.EnumExtensions.OrdinalCode(e);

        /// <summary>The member's [Description] text, else its name.</summary>
        public static string GetDescription(this Enum e) => global::SCM.WMS7.Service.EnumExtensions.Description(e);
    }
}
