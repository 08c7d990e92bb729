/*
 * Decides whether a Web API request may run an action, based on whether it comes from the local
 * machine, on the license, and on roles derived from the caller's claims.
 * DALVIRENAuthorizeAttribute.IsAuthorized first refuses remote callers unless the license has the
 * Web feature. It then fetches or builds a CurrentRoles for the caller-and-source key, rejects
 * delegate-app calls made under an end-user role, narrows roles for end-user app calls, registers
 * them on the request and compares them with the roles listed on AllowRoleAttribute. Each denial
 * goes to RuntimeFeedback, the OData log and, when configured, the event log. LocalOnlyFilter and
 * LocalOnlyAttribute admit only local requests.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Linq;

using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using Microsoft.Owin.Security.OAuth;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Logging;
using Microsoft.Owin;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.ModelData;
using System.Collections.Concurrent;
using Com.JalreNix.Base.Settings;

namespace Com.JalreNix.OData.WebApiHost
{
	/// <summary>
	/// Built with the services context, the STS options used when reading owner and license claims,
	/// and the route base used to shorten URLs in log lines.
	/// </summary>
	public class DALVIRENAuthorizeAttribute : AuthorizeAttribute
	{
		private IConfigHandler _Cfg;
		private readonly ServiceEventLogger _Evt;
		private ISystem _ISystem;
		private STSOptions _Options;
		private string _Route;
		/// <summary>
		/// Static, so one lock is shared by all instances of this attribute: role creation for any
		/// route and any caller runs one at a time.
		/// </summary>
		private static readonly object _LOCKOBJ_ = new object();
		
		public DALVIRENAuthorizeAttribute( IBLServices ctx, STSOptions options, string route)
		{
			_ISystem = ctx;
			Log.OData.DbgAssertFormat(_ISystem != null,
				"FATAL: Wrong IBLServices '{0}' in WebAPI DALVIRENAuthorizeAttribute! Should be a ISystem.", ctx.GetType().FullName);
			_Cfg = _ISystem.CfgHandler;
			// Eventlog may be null; every use of _Evt below checks for that first.
			_Evt = _Cfg.LocalConfig.Eventlog;;
			_Options = options;
			_Route = route;
		}

		/// <summary>
		/// Returns true only when three checks pass in order: remote access is licensed, the
		/// request is not a delegate app call under an end-user role, and the caller holds one of
		/// the required roles (or none are required).
		/// </summary>
		protected override bool IsAuthorized(HttpActionContext actionContext)
		{
			var isLocal = actionContext.RequestContext.IsLocal;
			string method = actionContext.Request.Method.Method;
			// route is used only in log lines; the event-log texts carry the full request URI
			// instead.
			string route = StrHelper.TruncateUrl(actionContext.Request.RequestUri.ToString(), _Route);
			var controllerName = OwinHelper.GetRequestControllerName(actionContext);
			var controllerShortName = Log.LimitLengthA(controllerName, 12);
			
			// Remote callers need the Web license feature; with no license at all _LicAllowsRemote
			// gives false, so each remote request is denied before any claim is read.
			if (!isLocal && !_LicAllowsRemote(_Cfg.LocalConfig.License)) {
				// The feedback lock and log switcher wrap just this one RuntimeFeedback call; the
				// same pattern comes before each result below.
				lock(RuntimeFeedback._LOCKOBJ_) {
					using(new RuntimeLogSwitcher(Log.OData)) {
						RuntimeFeedback.ErrorEvent("[DALVIRENAuthorize {0}] Permission denied.", controllerName);
					}
				}
				Log.OData.WarnFormat("{0} {1} DENIED for {2} {3}({4}): Permission denied.",
					method, route, "remote", OwinHelper.GetRequestSource (actionContext), OwinHelper.GetRequestOwnerDisplayString (actionContext));
				if (_Evt != null) {
					var error = string.Format ("{0} {1} DENIED for *remote* {2}({3}): Permission denied.",
						method, actionContext.Request.RequestUri.ToString (), OwinHelper.GetRequestSource (actionContext), OwinHelper.GetRequestOwnerDisplayString (actionContext));
					// The event-log id is the owner plus the source address without its port, the
					// same key used to look up cached roles.
					var logid = _CacheKey (OwinHelper.GetRequestOwnerDisplayString (actionContext), OwinHelper.GetRequestSource (actionContext));
					_Evt.WWebAPIRejected (error, logid);
				}
				return false;
			}
			
			var jobCtx = _Cfg.GetNewExecutionContext();

			
			var roleKey = OwinHelper.GetRequestOwnerDisplayString(actionContext);
			var cacheKey = _CacheKey(roleKey,OwinHelper.GetRequestSource(actionContext));
			// Fast path without locking: roles already stored under this key are reused, and
			// rejmsg stays empty.
			CurrentRoles currentRoles = jobCtx.TryGetRoles(cacheKey);
			var rejmsg = "";
			if (currentRoles == null) {
				lock(_LOCKOBJ_) {
					
					// Looking up again inside the lock lets a request that waited pick up roles
					// another thread has just built for the same key instead of building them
					// again.
					currentRoles = jobCtx.TryGetRoles(cacheKey);
					if (currentRoles == null) {
						// A null result means the identity carried no license id; an invalid
						// result means the claims gave no usable role. Both fall through to the
						// denial path below.
						currentRoles = _CreateRoles(jobCtx, actionContext, _Options, cacheKey, isLocal);
						if (currentRoles == null) {
							rejmsg = "token missing proper licensing claims";
						} else if (!currentRoles.IsValid() ) {
							rejmsg = "token claims do not match a configured role";
						} else {
							Log.OData.InfoFormat("{0} role: {1} ('{2}') from claim: {3}", roleKey, currentRoles.RoleName, currentRoles.AccountNames,
								StrHelper.TruncateFront(currentRoles.AuthSource, 20));
							Log.OData.InfoFormat("{0} current roles: {1}", roleKey, string.Join(",", currentRoles.AllowedRoles) );
						}
					}
				}
			}
			
			/// Identify target roles
			var requiredRoles = _GetAllowedRoles(actionContext);
			// requiredRoles gathers names from every AllowRoleAttribute on the target; if it is
			// empty, any valid role passes. For example Roles "Reader, Writer" gives
			// "(Roles=Reader,Writer)".
			var rolestr = requiredRoles.Length == 0 ? "" : string.Format("(Roles={0})", string.Join(",", requiredRoles));

			// Delegate app requests must not run under an end-user role; this is checked before
			// the end-user restriction and before roles are registered on the request.
			if (currentRoles != null && currentRoles.IsValid() && OwinHelper.IsDelegateAppRequest(actionContext) && currentRoles.IsEndUserRole()) {
				lock(RuntimeFeedback._LOCKOBJ_) {
					using(new RuntimeLogSwitcher(Log.OData)) {
						RuntimeFeedback.ErrorEvent("[DALVIRENAuthorize {0}] Permission denied.", controllerName);
					}
				}
				Log.OData.WarnFormat("{0} {1} DENIED for {2} {3}({4}): Permission denied for Delegate App.",
					method, route, isLocal ? "local" : "remote", OwinHelper.GetRequestSource (actionContext), roleKey);
				if (_Evt != null) {
					var error = string.Format ("{0} {1} DENIED for {2} {3}({4}): Permission denied for Delegate App.",
						method, actionContext.Request.RequestUri.ToString (), isLocal ? "local" : "remote", OwinHelper.GetRequestSource (actionContext), roleKey);
					var logid = _CacheKey (OwinHelper.GetRequestOwnerDisplayString (actionContext), OwinHelper.GetRequestSource (actionContext));
					_Evt.WWebAPIRejected (error, logid);
				}
				return false;
			}
			
			
			var isEndUserAppRequest = OwinHelper.IsEndUserAppRequest(actionContext);
			
			if (currentRoles != null && currentRoles.IsValid()) {
				
				// For end-user app requests the roles are replaced by their restricted form, so
				// the required-role check below runs against the narrowed set.
				if (isEndUserAppRequest) {

					currentRoles = currentRoles.EndUserRestricted();
				}
				
				// Roles are attached to the request even when the required-role check below fails.
				OwinHelper.RegisterCurrentRoles(actionContext.Request, currentRoles, jobCtx);
				string foundRole;

				// foundRole is the first required role the caller holds, or empty when none are
				// required; it appears only in the success feedback.
				if (_HasRequiredRole (currentRoles, requiredRoles, out foundRole)) {
					lock(RuntimeFeedback._LOCKOBJ_) {
						using(new RuntimeLogSwitcher(Log.OData)) {
							RuntimeFeedback.SuccessEvent("[DALVIRENAuthorize {0}] ACCEPTED for {1} as {2}/{3}{4}.", controllerShortName, roleKey,
								currentRoles.RoleName, foundRole, isEndUserAppRequest ? " (Self-Service)" : "");
						}
					}
					return true;
				}

				// Reached only with valid roles that hold none of the required roles.
				rejmsg = "operation not allowed for this role";
			}

			// These defaults stay when roles are null or invalid; end-user app calls get
			// "(Self-Service)" appended either way, e.g. "<no role>(Self-Service)".
			var roleinfo = "<no role>";
			var accinfo = "<no account>";

			if (currentRoles != null && currentRoles.IsValid()) {
				roleinfo = currentRoles.RoleName;
				accinfo = currentRoles.AccountNames;
			}

			if (isEndUserAppRequest) {
				roleinfo += "(Self-Service)";
			}
			lock(RuntimeFeedback._LOCKOBJ_) {
				using(new RuntimeLogSwitcher(Log.OData)) {
					RuntimeFeedback.ErrorEvent("[DALVIRENAuthorize {0}] DENIED for {1} as {2} - {3}: {4}.", 
						controllerShortName, roleKey, roleinfo, rejmsg, string.Join(",",requiredRoles));
				}
			}
			Log.OData.WarnFormat ("{0}[{1}] {2} DENIED for {3}{4} ({5} as {6} from: {7})",
				method, rolestr, route, isLocal ? "local " : "", OwinHelper.GetRequestSource (actionContext), roleKey, roleinfo, accinfo);
			if (_Evt != null) {
				var error = string.Format("{0}[{1}] {2} DENIED for {3}{4}: {5} ({6} as {7} from: {8}).",
					method, rolestr, actionContext.Request.RequestUri.ToString (), isLocal ? "local " : "", OwinHelper.GetRequestSource (actionContext), rejmsg, roleKey, roleinfo, accinfo);
				var logid = _CacheKey (OwinHelper.GetRequestOwnerDisplayString (actionContext), OwinHelper.GetRequestSource (actionContext));
				// Only this denial adds the caller's claim details to the event record.
				var claimData = OwinHelper.GetClaimsDetails (OwinHelper.GetClaims (actionContext), 20);
				_Evt.WWebAPIRejected (error, logid, claimData);
			}
			return false;
		}

		private static string _CacheKey( string owner, string sourceIP)
		{
			int x;
			x = sourceIP.LastIndexOf(':');
			if (x > 0) {
				sourceIP = sourceIP.Substring(0,x);
			}
			return string.Format("{0}({1})", owner, sourceIP);
		}

		/// <summary>
		/// Logs the claims, maps them to role assignments through _GetRoles, may add the admin
		/// role, then needs a license id from the identity. Returns null without one; otherwise
		/// returns what jobCtx.CreateRoles builds, with the elapsed detection time, even when no
		/// claim matched a role.
		/// </summary>
		private CurrentRoles _CreateRoles ( IJobConfig jobCtx, HttpActionContext actionContext, STSOptions sts, string cacheKey, bool isLocal)
		{
			using (var timer = new Util.Util.RuntimeLogger (Log.OData, "Role detection: " + cacheKey)) {
				IEnumerable<Claim> claims = OwinHelper.GetClaims (actionContext);
				var claimsString = OwinHelper.GetClaimsString (actionContext, claims);
				Log.OData.InfoFormat ("{0} claims: {1}", cacheKey, claimsString);
				Log.OData.InfoFormat ("Contained claim types: " + OwinHelper.GetClaimTypes (claims));
				
				List<RoleAssignment> roles = new List<RoleAssignment>();
				List<string> matchList = new List<string>();
				_GetRoles (jobCtx, claims, roles, matchList);
				
				
				// A local caller whose claims include the Windows administrators group gets the
				// admin role added, unless an admin account is already present or none is
				// configured.
				if (isLocal && _HasLocalAdminClaim (actionContext)) {
					var hasAdmin = roles.Any (account => WellKnownIDs.IsAnADMINAccount (account));
					if (!hasAdmin) {
						var adminrole = WellKnownIDs.GetADMINAccount (jobCtx.MyJobCtx);
						Log.OData.DbgAssert (adminrole != null, "WARNING: Can't elevate to Admin: No such role.");
						if (adminrole != null) {
							roles.Add (adminrole);
						}
					}
				}

				var identity = OwinHelper.GetIdentity (actionContext);
				var owner = OwinHelper.GetRequestOwnerName(identity, sts);
				// A missing or unauthenticated identity is recorded with the type "NOAUTH".
				var authtype = identity !=null && identity.IsAuthenticated ? identity.AuthenticationType : "NOAUTH";		/// Test "NOAUTH" as fallback
				
				var licId = OwinHelper.GetRequestOwnerLicID(identity, sts);

				if (string.IsNullOrEmpty(licId)) {			// No proper license claim
					Log.OData.ErrorFormat("Failed to retrieve proper license id string for {0} request ", authtype);
					return null;							// ==> To role rejection
				}
				// matches joins every entry of matchList, including repeat matches for a role
				// already added.
				var matches = "[" + string.Join(", ", matchList) +"]";
				var currentRoles = jobCtx.CreateRoles(owner, licId, authtype, roles, matches, cacheKey, (int)timer.Elapsed.TotalMilliseconds);
				// A CurrentRoles is still returned when nothing matched; the full claim list is
				// written so the missing mapping can be seen, as an event-log warning or else an
				// OData error.
				if (roles.Count == 0) {
					var error = string.Format("None of the {0} claims matched a configured delegation authorization:", claims.Count());
					foreach (var cl in claims) {
						error += string.Format("\r\n  {0} = {1}", cl.Type, cl.Value);
					}

					if (_Evt != null) {
						_Evt.WWarning(error, "");
					} else {
						Log.OData.Error(error);
					}
				}

				return currentRoles;
			}
		}
		
		private static bool _LicAllowsRemote(LicInfo lic)
		{
			if (lic == null) {return false;}
			return LicFeatures.Create(lic.Features).HasFeature(LicenseFeature.Web);
		}

		
		/// <summary>
		/// Cloned code from _CreateRoles to be used in WebService Connector.
		/// </summary>
		public static CurrentRoles GetWebSvcEndUserRoles (IBLServices context, IJobConfig jobCtx,
			IEnumerable<Claim> claims, string enduser, string enduserlic, string auth)
		{
			// Applies the same claim-to-role mapping as _CreateRoles but with no admin elevation,
			// no license check and no cache key: owner and license come from the caller, the auth
			// type is fixed to "WebSvc" and the timing is 0. Valid roles are then narrowed with
			// EndUserRestricted(auth).
			var claimsString = OwinHelper.GetClaimsString (null, claims);
			Log.OData.InfoFormat ("{0} WebService Connector claims: {1}", enduser, claimsString);
			Log.OData.InfoFormat ("Received claim types: " + OwinHelper.GetClaimTypes (claims));
			
			List<RoleAssignment> roles = new List<RoleAssignment>();
			List<string> matchList = new List<string>();
			_GetRoles (jobCtx, claims, roles, matchList);
			
			/// No Admin Role for WebSvc Connector
			var authtype = "WebSvc";		/// Auth Result must be set out-of-band to a fix value here
			
			var matches = "[" + string.Join(", ", matchList) +"]";
			var currentRoles = jobCtx.CreateRoles(enduser, enduserlic, authtype, roles, matches, "", 0);
			if (currentRoles != null && currentRoles.IsValid ()) {
				currentRoles = currentRoles.EndUserRestricted (auth);		/// Ensure WebSvc aligns with WebSvcConnector
				Log.OData.InfoFormat ("{0} role: {1} ('{2}') from claim: {3}", enduser, currentRoles.RoleName,
					currentRoles.AccountNames,
					StrHelper.TruncateFront (currentRoles.AuthSource, 20));
				Log.OData.InfoFormat ("{0} current roles: {1}", enduser, string.Join (",", currentRoles.AllowedRoles));
			}

			return currentRoles;
		}

		/// <summary>
		/// An empty required list admits any caller, with foundRole empty. Otherwise Any stops at
		/// the first required role the caller holds: required [Reader, Writer] with a caller
		/// allowed only Writer gives true and "Writer".
		/// </summary>
		private static bool _HasRequiredRole(CurrentRoles currentRoles, string[] allowedRoles, out string foundRole)
		{
			var found = "";
			if (allowedRoles.Length==0 || allowedRoles.Any(r => {
				if (!currentRoles.IsInAllowedRole(r)) {return false;}
				found = r;
				return true;
			}))
			{ foundRole = found; return true;}
			else
			{ foundRole=""; return false;}
		}

		private static bool _HasLocalAdminClaim( HttpActionContext actionContext)
		{
			var claims = OwinHelper.GetClaims(actionContext).ToList();
			foreach (Claim cl in claims) {
				// The claim type is compared ignoring case; the value is compared with case.
				if (cl.Type.Equals (AppStrings.RBAC.CLAIMTYPE_WINGROUP,StringComparison.InvariantCultureIgnoreCase)
					&& cl.Value.Equals (AppStrings.RBAC.CLAIMVALUE_WINADMINS)) {
					return true;
				}
			}
			return false;
		}

		private static int _GetDirectRoles (IEnumerable<RoleAssignment> assms, IEnumerable<Claim> claims,
			List<RoleAssignment> roles, List<string> matchlist) {
			var rc = 0;
			foreach (var claim in claims.Where(c => c.Type.Equals(ClaimTypes.Role,StringComparison.OrdinalIgnoreCase))) {
				var role = assms
					.Where(a => a.DisplayName.Equals(claim.Value, StringComparison.InvariantCultureIgnoreCase))
						.FirstOrDefault();
				if (role != null) {
					var rolename = (role.GetRole () != null ? role.GetRole ().DisplayName : "no-role");
					Log.OData.WarnFormat("Found role claim '{0}': assign role '{1}' ({2})", claim.Value, rolename, role.ToStringD ());
					roles.Add(role);
					matchlist.Add(string.Format("{0}={1}", role.DisplayName, claim));
					rc++;
				}
			}
			return rc;
		}

		/// <summary>
		/// For each claim, every role assignment configured for its type and value is added once;
		/// matchlist gains one entry per match, repeats included. The count returned also includes
		/// any entries already in roles.
		/// </summary>
		private static int _GetRoles(IJobConfig jobCtx, IEnumerable<Claim> claims, List<RoleAssignment> roles, List<string> matchlist)
		{
			foreach (Claim claim in claims) {
				IEnumerable<RoleAssignment> potroles = jobCtx.GetRoles(claim.Type, claim.Value);
				if (potroles != null) {
					foreach (var potrole in potroles) {
						var role = potrole;
						var rolename = (role.GetRole () != null ? role.GetRole ().DisplayName : "no-role");
						Log.OData.WarnFormat("Found group claim '{0}' for role '{1}' ({2})", claim.Value, rolename, role.DisplayName);
						if (!roles.Contains(role)) {
							roles.Add(role);
						}
						matchlist.Add(string.Format("{0}={1}", role.DisplayName, claim));
					}
				}
			}
			return roles.Count;
		}

		private static string[] _GetAllowedRoles(HttpActionContext actionContext)
		{
			// Roles from all AllowRoleAttribute instances found for the action are concatenated in
			// order; duplicates are kept.
			var allowedRoleAttrs = OwinHelper.GetAttributes<AllowRoleAttribute>(actionContext);
			var strList = new List<string>();
			foreach (var allowattr in allowedRoleAttrs) {
				if (!string.IsNullOrEmpty(allowattr.Roles)) {
					var parts = SplitString(allowattr.Roles);
					strList.AddRange(parts);
				}
			}
			return strList.ToArray();
		}
		
		
		
		/// <summary>
		/// Splits on commas, trims each piece and drops empty ones: "Reader, ,Writer " gives
		/// [Reader, Writer].
		/// </summary>
		private static string[] SplitString(string original)
		{
			if (string.IsNullOrEmpty(original))
				return new string[0];
		
			return
				(from piece in original.Split(',')
					let trimmed = piece.Trim()
					where !string.IsNullOrEmpty(trimmed)
					select trimmed).ToArray();
		}

	}

	/// <summary>
	/// Rejects each non-local request, logging it and writing an event keyed by the owner display
	/// string; local requests pass with no further checks.
	/// </summary>
	internal class LocalOnlyFilter : AuthorizeAttribute
	{
		private readonly STSOptions _Options;
		
		private readonly string _Route;
		private readonly ServiceEventLogger _Evt;

		public LocalOnlyFilter (STSOptions options, string route, ServiceEventLogger evt)
		{
			_Options = options;
			_Route = route;
			_Evt = evt;
		}

		protected override bool IsAuthorized(HttpActionContext actionContext)
		{
			if (!actionContext.RequestContext.IsLocal) {
				string method = actionContext.Request.Method.Method;
				string route = StrHelper.TruncateUrl(actionContext.Request.RequestUri.ToString(), _Route);
				lock(RuntimeFeedback._LOCKOBJ_) {
					using(new RuntimeLogSwitcher(Log.OData)) {
						RuntimeFeedback.ErrorEvent("[LocalOnlyFilter] Denied.");
					}
				}
				var source = OwinHelper.GetRequestSource(actionContext);
				var owner = OwinHelper.GetRequestOwnerDisplayString(actionContext);
				Log.OData.WarnFormat("{0} {1} DENIED for remote {2}({3}).", method, route, source, owner);
				if (_Evt != null) {
					var error = string.Format("{0} {1} DENIED for remote {2}({3}): LocalOnlyFilter.", method, actionContext.Request.RequestUri.ToString(), source, owner);
					_Evt.WWebAPIRejected(error, owner);
				}
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Applies the same local-only rule as LocalOnlyFilter, but shortens URLs against the OData
	/// route and writes no event-log entry.
	/// </summary>
	internal class LocalOnlyAttribute : AuthorizeAttribute
	{
		public LocalOnlyAttribute ()
		{
			
		}
		protected override bool IsAuthorized(HttpActionContext actionContext)
		{
			if (!actionContext.RequestContext.IsLocal) {
				string method = actionContext.Request.Method.Method;
				string route = StrHelper.TruncateUrl(actionContext.Request.RequestUri.ToString(), AppStrings.ODataRoute);
				lock(RuntimeFeedback._LOCKOBJ_) {
					using(new RuntimeLogSwitcher(Log.OData)) {
						RuntimeFeedback.ErrorEvent("[LocalOnly] Denied.");
					}
				}
				var source = OwinHelper.GetRequestSource(actionContext);
				var owner = OwinHelper.GetRequestOwnerDisplayString(actionContext);
				Log.OData.WarnFormat("{0} {1} DENIED for remote {2}({3}).", method, route, source, owner);
				return false;
			}
			return true;
		}
	}


}
