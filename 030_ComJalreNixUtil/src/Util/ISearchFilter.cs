/*
 * Filters a sequence by text taken from each element via GetStringToSearch. It uses either a plain
 * substring test or, when UseMultiSearch is set, StrHelper.MatchesMultiPattern with
 * space-separated patterns.
 */
using System.Collections.Generic;
using System.Linq;


namespace Com.JalreNix.Util.Util
{

  public abstract class ISearchFilter<T>
  {
    public IEnumerable<T> FilterElements(IEnumerable<T> elements, string filter, bool ignoreCase)
    {
      // An empty or null filter returns the input sequence unchanged.
      if (string.IsNullOrEmpty(filter))
          return elements;

      // need that in function below!
      preparedfilter = filter;
      if (UseMultiSearch)
      {
        // The Where is deferred and reads the preparedfilter field only when enumerated. Enumerate
        // the result before calling FilterElements again on the same instance.
        return elements.Where(e => _MatchMulti(e, ignoreCase));
      }
      if (ignoreCase)
      {
        // Both the filter and the searched text are lowered with the invariant culture, so
        // ignoring case reduces to an ordinal Contains.
        preparedfilter = filter.ToLowerInvariant();
      }
      return elements.Where(e => _Match(e, ignoreCase));
    }
    string preparedfilter;

    bool _Match(T element, bool ignoreCase)
    {
      var value = GetStringToSearch(element);
      // Elements with null or empty text never match a non-empty filter.
      if (string.IsNullOrEmpty(value))
        return false;

      if (UseMultiSearch)
      {
        return StrHelper.MatchesMultiPattern(value, preparedfilter, casesensitive: !ignoreCase, separator: ' ');
      }

      if (ignoreCase)
        value = value.ToLowerInvariant();
      return value.Contains(preparedfilter);
    }

    bool _MatchMulti(T element, bool ignoreCase)
    {
      return StrHelper.MatchesMultiPattern(GetStringToSearch(element), preparedfilter, casesensitive: !ignoreCase, separator: ' ');
    }

    // string from/into which we search...
    protected abstract string GetStringToSearch(T element);

    protected bool UseMultiSearch { get; set; }
  }
}
