using System.Linq;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Copies the set (non-null) values of a source object onto a target's properties of the same
    /// name and a compatible type: ValueInjecter.FromUpdated(source).ToTarget(target).
    /// </summary>
    public static class ValueInjecter
    {
        /// <summary>Starts an injection from the values set on <paramref name="source"/>.</summary>
        public static ValueInjection FromUpdated(object source)
        {
            return new ValueInjection(source);
        }
    }
}
