using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Common.Libs.ParallelFunctions
{
    public static class Timer
    {
        /// <summary>Runs action and returns how long it took, in milliseconds.</summary>
        public static long GetExecutionTime_ms(Action action)
        {
            Stopwatch sw = Stopwatch.StartNew();
            action();
            return sw.ElapsedMilliseconds;
        }
    }

    public static class ParallelExtensions
    {
        /// <summary>Calls action(item, index) once for every index, in parallel.</summary>
        public static void EachInParallel<T>(this IList<T> items, Action<T, int> action)
        {
            Parallel.For(0, items.Count, i => action(items[i], i));
        }
    }
}
