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

        /// <summary>The classes that a registration of the container names (not those it builds on demand).</summary>
        private readonly HashSet<Type> registeredClasses = new();

        public IEnumerable<string> Names => services.Keys.Where(k => !k.Contains('.'));

        public static ServiceCatalog FromContainer(ILifetimeScope root, Assembly serviceAssembly)
        {
            var catalog = new ServiceCatalog();
            catalog.registeredClasses.UnionWith(root.ComponentRegistry.Registrations
                .SelectMany(r => r.Services).OfType<Autofac.Core.TypedService>()
                .Select(s => s.ServiceType).Where(t => t.IsClass));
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

        /// <summary>Whether the class is a service that a registration of the container names (InboundInfoService, ...;
        /// not a DTO or model it registers, such as WHConfigQueryDTO).</summary>
        public bool IsRegisteredClass(Type type) => registeredClasses.Contains(type) && IsServed(type);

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
    /// takes that object as the whole body. The result is written as JSON; a method with ref or out parameters
    /// answers {"result": its result, and each such parameter's value under its name}. POST /api/{Service} with a
    /// JSON array of calls ({"method": ..., "args": {...}}) calls them in order on one instance of the
    /// service, in one scope, and answers the last result.
    /// </summary>
    public static class ServiceApi
    {
        /// <summary>
        /// Reads the arguments: a JSON object whose member "$type" names a class of the service assembly (its full
        /// name, or its name where only one class has it) becomes that class, wherever the parameter's type leaves
        /// the item's class open (object, List&lt;object&gt;); a "$type" naming anything else is refused.
        /// </summary>
        private static readonly JsonSerializer ArgumentReader = JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
            SerializationBinder = new ServiceTypeBinder()
        });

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
            endpoints.MapPost("/api/{service}", (HttpContext context, string service) => InvokeSequence(context, catalog, service));
        }

        private static async Task<JToken> ReadBody(HttpContext context)
        {
            if (context.Request.ContentLength == 0 || context.Request.Body == null)
                return null;
            using var reader = new StreamReader(context.Request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        private static async Task Invoke(HttpContext context, ServiceCatalog catalog, string service, string method)
        {
            var type = catalog.Find(service);
            if (type == null || !ServiceCatalog.Methods(type, method).Any())
            {
                await Write(context, StatusCodes.Status404NotFound, new { error = $"No method {service}/{method}" });
                return;
            }
            var body = await ReadBody(context);
            var named = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in context.Request.Query)
                named[pair.Key] = new JValue(pair.Value.ToString());
            try
            {
                var result = await Call(context, catalog, type, context.RequestServices.GetService(type), method, named, body);
                await Write(context, StatusCodes.Status200OK, result);
            }
            catch (Exception ex)
            {
                await Fail(context, ex, service, method);
            }
        }

        /// <summary>
        /// The calls of a JSON array, in order, on one instance: what one call keeps on the service (Init, SetParam,
        /// SetIsCommit ...) is there for the next, as the web layer that called these services in one request had it.
        /// The first call that fails ends the sequence and answers 500 with its index.
        /// </summary>
        private static async Task InvokeSequence(HttpContext context, ServiceCatalog catalog, string service)
        {
            var type = catalog.Find(service);
            if (type == null)
            {
                await Write(context, StatusCodes.Status404NotFound, new { error = $"No service {service}" });
                return;
            }
            if (await ReadBody(context) is not JArray calls || calls.Count == 0 || calls.Any(c => c is not JObject))
            {
                await Write(context, StatusCodes.Status400BadRequest, new { error = "The body is a JSON array of calls {\"method\": ..., \"args\": {...}}" });
                return;
            }
            var instance = context.RequestServices.GetService(type);
            object result = null;
            for (var index = 0; index < calls.Count; index++)
            {
                var method = (string)calls[index]["method"];
                if (string.IsNullOrEmpty(method) || !ServiceCatalog.Methods(type, method).Any())
                {
                    await Write(context, StatusCodes.Status404NotFound, new { error = $"No method {service}/{method}", call = index });
                    return;
                }
                try
                {
                    result = await Call(context, catalog, type, instance, method, new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase), calls[index]["args"]);
                }
                catch (Exception ex)
                {
                    await Fail(context, ex, service, method, index);
                    return;
                }
            }
            await Write(context, StatusCodes.Status200OK, result);
        }

        /// <summary>
        /// Calls the method on the instance with the named arguments and the body's, and saves the request's work when
        /// the call returned without an exception and answered no failure (a result or item with IS_OK "N"), as the web
        /// layer that dispatched these calls completed each one's unit of work ([UnitOfWork] methods whatever they
        /// answer): a service that leaves its changes to its caller (LabelService.BatchCreateLabel,
        /// WavePickTaskService.ManualAssign, BillingService.SavePayableAjust's wrap) is saved too.
        /// </summary>
        private static async Task<object> Call(HttpContext context, ServiceCatalog catalog, Type type, object instance, string method,
            Dictionary<string, JToken> named, JToken body)
        {
            if (body is JObject obj)
                foreach (var property in obj.Properties())
                    named[property.Name] = property.Value;

            // Among overloads that take the same names, the one whose parameters take the values' kinds (a list for
            // a JSON array) is called.
            var target = ServiceCatalog.Methods(type, method)
                .OrderByDescending(m => m.GetParameters().Count(p => named.ContainsKey(p.Name)))
                .ThenByDescending(m => m.GetParameters().Count(p => named.TryGetValue(p.Name, out var value) && TakesKind(p.ParameterType, value)))
                .ThenBy(m => m.GetParameters().Length)
                .First();
            var args = Bind(target.GetParameters(), named, body, context.RequestServices, catalog);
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
            // As an app service commits its work (AppServiceCommon.Commit: the wrap's pending rows and SQL, then the
            // unit of work, in one transaction), when it left work to save; a call outside a warehouse (no sign-in) has no database to save to.
            if (Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.CurDeskWareHouse != null
                && (Quantum.Framework.UnitOfWorkAttribute.IsUnitOfWork(target) || !AnswersFailure(result))
                && context.RequestServices.GetRequiredService<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>().HasPendingWork)
                SCM.WMS7.Service.Common.ApplicationService.AppServiceCommon.Commit(context.RequestServices.GetRequiredService<Quantum.Framework.IWmsWorkContext>());
            // A method's ref and out values are answered beside its result, by parameter name: {"result": ..., "errmsg": ...}.
            var byRef = target.GetParameters().Where(p => p.ParameterType.IsByRef).ToList();
            if (byRef.Count == 0)
                return result;
            var answer = new Dictionary<string, object> { ["result"] = result };
            foreach (var p in byRef)
                answer[p.Name] = args[p.Position];
            return answer;
        }

        /// <summary>Whether the result, or an item of it, is a row with IS_OK "N" (SyncResult and its kind).</summary>
        private static bool AnswersFailure(object result)
        {
            bool Failed(object item) => item != null && item.GetType().GetProperty("IS_OK")?.GetValue(item) as string == "N";
            return result is System.Collections.IEnumerable items && result is not string
                ? items.Cast<object>().Any(Failed)
                : Failed(result);
        }

        private static Task Fail(HttpContext context, Exception ex, string service, string method, int? call = null)
        {
            var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            // The failing call and its stack go to the host's log, as the framework's host logged them.
            context.RequestServices.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?.CreateLogger("SCM.WMS7.Host.ServiceApi")
                .LogError(inner, "{Service}/{Method} failed", service, method);
            return Write(context, StatusCodes.Status500InternalServerError, call == null
                ? new { error = inner.Message, type = inner.GetType().Name }
                : new { error = inner.Message, type = inner.GetType().Name, call });
        }

        private static bool TakesKind(Type type, JToken value)
        {
            var isList = type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
            return value.Type == JTokenType.Array ? isList : !isList;
        }

        private static object[] Bind(ParameterInfo[] parameters, Dictionary<string, JToken> named, JToken body, IServiceProvider services, ServiceCatalog catalog)
        {
            // A parameter of a service type (the work context, a service class such as InboundInfoService ...) is the
            // request's service, as ASP.NET takes such parameters from the container; the others come from the request.
            var container = services.GetService(typeof(IServiceProviderIsService)) as IServiceProviderIsService;
            bool FromServices(ParameterInfo p) => p.ParameterType.IsInterface ? container?.IsService(p.ParameterType) == true : catalog.IsRegisteredClass(p.ParameterType);
            var complex = parameters.Where(p => !IsSimple(p.ParameterType) && !FromServices(p)).ToList();
            var bodyIsWhole = body != null && complex.Count == 1 && !parameters.Any(p => named.ContainsKey(p.Name) && body is JObject o && o.Property(p.Name, StringComparison.OrdinalIgnoreCase) != null);
            return parameters.Select(p =>
            {
                if (FromServices(p))
                    return services.GetService(p.ParameterType);
                if (bodyIsWhole && p == complex[0])
                    return body.ToObject(p.ParameterType, ArgumentReader);
                if (named.TryGetValue(p.Name, out var token))
                    return token.ToObject(p.ParameterType, ArgumentReader);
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

        /// <summary>The classes a "$type" member may name: those of the service assembly.</summary>
        private sealed class ServiceTypeBinder : Newtonsoft.Json.Serialization.ISerializationBinder
        {
            private static readonly Lazy<ILookup<string, Type>> ByName = new(() => WmsHost.ServiceAssembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters)
                .SelectMany(t => new[] { (t.FullName, t), (t.Name, t) })
                .ToLookup(p => p.Item1, p => p.t));

            public Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != null && assemblyName != WmsHost.ServiceAssembly.GetName().Name)
                    throw new JsonSerializationException($"$type {typeName}, {assemblyName}: not a class of {WmsHost.ServiceAssembly.GetName().Name}");
                var found = ByName.Value[typeName].Distinct().ToList();
                return found.Count == 1 ? found[0] : throw new JsonSerializationException(found.Count == 0
                    ? $"$type {typeName}: no class of {WmsHost.ServiceAssembly.GetName().Name} has that name"
                    : $"$type {typeName}: several classes have that name, give the full name");
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = serializedType.Assembly.GetName().Name;
                typeName = serializedType.FullName;
            }
        }
    }
}
