/*
 * Holds the names of the framework's standard dynamic tags as static read-only strings. Each is
 * used as a key in a tagged object's tag dictionary, for example SetTag(DYNTAGS.RUNTIME, true),
 * which stores the boolean as "1" or "0".
 */
namespace Com.JalreNix.Util.Entities.Framework
{
	/// <summary>
	/// Standard dynamic tags provided by the framework.
	/// </summary>
	public abstract class DYNTAGS
	{
		/// <summary>
		/// Proxy puts this tag on its RT_RefMissing schema property.
		/// </summary>
		public static readonly string RUNTIME="frm_dyntag_runtime";
		public static readonly string READONLY="frm_dyntag_readonly";
		public static readonly string INTERNAL="frm_dyntag_internal";
		public static readonly string COMPUTED="frm_dyntag_computed";
		public static readonly string DYNID="frm_dyntag_dynid";
		public static readonly string IDLIST="frm_dyntag_idlist";
		public static readonly string BLIST="frm_dyntag_blist";
		public static readonly string STRCOLL="frm_dyntag_stringcoll";
		public static readonly string VIRTUAL="frm_dyntag_virtual";
		public static readonly string NOCHANGE="frm_dyntag_nochange";
		public static readonly string DELETECASCADE="frm_dyntag_deletecascade";
		public static readonly string WEAKREF="frm_dyntag_weakref";
		public static readonly string ORDERED="frm_dyntag_ordered";
		public static readonly string NOVALIDATE="frm_dyntag_novalidate";
		public static readonly string AGGREGATE="frm_dyntag_aggregate";
	}
}
