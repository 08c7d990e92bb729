using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// A comfortable way to export/import variable names / strings as tags
    /// </summary>
    /// <remarks>%Chances are open to use this concept with file path names</remarks>
    public interface ITaggedParseHelper
    {
        /// <summary>
        /// returns the first tag from the current position.
        /// </summary>
        /// <param name="opening">opening tag character</param>
        /// <param name="closing">closing tag character</param>
        /// <returns></returns>
        /// <remarks>If something goes wrong (no opening or closung tag) an empty string is returned.</remarks>
        string TryReadTag(char opening = '[', char closing = ']');

        /// <summary>
        /// Integration of this tool with macro/variable entities.
        /// </summary>
        /// <param name="candidate">An tag candidate, i.e. a tag-name string</param>
        /// <remarks>Logs an Error.Format in case of unknown tag.</remarks>
        string ProcessTagCandidate(string candidate);
    }
    //~Interface ITaggedParseHelper
}
