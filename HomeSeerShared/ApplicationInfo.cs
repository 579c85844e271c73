using System.Reflection;

namespace HomeSeerShared
{
    /// <summary>
    /// Facts about the running application.
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// The file version of the entry assembly, or "1.0.0.0" when it has none.
        /// </summary>
        public static string FileVersion
        {
            get
            {
                Assembly entry = Assembly.GetEntryAssembly();
                string version = entry?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                return string.IsNullOrEmpty(version) ? "1.0.0.0" : version;
            }
        }
    }
}
