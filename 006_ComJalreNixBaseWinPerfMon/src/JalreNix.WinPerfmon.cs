/*
 * Declares the service's Windows Performance Monitor counters in five categories nested inside
 * PerfMon: status, scripting, Web API, database and connectors. Each category constructor passes a
 * fixed category name to EmptyCategory. It then creates every counter under this.Name, hands it to
 * AddCounter and keeps the result in a typed property that the rest of the service writes to. Each
 * category class holds one shared static instance, which a static property on PerfMon exposes and
 * OpenCounters opens. Install and Uninstall each build a separate throwaway instance, so setup
 * uses the same names the running service uses.
 */
using System;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.Base.WinPerfMon
{
    /// <summary>
    /// Static container only: the members used are static properties, static methods and nested
    /// category classes, so callers never create a PerfMon themselves.
    /// </summary>
    public class PerfMon
    {
        /// <summary>
        /// Opens the counters of the five shared category instances, in a fixed order, and returns
        /// the sum of the integers their Open calls return.
        /// </summary>
        public static int OpenCounters()
        {
            // The leading 0 only lets each category sit on its own "+" line. Operands run left to
            // right: status, scripting, Web API, database, connectors. If Open throws, the
            // categories after it are not opened. With results 0, 0, 1, 0, 0 the method returns 1,
            // and the caller cannot tell from the sum which category produced it. Reading each
            // property here may also be the first access to that class, so its static field and
            // every counter in its constructor are built at this point.
            return 0
                + SCRStatus.Open()
                + SCRScripting.Open()
                + ValvaNex.Open()
                + SCRDatabase.Open()
                + SCRConnectors.Open();
        }

        /// <summary>
        /// Returns the shared status instance. The first read runs the class's static initializer,
        /// which calls the constructor below; an exception thrown there surfaces wrapped in a
        /// TypeInitializationException, and later reads of the type fail the same way.
        /// </summary>
        public static _SCRStatusCategory SCRStatus => _SCRStatusCategory._SCRStatusObj;

        /// <summary>
        /// Category "JalreNix Status": instance counts, usage of the actions, entities, tags and
        /// targets locks, service memory, configuration storing, worker threads, and claim lookups
        /// against Active Directory, local groups and Azure.
        /// </summary>
        public class _SCRStatusCategory : EmptyCategory
        {
            /// <summary>
            /// The base constructor runs before the body, so this.Name is already available when
            /// each counter is created with it. The counters therefore belong to whatever name the
            /// base keeps for the string passed here.
            /// </summary>
            public _SCRStatusCategory()
                : base("JalreNix Status")
            {
                // Each line follows one pattern: build a counter from the category name, a counter
                // name and a description, pass it to AddCounter, and store what AddCounter returns
                // in the property. Renaming a counter string changes both what Install creates and
                // what the running service opens, because both paths go through this constructor.
                this.ActionsCount = AddCounter(new PerfmonCounterItems(this.Name, "# Actions", "Total number of Action instances"));
                this.CredsCount = AddCounter(new PerfmonCounterItems(this.Name, "# UserCredentials", "Total number of UserCredential instances"));
                this.RolesCount = AddCounter(new PerfmonCounterItems(this.Name, "# RoleAssignments", "Total number of RoleAssignment instances"));
                this.ScriptsCount = AddCounter(new PerfmonCounterItems(this.Name, "# Scripts", "Total number of scripts"));
                this.TagsCount = AddCounter(new PerfmonCounterItems(this.Name, "# Tags", "Total number of Tag instances"));
                this.TargetsCount = AddCounter(new PerfmonCounterItems(this.Name, "# Targets", "Total number of Target instances"));
                // Each of the four locks gets the same three counters: an item counter for the
                // lock in use, a rate counter for uses per second, and a duration counter for the
                // average wait in seconds. All of them share the "Lock:" prefix in their names.
                this.ActionsLocked = AddCounter(new PerfmonCounterItems(this.Name, "Lock: Actions locked", "Actions lock in use"));
                this.ActionsLockedRate = AddCounter(new PerfmonCounterRate(this.Name, "Lock: Actions locked/sec", "Actions lock used/sec"));
                this.ActionsLockedWaitAvg = AddCounter(new PerfmonCounterDuration(this.Name, "Lock: Actions wait time [sec]", "Average time, in seconds, waiting for the actions lock"));
                this.EntitiesLocked = AddCounter(new PerfmonCounterItems(this.Name, "Lock: Entities locked", "Entities locks in use"));
                this.EntitiesLockedRate = AddCounter(new PerfmonCounterRate(this.Name, "Lock: Entities locked/sec", "Entities lock used/sec"));
                this.EntitiesLockedWaitAvg = AddCounter(new PerfmonCounterDuration(this.Name, "Lock: Entities wait time [sec]", "Average time, in seconds, waiting for the entities lock"));
                this.TagsLocked = AddCounter(new PerfmonCounterItems(this.Name, "Lock: Tags locked", "Tags lock in use"));
                this.TagsLockedRate = AddCounter(new PerfmonCounterRate(this.Name, "Lock: Tags locked/sec", "Tags lock used/sec"));
                this.TagsLockedWaitAvg = AddCounter(new PerfmonCounterDuration(this.Name, "Lock: Tags wait time [sec]", "Average time, in seconds, waiting for the tags lock"));
                this.TargetsLocked = AddCounter(new PerfmonCounterItems(this.Name, "Lock: Targets locked", "Targets lock in use"));
                this.TargetsLockedRate = AddCounter(new PerfmonCounterRate(this.Name, "Lock: Targets locked/sec", "Targets lock used/sec"));
                this.TargetsLockedWaitAvg = AddCounter(new PerfmonCounterDuration(this.Name, "Lock: Targets wait time [sec]", "Average time, in seconds, waiting for the targets lock"));
                // The three memory counters are plain item counters. The megabyte unit appears
                // only in their names, and nothing in this class converts values, so writers must
                // supply megabytes themselves.
                this.ServicePrivateMemory = AddCounter(new PerfmonCounterItems(this.Name, "Service Private Mem [MB]", "Private memory footprint of the JalreNix service process, in megabytes"));
                this.ServiceVirtualMemory = AddCounter(new PerfmonCounterItems(this.Name, "Service Virtual Mem [MB]", "Virtual memory footprint of the JalreNix service process, in megabytes"));
                this.ServiceWorkingSet = AddCounter(new PerfmonCounterItems(this.Name, "Service Working Set [MB]", "Virtual memory footprint of the JalreNix service process, in megabytes"));
                // StoringConfiguration is described as an in-progress indicator and
                // StoreRequestsPending as a pending-request count. Both are item counters, while
                // the store time uses the duration type and the age uses the elapsed type.
                this.StoringConfiguration = AddCounter(new PerfmonCounterItems(this.Name, "Store config in progress", "Storing of the configuration is currently in progress"));
                this.StoreRequestsPending = AddCounter(new PerfmonCounterItems(this.Name, "Store config pending", "Total number of pending store requests for the configuration"));
                this.StoreConfigTimeAvg = AddCounter(new PerfmonCounterDuration(this.Name, "Store config time [sec]", "Time spent recently for storing the configuration"));
                // PerfmonElapsed backs "time since" values given in seconds. The same type is used
                // for ServiceLastRestart and for the database cleanup and shrink "Last run"
                // counters.
                this.StoredConfigAge = AddCounter(new PerfmonElapsed(this.Name, "Stored config age [sec]", "Time in seconds since last time storing the configuration"));
                this.WorkerThreadsCreated = AddCounter(new PerfmonCounterItems(this.Name, "Worker threads created", "Total number of JalreNix worker threads"));
                this.WorkerThreadsActive = AddCounter(new PerfmonCounterItems(this.Name, "Worker threads active", "Number of JalreNix worker threads that are currently active"));
                // This is the only PerfmonCounterUsage in this file. Other percentage-style
                // counters use PerfmonInUsePerc or PerfmonCounterPerc, and the object passed to
                // AddCounter is the chosen type, not the "%" in the name. A new counter should
                // copy the type of the existing counter it most resembles.
                this.WorkerThreadsUsage = AddCounter(new PerfmonCounterUsage(this.Name, "Worker threads in use %", "Percentage of time the JalreNix worker threads were active"));
                // Each claim source (Active Directory, local groups, Azure) gets three counters in
                // the same order. They are an in-progress item, an average in milliseconds kept as
                // a plain item counter, and a recent time in seconds kept as a duration counter.
                this.ADClaims = AddCounter(new PerfmonCounterItems(this.Name, "AD query in progress", "An Active Directory user claim retrieval is currently in progress."));
                this.ADClaimsTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "AD query time avg [ms]", "Current average time in milliseconds, spent for retrieving user claims from Active Directory."));
                this.ADClaimsTime = AddCounter(new PerfmonCounterDuration(this.Name, "AD query time [sec]", "Time spent recently for retrieving user claims from Active Directory, in seconds."));
                this.LocalGroupClaims = AddCounter(new PerfmonCounterItems(this.Name, "Group query in progress", "A local group claim retrieval is currently in progress."));
                this.LocalGroupClaimsTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Group query time avg [ms]", "Current average time in milliseconds, spent for retrieving local group claims."));
                this.LocalGroupClaimsTime = AddCounter(new PerfmonCounterDuration(this.Name, "Group query time [sec]", "Time spent recently for retrieving local group claims, in seconds."));
                this.AzureClaims = AddCounter(new PerfmonCounterItems(this.Name, "Azure query in progress", "An Azure claim retrieval is currently in progress."));
                this.AzureClaimsTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Azure query time avg [ms]", "Current average time in milliseconds, spent for retrieving user claims from Azure AD."));
                this.AzureClaimsTime = AddCounter(new PerfmonCounterDuration(this.Name, "Azure query time [sec]", "Time spent recently for retrieving user claims from Azure AD, in seconds."));
                // QueriesCount is added last here, although its property is declared with the
                // other counts. Property order in the class has no effect; the constructor's order
                // is the order in which AddCounter receives the counters.
                this.QueriesCount = AddCounter(new PerfmonCounterItems(this.Name, "# Queries", "Total number of Query instances"));
            }

            /// <summary>
            /// The setters are private, so only this constructor assigns the counters. After
            /// construction each property keeps the object AddCounter returned for as long as the
            /// instance lives.
            /// </summary>
            public PerfmonCounterItems ActionsCount { get; private set; }
            public PerfmonCounterItems CredsCount { get; private set; }
            public PerfmonCounterItems RolesCount { get; private set; }
            public PerfmonCounterItems ScriptsCount { get; private set; }
            public PerfmonCounterItems TagsCount { get; private set; }
            public PerfmonCounterItems TargetsCount { get; private set; }
            public PerfmonCounterItems QueriesCount { get; private set; }
            public PerfmonCounterItems ActionsLocked { get; private set; }
            public PerfmonCounterRate ActionsLockedRate { get; private set; }
            public PerfmonCounterDuration ActionsLockedWaitAvg { get; private set; }
            public PerfmonCounterItems EntitiesLocked { get; private set; }
            public PerfmonCounterRate EntitiesLockedRate { get; private set; }
            public PerfmonCounterDuration EntitiesLockedWaitAvg { get; private set; }
            public PerfmonCounterItems TagsLocked { get; private set; }
            public PerfmonCounterRate TagsLockedRate { get; private set; }
            public PerfmonCounterDuration TagsLockedWaitAvg { get; private set; }
            public PerfmonCounterItems TargetsLocked { get; private set; }
            public PerfmonCounterRate TargetsLockedRate { get; private set; }
            public PerfmonCounterDuration TargetsLockedWaitAvg { get; private set; }
            public PerfmonCounterItems ServicePrivateMemory { get; private set; }
            public PerfmonCounterItems ServiceVirtualMemory { get; private set; }
            public PerfmonCounterItems ServiceWorkingSet { get; private set; }
            public PerfmonCounterItems StoringConfiguration { get; private set; }
            public PerfmonCounterItems StoreRequestsPending { get; private set; }
            public PerfmonCounterDuration StoreConfigTimeAvg { get; private set; }
            public PerfmonElapsed StoredConfigAge { get; private set; }
            public PerfmonCounterItems WorkerThreadsCreated { get; private set; }
            public PerfmonCounterItems WorkerThreadsActive { get; private set; }
            public PerfmonCounterUsage WorkerThreadsUsage { get; private set; }
            public PerfmonCounterItems ADClaims { get; private set; }
            public PerfmonCounterItems ADClaimsTimeAvg { get; private set; }
            public PerfmonCounterDuration ADClaimsTime { get; private set; }
            public PerfmonCounterItems LocalGroupClaims { get; private set; }
            public PerfmonCounterItems LocalGroupClaimsTimeAvg { get; private set; }
            public PerfmonCounterDuration LocalGroupClaimsTime { get; private set; }
            public PerfmonCounterItems AzureClaims { get; private set; }
            public PerfmonCounterItems AzureClaimsTimeAvg { get; private set; }
            public PerfmonCounterDuration AzureClaimsTime { get; private set; }

            /// <summary>
            /// Creates the Windows category for this group. Being static, this method is chosen at
            /// compile time by the class named in the call, so each category is installed by naming
            /// its own class. It works on a fresh instance rather than _SCRStatusObj.
            /// </summary>
            public new static int Install()
            {
                // By the time _Counters is read on the next lines, the constructor has finished
                // every AddCounter call. The installed list therefore matches the counters the
                // shared instance builds.
                var category = new _SCRStatusCategory();
                var objectSpec = new PerfmonCategory(true);
                objectSpec.AddCounters(category._Counters);
                // The category name comes from the instance and the description string is fixed at
                // this call. CreateCategory's integer result is returned to the caller unchanged.
                return objectSpec.CreateCategory(category.Name, "Current JalreNix backend processing status", false);
            }
            /// <summary>
            /// Deletes the category by name only. The throwaway instance exists just to read Name,
            /// though constructing it also builds every counter object. DeleteCategory's integer
            /// result is returned unchanged.
            /// </summary>
            public new static int Uninstall()
            {
                return PerfmonCategory.DeleteCategory((new _SCRStatusCategory()).Name);
            }

            /// <summary>
            /// Shared instance behind PerfMon.SCRStatus and the first term of OpenCounters. It is a
            /// public static field without readonly, so assigning it changes what both of those see
            /// from then on.
            /// </summary>
            public static _SCRStatusCategory _SCRStatusObj = new _SCRStatusCategory();
        }

        /// <summary>
        /// Returns the shared scripting instance. First access builds it the same way as SCRStatus
        /// does.
        /// </summary>
        public static _SCRScriptingCategory SCRScripting => _SCRScriptingCategory._SCRScriptingObj;

        /// <summary>
        /// Category "JalreNix Scripting": the scripting host pool, queued jobs, schedules, Script
        /// Library change and reload events, executions by origin, and script, Active Directory and
        /// Azure query totals.
        /// </summary>
        public class _SCRScriptingCategory : EmptyCategory
        {
            public _SCRScriptingCategory()
                : base("JalreNix Scripting")
            {
                // The host total and the active host count are item counters. The percentage
                // beside them is the only PerfmonInUsePerc in this file.
                this.ScriptingHostCount = AddCounter(new PerfmonCounterItems(this.Name, "Scripting Hosts Total", "Number of available scripting host instances for parallel processing"));
                this.ScriptingHostsActiveCount = AddCounter(new PerfmonCounterItems(this.Name, "Scripting Hosts Active", "Number of currently active scripting hosts"));
                this.ScriptingHostsActivePerc = AddCounter(new PerfmonInUsePerc(this.Name, "Scripting Hosts Active %", "Percentage of currently active scripting hosts"));
                this.ScriptJobsQueued = AddCounter(new PerfmonCounterItems(this.Name, "Script Jobs Queued", "Number of queued script jobs, waiting for an available scripting host"));
                this.ScheduledActions = AddCounter(new PerfmonCounterItems(this.Name, "Scheduled Actions", "Number of actions configured with a schedule"));
                // ScheduleChanges is the only rate counter in this category. ScheduledNext is
                // described as seconds until the next scheduled start and is stored as a plain
                // item value.
                this.ScheduleChanges = AddCounter(new PerfmonCounterRate(this.Name, "Schedule Changes/sec", "Changing schedules per second"));
                this.Scheduled5Minutes = AddCounter(new PerfmonCounterItems(this.Name, "Scheduled next 5 Minutes", "Number of actions scheduled to the next five minutes"));
                this.ScheduledNext = AddCounter(new PerfmonCounterItems(this.Name, "Scheduled next [sec]", "Seconds to wait for the next scheduled action to start"));
                // The Script Library counters are a change-event count, a second event count, an
                // in-progress reload flag, and reloads since service start. They also include
                // average and maximum reload time in milliseconds and a flag for a requested
                // reload. Units appear only in the names.
                this.ScriptLibChangeEvt = AddCounter(new PerfmonCounterItems(this.Name, "Scripts changed", "Number of change events from the Script Library folder"));
                this.ScriptLibErrorEvt = AddCounter(new PerfmonCounterItems(this.Name, "Scripts bulk event", "Number of error events from the Script Library folder"));
                this.ScriptLibReloadActive = AddCounter(new PerfmonCounterItems(this.Name, "Scripts reload active", "Reload of the Script Library is currently in progress"));
                this.ScriptLibReloads = AddCounter(new PerfmonCounterItems(this.Name, "Scripts reloads", "Number of Script Library reloads since service start"));
                this.ScriptLibReloadTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Scripts reload time avg [ms]", "Current average time in milliseconds spent per Script Library reload operation"));
                this.ScriptLibReloadTimeMax = AddCounter(new PerfmonCounterItems(this.Name, "Scripts reload time max [ms]", "Maximum time in milliseconds spent for a Script Library reload operation"));
                this.ScriptLibTriggered = AddCounter(new PerfmonCounterItems(this.Name, "Scripts reload triggered", "Next Script Library reload has been requested"));
                // Executions are a total since startup plus separate counters per origin:
                // interactive, delegated percentage, scheduled, via connector, staged and
                // cancelled. Each is an independent counter, and nothing in this class derives one
                // from another or keeps the parts in step with the total.
                this.ExecutionTotal = AddCounter(new PerfmonCounterItems(this.Name, "# Executed total", "Number of executed actions since service startup"));
                this.ExecutionInteractive = AddCounter(new PerfmonCounterItems(this.Name, "# Executed interactively", "Number of actions executed interactively"));
                this.ExecutionDelegatedPerc = AddCounter(new PerfmonCounterPerc(this.Name, "% Executed delegated", "Percentage of actions executed interactively via Delegate App"));
                this.ExecutionScheduled = AddCounter(new PerfmonCounterItems(this.Name, "# Executed scheduled", "Number of actions executed from schedule"));
                this.ExecutionREST = AddCounter(new PerfmonCounterItems(this.Name, "# Executed via Connector", "Number of executed actions triggered from an external system via a connector (Web Service Connector, Email Inbound Connector)"));
                this.ExecutionStaged = AddCounter(new PerfmonCounterItems(this.Name, "# Executed staged", "Number of actions executed in checked-out test mode"));
                this.ExecutionCancelled = AddCounter(new PerfmonCounterItems(this.Name, "# Execution cancelled", "Number of actions cancelled interactively or through service shutdown"));
                // Each query family (script, Active Directory, Azure) gets four counters in the
                // same order: executed total, error total, interactive (non-cached) percentage,
                // and an in-progress item.
                this.ScriptQueries = AddCounter(new PerfmonCounterItems(this.Name, "Script queries executed", "Total number of executed script queries."));
                this.ScriptQueryErrors = AddCounter(new PerfmonCounterItems(this.Name, "Script query errors", "Total number of executed script queries resulting in error."));
                this.ScriptQueryInteractivePerc = AddCounter(new PerfmonCounterPerc(this.Name, "Script queries interactive %", "Percentage of script queries executed interactively (non-cached)"));
                this.ScriptQueryRunning = AddCounter(new PerfmonCounterItems(this.Name, "Script query in progress", "A query script is currently running."));
                this.ADQueries = AddCounter(new PerfmonCounterItems(this.Name, "AD queries executed", "Total number of executed Active Directory queries."));
                this.ADQueryErrors = AddCounter(new PerfmonCounterItems(this.Name, "AD query errors", "Total number of executed Active Directory queries resulting in error."));
                this.ADQueryInteractivePerc = AddCounter(new PerfmonCounterPerc(this.Name, "AD queries interactive %", "Percentage of AD queries executed interactively (non-cached)"));
                this.ADQueryRunning = AddCounter(new PerfmonCounterItems(this.Name, "AD query in progress", "An Active Directory query is currently in progress."));
                this.AzureQueries = AddCounter(new PerfmonCounterItems(this.Name, "Azure queries executed", "Total number of executed Azure queries."));
                this.AzureQueryErrors = AddCounter(new PerfmonCounterItems(this.Name, "Azure query errors", "Total number of executed Azure queries resulting in error."));
                this.AzureQueryInteractivePerc = AddCounter(new PerfmonCounterPerc(this.Name, "Azure queries interactive %", "Percentage of Azure queries executed interactively (non-cached)"));
                this.AzureQueryRunning = AddCounter(new PerfmonCounterItems(this.Name, "Azure query in progress", "An Azure query is currently in progress."));
            }

            /// <summary>
            /// Private setters again limit assignment to the constructor. ScriptingHostsActivePerc
            /// has a different type from the other percentage properties below, matching what the
            /// constructor passes to AddCounter.
            /// </summary>
            public PerfmonCounterItems ScriptingHostCount { get; private set; }
            public PerfmonCounterItems ScriptingHostsActiveCount { get; private set; }
            public PerfmonInUsePerc ScriptingHostsActivePerc { get; private set; }
            public PerfmonCounterItems ScriptJobsQueued { get; private set; }
            public PerfmonCounterItems ScheduledActions { get; private set; }
            public PerfmonCounterRate ScheduleChanges { get; private set; }
            public PerfmonCounterItems Scheduled5Minutes { get; private set; }
            public PerfmonCounterItems ScheduledNext { get; private set; }
            public PerfmonCounterItems ScriptLibChangeEvt { get; private set; }
            public PerfmonCounterItems ScriptLibErrorEvt { get; private set; }
            public PerfmonCounterItems ScriptLibReloadActive { get; private set; }
            public PerfmonCounterItems ScriptLibReloads { get; private set; }
            public PerfmonCounterItems ScriptLibReloadTimeAvg { get; private set; }
            public PerfmonCounterItems ScriptLibReloadTimeMax { get; private set; }
            public PerfmonCounterItems ScriptLibTriggered { get; private set; }
            public PerfmonCounterItems ExecutionTotal { get; private set; }
            public PerfmonCounterItems ExecutionInteractive { get; private set; }
            public PerfmonCounterPerc ExecutionDelegatedPerc { get; private set; }
            public PerfmonCounterItems ExecutionScheduled { get; private set; }
            public PerfmonCounterItems ExecutionREST { get; private set; }
            public PerfmonCounterItems ExecutionStaged { get; private set; }
            public PerfmonCounterItems ExecutionCancelled { get; private set; }
            public PerfmonCounterItems ScriptQueries { get; private set; }
            public PerfmonCounterItems ScriptQueryErrors { get; private set; }
            public PerfmonCounterPerc ScriptQueryInteractivePerc { get; private set; }
            public PerfmonCounterItems ScriptQueryRunning { get; private set; }
            public PerfmonCounterItems ADQueries { get; private set; }
            public PerfmonCounterItems ADQueryErrors { get; private set; }
            public PerfmonCounterPerc ADQueryInteractivePerc { get; private set; }
            public PerfmonCounterItems ADQueryRunning { get; private set; }
            public PerfmonCounterItems AzureQueries { get; private set; }
            public PerfmonCounterItems AzureQueryErrors { get; private set; }
            public PerfmonCounterPerc AzureQueryInteractivePerc { get; private set; }
            public PerfmonCounterItems AzureQueryRunning { get; private set; }

            /// <summary>
            /// Follows the same steps as the status Install: a fresh instance, a PerfmonCategory
            /// spec filled from its _Counters, and CreateCategory's result returned unchanged.
            /// </summary>
            public new static int Install()
            {
                var category = new _SCRScriptingCategory();
                var objectSpec = new PerfmonCategory(true);
                objectSpec.AddCounters(category._Counters);
                return objectSpec.CreateCategory(category.Name, "Current JalreNix backend processing status", false);
            }

            /// <summary>
            /// Deletes the "JalreNix Scripting" category, reading the name from a throwaway
            /// instance and returning DeleteCategory's result.
            /// </summary>
            public new static int Uninstall()
            {
                return PerfmonCategory.DeleteCategory((new _SCRScriptingCategory()).Name);
            }

            /// <summary>
            /// Shared instance behind SCRScripting. It is the second term summed in OpenCounters.
            /// </summary>
            public static _SCRScriptingCategory _SCRScriptingObj = new _SCRScriptingCategory();
        }

        /// <summary>
        /// The property ValvaNex returns the shared instance of the category named "JalreNix
        /// WebAPI". OpenCounters opens it third.
        /// </summary>
        public static _ValvaNexCategory ValvaNex => _ValvaNexCategory._ValvaNexObj;

        /// <summary>
        /// Category for the REST interface: cached users and request counts, rates and activity,
        /// plus denied and failed requests with percentages. It also covers response time and size,
        /// the role cache and role detection, and time since the REST service restarted.
        /// </summary>
        public class _ValvaNexCategory : EmptyCategory
        {
            public _ValvaNexCategory()
                : base("JalreNix WebAPI")
            {
                // CurrentUserCount is described as the number of cached user contexts, not as a
                // count of signed-in users.
                this.CurrentUserCount = AddCounter(new PerfmonCounterItems(this.Name, "# Current Users", "Number of cached user contexts"));
                this.RequestCount = AddCounter(new PerfmonCounterItems(this.Name, "Requests", "Total number of REST requests"));
                this.RequestRate = AddCounter(new PerfmonCounterRate(this.Name, "Requests/sec", "REST requests per second"));
                this.ActiveRequests = AddCounter(new PerfmonCounterItems(this.Name, "Active Requests", "Number of currently active REST requests"));
                // ActiveRequestTimeAvg is the only duration counter in this category. The
                // response-time counters below are plain item counters in milliseconds, so the two
                // timings use different types and units.
                this.ActiveRequestTimeAvg = AddCounter(new PerfmonCounterDuration(this.Name, "Active Request Time", "Average time a REST request was active"));
                this.DeniedRequestCount = AddCounter(new PerfmonCounterItems(this.Name, "Denied requests", "REST requests with Access Denied response"));
                // Denied and failed requests each pair an item count with a PerfmonCounterPerc
                // percentage. They are separate objects, and nothing here computes the percentage
                // from the count.
                this.DeniedRequestsPerc = AddCounter(new PerfmonCounterPerc(this.Name, "Denied requests %", "Percentage of REST requests with Access Denied response"));
                this.FailedRequestCount = AddCounter(new PerfmonCounterItems(this.Name, "Failed requests", "Failed REST requests"));
                this.FailedRequestsPerc = AddCounter(new PerfmonCounterPerc(this.Name, "Failed requests %", "Percentage of failed REST requests"));
                // Response time and response size each come as a last, maximum and average triple,
                // in milliseconds and kilobytes. The unit lives only in the counter name.
                this.ResponseTime = AddCounter(new PerfmonCounterItems(this.Name, "Response time [ms]", "Last recent response time in milliseconds"));
                this.ResponseTimeMax = AddCounter(new PerfmonCounterItems(this.Name, "Response time max [ms]", "Maximum response time in milliseconds, since service startup"));
                this.ResponseTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Response time avg [ms]", "Current average response time in milliseconds"));
                this.ResponseSize = AddCounter(new PerfmonCounterItems(this.Name, "Response size [kb]", "Last recent response size in kilobytes"));
                this.ResponseSizeMax = AddCounter(new PerfmonCounterItems(this.Name, "Response size max [kb]", "Maximum response size in kilobytes, since service startup"));
                this.ResponseSizeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Response size avg [kb]", "Current average response size in kilobytes"));
                // The role cache group has cached assignments, hits, misses, a misses percentage,
                // and the average time in milliseconds to detect a requestor's role properties.
                this.RoleCacheCount = AddCounter(new PerfmonCounterItems(this.Name, "Role assignments cached", "Number of cached requestor roles."));
                this.RoleCacheHitsCount = AddCounter(new PerfmonCounterItems(this.Name, "Role cache hits", "Number of role cache hits."));
                this.RoleCacheMissesCount = AddCounter(new PerfmonCounterItems(this.Name, "Role cache misses", "Number of role cache misses."));
                this.RoleCacheMissesPerc = AddCounter(new PerfmonCounterPerc(this.Name, "Role cache misses %", "Percentage of role cache misses."));
                this.RoleDetectionAvg = AddCounter(new PerfmonCounterItems(this.Name, "Role detection time avg [ms]", "Current average time required to detect a requestor's role properties."));
                // Uses PerfmonElapsed, like StoredConfigAge. Its description reports seconds since
                // the REST service last restarted.
                this.ServiceLastRestart = AddCounter(new PerfmonElapsed(this.Name, "Service last restart [sec]", "REST service was restarted the given number of seconds ago."));
            }

            /// <summary>
            /// Private setters, as in the status and scripting categories, so these counters are
            /// fixed once the constructor has run.
            /// </summary>
            public PerfmonCounterItems CurrentUserCount { get; private set; }
            public PerfmonCounterItems RequestCount { get; private set; }
            public PerfmonCounterRate RequestRate { get; private set; }
            public PerfmonCounterItems ActiveRequests { get; private set; }
            public PerfmonCounterDuration ActiveRequestTimeAvg { get; private set; }
            public PerfmonCounterItems DeniedRequestCount { get; private set; }
            public PerfmonCounterPerc DeniedRequestsPerc { get; private set; }
            public PerfmonCounterItems FailedRequestCount { get; private set; }
            public PerfmonCounterPerc FailedRequestsPerc { get; private set; }
            public PerfmonCounterItems ResponseTime { get; private set; }
            public PerfmonCounterItems ResponseTimeMax { get; private set; }
            public PerfmonCounterItems ResponseTimeAvg { get; private set; }
            public PerfmonCounterItems ResponseSize { get; private set; }
            public PerfmonCounterItems ResponseSizeMax { get; private set; }
            public PerfmonCounterItems ResponseSizeAvg { get; private set; }
            public PerfmonCounterItems RoleCacheCount { get; private set; }
            public PerfmonCounterItems RoleCacheHitsCount { get; private set; }
            public PerfmonCounterItems RoleCacheMissesCount { get; private set; }
            public PerfmonCounterPerc RoleCacheMissesPerc { get; private set; }
            public PerfmonCounterItems RoleDetectionAvg { get; private set; }
            public PerfmonElapsed ServiceLastRestart { get; private set; }

            /// <summary>
            /// Installs "JalreNix WebAPI" with the description "JalreNix REST API counters", using
            /// the same fresh-instance steps as the other categories.
            /// </summary>
            public new static int Install()
            {
                var category = new _ValvaNexCategory();
                var objectSpec = new PerfmonCategory(true);
                objectSpec.AddCounters(category._Counters);
                return objectSpec.CreateCategory(category.Name, "JalreNix REST API counters", false);
            }

            /// <summary>
            /// Deletes the category by the name read from a throwaway instance and returns
            /// DeleteCategory's result unchanged.
            /// </summary>
            public new static int Uninstall()
            {
                return PerfmonCategory.DeleteCategory((new _ValvaNexCategory()).Name);
            }

            /// <summary>
            /// Shared instance used by ValvaNex and by OpenCounters.
            /// </summary>
            public static _ValvaNexCategory _ValvaNexObj = new _ValvaNexCategory();
        }

        /// <summary>
        /// Returns the shared database instance, built on first access. OpenCounters opens it
        /// fourth.
        /// </summary>
        public static _SCRDatabaseCategory SCRDatabase => _SCRDatabaseCategory._SCRDatabaseObj;

        /// <summary>
        /// Category "JalreNix Database": local database connections, entries and write times,
        /// cleanup and shrink runs, and export of action reports to an external database with
        /// queueing, retries and failures.
        /// </summary>
        public class _SCRDatabaseCategory : EmptyCategory
        {
            /// <summary>
            /// The base receives "JalreNix Database", which the constructor below uses for every
            /// counter in this category.
            /// </summary>
            public _SCRDatabaseCategory()
                : base("JalreNix Database")
            {
                // The local database counters come first. They are active connections, reports
                // added since the last cleanup and since restart, total entries, and last and
                // average write time in milliseconds.
                this.LocalDbActive = AddCounter(new PerfmonCounterItems(this.Name, "# Active connections", "Number of active service connections to the local database."));
                this.LocalDbCleanupAddedSinceLast = AddCounter(new PerfmonCounterItems(this.Name, "# Added since cleanup", "Number of added action reports to the local database, since last database cleanup."));
                this.LocalDbAddSinceRestart = AddCounter(new PerfmonCounterItems(this.Name, "# Entries added", "Number of added action reports to the local database, since service restart."));
                this.LocalDbEntries = AddCounter(new PerfmonCounterItems(this.Name, "# Total Entries", "Number of action reports in the local database."));
                this.LocalDbWriteTime = AddCounter(new PerfmonCounterItems(this.Name, "Connection time [ms]", "Duration of the last database write operation."));
                this.LocalDbWriteTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Connection time avg [ms]", "Average duration of a database write operation."));
                // The cleanup group has time since the last run as an elapsed counter, items
                // removed since restart, and last and average duration in milliseconds.
                this.LocalDbCleanupLastRun = AddCounter(new PerfmonElapsed(this.Name, "Cleanup: Last run [sec]", "Time elapsed since last execution of cleanup."));
                this.LocalDbCleanupItems = AddCounter(new PerfmonCounterItems(this.Name, "Cleanup: # removed items", "Number of removed items since service restart."));
                this.LocalDbCleanupTime = AddCounter(new PerfmonCounterItems(this.Name, "Cleanup: Duration last run [ms]", "Duration of the last excution of cleanup."));
                this.LocalDbCleanupTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Cleanup: Duration avg [ms]", "Average duration of the execution of cleanups."));
                // The shrink group is named "ShrinkDb" in the counter names and "Compact" in the
                // properties. It has an active flag, executions, removed items, time since the
                // last run, and last and average duration.
                this.LocalDbCompactActive = AddCounter(new PerfmonCounterItems(this.Name, "ShrinkDb: Active", "Database shrink is currently executing."));
                this.LocalDbCompactCount = AddCounter(new PerfmonCounterItems(this.Name, "ShrinkDb: # executions", "Number of database shrinks executed since last service restart."));
                this.LocalDbCompactItems = AddCounter(new PerfmonCounterItems(this.Name, "ShrinkDb: # removed items", "Number of removed items since last restart."));
                this.LocalDbLastCompact = AddCounter(new PerfmonElapsed(this.Name, "ShrinkDb: Last run [sec]", "Time elapsed since last run (since service restart)."));
                this.LocalDbCompactTime = AddCounter(new PerfmonCounterItems(this.Name, "ShrinkDb: Duration last run [ms]", "Duration of the last database shrink operation."));
                this.LocalDbCompactTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "ShrinkDb: Duration avg [ms]", "Average duration of the database shrink operations."));
                // The external database counters all share the "Ext_Db:" prefix. They are open
                // connections, reports added, connection errors, failed exports, queued reports,
                // retries, total reports, and last and average connection time.
                this.ExternalDbIsOpened = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # Active connections", "Number of open connections to the external database."));
                this.ExternalDbAdded = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # Added", "Number of action reports added to the external database since service restart."));
                this.ExternalDbErrors = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # DB Errors", "Number of errors connecting to the external database, since service restart."));
                // The description names Windows event log ID 49 as fixed text. Only the string
                // installed with the counter carries that number.
                this.ExternalDbExportFailed = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # Export Failed", "Number of action reports that failed to export to the external database, due to database connectivity and local queueing issues, since service restart. See Windows Eventlog (Event ID 49) for details."));
                this.ExternalDbQueued = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # Queued", "Number of queued action reports waiting for the external database."));
                this.ExternalDbRetries = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # Retries", "Number of export retries, due to database connectivity issues, since service restart."));
                this.ExternalDbTotal = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: # Total", "Total number of action reports available in the external database."));
                this.ExternalDbWriteTime = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: Connection time [ms]", "Duration of the last external database connection."));
                this.ExternalDbWriteTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "Ext_Db: Connection time avg [ms]", "Average duration of an external database connection."));
                // This is the only percentage in this category. Its description relates it to
                // "Ext_Db: # Added", but this class only creates the counter and computes nothing.
                this.ExternalDbDeferredPerc = AddCounter(new PerfmonCounterPerc(this.Name, "Ext_Db: Deferred %", "Percentage of successful exports ('Ext_Db: # Added') after temporary database connectivity issues, since service restart."));
            }

            /// <summary>
            /// Unlike the status, scripting and Web API categories, these setters are public.
            /// Reassigning a property changes what callers read through SCRDatabase, but not the
            /// object that was handed to AddCounter in the constructor.
            /// </summary>
            public PerfmonCounterItems LocalDbEntries { get; set; }
            public PerfmonCounterItems LocalDbActive { get; set; }
            public PerfmonCounterItems LocalDbAddSinceRestart { get; set; }
            public PerfmonCounterItems LocalDbCleanupAddedSinceLast { get; set; }
            public PerfmonCounterItems LocalDbCleanupItems { get; set; }
            public PerfmonCounterItems LocalDbCleanupTime { get; set; }
            public PerfmonCounterItems LocalDbCleanupTimeAvg { get; set; }
            public PerfmonElapsed LocalDbCleanupLastRun { get; set; }
            public PerfmonCounterItems LocalDbWriteTime { get; set; }
            public PerfmonCounterItems LocalDbWriteTimeAvg { get; set; }
            public PerfmonCounterItems LocalDbCompactActive { get; set; }
            public PerfmonCounterItems LocalDbCompactCount { get; set; }
            public PerfmonCounterItems LocalDbCompactItems { get; set; }
            public PerfmonElapsed LocalDbLastCompact { get; set; }
            public PerfmonCounterItems LocalDbCompactTime { get; set; }
            public PerfmonCounterItems LocalDbCompactTimeAvg { get; set; }
            public PerfmonCounterItems ExternalDbIsOpened { get; set; }
            public PerfmonCounterItems ExternalDbAdded { get; set; }
            public PerfmonCounterItems ExternalDbErrors { get; set; }
            public PerfmonCounterItems ExternalDbExportFailed { get; set; }
            public PerfmonCounterItems ExternalDbQueued { get; set; }
            public PerfmonCounterItems ExternalDbRetries { get; set; }
            public PerfmonCounterItems ExternalDbTotal { get; set; }
            public PerfmonCounterItems ExternalDbWriteTime { get; set; }
            public PerfmonCounterItems ExternalDbWriteTimeAvg { get; set; }
            public PerfmonCounterPerc ExternalDbDeferredPerc { get; set; }

            /// <summary>
            /// Installs "JalreNix Database" with the description "JalreNix Database counters",
            /// built from a fresh instance's _Counters.
            /// </summary>
            public new static int Install()
            {
                var category = new _SCRDatabaseCategory();
                var objectSpec = new PerfmonCategory(true);
                objectSpec.AddCounters(category._Counters);
                return objectSpec.CreateCategory(category.Name, "JalreNix Database counters", false);
            }

            /// <summary>
            /// Deletes "JalreNix Database" by name and returns DeleteCategory's result unchanged.
            /// </summary>
            public new static int Uninstall()
            {
                return PerfmonCategory.DeleteCategory((new _SCRDatabaseCategory()).Name);
            }

            /// <summary>
            /// Shared instance behind SCRDatabase and the fourth term of OpenCounters.
            /// </summary>
            public static _SCRDatabaseCategory _SCRDatabaseObj = new _SCRDatabaseCategory();
        }

        /// <summary>
        /// Category "JalreNix Connectors", covering the Email Inbound Connector over IMAP, the
        /// Email Notification Connector over SMTP, and the WebService Connector's REST requests.
        /// Its static accessor SCRConnectors is declared after the class, which C# allows.
        /// </summary>
        public class _SCRConnectorsCategory : EmptyCategory
        {
            public _SCRConnectorsCategory()
                : base("JalreNix Connectors")
            {
                // The inbound email counters are actions triggered, emails checked, processed and
                // rejected, a rejected percentage, an on/off flag, emails waiting in the IMAP
                // in-folder, and emails pending while their action runs.
                this.EInActions = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: # Actions triggered", "Total number of processed emails that successfully triggered an action."));
                this.EInChecked = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: # Emails checked", "Total number of emails checked by the Email Inbound Connector."));
                this.EInProcessed = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: # Emails processed", "Total number of emails processed by the Email Inbound Connector."));
                this.EInRejected = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: # Emails rejected", "Total number of processed emails that failed to trigger an action, and had to be rejected. Check the Windows Eventlog for the reason."));
                this.EInRejectedPerc = AddCounter(new PerfmonCounterPerc(this.Name, "EmailIn: # Emails rejected %", "Percentage of processed emails that failed to trigger an action, and had to be rejected."));
                // EInIsActive and EOutIsActive are item counters that the descriptions treat as
                // on/off indicators. The numbers that mean on and off are not set anywhere in this
                // class.
                this.EInIsActive = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: Active", "Email Inbound Connector is ON/OFF."));
                this.EInInFolder = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: InFolder emails", "Number of emails currently detected in the configured IMAP in-folder, waiting to be checked."));
                this.EInPending = AddCounter(new PerfmonCounterItems(this.Name, "EmailIn: Pending", "Current number of received emails queued while execution of the triggered action is still pending."));
                // The IMAP counters are current connections, an idle-waiting indicator, total
                // errors, and current retries after consecutive connection errors.
                this.ImapIsConnected = AddCounter(new PerfmonCounterItems(this.Name, "IMAP Connected", "Current IMAP connections to the IMAP host."));
                this.ImapIsIdle = AddCounter(new PerfmonCounterItems(this.Name, "IMAP Connected Idle", "IMAP connection is waiting for input from the IMAP host (IDLE/NoOp)."));
                this.ImapErrors = AddCounter(new PerfmonCounterItems(this.Name, "IMAP Errors", "Total number of IMAP errors received by the Email Inbound Connector."));
                this.ImapRetries = AddCounter(new PerfmonCounterItems(this.Name, "IMAP Retries", "Current number of retries after subsequent errors connecting to the configured IMAP host."));
                // The outbound email counters are notifications sent and requested plus an on/off
                // flag. The SMTP counters that follow mirror IMAP: connections, total errors and
                // current retries.
                this.EOutProcessed = AddCounter(new PerfmonCounterItems(this.Name, "EmailOut: # Emails Sent", "Total number of notification emails sent by the Email Notification Connector."));
                this.EOutRequested = AddCounter(new PerfmonCounterItems(this.Name, "EmailOut: # Requested", "Total number of notifications created by the Email Notification Connector."));
                this.EOutIsActive = AddCounter(new PerfmonCounterItems(this.Name, "EmailOut: Active", "Email Notification Connector is ON/OFF."));
                this.SmtpIsConnected = AddCounter(new PerfmonCounterItems(this.Name, "SMTP Connected", "SMTP connections currently active."));
                this.SmtpErrors = AddCounter(new PerfmonCounterItems(this.Name, "SMTP Errors", "Total number of SMTP errors received by the Email Notification Connector."));
                this.SmtpRetries = AddCounter(new PerfmonCounterItems(this.Name, "SMTP Retries", "Current number of retries after subsequent errors connecting to the configured SMTP host."));
                // The REST connector counters are a smaller version of the Web API group: count,
                // rate, denied, failed with a percentage, and last, maximum and average response
                // time in milliseconds. They also include requests waiting for their triggered
                // action and their average wait.
                this.RestRequestCount = AddCounter(new PerfmonCounterItems(this.Name, "REST: # Requests", "Total number of received WebService Connector REST requests."));
                this.RestRequestRate = AddCounter(new PerfmonCounterRate(this.Name, "REST: # Requests/sec", "Incoming WebService Connector REST requests, per second."));
                this.RestDeniedRequestCount = AddCounter(new PerfmonCounterItems(this.Name, "REST: Denied requests", "WebService Connector REST requests with Access Denied response."));
                this.RestFailedRequestCount = AddCounter(new PerfmonCounterItems(this.Name, "REST: Failed requests", "Total number of received WebService Connector REST requests that failed to trigger an Action."));
                this.RestFailedRequestsPerc = AddCounter(new PerfmonCounterPerc(this.Name, "REST: Failed requests %", "Percentage of received WebService Connector REST requests that failed to trigger an Action."));
                this.RestResponseTime = AddCounter(new PerfmonCounterItems(this.Name, "REST: Response time [ms]", "Last recent WebService Connector REST response time in milliseconds"));
                this.RestResponseTimeMax = AddCounter(new PerfmonCounterItems(this.Name, "REST: Response time max [ms]", "Maximum WebService Connector REST response time in milliseconds, since service startup"));
                this.RestResponseTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "REST: Response time avg [ms]", "Current average WebService Connector REST response time, in milliseconds"));
                this.RestWaitingRequests = AddCounter(new PerfmonCounterItems(this.Name, "REST: Waiting requests", "WebService Connector requests currently waiting for their triggered Action to complete."));
                this.RestWaitingRequestTimeAvg = AddCounter(new PerfmonCounterItems(this.Name, "REST: Waiting time avg [ms]", "Average time a waiting WebService Connector REST request was waiting for the triggered Action to complete."));
            }

            /// <summary>
            /// Public setters, as in the database category. A reassigned property does not replace
            /// the object the constructor gave to AddCounter.
            /// </summary>
            public PerfmonCounterItems EInActions { get; set; }
            public PerfmonCounterItems EInChecked { get; set; }
            public PerfmonCounterItems EInProcessed { get; set; }
            public PerfmonCounterItems EInRejected { get; set; }
            public PerfmonCounterPerc EInRejectedPerc { get; set; }
            public PerfmonCounterItems EInIsActive { get; set; }
            public PerfmonCounterItems EInInFolder { get; set; }
            public PerfmonCounterItems EInPending { get; set; }
            public PerfmonCounterItems ImapIsConnected { get; set; }
            public PerfmonCounterItems ImapIsIdle { get; set; }
            public PerfmonCounterItems ImapErrors { get; set; }
            public PerfmonCounterItems ImapRetries { get; set; }
            public PerfmonCounterItems EOutProcessed { get; set; }
            public PerfmonCounterItems EOutRequested { get; set; }
            public PerfmonCounterItems EOutIsActive { get; set; }
            public PerfmonCounterItems SmtpIsConnected { get; set; }
            public PerfmonCounterItems SmtpErrors { get; set; }
            public PerfmonCounterItems SmtpRetries { get; set; }
            public PerfmonCounterItems RestRequestCount { get; set; }
            public PerfmonCounterRate RestRequestRate { get; set; }
            public PerfmonCounterItems RestDeniedRequestCount { get; set; }
            public PerfmonCounterItems RestFailedRequestCount { get; set; }
            public PerfmonCounterPerc RestFailedRequestsPerc { get; set; }
            public PerfmonCounterItems RestResponseTime { get; set; }
            public PerfmonCounterItems RestResponseTimeMax { get; set; }
            public PerfmonCounterItems RestResponseTimeAvg { get; set; }
            public PerfmonCounterItems RestWaitingRequests { get; set; }
            public PerfmonCounterItems RestWaitingRequestTimeAvg { get; set; }

            /// <summary>
            /// Installs "JalreNix Connectors" with the description "JalreNix Connectors counters",
            /// using the same fresh-instance steps as the other categories.
            /// </summary>
            public new static int Install()
            {
                var category = new _SCRConnectorsCategory();
                var objectSpec = new PerfmonCategory(true);
                objectSpec.AddCounters(category._Counters);
                return objectSpec.CreateCategory(category.Name, "JalreNix Connectors counters", false);
            }

            /// <summary>
            /// Deletes "JalreNix Connectors" by the name read from a throwaway instance and returns
            /// DeleteCategory's result.
            /// </summary>
            public new static int Uninstall()
            {
                return PerfmonCategory.DeleteCategory((new _SCRConnectorsCategory()).Name);
            }

            /// <summary>
            /// Shared connectors instance, read through SCRConnectors.
            /// </summary>
            public static _SCRConnectorsCategory _SCRConnectorsObj = new _SCRConnectorsCategory();
        }

        /// <summary>
        /// Returns the shared connectors instance. OpenCounters reads it last, so it is opened
        /// after the four other categories.
        /// </summary>
        public static _SCRConnectorsCategory SCRConnectors => _SCRConnectorsCategory._SCRConnectorsObj;

    }
}
