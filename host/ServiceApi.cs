using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Host
{
    /// <summary>
    /// The services the container holds from the service assembly, by class name, with the public
    /// methods that Panda.DynamicWebApi's attributes leave on the web API.
    /// </summary>
    public class ServiceCatalog
    {
        private readonly Dictionary<string, Type> services = new(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> Names => services.Keys.Where(k => !k.Contains('.'));

        public static ServiceCatalog FromContainer(ILifetimeScope root, Assembly serviceAssembly)
        {
            var catalog = new ServiceCatalog();
            // The registered classes, and the others that the container builds on demand (AnyConcreteTypeNotAlreadyRegisteredSource).
            var types = root.ComponentRegistry.Registrations
                .Select(r => r.Activator.LimitType)
                .Concat(serviceAssembly.GetTypes().Where(t => t.IsPublic))
                .Where(t => t.Assembly == serviceAssembly && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters)
                .Where(IsServed)
                .Distinct()
                // Where customer code declares a class of the same name (FENLARIA's BaseInfoService...), the core one is served.
                .OrderBy(t => (t.Namespace ?? "").StartsWith("FENLARIA") || (t.Namespace ?? "").Contains("CustomsDeclaration") ? 1 : 0);
            foreach (var type in types)
            {
                catalog.services.TryAdd(type.Name, type);
                // By full name too: classes of one name in several namespaces (a customer's copy of a core service).
                catalog.services.TryAdd(type.FullName, type);
            }
            return catalog;
        }

        /// <summary>
        /// Services (classes named ...Service, and their newer forms ...ServiceNew), the automation and curl jobs
        /// (the subclasses of a BaseJobService&lt;TRequest&gt;), the copilot (the registered
        /// ILargeLanguageModelProcessor) and Panda.DynamicWebApi's web APIs (IDynamicWebApi, [DynamicWebApi] and
        /// [DynamicWebApiController]); [DynamicWebApi(false)] on the class or one of its interfaces keeps it off
        /// the web API.
        /// </summary>
        private static bool IsServed(Type type)
        {
            var api = type.Name.EndsWith("Service", StringComparison.Ordinal)
                      || type.Name.EndsWith("ServiceNew", StringComparison.Ordinal)
                      || IsJob(type)
                      || typeof(SCM.WMS7.Service.LargeLanguageModel.ILargeLanguageModelProcessor).IsAssignableFrom(type)
                      || typeof(Panda.DynamicWebApi.IDynamicWebApi).IsAssignableFrom(type)
                      || type.GetCustomAttributes<DynamicWebApiAttribute>(true).Any();
            return api && type.GetInterfaces().Append(type)
                .SelectMany(t => t.GetCustomAttributes<DynamicWebApiAttribute>(true))
                .All(a => a.IsDynamicWebApi);
        }

        /// <summary>
        /// An automation or curl job (src/Jobs/BaseJobService and the customers' BaseJobService): the caller sets its
        /// request and executes it in one call (SetRequest, then Execute), as DalvavexService.AutoPalletized runs one.
        /// </summary>
        public static bool IsJob(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition().Name == "BaseJobService`1")
                    return true;
            return false;
        }

        public Type Find(string name) => services.TryGetValue(name, out var type) ? type : null;

        public static IEnumerable<MethodInfo> Methods(Type type, string name)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                            && !m.IsSpecialName && !m.ContainsGenericParameters
                            && m.DeclaringType != typeof(object)
                            && m.GetCustomAttribute<NonDynamicMethodAttribute>() == null
                            && (m.GetCustomAttribute<DynamicWebApiAttribute>()?.IsDynamicWebApi ?? true));
        }
    }

    /// <summary>
    /// Route scheme: GET or POST /api/{Service}/{Method}. Arguments come by parameter name from the
    /// query string or from a JSON object in the body; a method with one complex parameter also
    /// takes that object as the whole body. The result is written as JSON.
    /// </summary>
    public static class ServiceApi
    {
        public static void MapServiceApi(this IEndpointRouteBuilder endpoints, ServiceCatalog catalog)
        {
            endpoints.MapGet("/api", () => Results.Json(catalog.Names.OrderBy(n => n)));
            // The suite's sign-in (a stand-in): the session id it gives is sent back as header or cookie "ssid".
            endpoints.MapPost("/signin", (string loginName, string warehouse) =>
                SCM.StandIns.SuiteSignIn.SignIn(loginName, warehouse) is string ssid
                    ? Results.Json(new { ssid })
                    : Results.Json(new { error = "sign-in refused" }, statusCode: StatusCodes.Status401Unauthorized));
            endpoints.MapMethods("/api/{service}/{method}", new[] { "GET", "POST" },
                (HttpContext context, string service, string method) => Invoke(context, catalog, service, method));
        }

        private static async Task Invoke(HttpContext context, ServiceCatalog catalog, string service, string method)
        {
            var type = catalog.Find(service);
            var candidates = type == null ? new List<MethodInfo>() : ServiceCatalog.Methods(type, method).ToList();
            if (candidates.Count == 0)
            {
                await Write(context, StatusCodes.Status404NotFound, new { error = $"No method {service}/{method}" });
                return;
            }

            JToken body = null;
            if (context.Request.ContentLength != 0 && context.Request.Body != null)
            {
                using var reader = new StreamReader(context.Request.Body);
                var text = await reader.ReadToEndAsync();
                if (!string.IsNullOrWhiteSpace(text))
                    body = JToken.Parse(text);
            }
            var named = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in context.Request.Query)
                named[pair.Key] = new JValue(pair.Value.ToString());
            if (body is JObject obj)
                foreach (var property in obj.Properties())
                    named[property.Name] = property.Value;

            // Among overloads that take the same names, the one whose parameters take the values' kinds (a list for
            // a JSON array) is called.
            var target = candidates
                .OrderByDescending(m => m.GetParameters().Count(p => named.ContainsKey(p.Name)))
                .ThenByDescending(m => m.GetParameters().Count(p => named.TryGetValue(p.Name, out var value) && TakesKind(p.ParameterType, value)))
                .ThenBy(m => m.GetParameters().Length)
                .First();
            try
            {
                var args = Bind(target.GetParameters(), named, body, context.RequestServices);
                var instance = context.RequestServices.GetService(type);
                // A job's Execute takes the request body as the job's request (BaseJobService.SetRequest) first.
                if (ServiceCatalog.IsJob(type) && target.Name == "Execute" && target.GetParameters().Length == 0)
                    type.GetMethod("SetRequest", new[] { typeof(object) })?.Invoke(instance, new object[] { body ?? new JObject() });
                var result = target.Invoke(instance, args);
                if (result is Task task)
                {
                    await task;
                    var resultProperty = task.GetType().GetProperty("Result");
                    result = target.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
                }
                // A method marked [UnitOfWork] saves the request's unit of work when it returns, as the
                // framework's interception did.
                if (Quantum.Framework.UnitOfWorkAttribute.IsUnitOfWork(target))
                    ((Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>)context.RequestServices.GetService(typeof(Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>)))?.Commit();
                await Write(context, StatusCodes.Status200OK, result);
            }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                // The failing call and its stack go to the host's log, as the framework's host logged them.
                context.RequestServices.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?.CreateLogger("SCM.WMS7.Host.ServiceApi")
                    .LogError(inner, "{Service}/{Method} failed", service, method);
                await Write(context, StatusCodes.Status500InternalServerError, new { error = inner.Message, type = inner.GetType().Name });
            }
        }

        private static bool TakesKind(Type type, JToken value)
        {
            var isList = type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
            return value.Type == JTokenType.Array ? isList : !isList;
        }

        private static object[] Bind(ParameterInfo[] parameters, Dictionary<string, JToken> named, JToken body, IServiceProvider services)
        {
            // A parameter of a service type (the work context, ...) is the request's service, as ASP.NET takes such
            // parameters from the container; the others come from the request.
            var container = services.GetService(typeof(IServiceProviderIsService)) as IServiceProviderIsService;
            bool FromServices(ParameterInfo p) => p.ParameterType.IsInterface && container?.IsService(p.ParameterType) == true;
            var complex = parameters.Where(p => !IsSimple(p.ParameterType) && !FromServices(p)).ToList();
            var bodyIsWhole = body != null && complex.Count == 1 && !parameters.Any(p => named.ContainsKey(p.Name) && body is JObject o && o.Property(p.Name, StringComparison.OrdinalIgnoreCase) != null);
            return parameters.Select(p =>
            {
                if (FromServices(p))
                    return services.GetService(p.ParameterType);
                if (bodyIsWhole && p == complex[0])
                    return body.ToObject(p.ParameterType);
                if (named.TryGetValue(p.Name, out var token))
                    return token.ToObject(p.ParameterType);
                if (p.HasDefaultValue)
                    return p.DefaultValue;
                return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }).ToArray();
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                   || type == typeof(DateTime) || type == typeof(Guid);
        }

        private static Task Write(HttpContext context, int status, object value)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(value));
        }
    }
}
