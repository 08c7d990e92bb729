namespace Com.JalreNix.Util.Util
{
    /// <summary>
    /// A helper for text-to-object builders
    /// </summary>
    /// <remarks>%This helps sharing the object across several builder instances</remarks>
    public interface ITextParseHelper
    {
        bool IsEmpty();

        int Left();

        /// <summary>
        /// Whether at least num characters remain unread.
        /// </summary>
        bool HasLeft(int num);

        int IndexOf(char c, int startIndex = 0);

        int IndexOfAny(char[] anyOf, int depth = 0);

        char Peek();

        char Read();

        /// <summary>
        /// Consumes the next char and reports whether it equals expected.
        /// </summary>
        bool Read(char expected);

        string Read(int num);

        string ReadUntil(char expected);

        string ReadUntil(char[] anyOf);

        bool Skip(int num = 1);

        char ReadNext();

        bool ReadNext(char expected);

        bool TryReadNext(char expected);
    }
    //~Interface ITextParseHelper
}
