/*
 * Loads a native library with LoadLibrary and hands out its exports as delegates of the signature
 * the caller chooses.
 */
using System;
using System.Runtime.InteropServices;

namespace ValneRia
{
    /// <summary>
    /// ネイティブ DLL (XLL) を読み込み、関数をデリゲートとして取り出す
    /// </summary>
    internal class UnManagedDll
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        private readonly IntPtr hModule;

        public UnManagedDll(string path)
        {
            hModule = LoadLibrary(path);
            // A failed load throws at construction, carrying the path.
            if (hModule == IntPtr.Zero)
            {
                throw new DllNotFoundException(path);
            }
            return;
        }

        internal T GetProcDelegate<T>(string procName) where T : Delegate
        {
            // Looked up per request, so a missing export throws only when that function is used; T
            // must match the native signature.
            IntPtr proc = GetProcAddress(hModule, procName);
            if (proc == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(procName);
            }
            return Marshal.GetDelegateForFunctionPointer<T>(proc);
        }
    }
}
