// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Service), which can't be had: the
// base of the application services: filling the audit fields of a row before it is saved, setting a
// property by name, numbering detail lines, resolving collaborators from the current work context, the object
// mapper and the business error.
namespace Quantum.FrameWorkCore.BaseClass.Service
{
    using global::System;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.Reflection;
    using global::Quantum.FrameWorkCore.UserSession;

    public class BaseService
    {
        /// <summary>T resolved from the work context of the running flow (request or task).</summary>
        protected T Resolve<T>()
        {
            var context = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext
                          ?? throw new InvalidOperationException("There is no current work context to resolve " + typeof(T).FullName + " from.");
            return context.Resolve<T>();
        }

        /// <summary>The application's object mapper (declared profile maps, else by property name).</summary>
        public global::AutoMapper.IMapper Mapper
        {
            get
            {
                if (global::Quantum.FrameWorkCore.EFEx.WmsMapper.Current == null)
                    global::Quantum.Framework.QuantumContexts.Context.RootServiceProvider?.GetService(typeof(global::AutoMapper.IMapper));
                return global::Quantum.FrameWorkCore.EFEx.WmsMapper.Current;
            }
        }

        private ServiceLogger logger;

        /// <summary>The service's logger (lines go to the framework log, marked with the service's name).</summary>
        public ServiceLogger Logger => logger ??= new ServiceLogger(GetType().Name);

        /// <summary>Whether the service narrows its queries to what the login user is authorised for.</summary>
        public bool IsUseUserAuth { get; set; }

        /// <summary>Stops the operation with a business error carrying the message.</summary>
        protected void ThrowWMSBusinessException(string message)
        {
            throw new global::Quantum.FrameWorkCore.ExceptionEx.BusinessException(message);
        }

        /// <summary>
        /// Fills the audit fields of a row from the logged-in user and the clock: CREATED_BY / CREATED_DATE
        /// when they are still empty (a new row), UPDATED_BY / UPDATED_DATE always, and TTID when it is empty.
        /// Fields the row type does not have are skipped; with no logged-in user only the dates are set.
        /// With <paramref name="modify"/> (a change of an existing row) the CREATED_ fields are left alone.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel, bool modify = false)
        {
            if (oraModel == null)
                return;
            var type = oraModel.GetType();
            var now = DateTime.Now;
            var user = UserContext.GetLoginUser();
            var userId = user?.UserID;

            if (!modify)
            {
                SetIfEmpty(type, oraModel, "CREATED_DATE", now);
                SetIfEmpty(type, oraModel, "CREATED_BY", userId);
            }
            Set(type, oraModel, "UPDATED_DATE", now);
            if (userId != null)
                Set(type, oraModel, "UPDATED_BY", userId);
            SetIfEmpty(type, oraModel, "TTID", user?.TTID);
        }

        /// <summary>
        /// Sets the named property of <paramref name="obj"/> to <paramref name="value"/>, converted to the
        /// property's type. Returns false when the object has no such writable property or the value does not
        /// convert; with <paramref name="throwOnError"/> those cases throw instead.
        /// </summary>
        public static bool CheckAndSetPropertyValue(object obj, string propertyName, object value, bool throwOnError = false)
        {
            if (obj == null || string.IsNullOrEmpty(propertyName))
            {
                if (throwOnError)
                    throw new ArgumentException("No object or property name.");
                return false;
            }
            var prop = obj.GetType().GetPropertyInfoFromCache(propertyName);
            if (prop == null || !prop.CanWrite)
            {
                if (throwOnError)
                    throw new MissingMemberException(obj.GetType().Name, propertyName);
                return false;
            }
            try
            {
                prop.SetValue(obj, ConvertTo(value, prop.PropertyType));
                return true;
            }
            catch (Exception ex) when (!throwOnError && (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException))
            {
                return false;
            }
        }

        /// <summary>The next detail line id after <paramref name="maxLineId"/>, which is moved on to it.</summary>
        public decimal GetNextLineIdByMaxLineId(ref decimal maxLineId)
        {
            maxLineId = maxLineId + 1;
            return maxLineId;
        }

        private static object ConvertTo(object value, Type targetType)
        {
            if (value == null)
                return null;
            var target = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (target.IsInstanceOfType(value))
                return value;
            if (value is string s && s.Length == 0 && target != typeof(string))
                return null;
            if (target.IsEnum)
                return value is string es ? Enum.Parse(target, es, true) : Enum.ToObject(target, value);
            if (target == typeof(Guid))
                return Guid.Parse(value.ToString());
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static void Set(Type type, object obj, string name, object value)
        {
            var prop = type.GetPropertyInfoFromCache(name);
            if (prop == null || !prop.CanWrite)
                return;
            var target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (value != null && !target.IsInstanceOfType(value))
                return;
            prop.SetValue(obj, value);
        }

        private static void SetIfEmpty(Type type, object obj, string name, object value)
        {
            var prop = type.GetPropertyInfoFromCache(name);
            if (prop == null || !prop.CanRead || value == null)
                return;
            var current = prop.GetValue(obj);
            var empty = current == null
                        || (current is string cs && cs.Length == 0)
                        || (current is DateTime cd && cd == default(DateTime));
            if (empty)
                Set(type, obj, name, value);
        }
    }
}
