using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NLoptNet;

namespace DSOptimization
{
    public static class NLoptNative
    {
        static int _registered;

        /// <summary>
        /// Points NLoptNet's native library at a copy beside the plug-in if there is one, else at the
        /// system's libnlopt.so.0. Runs once per process.
        /// </summary>
        public static void Register()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 1) return;
            NativeLibrary.SetDllImportResolver(typeof(NLoptSolver).Assembly, (name, assembly, path) =>
            {
                var file = OperatingSystem.IsWindows() ? name + ".dll" : "lib" + name + ".so";
                var beside = Path.Combine(Path.GetDirectoryName(typeof(NLoptNative).Assembly.Location), file);
                return NativeLibrary.Load(File.Exists(beside) ? beside : "libnlopt.so.0");
            });
        }
    }
}
