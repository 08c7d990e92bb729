using System;

namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// A Value, wich is a arithmetic average
    /// </summary>
    internal interface IAverageCounter
    {
        /// <summary>
        /// Add a value to the average
        /// </summary>
        /// <param name="newValue"></param>
        /// <returns></returns>
        Int32 AddValue(Int32 newValue);

        /// <summary>
        /// empties the counter.
        /// </summary>
        void Reset();
    }
    //~Class IAverageCounter
}
