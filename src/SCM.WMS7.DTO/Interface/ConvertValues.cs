using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.DTO.Interface
{
    /// <summary>Converts DTOs into entities by property name (see AutoMapperTool).</summary>
    public static class ConvertValues
    {
        /// <summary>Copies <paramref name="source"/> onto <paramref name="target"/> and returns the target.</summary>
        public static TTarget As<TSource, TTarget>(TSource source, TTarget target)
        {
            return AutoMapperTool.Map(source, target);
        }

        /// <summary>A new <typeparamref name="TTarget"/> for each item; an empty list for null.</summary>
        public static List<TTarget> For<TSource, TTarget>(IEnumerable<TSource> source)
        {
            return source == null ? new List<TTarget>() : source.Select(s => AutoMapperTool.Map<TSource, TTarget>(s)).ToList();
        }
    }
}
