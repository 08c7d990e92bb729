/*
 * Declares a factory contract that wraps reference-type instances, or bare long ids, in queue
 * elements and reports an instance's id, name and info as text.
 */
namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// Factory for QueueElements
    /// </summary>
    public interface QueueElementFactory<T> where T:class
    {
        QueueElement<T> Create(T instance);
        QueueElement<T> Create(long id);
        long GetInstanceID(T instance);
        string GetInstanceName(T instance);
        string GetInstanceInfo(T instance);
    }
    //~Interface QueueElementFactory
}
