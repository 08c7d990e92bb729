/*
 * Declares contracts for performance counter wrappers: IPerfmonCtr is the public view for naming,
 * reading, resetting, opening and closing a counter, and the internal interfaces list each counter
 * kind's update operations.
 */
using System;
using System.Diagnostics;
using SRLog = Com.JalreNix.Util.Logging.Log;

namespace Com.JalreNix.Util.Windows
{
    // -------------------------------------------------------------
    // perfmon counter
    // -------------------------------------------------------------
    public interface IPerfmonCtr
    {
        String CategoryName { get; }
        String CounterDescription { get; }
        String CounterName { get; }
        String InstanceName { get; }

        PerformanceCounterType CtrType { get; }

        Single GetValue();
        void Reset();

        int Open();
        void Close();
        void Dispose();
    }

    // --------------
    // interfaces for counter types
    // --------------
    internal interface HasInstances
    {
        bool AddInstance(String InstanceName);
        void RemoveInstance(String InstanceName);
    }

    internal interface ItemCounter
    {
        void Inc();
        void Dec();
        void Inc(int delta);
        void Set(int newValue);
    }

    internal interface UsageCounter
    {
        /// <summary>
        /// UsageCounter and DurationCounter have the same Inc(TimeSpan) signature, so a class
        /// implementing both satisfies them with one method unless it implements them explicitly.
        /// </summary>
        void Inc(TimeSpan duration);
    }

    internal interface DurationCounter
    {
        void Inc(TimeSpan duration);
    }

    internal interface ElapsedCounter
    {
        void Start();
    }

    internal interface PercentCounter
    {
        void Inc(bool doCount);
        void Set(int newValue, int baseValue);
    }


    /// <summary>
    /// InUsePercCounter inherits the value-side Inc, Dec and Set from ItemCounter and adds separate
    /// methods for the base value.
    /// </summary>
    internal interface InUsePercCounter : ItemCounter
    {
        void Set(int newValue, int baseValue);
        void IncBase();
        void DecBase();
        void IncBase(int delta);
        void SetBase(int baseValue);
    }
}
