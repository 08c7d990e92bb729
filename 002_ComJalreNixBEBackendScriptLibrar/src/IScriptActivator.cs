/*
 * Declares a lookup that maps a folder to an owner id, given a fallback owner.
 */
namespace Com.JalreNix.BE.Backend.ScriptLibrary
{
    public interface IScriptActivator
    {
        long GetOwner(string folder, long defaultOwner);
    }
}
