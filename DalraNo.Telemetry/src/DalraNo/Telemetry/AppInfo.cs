using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DalraNo.Telemetry
{
    /// <summary>
    /// Names and ids of the running program, its user and computer, for logs, files and telemetry.
    /// </summary>
    public static class AppInfo
    {
        private static Assembly Entry => Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;

        /// <summary>
        /// The product name of the running program; it names its settings, log and crash files.
        /// </summary>
        public static string Name { get; } =
            Entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Entry.GetName().Name;

        public static string Version { get; } = Entry.GetName().Version.ToString();

        /// <summary>
        /// A pseudonymous id derived from the user's account, so it is the same on every run.
        /// </summary>
        public static string UserId { get; } = MakeUserId();

        public static string ComputerName => Environment.MachineName;

        private static string MakeUserId()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{Environment.UserDomainName}\\{Environment.UserName}"));
                var bytes = new byte[16];
                Array.Copy(hash, bytes, 16);
                return new Guid(bytes).ToString();
            }
        }
    }
}
