/*
 * Integer rounding helpers add 0.5, or half the divisor, before truncating, turning averages and
 * byte counts into ints.
 */
namespace Com.JalreNix.Util.Util
{
  // Helper functions
  //
  public static class AvgHelper
  {
    static int KByte = 1024;
    static int MByte = KByte * 1024;

    public static int RoundToInt32(double from)
    {
      // Adding 0.5 before the cast rounds halves up: 2.5 gives 3 and 2.4 gives 2.
      int result = (int)(from + 0.5);
      return result;
    }

    public static int RoundToInt32(long from, long factor)
    {
      // With factor 1024, 1536 bytes becomes 2048 / 1024 = 2.
      from += factor / 2;
      from /= factor;
      int result = (int)from;
      return result;
    }

    public static int RoundToKByte(this long bytes)
    {
      return AvgHelper.RoundToInt32(bytes, KByte);
    }

    public static int RoundToMByte(long bytes)
    {
      return AvgHelper.RoundToInt32(bytes, MByte);
    }
  }
}  // end of ns Com.JalreNix.Util.Util
