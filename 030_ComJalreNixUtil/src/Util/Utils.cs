using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace Com.JalreNix.Util.Util
{

  // namespace level stuff
  //
  public static class Utils
  {
    // IEnumerable from entity for generic sorting
    public static IEnumerable<T> AsList<T>(this T entity) where T : class
    {
      List<T> result = new List<T>();
      // A null entity gives an empty list, not a list holding null.
      if (entity != null)
        result.Add(entity);
      return result;
    }

    // IQueryable from object for generic sorting
    public static IQueryable<T> AsQueryable<T>(T entity = default(T)) where T : class
    {
      return Utils.AsList(entity).AsQueryable<T>();
    }

    // sleep for given millis
    public static void Sleep(int millis)
    {
      System.Threading.Thread.Sleep(millis);
    }

    // sleep for given span
    public static void Sleep(TimeSpan span)
    {
      System.Threading.Thread.Sleep(span);
    }
  }  // end of class Utils
}  // end of ns Com.JalreNix.Util.Util
