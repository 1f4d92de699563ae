/*
 * Binds static delegate fields of a given type to functions exported by a native library that is
 * loaded at runtime. Assign picks a platform loader (kernel32 on Windows, libdl on Unix), the
 * loader opens the library by trying several file names, and AssignFromLibrary walks the type's
 * public fields, resolving each marked delegate by entry point name with an A/W suffix fallback. A
 * loader holds one library handle, so Load must succeed before GetSymbol returns anything. If any
 * field fails to resolve, the fields set during that call are reset to null and the library is
 * freed before the exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Gardenor.Common.Helpers
{
    public static class UnmanagedDllLoader
    {
        /// <summary>
        /// On platforms other than Win32NT and Unix this returns without touching any field, so the
        /// delegates stay null.
        /// </summary>
        public static void Assign(Type t, string libName)
        {
            var loader = GetLoader();
            if (loader == null)
                return;
            AssignFromLibrary(t, libName, loader);
        }

        private static void AssignFromLibrary(Type t, string libName, DynamicLibraryLoader dll)
        {
            var loadedFields = new List<FieldInfo>();

            // Throws before the try block, so there is nothing to roll back yet.
            if (!dll.Load(libName))
                throw new DllNotFoundException();
            try
            {
                foreach (var field in t.GetFields())
                {
                    // GetFields without binding flags yields only public fields, and only the
                    // static ones of a delegate type are considered.
                    if (!field.IsStatic || !typeof(Delegate).IsAssignableFrom(field.FieldType))
                        continue;
                    var attributes = field.GetCustomAttributes(typeof(UnmanagedDllAttribute), true);
                    if (attributes == null || attributes.Length != 1)
                        continue;
                    var entryPoint = ((UnmanagedDllAttribute)attributes[0]).EntryPoint;
                    // The constructor default of an empty EntryPoint means the field name is used,
                    // e.g. a field named foo looks up the symbol foo.
                    if (string.IsNullOrEmpty(entryPoint))
                        entryPoint = field.Name;
                    var funcPtrs = field.FieldType.GetCustomAttributes(typeof(UnmanagedFunctionPointerAttribute), true);
                    // A delegate type carrying more than one UnmanagedFunctionPointer attribute is
                    // skipped entirely.
                    if (funcPtrs != null && funcPtrs.Length > 1)
                        continue;
                    var funcPtr = funcPtrs == null || funcPtrs.Length == 0
                        ? null
                        : (UnmanagedFunctionPointerAttribute) funcPtrs[0];
                    // Fields that already hold a delegate are not overwritten and are not recorded
                    // in loadedFields, so a later rollback leaves them alone.
                    if (null != field.GetValue(null))
                        continue;

                    var f = dll.GetSymbol(entryPoint, field.FieldType);

                    // The exact name was not exported, so retry with a suffix picked from the
                    // delegate's CharSet or, for Auto, from the platform character size.
                    if (f == null)
                    {
                        CharSet charSet = CharSet.Auto;
                        if (funcPtr == null || funcPtr.CharSet == CharSet.Auto ||
                            !Enum.IsDefined(typeof(CharSet), funcPtr.CharSet))
                        {
                            // Size 2 gives Unicode and size 1 gives Ansi; any other size leaves
                            // Auto, which makes no second lookup and ends in
                            // EntryPointNotFoundException.
                            switch (Marshal.SystemDefaultCharSize)
                            {
                                case 1:
                                    charSet = CharSet.Ansi;
                                    break;
                                case 2:
                                    charSet = CharSet.Unicode;
                                    break;
                            }
                        }
                        else
                        {
                            charSet = funcPtr.CharSet;
                        }
                        // For entry point MessageBox with Unicode this looks up MessageBoxW; None
                        // or Auto falls through with f still null.
                        switch (charSet)
                        {
                            case CharSet.Ansi:
                                f = dll.GetSymbol(string.Format("{0}A", entryPoint), field.FieldType);
                                break;
                            case CharSet.Unicode:
                                f = dll.GetSymbol(string.Format("{0}W", entryPoint), field.FieldType);
                                break;
                        }
                        if (f == null)
                            throw new EntryPointNotFoundException();
                    }
                    field.SetValue(null, f);
                    loadedFields.Add(field);
                }
                // When no field was bound the handle is released; otherwise the loader is dropped
                // without Free, so the library stays loaded for the bound delegates.
                if (loadedFields.Count == 0)
                    dll.Free();
            }
            catch
            {
                // Undo only the assignments made in this call, then free the library so a failed
                // call leaves no partial binding.
                foreach (var l in loadedFields)
                {
                    l.SetValue(null, null);
                }
                dll.Free();
                throw;
            }
        }

        private static DynamicLibraryLoader GetLoader()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                    return new WindowsDllLoader();
                case PlatformID.Unix:
                    return new UnixSharedLibraryLoader();
                default:
                    return null;
            }
        }


        // ReSharper disable UnusedMethodReturnValue.Local
        // ReSharper disable InconsistentNaming
        private class WindowsDllLoader : DynamicLibraryLoader
        {
            /// <summary>
            /// Evaluated once when the type is initialised, from the process environment variable.
            /// </summary>
            private static readonly string Architecture = GetArchitecture();

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern IntPtr LoadLibrary(string path);

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern IntPtr FreeLibrary(IntPtr library);

            [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern IntPtr GetProcAddress(IntPtr library, string funcName);

            /// <summary>
            /// Null until a load succeeds and reset by Free; each successful LoadFile overwrites
            /// it.
            /// </summary>
            private IntPtr? handle;


            public bool Load(string libName)
            {
                // Check if libName is null
                if (libName == null)
                    return false;

                // Add .dll extension if not there
                string fileName;
                // Case-insensitive check: foo becomes foo.dll, Foo.DLL is kept as is.
                if (libName.ToLower().EndsWith(".dll"))
                    fileName = libName;
                else
                    fileName = string.Format("{0}.dll", libName);

                if (!LoadFile(fileName))
                {
                    // Append base name with architecture
                    var fileName2 = Path.Combine(Architecture, Path.GetFileName(fileName));

                    if (!LoadFile(fileName2))
                        return false;
                }
                return true;
            }

            public void Free()
            {
                if (!handle.HasValue)
                    return;
                FreeLibrary(handle.Value);
                handle = null;
            }

            /// <summary>
            /// Returns null both when nothing is loaded and when the symbol is missing, which is
            /// what triggers the A/W retry.
            /// </summary>
            public Delegate GetSymbol(string symbolName, Type t)
            {
                if (!handle.HasValue)
                    return null;
                var h = GetProcAddress(handle.Value, symbolName);
                return h == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(h, t);
            }

            private static string GetArchitecture()
            {
                return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Process);
            }

            /// <summary>
            /// First tries the name as given, letting the OS search, then the same name under the
            /// directory of the calling assembly.
            /// </summary>
            private bool LoadFile(string fileName)
            {
                var h = LoadLibrary(fileName);
                if (h == IntPtr.Zero)
                {
                    // Path seems to be relative to working directory, lets make it relative to executable
                    var s = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
                    // Append base name to the executable's path
                    var fileName2 = Path.Combine(s, fileName);

                    // Try to load from the new path
                    h = LoadLibrary(fileName2);
                    if (h == IntPtr.Zero)
                        return false;
                }
                handle = h;
                return true;
            }
        }

        private class UnixSharedLibraryLoader : DynamicLibraryLoader
        {
            private static readonly string Architecture = GetArchitecture();

            [DllImport("dl")]
            private static extern IntPtr dlopen(string fileName, int mode);

            [DllImport("dl")]
            private static extern IntPtr dlsym(IntPtr handle, string name);

            [DllImport("dl")]
            private static extern void dlclose(IntPtr handle);

            private IntPtr? handle;

            public bool Load(string libName)
            {
                // Check if libName is null
                if (libName == null)
                    return false;

                // Add .so extension if not there
                string fileName = Path.GetFileName(libName);
                // Case-sensitive here, and any directory in libName is always dropped: dir/foo
                // becomes libfoo.so, while foo.so stays foo.so.
                if (!libName.EndsWith(".so"))
                {
                    fileName = string.Format("lib{0}.so", fileName);
                }

                // Same two-stage search as on Windows: the plain name first, then the name under
                // the architecture subdirectory.
                if (!LoadFile(fileName))
                {
                    // Append base name with architecture
                    var fileName2 = Path.Combine(Architecture, Path.GetFileName(fileName));

                    if (!LoadFile(fileName2))
                        return false;
                }
                return true;
            }

            public void Free()
            {
                if (!handle.HasValue)
                    return;
                dlclose(handle.Value);
                handle = null;
            }

            public Delegate GetSymbol(string symbolName, Type t)
            {
                if (!handle.HasValue)
                    return null;
                var h = dlsym(handle.Value, symbolName);
                return h == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(h, t);
            }

            private static string GetArchitecture()
            {
                // Runs uname -i once at type initialisation and takes the first line of its
                // output, e.g. x86_64, giving a second candidate such as x86_64/libfoo.so.
                var p = Process.Start(new ProcessStartInfo("uname", "-i")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                p.WaitForExit();
                return p.StandardOutput.ReadLine();
            }

            /// <summary>
            /// Mode flags for dlopen; only Lazy is passed by this code.
            /// </summary>
            private class Rtld
            {
                public const int Lazy = 1;
                public const int Now = 2;
                public const int BindingMask = 3;
                public const int Noload = 4;
                public const int DeepBind = 8;
            }

            private bool LoadFile(string fileName)
            {
                // Lazy mode defers resolving the library's own undefined symbols until they are
                // first used.
                var h = dlopen(fileName, Rtld.Lazy);
                if (h == IntPtr.Zero)
                {
                    // Path seems to be relative to working directory, lets make it relative to executable
                    var s = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
                    // Append base name to the executable's path
                    var fileName2 = Path.Combine(s, fileName);

                    // Try to load from the new path
                    h = dlopen(fileName2, Rtld.Lazy);
                    if (h == IntPtr.Zero)
                        return false;
                }
                handle = h;
                return true;
            }
        }
        // ReSharper restore InconsistentNaming
        // ReSharper restore UnusedMethodReturnValue.Local



        private interface DynamicLibraryLoader
        {
            /// <summary>
            /// Load returns false when no candidate file could be opened, and GetSymbol returns
            /// null for an unknown name or before a successful Load.
            /// </summary>
            bool Load(string libName);
            void Free();
            Delegate GetSymbol(string symbolName, Type t);
        }
    }

    /// <summary>
    /// Marks a static delegate field for binding; EntryPoint names the exported function, and
    /// leaving it empty means the field name is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UnmanagedDllAttribute : Attribute
    {
        public string EntryPoint;

        public UnmanagedDllAttribute()
        {
            EntryPoint = String.Empty;
        }
    }
}
