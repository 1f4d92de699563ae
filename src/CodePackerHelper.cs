/*
 * Wraps a native code-packing library. The constructor allocates unmanaged memory for the
 * library's context and for one CodeCollection, then initializes the context with a pack mode and
 * camera count. Process passes one camera's frame code and that buffer to the native Process, then
 * returns a managed copy of the buffer. Dispose frees both blocks and zeroes the pointers, so a
 * second call, such as the one from the finalizer, does nothing. CodePacker holds the native entry
 * points as delegate fields.
 */
using System;

using Gardenor.Client.Helper;
using Gardenor.Otd;
using System.Runtime.InteropServices;
using Gardenor.Common.Helpers;

namespace Gardenor.Client.Tuner
{
    internal class CodePackerHelper : IDisposable
    {
        public enum PackMode
        {
            Null,
            IndexMatch,
            CrossOverlap,
        }

        private IntPtr context;
        private IntPtr codeCollection;

        /// <summary>
        /// 实现对数据包的集合打包 为静态库的使用提供初始化空间
        /// </summary>
        /// <param name="cameraCount"></param>
        /// <param name="packMode"></param>
        public CodePackerHelper(byte cameraCount, PackMode packMode = PackMode.CrossOverlap)
        {
            context = IntPtr.Zero;
            codeCollection = IntPtr.Zero;
            context = Marshal.AllocHGlobal(CodePacker.SizeOfContext());
            codeCollection = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CodeCollection)));
            // The mode goes over as its enum value: 0 for Null, 1 for IndexMatch, 2 for
            // CrossOverlap.
            CodePacker.Initialize(context, (byte)packMode, cameraCount);
        }

        /// <summary>
        /// 利用C接口打包
        /// </summary>
        /// <param name="cameraIndex"></param>
        /// <param name="frameIndex"></param>
        /// <param name="code"></param>
        /// <param name="codeCollection"></param>
        public void Process(byte cameraIndex, byte frameIndex, ProcessedImageCodeHelper.ProcessedImageCode code, out CodeCollection codeCollection)
        {
            // The out parameter shadows the field, so this.codeCollection is the unmanaged buffer,
            // reused by every call.
            CodePacker.Process(context, cameraIndex, frameIndex, code, this.codeCollection);
            codeCollection = (CodeCollection)Marshal.PtrToStructure(this.codeCollection, typeof(CodeCollection));
        }

        // Double-Dispose
        public void Dispose()
        {
            if (context != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(context);
                context = IntPtr.Zero;
            }
            if (codeCollection != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(codeCollection);
                codeCollection = IntPtr.Zero;
            }
        }

        ~CodePackerHelper()
        {
            Dispose();
        }
    }

    internal static class CodePacker
    {
        #region Wrapper
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int InitializeInvoker(IntPtr context, byte packMode, byte cameraCount);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SizeOfContextInvoker();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ProcessInvoker(IntPtr context, byte cameraIndex, byte frameIndex, ProcessedImageCodeHelper.ProcessedImageCode code, IntPtr pCodeCollection);

        [UnmanagedDll(EntryPoint = "SizeOfContext")]
        public static readonly SizeOfContextInvoker SizeOfContext;
        [UnmanagedDll(EntryPoint = "Initialize")]
        public static readonly InitializeInvoker Initialize;
        [UnmanagedDll(EntryPoint = "Process")]
        public static readonly ProcessInvoker Process;

        static CodePacker()
        {
            // Runs before the first use of any member, so Assign receives this type and the name
            // CodePacker before SizeOfContext, Initialize or Process can be read.
            UnmanagedDllLoader.Assign(typeof(CodePacker), "CodePacker");
        }
        #endregion Wrapper
    }
}
