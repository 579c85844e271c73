using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using static HomeSeerShared.HomeSeerSharedPluginBase;

namespace HomeSeerShared
{
    /// <summary>
    /// Logging through HomeSeer's log, and the serialization of action data.
    /// </summary>
    public static class Utilities
    {
        #region Logging

        /// <summary>
        /// Writes an Info message when LogLevel is Info or more.
        /// </summary>
        public static void WriteInfoLog(this HomeSeerSharedPluginBase plugin, string format, params object[] args)
        {
            WriteInfoLog(plugin, LogLevels.Info, format, args);
        }

        /// <summary>
        /// Writes a message of the given level when LogLevel is that level or more.
        /// </summary>
        public static void WriteInfoLog(this HomeSeerSharedPluginBase plugin, LogLevels level, string format, params object[] args)
        {
            if (plugin == null || (int)level > (int)plugin.LogLevel)
            {
                return;
            }
            Write(plugin, "", Format(format, args));
        }

        /// <summary>
        /// Writes a warning; warnings are always written.
        /// </summary>
        public static void WriteWarningLog(this HomeSeerSharedPluginBase plugin, string format, params object[] args)
        {
            Write(plugin, " Warning", Format(format, args));
        }

        /// <summary>
        /// Writes a warning; the level only says how detailed the caller's logging is, warnings
        /// are always written.
        /// </summary>
        public static void WriteWarningLog(this HomeSeerSharedPluginBase plugin, LogLevels level, string format, params object[] args)
        {
            Write(plugin, " Warning", Format(format, args));
        }

        public static void WriteErrorLog(this HomeSeerSharedPluginBase plugin, string format, params object[] args)
        {
            Write(plugin, " Error", Format(format, args));
        }

        /// <summary>
        /// Writes the message and the exception's message as an error; with LogLevel Debug also
        /// the stack trace.
        /// </summary>
        public static void WriteExceptionLog(this HomeSeerSharedPluginBase plugin, Exception ex, string format, params object[] args)
        {
            WriteExceptionLog(plugin, LogLevels.Basic, ex, format, args);
        }

        /// <summary>
        /// As WriteExceptionLog; the stack trace is added when the given level or LogLevel is Debug.
        /// </summary>
        public static void WriteExceptionLog(this HomeSeerSharedPluginBase plugin, LogLevels level, Exception ex, string format, params object[] args)
        {
            if (plugin == null)
            {
                return;
            }
            bool debug = (int)level >= (int)LogLevels.Debug || (int)plugin.LogLevel >= (int)LogLevels.Debug;
            string message = Format(format, args) + ": " + (ex == null ? "" : (debug ? ex.ToString() : ex.GetType().Name + ": " + ex.Message));
            Write(plugin, " Error", message);
        }

        /// <summary>
        /// Writes the whole exception (type, message and stack trace) as an error.
        /// </summary>
        public static void WriteException(this HomeSeerSharedPluginBase plugin, Exception ex)
        {
            if (ex != null)
            {
                Write(plugin, " Error", ex.ToString());
            }
        }

        /// <summary>
        /// The message as given when there are no arguments (it may hold braces), else formatted.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            if (format == null)
            {
                return "";
            }
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + String.Join(", ", args.Select(a => a?.ToString() ?? "null"));
            }
        }

        private static void Write(HomeSeerSharedPluginBase plugin, string typeSuffix, string message)
        {
            if (plugin?.HS == null)
            {
                return;
            }
            try
            {
                plugin.HS.WriteLog(plugin.PluginName + typeSuffix, message);
            }
            catch
            {
                // Logging never throws into the caller.
            }
        }

        #endregion

        #region Serialization

        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new FieldContractResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new RestrictedBinder(),
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
            NullValueHandling = NullValueHandling.Include,
        };

        /// <summary>
        /// The object's fields, public and not, as UTF-8 JSON; null for null.
        /// </summary>
        public static byte[] Serialize(HomeSeerSharedPluginBase plugin, object obj)
        {
            if (obj == null)
            {
                return null;
            }
            string json = JsonConvert.SerializeObject(obj, typeof(object), serializerSettings);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Reads back what Serialize wrote. Returns null for null or empty data, or data that is
        /// not a T; with throwOnError false also for data that cannot be read. The plug-in may be
        /// null (it is only used to log).
        /// </summary>
        public static T Deserialize<T>(HomeSeerSharedPluginBase plugin, byte[] data, bool throwOnError) where T : class
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                string json = Encoding.UTF8.GetString(data);
                return JsonConvert.DeserializeObject<object>(json, serializerSettings) as T;
            }
            catch (Exception ex) when (!throwOnError)
            {
                Utilities.WriteInfoLog(plugin, LogLevels.Debug, "Deserialize {0}: {1}", typeof(T).Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Serializes the instance fields (public and non-public, including those of base
        /// classes and auto-property backing fields) of the application's own types, and creates
        /// them without running constructors. Types of the core library keep Json.NET's handling.
        /// </summary>
        private sealed class FieldContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (UsesFields(objectType) && !objectType.IsAbstract && !objectType.IsInterface)
                {
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                if (!UsesFields(type))
                {
                    return base.CreateProperties(type, memberSerialization);
                }

                List<JsonProperty> properties = new List<JsonProperty>();
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((field.Attributes & FieldAttributes.NotSerialized) != 0)
                        {
                            continue;
                        }
                        JsonProperty property = CreateProperty(field, memberSerialization);
                        property.PropertyName = names.Add(field.Name) ? field.Name : t.Name + "." + field.Name;
                        names.Add(property.PropertyName);
                        property.ValueProvider = new ReflectionValueProvider(field);
                        property.Readable = true;
                        property.Writable = true;
                        property.Ignored = false;
                        properties.Add(property);
                    }
                }
                return properties;
            }

            private static bool UsesFields(Type type)
            {
                return type.Assembly != typeof(object).Assembly && !type.IsPrimitive && !type.IsEnum;
            }
        }

        /// <summary>
        /// Resolves "$type" names only to types that action data can hold: types outside the
        /// framework (the application's own), arrays of allowed types, and generic collections of
        /// the core library whose arguments are allowed or primitive.
        /// </summary>
        private sealed class RestrictedBinder : DefaultSerializationBinder
        {
            private static readonly HashSet<Type> collectionTypes = new HashSet<Type>
            {
                typeof(HashSet<>), typeof(List<>), typeof(SortedSet<>), typeof(Dictionary<,>),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                if (!IsAllowed(type))
                {
                    throw new JsonSerializationException("Type not allowed in action data: " + typeName);
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                if (type == null)
                {
                    return false;
                }
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid))
                {
                    return true;
                }
                if (type.IsGenericType && collectionTypes.Contains(type.GetGenericTypeDefinition()))
                {
                    return type.GetGenericArguments().All(IsAllowed);
                }
                string assembly = type.Assembly.GetName().Name ?? "";
                return type.Assembly != typeof(object).Assembly
                    && !assembly.StartsWith("System", StringComparison.Ordinal)
                    && !assembly.StartsWith("Microsoft", StringComparison.Ordinal)
                    && !assembly.StartsWith("Newtonsoft", StringComparison.Ordinal)
                    && assembly != "netstandard" && assembly != "mscorlib";
            }
        }

        #endregion
    }
}
