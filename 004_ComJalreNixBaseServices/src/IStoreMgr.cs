/*
 * Declares writing, removing and checking named files inside a store; writes accept bytes or a
 * string and return a string.
 */
namespace Com.JalreNix.Base.Services
{
    public interface IStoreMgr
    {
        string WriteStoreFile(byte[] content, string store, string filename, string owner);

        string WriteStoreFile(string content, string store, string filename, string owner);

        bool RemoveStoreFile(string store, string filename, string owner);

        bool HasStoreFile(string store, string filename);

    }
}
