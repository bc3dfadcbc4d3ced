// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: marks
// a property whose value is a code of some kind, with the converter (a service type, resolved from the work
// context) that knows the codes' display texts.
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class ConvertValueAttribute : Attribute
    {
        private readonly string _invokeParams;

        public ConvertValueAttribute(Type converterType, string codeType)
        {
            ConverterType = converterType ?? throw new ArgumentNullException(nameof(converterType));
            _invokeParams = codeType;
        }

        /// <summary>The converter's service type (implements IConvertValue, or has GetConvertDictionary(string)).</summary>
        public Type ConverterType { get; }

        /// <summary>The kind of code, passed to the converter.</summary>
        public string CodeType => _invokeParams;

        /// <summary>The codes of this kind with their display texts, from the converter; null when it gives none.</summary>
        public Dictionary<string, string> GetKeyNameDictionary()
        {
            var converter = ResolveConverter(ConverterType);
            if (converter is IConvertValue typed)
                return typed.GetConvertDictionary(_invokeParams);
            var method = converter.GetType().GetMethod("GetConvertDictionary", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            if (method == null)
                throw new InvalidOperationException($"{ConverterType.FullName} has no GetConvertDictionary(string).");
            var result = method.Invoke(converter, new object[] { _invokeParams });
            if (result == null || result is Dictionary<string, string>)
                return (Dictionary<string, string>)result;
            if (result is IDictionary<string, string> dict)
                return new Dictionary<string, string>(dict);
            throw new InvalidOperationException($"{ConverterType.FullName}.GetConvertDictionary gives {result.GetType().Name}, not a string dictionary.");
        }

        private static object ResolveConverter(Type type)
        {
            var context = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
            object service = null;
            if (context != null)
                service = context.ServiceProvider.GetService(type);
            var root = global::Quantum.Framework.QuantumContexts.Context.RootServiceProvider;
            if (service == null && root != null)
                service = root.GetService(type);
            if (service == null && type.IsClass && !type.IsAbstract)
                service = global::Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance(context?.ServiceProvider ?? root ?? throw new InvalidOperationException("The host has not started."), type);
            return service ?? throw new InvalidOperationException($"No converter is registered for {type.FullName}.");
        }
    }
}
