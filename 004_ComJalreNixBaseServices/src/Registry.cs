/*
 * Declares registries of items with a registered count and a maximum count; the disableable
 * variant adds items, toggles them enabled, and exposes enabled items and a total count.
 */
using System.Collections.Generic;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.Services
{
    public interface IRegistry<T>
    {
        bool CheckRegistry(T element);
        int GetRegisteredCount();
        int GetMaximumCount();
        List<T> Items { get; }
    }

    public interface IRegistryDisableable<T> : IRegistry<T>
    {
        int GetTotalCount();

        IEnumerable<T> GetEnabledItems();

        int AddItem(T item);
        bool DisableItem(T item);
        bool EnableItem(T item);
    }
}
