using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using SolleVia.DataAgent.Workers.CST.Core;

namespace SolleVia.DataAgent.Workers.CST
{
    /// <summary>
    /// Installs the CAD SDK loader environment on the worker process.
    ///  - SetDllDirectory puts the install path ahead of the process search order so the SDK's
    ///    plain-named native dependencies resolve to the CAD install rather than a copy beside
    ///    the worker.
    ///  - AssemblyResolve loads any managed dependency that exists in the install path.
    /// Nothing is copied out of the CAD install.
    /// </summary>
    internal static class SdkLoader
    {
        private const string SdkAssemblyFile = "TriTech.VisiCAD.dll";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static bool HasSdkAssemblyBesideWorker()
        {
            // Matches any TriTech assembly, not only the main SDK file, since any of them beside
            // the worker would shadow the install copy.
            return Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "TriTech.*.dll").Length > 0;
        }

        public static string SdkFileVersion(string cadInstallPath)
        {
            string path = Path.Combine(cadInstallPath, SdkAssemblyFile);
            // Returns null when the SDK file is missing, so the started log line still gets
            // written.
            return File.Exists(path) ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion : null;
        }

        public static void Install(string cadInstallPath, IWorkerLog log)
        {
            if (!Directory.Exists(cadInstallPath))
            {
                log.Write(
                    "error",
                    "cad_install_path_missing",
                    new Dictionary<string, string> { { "path", cadInstallPath } });
                // Returns without installing resolvers; the session factory then fails on the
                // missing SDK file.
                return;
            }

            // Only assemblies whose file name matches the simple assembly name are found; version
            // and culture are ignored.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                string name = new AssemblyName(args.Name).Name + ".dll";
                string candidate = Path.Combine(cadInstallPath, name);
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };

            // Failure is only logged; native dependencies then fall back to the normal search
            // order.
            if (!SetDllDirectory(cadInstallPath))
            {
                log.Write(
                    "warn",
                    "set_dll_directory_failed",
                    new Dictionary<string, string>
                    {
                        { "error", Marshal.GetLastWin32Error().ToString() }
                    });
            }

            // Set last, for SDK code that opens files by relative path from the install folder.
            Environment.CurrentDirectory = cadInstallPath;
        }
    }
}
