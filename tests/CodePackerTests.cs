#pragma warning disable CS0649 // the delegate fields are bound by UnmanagedDllLoader
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Gardenor.Client.Helper;
using Gardenor.Common.Helpers;
using Xunit;

namespace Gardenor.Client.Tuner.Tests
{
    public class CodePackerTests
    {
        static class Packer
        {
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

            static Packer()
            {
                UnmanagedDllLoader.Assign(typeof(Packer), "CodePacker");
            }
        }

        static class Missing
        {
            [UnmanagedDll]
            public static readonly Packer.SizeOfContextInvoker SizeOfContext;
        }

        static ProcessedImageCodeHelper.ProcessedImageCode Code(params ushort[] bounds)
        {
            var code = new ProcessedImageCodeHelper.ProcessedImageCode { Count = (ushort)(bounds.Length / 2), Ranges = new TouchRange[ProcessedImageCodeHelper.MaxRanges] };
            for (int i = 0; i < code.Count; ++i)
                code.Ranges[i] = new TouchRange { min = bounds[2 * i], max = bounds[2 * i + 1] };
            return code;
        }

        static CodeCollection Process(IntPtr context, byte camera, byte frame, ProcessedImageCodeHelper.ProcessedImageCode code)
        {
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CodeCollection)));
            try
            {
                Packer.Process(context, camera, frame, code, buffer);
                return (CodeCollection)Marshal.PtrToStructure(buffer, typeof(CodeCollection));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        static string Groups(CodeCollection c)
        {
            return string.Join(" ", c.Groups.Take(c.Count).Select(g => string.Join("/", g.Ranges.Select(r => r.min + "-" + r.max))));
        }

        // Pack modes as CodePackerHelper.PackMode numbers them: Null 0, IndexMatch 1, CrossOverlap 2.
        [Theory]
        [InlineData(1, "1-2/5-6 3-4/7-8")]
        [InlineData(2, "1-2/5-6 1-2/7-8 3-4/5-6 3-4/7-8")]
        [InlineData(0, "")]
        public void PacksTwoCamerasOfOneFrame(byte mode, string groups)
        {
            IntPtr context = Marshal.AllocHGlobal(Packer.SizeOfContext());
            try
            {
                Packer.Initialize(context, mode, 2);
                Assert.Equal(0, Process(context, 0, 7, Code(9, 9)).Complete);
                // Camera 1 delivers the next frame, so camera 0's frame 7 is dropped.
                Assert.Equal(0, Process(context, 1, 8, Code(5, 6, 7, 8)).Complete);
                CodeCollection done = Process(context, 0, 8, Code(1, 2, 3, 4));
                Assert.Equal(1, done.Complete);
                Assert.Equal(groups, Groups(done));
            }
            finally
            {
                Marshal.FreeHGlobal(context);
            }
        }

        [Fact]
        public void MissingLibraryThrows()
        {
            Assert.Throws<DllNotFoundException>(() => UnmanagedDllLoader.Assign(typeof(Missing), "NoSuchPacker"));
            Assert.Null(Missing.SizeOfContext);
        }
    }
}
