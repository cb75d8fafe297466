/*
 * Records the executing assembly's version, full name and load time once, and compares the
 * defining assembly of other objects against them.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;

namespace GrasshopperAI.Utils
{
    public static class VersionTracker
    {
        public static readonly Version CurrentVersion;
        public static readonly string CurrentAssemblyFullName;
        public static readonly DateTime LoadTime;

        /// <summary>
        /// Runs once, before the first use of any member, so LoadTime is the local time of that
        /// first access.
        /// </summary>
        static VersionTracker()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            CurrentVersion = asm.GetName().Version;
            CurrentAssemblyFullName = asm.FullName;
            LoadTime = DateTime.Now;
        }

        public static bool IsFromCurrentAssembly(object obj)
        {
            if (obj == null) return false;
            // Full names include the version, culture and public key token, so the same type from
            // an assembly with another version gives false.
            return obj.GetType().Assembly.FullName == CurrentAssemblyFullName;
        }

        public static Version GetObjectVersion(object obj)
        {
            if (obj == null) return null;
            return obj.GetType().Assembly.GetName().Version;
        }

        public static bool HasVersionMismatch(object obj)
        {
            if (obj == null) return false;
            Version objVersion = GetObjectVersion(obj);
            return objVersion != null && objVersion != CurrentVersion;
        }

        public static string VersionString =>
            $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";
    }
}
