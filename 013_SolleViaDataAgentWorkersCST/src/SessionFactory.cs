using System.IO;
using System.Runtime.CompilerServices;
using SolleVia.DataAgent.Workers.CST.Core;

namespace SolleVia.DataAgent.Workers.CST
{
    internal static class SessionFactory
    {
        public static ICstSdkSession Create(string cadInstallPath, IWorkerLog log)
        {
            // Checked here so a missing SDK surfaces as a CstSdkException instead of a type load
            // failure.
            if (!File.Exists(Path.Combine(cadInstallPath, "TriTech.VisiCAD.dll")))
            {
                throw new CstSdkException("sdk_failure", "The CAD install path has no SDK.", cadInstallPath, null);
            }

            // Kept in a separate method so the JIT never resolves the VisiCAD types until the
            // loader environment has been installed.
            return CreateSession(log);
        }

        /// <summary>
        /// NoInlining keeps VisiCadSession out of Create's compiled body, so its types resolve only
        /// when this method runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ICstSdkSession CreateSession(IWorkerLog log)
        {
            return new VisiCadSession(log);
        }
    }
}
