/*
 * Checks how CodePackerHelper groups two cameras' processed-image codes into one frame under each
 * pack mode. It also checks what UnmanagedDllLoader.Assign does when the named library cannot be
 * found.
 */
using System;
using System.Linq;

using Gardenor.Client.Helper;
using Gardenor.Common.Helpers;
using Xunit;

namespace Gardenor.Client.Tuner.Tests
{
    public class CodePackerTests
    {
        /// <summary>
        /// Holds a single [UnmanagedDll] field for Assign to bind, so a failed load can be seen as
        /// a field left null.
        /// </summary>
        static class Missing
        {
            [UnmanagedDll]
#pragma warning disable CS0649 // bound by UnmanagedDllLoader
            public static readonly CodePacker.SizeOfContextInvoker SizeOfContext;
#pragma warning restore CS0649
        }

        static ProcessedImageCodeHelper.ProcessedImageCode Code(params ushort[] bounds)
        {
            // Count is half the argument count, so an odd last bound is ignored. The Ranges array
            // is always sized to MaxRanges, and slots past Count stay default. For example,
            // Code(1, 2, 3, 4) gives Count 2 with ranges 1-2 and 3-4.
            var code = new ProcessedImageCodeHelper.ProcessedImageCode { Count = (ushort)(bounds.Length / 2), Ranges = new TouchRange[ProcessedImageCodeHelper.MaxRanges] };
            for (int i = 0; i < code.Count; ++i)
                code.Ranges[i] = new TouchRange { min = bounds[2 * i], max = bounds[2 * i + 1] };
            return code;
        }

        // Pack modes by their CodePackerHelper.PackMode numbers: Null 0, IndexMatch 1, CrossOverlap 2.
        [Theory]
        [InlineData(1, "1-2/5-6 3-4/7-8")]
        [InlineData(2, "1-2/5-6 1-2/7-8 3-4/5-6 3-4/7-8")]
        [InlineData(0, "")]
        public void PacksTwoCamerasOfOneFrame(int mode, string groups)
        {
            using (var packer = new CodePackerHelper(2, (CodePackerHelper.PackMode)mode))
            {
                CodeCollection c;
                // The arguments are camera index, frame number and code.
                packer.Process(0, 7, Code(9, 9), out c);
                Assert.Equal(0, c.Complete);
                // Camera 1 delivers the next frame, so camera 0's frame 7 is dropped.
                packer.Process(1, 8, Code(5, 6, 7, 8), out c);
                Assert.Equal(0, c.Complete);
                packer.Process(0, 8, Code(1, 2, 3, 4), out c);
                Assert.Equal(1, c.Complete);
                // IndexMatch pairs range i of camera 0 with range i of camera 1. CrossOverlap
                // pairs every range with every range, giving 2 × 2 = 4 groups. Null still
                // completes the frame but yields no groups.
                Assert.Equal(groups, string.Join(" ", c.Groups.Take(c.Count).Select(g => string.Join("/", g.Ranges.Select(r => r.min + "-" + r.max)))));
            }
        }

        [Fact]
        public void MissingLibraryThrows()
        {
            // "NoSuchPacker" names a library that cannot be loaded.
            Assert.Throws<DllNotFoundException>(() => UnmanagedDllLoader.Assign(typeof(Missing), "NoSuchPacker"));
            Assert.Null(Missing.SizeOfContext);
        }
    }
}
