using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.Util.Entities.Framework
{
    public static class ProxyHelper
    {
        #region BUSINESS

		/// <summary>
		/// Indicate whether a proxy is unmatched with the data of a relationship. 
		/// </summary>
		/// <param name="proxy">The proxy.</param>
		/// <param name="proxyRef">The schema NAV property the proxy is associated with, and for which it determiones, if it is unmatched.</param>
		public static bool IsUnmatched<ProxyType>(ProxyType proxy, SchemaNavRProperty proxyRef)
		 where ProxyType : Proxy
		{
		    // Unmatched means navigating proxyRef from the proxy gives no entity at all.
		    return proxy.Navigate(proxyRef).Count() == 0;
		}

		/// <summary>
		/// Indicate whether a proxy has status "unused". 
		/// This kind of status does basically refer to "not associated with any IPs of all clients".
		/// </summary>
		/// <param name="proxy">The proxy.</param>
		private static bool IsUnused(Proxy proxy)
		{
		    // Any associations with other entities than Account/Client/TenantBase/Proxy are to detect?
		    if (proxy.HasAssociatedEntities()) {  // this means many-to-one or many-to-many
		        // Any associated entity counts as a use, whatever its kind.
		        return false;
		    }
		    return true;
		}

		/// <summary>
		/// Indicate whether a proxy is considered outdated, meaning it is unmatched since a given number of days and repeatedly complained. 
		/// Proxies considered outdated, can be considered a good candidate for destroying/deleting.
		/// 
		/// Notes: 
		/// "Repeatedly complained", this means <paramref name="maxUnmatchedCount"/> must be positive so a proxy is 
		/// at least complained repeatedly another time after using up that number. 
		/// An example value for this parameter is 3.
		/// The other parameter <paramref name="maxUnmatchedDays"/> represents the nearly max. age of a proxy, 
		/// since this number of days proxies havn't encountered any matches (any associated elements). 
		/// An example value for this parameter is 180.
		/// </summary>
		/// <param name="proxy">The proxy</param>
		/// <param name="maxUnmatchedCount">The threshold how often a proxy has been considered unmatched already, e.g. 3.</param>
		/// <param name="maxUnmatchedDays">The threshold of days since a proxy has last been matched or been considered unused, e.g. 180.</param>
		public static bool IsOld(Proxy proxy, int maxUnmatchedCount, int maxUnmatchedDays)
		{
		    // Both limits are strict and both must be exceeded. With 3 and 180, a proxy needs a
		    // count of 4 or more and an age of 181 days or more.
		    if ((proxy.UnmatchedCount > maxUnmatchedCount) 
		       && (GetAgeDays(proxy) > maxUnmatchedDays)) {
		        return true;
		    }
		    return false;
		}

		/// <summary>
		/// Return the age date of the proxy in days since it has last been matched or been considered unused.
		/// </summary>
		/// <param name="proxy">The proxy</param>
		public static int GetAgeDays(Proxy proxy)
		{
		     // The cast drops the fraction, so 180.9 days gives 180 days.
		     return (int)(System.DateTime.UtcNow - proxy.LastMatched).TotalDays;
		}

		/// <summary>
		/// Return a collection of proxies considered outdated, meaning they are unmatched 
		/// since a given number of days repeatedly.
		/// Proxies considered outdated, can be considered a good candidate for destroying/deleting.
		/// 
		/// Notes: 
		/// "Repeatedly complained", this means <paramref name="maxUnmatchedCount"/> must be positive so a proxy is 
		/// at least complained repeatedly another time after using up that number. 
		/// An example value for this parameter is 3.
		/// The other parameter <paramref name="maxUnmatchedDays"/> represents the nearly max. age of a proxy, 
		/// since this number of days proxies havn't encountered any matches (any associated elements). 
		/// An example value for this parameter is 180.
		/// </summary>
		/// <param name="ctx">The entities context, used to retrieve all proxies (without bypassing the auth controller).</param>
		/// <param name="maxUnmatchedCount">The threshold how often a proxy has been considered unmatched already, e.g. 3.</param>
		/// <param name="maxUnmatchedDays">The threshold of days since a proxy has last been matched or been considered unused, e.g. 180.</param>
		public static IEnumerable<ProxyType> GetOldProxies<ProxyType>(EntityContext ctx, int maxUnmatchedCount, int maxUnmatchedDays)
		 where ProxyType : Proxy
		{
		    // All proxies are read and filtered in memory, then put in a list so they can be
		    // sorted.
		    var ret = ctx.GetEntities<ProxyType>().Where(p => IsOld(p, maxUnmatchedCount, maxUnmatchedDays)).ToList();
		    // Oldest LastMatched comes first.
		    ret.Sort(new ProxyOldComparer());
		    return ret;
		}

		/// <summary>
		/// Return a collection of proxies considered unused, meaning they do basically refer to "not associated with any IPs of all clients.
		/// </summary>
		/// <param name="ctx">The entities context, used to retrieve all proxies (without bypassing the auth controller).</param>
		private static IEnumerable<ProxyType> GetUnusedProxies<ProxyType>(EntityContext ctx)
		 where ProxyType : Proxy
		{
		    // Lazy query: IsUnused is checked only when the result is enumerated.
		    var ret = ctx.GetEntities<ProxyType>().Where(p => IsUnused(p));
		    return ret;
		}

		/// <summary>
		/// Connect a proxy for an external element with an entity.
		/// Used at creation of entities that are linked to an AD security group that is bound by a proxy.
		/// 
		/// If the creation mode is not set to true and a proxy is missing, operation fails with return value <c>false</c>.
		/// </summary>
		/// <typeparam name="ProxyType">Generic type of the proxy.</typeparam>
		/// <param name="name">Readable name of the entity being created maybe from AD group, e.g. 'S\TalentManagement' (meaning a security group in Germany).</param>
		/// <param name="extRef">References the external item at type <see cref="ExternalSystemRef" />, to be created/used by this method maybe from AD group id value '1030' (meaning a security group in Germany). </param>
		/// <param name="entity">Reference to the dependent entity to connect, e.g. a tenant feature.</param>
		/// <param name="proxyRef">References a navigation property schema that connects a proxy element. Might be <c>null</c> if not known in the moment.</param>
		/// <param name="create">Specification whether to create a proxy, if no match is found. True is default.</param>
		/// <param name="insertID">false: Next new ID will be chosen; true: intended ID from ctx will be chosen (only one time).</param>
		/// <param name="initialOwner">The owner that shall be set for newly created proxies.</param>
		/// <returns>
		/// True if proxy has been created, elsewise false.
		/// </returns>
		public static bool ConnectProxy<ProxyType>(this EntityContext ctx, BaseEntity entity, string name, string extRef, SchemaNavLProperty proxyRef, bool create = true, bool insertID = false, long initialOwner = 0)
		  where ProxyType : Proxy
		{
		    // Reports only whether a proxy was created; a found proxy is still connected but gives
		    // false.
		    var proxyCreated = false;
		    var proxy = FindProxy<ProxyType>(ctx, extRef);
		    if (proxy == null)
		    {
		        // With create set to false and no match, nothing is connected or changed.
		        if (!create) {
		            return false;
		        }
		        // Create it independend of using proxy from argument
		        proxyCreated = true;
		        // The new proxy is published before it is connected to the entity.
		        proxy = CreateProxy<ProxyType>(ctx, extRef, insertID, initialOwner);
		    }
		    ConnectProxy<ProxyType>(proxy, name, entity, proxyRef);
		    return proxyCreated;
		}

		/// <summary>
		/// Grant a proxy for an external element.
		/// Used when an event of an AD security group must be known, but no entity/feature has yet been granted with it.
		/// 
		/// If no proxy is found, a new one is created.
		/// </summary>
		/// <typeparam name="ProxyType">Generic type of the proxy.</typeparam>
		/// <param name="name">Readable name of the entity being created maybe from AD group, e.g. 'S\TalentManagement' (meaning a security group in Germany).</param>
		/// <param name="extRef">References the external item at type <see cref="ExternalSystemRef" />, to be created/used by this method maybe from AD group id value '1030' (meaning a security group in Germany). </param>
		/// <param name="insertID">false: Next new ID will be chosen; true: intended ID from ctx will be chosen (only one time).</param>
		/// <param name="initialOwner">The owner that shall be set for newly created proxies.</param>
		/// <returns>
		/// The found or newly created proxy.
		/// </returns>
		public static ProxyType GrantProxy<ProxyType>(EntityContext ctx, string name, string extRef, bool insertID = false, long initialOwner = 0)
		  where ProxyType : Proxy
		{
		    var proxy = FindProxy<ProxyType>(ctx, extRef);
		    if (proxy == null) {
		        // Create it independend of using proxy from argument
		        proxy = CreateProxy<ProxyType>(ctx, extRef, insertID, initialOwner);
		    }
		    // Connecting without an entity only refreshes the name and the match state.
		    ConnectProxy<ProxyType>(proxy, name);
		    return proxy;
		}

		/// <summary>
		/// Find a proxy for an external element which may not yet been connected with an entity/feature.
		/// </summary>
		/// <typeparam name="ProxyType">Generic type of the proxy.</typeparam>
		/// <param name="extRef">References the external item at type <see cref="ExternalSystemRef" />, to be created/used by this method maybe from AD group id value '1030' (meaning a security group in Germany). </param>
		/// <returns>
		/// Null if proxy has not yet been created, otherwise the found one.
		/// </returns>
		public static ProxyType FindProxy<ProxyType>(EntityContext ctx, string extRef) 
	      where ProxyType : Proxy
		{
		    // Matching ignores case. If several proxies share an ExtRef, the first one enumerated
		    // is returned.
		    var proxy = ctx.GetEntities<ProxyType>().Where(p => IsMatching(p, extRef)).FirstOrDefault();
		    // Return the entity
		    return proxy;
		}

		/// <summary>
		/// Create a new proxy without relation to any other entity.
		/// </summary>
		/// <typeparam name="ProxyType">Generic type of the proxy.</typeparam>
		/// <param name="extRef">References the external item at type <see cref="ExternalSystemRef" />, to be created/used by this method maybe from AD group id value '1030' (meaning a security group in Germany). </param>
		/// <param name="insertID">false: Next new ID will be chosen; true: intended ID from ctx will be chosen (only one time).</param>
		/// <param name="initialOwner">The owner that shall be set for newly created proxies.</param>
		/// <returns>
		/// Platform instance that carries data reagrding <paramref name="extRef"/>, elsewise null.
		/// </returns>
		public static ProxyType CreateProxy<ProxyType>(EntityContext ctx, string extRef, bool insertID = false, long initialOwner = 0)
		  where ProxyType : Proxy
		{
		    // ExtRef and owner are set before Publish, so the proxy is published with them.
		    var proxy = ctx.CreatePrivateEntity<ProxyType>();
		    proxy.ExtRef = extRef;
		    proxy.MyOwner_ID = initialOwner;
		    proxy.Publish(null, insertID);
		    return proxy;
		}

		/// <summary>
		/// Connect a proxy with an entity. Used at creation of entities that are linked to an 
		/// AD security group that is bound by a Proxy.
		/// </summary>
		/// <param name="proxyRef">References a navigation property schema that connects a proxy element. Might be <c>null</c> if not known in the moment.</param>
		/// <param name="name">Readable name of the entity being created maybe from AD group, e.g. 'S\TalentManagement' (meaning a security group in Germany).</param>
		/// <param name="entity">Reference the dependent entity to connect, e.g. a tenant feature.</param>
		public static void ConnectProxy<ProxyType>(ProxyType proxy, string name, BaseEntity entity = null, SchemaNavLProperty proxyRef = null)
		where ProxyType : Proxy
		{
		    // Update name, (proxy) matching time, unmatched count and RT and update in DB
		    proxy.DisplayName = name;
		    // Connecting counts as a match: the age goes back to zero and the unmatched counter is
		    // cleared.
		    proxy.LastMatched = System.DateTime.UtcNow;
		    proxy.UnmatchedCount = 0;
		    proxy.RT_RefMissing = false;
		    // With no entity, only the proxy itself is updated.
		    if (entity != null)  // Could be other way OnBehalf: proxy missing and the entity takes over that the proxy is created
		    {
		        // Set owner for proxy if it is an owned entity
		        if (entity is BaseOwnedEntity) {
		            ((BaseOwnedEntity) entity).MyOwner_ID = proxy.MyOwner_ID;
		        }
		        // In a lot of cases, ProxyRef is known already at entity, then use this line
		        if (proxyRef != null) {
		            // If proxyRef is null, the entity is not linked to the proxy here.
		            proxyRef.SetNavEntity(entity, proxy);
		        }  // else relation will be setup later by the other element
		    }
		}

        /// <summary>
        /// Set the status of all proxies to matched or unmatched 
		/// depending whether the AD setup was consumed by relations at respective clients or not.
		/// 
		/// Detection: 
		/// 1.) If maching clients exist, status will be OK. 
		/// 2.) If not matching and also unused by any IPs, e.g. group member entries, it will be maintained and expressed by the counter.
		/// 3.) If not matching, but IPs exists, maintain in list for cleanup.
        /// </summary>
        /// <param name="ctx">The Entity</param>
        /// <param name="proxyRef">The the schema NAV property the proxy is associated with, and for which it determiones, if it is unmatched.</param>
		/// <param name="countUnmatched">Whether to count how often an unused proxy has been considered unmatched.</param>
        /// <returns>
        /// The list of entities that are no longer used and to be removed manually.
        /// </returns>
		public static IEnumerable<ProxyType> SetProxiesMatchStatus<ProxyType>(this EntityContext ctx, SchemaNavRProperty proxyRef, bool countUnmatched = false)
		 where ProxyType : Proxy
		{
		    // Collects only the proxies that are unmatched but still used.
		    var remaining = new List<ProxyType>();
		    // ToList takes a snapshot, so the proxies can be changed while looping over them.
		    foreach (var proxy in ctx.GetEntities<ProxyType>().ToList())
		    {
		        // Checked in this order: matched first, then used, then unused. A matched proxy
		        // never reaches the usage check.
		        if (!IsUnmatched(proxy, proxyRef))  // is there at least one client entity referring to this proxy?
		        {
		            proxy.LastMatched = System.DateTime.UtcNow;  // well known...
		            proxy.UnmatchedCount = 0;
		            proxy.RT_RefMissing = false;
		        }
		        else if (!IsUnused(proxy))  // this proxy is referred by IPs of other elements in the one or other way
		        {
		            // A used proxy does not count toward IsOld, because its counter is kept at
		            // zero.
		            proxy.UnmatchedCount = 0;
		            proxy.RT_RefMissing = true;  // All known RT-relevant link that was found to be missing => no tenant gets really routed by this proxy
		            remaining.Add(proxy);
		        }
		        else  // This proxy is not referred from other places and e.g. can be considered for automatic deletion
		        {
		            // Counting how often this proxy has been unmatched (including proxy is unused)
		            if (countUnmatched) {
		                // Without countUnmatched the counter stays as it is, so calling this
		                // repeatedly does not make the proxy older for IsOld.
		                proxy.UnmatchedCount++;
		            }
		            proxy.RT_RefMissing = true;  // All known RT-relevant link that was found to be missing => no tenant gets really routed by this proxy
		        }
		        // Update to DB will be done by UnHAD (the element itself is not published as it is not trivial - services go to effect!)
		    }
		    // None of these changes are published here.
		    return remaining;
		}

		/// <summary>
		/// Set the status of all proxies to unmatched according to the AD setup on this service instance.
		/// This method must be executed very early in the startup, as proxies are not persisted, events start and new AD signals arrive anytime.
		/// </summary>
		/// <param name="ctx">Entity Context</param>
		public static int InitializeProxiesUnmatched<ProxyType>(EntityContext ctx)
		 where ProxyType : Proxy
		{
		    // Only the runtime flag is set; LastMatched and UnmatchedCount stay as they are.
		    var proxies = ctx.GetEntities<ProxyType>().ToList();
		    foreach (var proxy in proxies) {
		        proxy.RT_RefMissing = true;  // since now, no element of this client is routed to this proxy
		    }
		    return proxies.Count;
		}

		/// <summary>
		/// Check if a proxy matches.  
		/// </summary>
		/// <param name="proxy">The proxies.</param>
		/// <param name="extRef">References the external item at type <see cref="ExternalSystemRef" />, to be created/used by this method maybe from AD group id value '1030' (meaning a security group in Germany). </param>
		public static bool IsMatching(Proxy proxy, string extRef)
		{
		    // Throws if the proxy's ExtRef is null. A null extRef gives false.
		    return proxy.ExtRef.Equals(extRef, StringComparison.OrdinalIgnoreCase);
		}

        /// <summary>
        /// Copmares the parameters respecting the age of LastMatched (and order of old<->yound).
        /// </summary>
        internal class ProxyOldComparer : IComparer<Proxy>
        {
            /// <summary>
            /// Null sorts before any proxy. Two nulls give -1 both ways, so the order between nulls
            /// is not consistent.
            /// </summary>
            public int Compare(Proxy x, Proxy y) {
                if (x == null) {
                    return -1;
                }
                if (y == null) {
                    return 1;
                }
                return x.LastMatched.CompareTo(y.LastMatched);
            }
        }
        #endregion
    }
}
