/*
 * Carries one progress step for the fit progress bar; MainForm's handler copies MaxProgressValue
 * into the bar's Maximum and CurrentProgressValue into its Value. Both values are fixed at
 * construction without a range check, so the bar throws if the current value falls outside its
 * range.
 */
using System;

namespace Gardenor.Client.Tuner
{
    public class ProgressCallbackEventArgs : EventArgs
    {
        /// <summary>
        /// Progress Callback event的參數
        /// </summary>
        /// <param name="currentProgressValue">目前的值</param>
        /// <param name="maxProgressValue">最大的值</param>
        public ProgressCallbackEventArgs(int currentProgressValue, int maxProgressValue)
        {
            this.CurrentProgressValue = currentProgressValue; this.MaxProgressValue = maxProgressValue;
        }

        /// <summary>
        /// 目前已走的進度
        /// </summary>
        public int CurrentProgressValue
        {
            get;
            private set;
        }

        /// <summary>
        /// 代表Complete的值
        /// </summary>
        public int MaxProgressValue
        {
            get;
            private set;
        }
    }
}
