// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: x.QtCopy(), a deep copy
// of an object (DTO, entity row, list of them): every field is copied, objects and collections it holds are
// copied in turn (an object met twice is copied once, so loops stay loops); text, numbers, dates and delegates
// are shared.
namespace Quantum.FrameWorkCore.Utility
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx;

    public static class ObjectCopyExtensions
    {
        private static readonly MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A deep copy of the object (null for null).</summary>
        public static T QtCopy<T>(this T source)
        {
            return (T)Copy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        /// <summary>
        /// A deep copy of the object as TTarget: the copy itself when the object is a TTarget, else a new TTarget
        /// with the copy's values by property name.
        /// </summary>
        public static TTarget QtCopy<TTarget>(this object source)
        {
            var copy = Copy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            if (copy == null || copy is TTarget)
                return (TTarget)copy;
            return (TTarget)AutoMapperTool.MapToType(copy, typeof(TTarget));
        }

        private static object Copy(object source, Dictionary<object, object> copies)
        {
            if (source == null)
                return null;
            var type = source.GetType();
            if (IsShared(type))
                return source;
            if (copies.TryGetValue(source, out var done))
                return done;
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                if (!IsShared(type.GetElementType()))
                {
                    var index = new int[array.Rank];
                    CopyElements(array, arrayCopy, 0, index, copies);
                }
                return arrayCopy;
            }
            var clone = memberwiseClone.Invoke(source, null);
            copies[source] = clone;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsShared(field.FieldType))
                        continue;
                    var value = field.GetValue(source);
                    if (value != null)
                        field.SetValue(clone, Copy(value, copies));
                }
            }
            return clone;
        }

        private static void CopyElements(Array source, Array target, int dimension, int[] index, Dictionary<object, object> copies)
        {
            var lower = source.GetLowerBound(dimension);
            var upper = source.GetUpperBound(dimension);
            for (var i = lower; i <= upper; i++)
            {
                index[dimension] = i;
                if (dimension + 1 < source.Rank)
                    CopyElements(source, target, dimension + 1, index, copies);
                else
                    target.SetValue(Copy(source.GetValue(index), copies), index);
            }
        }

        /// <summary>Values that are kept as they are: text, numbers, dates, enums, delegates, types and reflection objects.</summary>
        private static bool IsShared(Type type)
        {
            if (type.IsPointer || type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid))
                return true;
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                return IsShared(underlying);
            return typeof(Delegate).IsAssignableFrom(type) || typeof(MemberInfo).IsAssignableFrom(type);
        }
    }
}
