using System;
using System.Diagnostics;

namespace Velrano.CommonUtilities.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition for at most five seconds and returns its last value.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.ElapsedMilliseconds < 5000)
                System.Threading.Thread.Sleep(5);
            return condition();
        }
    }
}
