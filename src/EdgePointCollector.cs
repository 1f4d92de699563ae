/*
 * Drops the first ranges of a touch, holds back the newest ones, and gives the median of the rest.
 */
using System;
using System.Collections.Generic;

using Gardenor.Client.Helper;

namespace Gardenor.Client.Tuner
{
    public class EdgePointCollector : IDisposable
    {
        private int collectedCount;
        private static readonly int trimStartCount = 30;
        private static readonly int trimEndCount = 20;
        private static readonly int totalCount = 30;
        private List<TouchRange> touchRanges = new List<TouchRange>();
        private Queue<TouchRange> trimPoints = new Queue<TouchRange>();

        public EdgePointCollector()
        {
            collectedCount = 0;
        }

        public bool pushPoint(TouchRange tr)
        {
            // Pushes 1–30 are dropped. Later ranges queue, and one is committed each time 20 are
            // queued: push 50 commits push 31's range, and push 79 brings the count to 30 and
            // first returns true, with 19 still queued.
            ++collectedCount;
            if (collectedCount <= trimStartCount) return false;
            trimPoints.Enqueue(tr);
            if (trimPoints.Count < trimEndCount) return false;
            touchRanges.Add(trimPoints.Dequeue());
            if (touchRanges.Count < totalCount) return false;
            return true;
        }

        public TouchRange getRange()
        {
            // Sorts a copy by min + max and returns index count / 2, which is 15 for 30 ranges; an
            // empty list has no such index.
            TouchRange[] trs = new TouchRange[touchRanges.Count];
            int count = touchRanges.Count;
            for (int i = 0; i < count; ++i)
            {
                trs[i] = touchRanges[i];
            }
            for (int i = 1; i < count; ++i)
            {
                for (int j = 0; j < i; ++j)
                {
                    if (trs[i].max + trs[i].min < trs[j].max + trs[j].min)
                    {
                        TouchRange tmp = trs[i];
                        trs[i] = trs[j];
                        trs[j] = tmp;
                    }
                }
            }
            return trs[count / 2];
        }

        public void Dispose()
        {
            //nothing
        }
    }
}
