/*
 * Finds the entities that a set of actions and queries depend on and copies that set from one
 * EntityContext into another. The analysis methods fill caller-supplied lists, adding each entity
 * at most once. Actions contribute their script, profile scripts, argument parameter proxies,
 * referenced queries and selection choice; the collected queries then contribute their scripts.
 * Transfer takes those lists as arrays and copies in a fixed order: tag, script proxies, parameter
 * proxies, queries, actions. Each later step rewrites references by finding the source entity's
 * index and taking the copy at the same index. A broken or unmapped reference is logged and raised
 * as an Exception through _ThrowError.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Base.ModelData
{
    #region Helpers

    public static class ImportHelper
    {
        #region Dependency analysys

        /// <summary>
        /// Returns each script proxy whose ExtRef begins with scriptref, using the
        /// culture-sensitive default of string.StartsWith; for example, "abc" matches "abc" and
        /// "abcd". A null or empty scriptref gives an empty list instead of matching everything.
        /// </summary>
        public static List<ScriptProxy> GetMatchingScripts( EntityContext ctx, string scriptref )
        {
            if ( string.IsNullOrEmpty( scriptref ) )
                return new List<ScriptProxy>();

            return ctx.GetEntities<ScriptProxy>( false ).Where( ( p ) => p.ExtRef.StartsWith( scriptref ) ).ToList();
        }

        /// <summary>
        /// Appends the actions, selections and script proxies whose IDLIST_Tags contain the named
        /// tag's ID, using ',' as the separator. An unknown or empty tag name returns 0 and leaves
        /// the lists untouched. AddRange does not skip entries already present. The returned count
        /// re-runs the three deferred queries, so it counts matches, not newly added items.
        /// </summary>
        public static int AddTaggedEntities( EntityContext ctx, string tagname,
                                             List<ActionContextItem> outActions, List<ISelection> outSels, List<ScriptProxy> outScripts )
        {
            var tag = _GetTagItem( tagname, ctx );
            if ( tag == null )
                return 0;

            var actions = from a in ctx.GetEntities<ActionContextItem>( false ) where IDList.ContainsID( a.IDLIST_Tags, tag.ID, ',' ) select a;
            var sels = from s in ctx.GetEntities<ISelection>( false ) where IDList.ContainsID( s.IDLIST_Tags, tag.ID, ',' ) select s;
            var scripts = from s in ctx.GetEntities<ScriptProxy>( false ) where IDList.ContainsID( s.IDLIST_Tags, tag.ID, ',' ) select s;

            outActions.AddRange( actions );
            outSels.AddRange( sels );
            outScripts.AddRange( scripts );

            return actions.Count() + sels.Count() + scripts.Count();
        }

        /// <summary>
        /// Seeds outActions and outSels with every action and selection in ctx, then analyzes all
        /// of outActions, including anything the caller already put there.
        /// </summary>
        public static int AnalyzeDependencies( EntityContext ctx,
                                               List<ActionContextItem> outActions, List<ISelection> outSels,
                                               List<ScriptProxy> outScripts, List<ParamProxy> outParams )
        {
            outActions.AddRange( ctx.GetEntities<ActionContextItem>( false ) );
            outSels.AddRange( ctx.GetEntities<ISelection>( false ) );

            return AnalyzeDependencies( outActions, outSels, outScripts, outParams );
        }

        /// <summary>
        /// Each item must be an ActionContext with a script, or the method throws. For each action
        /// it records the main script, the optional profile script and every non-null entry of
        /// MyMMProfileScriptProxies, plus argument parameter proxies and referenced queries. The
        /// return value sums argument counts over inActions, so an action listed twice counts
        /// twice.
        /// </summary>
        public static int AnalyzeDependencies( List<ActionContextItem> inActions, List<ISelection> outSels,
                                               List<ScriptProxy> outScripts, List<ParamProxy> outParams )
        {
            int cntValues = 0;

            Log.DALVIREN.InfoFormat( "Analyzing dependencies: {0} Actions...", inActions.Count );

            foreach ( var item in inActions )
            {
                var action = item as ActionContext;
                if ( action == null )
                    _ThrowError( string.Format( "Action {0}: Unexpected type!", item.ToStringD() ) );

                var script = item.MyScriptProxy;
                if ( script == null )
                    _ThrowError( string.Format( "Action {0}: Script missing!", item.ToStringD() ) );

                Log.DALVIREN.InfoFormat( "Action {0}...", item.ToStringD() );

                _AddDependingScript( script, outScripts, outParams );
                cntValues += _CheckDependingValues( action, outParams, outSels );

                if ( item.MyProfileScriptProxy != null )
                {
                    Log.DALVIREN.InfoFormat( "  Profile {0}...", item.MyProfileScriptProxy.ExtRef );
                    _AddDependingScript( item.MyProfileScriptProxy, outScripts, outParams );
                }

                foreach ( var prf in item.MyMMProfileScriptProxies )
                {
                    if ( prf != null )
                    {
                        Log.DALVIREN.InfoFormat( "  Profile {0}...", prf.ExtRef );
                        _AddDependingScript( prf, outScripts, outParams );
                    }
                }
            }

            // Runs after the action loop so that queries added by _CheckDependingValues also get
            // their scripts collected. It scans all of outSels, not only the newly added entries.
            AnalyzeDependencies( outSels, outScripts, outParams );

            return cntValues;
        }

        /// <summary>
        /// Only QueryScripted selections contribute, and each must have a script proxy; other
        /// selection types pass without any check.
        /// </summary>
        public static void AnalyzeDependencies( List<ISelection> inSels, List<ScriptProxy> outScripts,
                                                List<ParamProxy> outParams )
        {
            Log.DALVIREN.InfoFormat( "Analyzing dependencies: {0} Queries...", inSels.Count );

            foreach ( var sel in inSels )
            {
                if ( sel is QueryScripted )
                {
                    var qs = sel as QueryScripted;

                    if ( qs.MyScriptProxy == null )
                        _ThrowError( string.Format( "Query {0}: Script missing!", qs.ToStringD() ) );

                    var script = qs.MyScriptProxy;
                    Log.DALVIREN.InfoFormat( "Query {0} = Script {1}...", qs.ToStringD(), script.ExtRef );
                    _AddDependingScript( script, outScripts, outParams );
                }
            }
        }

        /// <summary>
        /// The arguments are materialised once, so the loop and the returned Count see the same
        /// items. Every argument must have a ParamProxy, and every ParamQueryRef must name a
        /// selection. For example, three arguments (one of them a ParamQueryRef) plus a choice add
        /// at most three parameter proxies and two selections, and the method returns 3.
        /// </summary>
        private static int _CheckDependingValues( ActionContext action, List<ParamProxy> srcParams, List<ISelection> srcSels )
        {
            var args = action.MyArguments.ToList();

            foreach ( var arg in args )
            {
                var param = arg.MyParamProxy;
                if ( param == null )
                    _ThrowError( string.Format( "Action {0} ParamValue {1}: Missing ParamProxy!", action.ToStringD(), arg.ToStringD() ) );

                Log.DALVIREN.InfoFormat( "  Value {0} = {1}", arg.ToStringD(), param.ExtRef );
                _TryAddInstance( srcParams, param );

                var qval = arg as ParamQueryRef;
                if ( qval != null )
                {
                    if ( qval.MySelection == null )
                        _ThrowError( string.Format( "Action {0} Query reference {1}: Missing Query!", action.ToStringD(), qval.ToStringD() ) );

                    Log.DALVIREN.InfoFormat( "    Query {0}", qval.MySelection.ToStringD() );
                    _TryAddInstance( srcSels, qval.MySelection );
                }
            }

            var choice = action.MySelectionChoice;
            if ( choice != null )
            {
                Log.DALVIREN.InfoFormat( "  Choice {0}", choice.ToStringD() );
                _TryAddInstance( srcSels, choice );
            }

            return args.Count;
        }

        /// <summary>
        /// Returns true, and logs, only when the script was not yet in srcScripts. A null script is
        /// neither added nor logged.
        /// </summary>
        private static bool _AddDependingScript( ScriptProxy script, List<ScriptProxy> srcScripts, List<ParamProxy> srcParams )
        {
            bool first = _TryAddInstance( srcScripts, script );

            if ( first )
                Log.DALVIREN.InfoFormat( "   Script {0}", script.ExtRef );

            return first;
        }

        #endregion

        #region Transfer methods

        /// <summary>
        /// Copies the given entities into dstctx, or into new EntityContext(dstctx) when whatif is
        /// set, and returns the number of argument values copied. The srcSels, srcScripts and
        /// srcParams arrays must include every selection, script and parameter proxy that the
        /// actions and queries refer to, as the AnalyzeDependencies lists do; any unlisted
        /// reference throws. A non-empty tagname is found or created in the target and becomes the
        /// only tag on the copied actions and queries.
        /// </summary>
        public static int Transfer( EntityContext dstctx, ActionContextItem[] srcActions,
                                    ISelection[] srcSels,
                                    ScriptProxy[] srcScripts, ParamProxy[] srcParams,
                                    string tagname = "", bool whatif = false )
        {
            var ctx = whatif ? new EntityContext( dstctx ) : dstctx;

            var tag = _TransferTagItem( tagname, ctx );

            Log.DALVIREN.InfoFormat( "Transferring {0} ScriptProxy and {1} ParamProxy instances...", srcScripts.Length, srcParams.Length );

            // Proxies are copied before queries and actions because both of those map their
            // references through dstScripts and dstParams.
            var dstScripts = _TransferScriptProxies( srcScripts, ctx );
            var dstParams = _TransferParamProxies( srcParams, ctx );

            Log.DALVIREN.InfoFormat( "Transferring {0} Query instances...", srcSels.Length );

            var dstSels = _TransferQueries( srcSels, ctx, srcScripts, dstScripts, tag );

            Log.DALVIREN.InfoFormat( "Transferring {0} Action instances...", srcActions.Length );

            int cntValues = _TransferActions( ctx, srcActions, srcSels, dstSels, srcScripts, dstScripts, srcParams, dstParams, tag );

            Log.DALVIREN.InfoFormat( "...{0} Actions with {1} Values, {2} Queries transferred.", srcActions.Length, cntValues, srcSels.Length );

            return cntValues;
        }

        /// <summary>
        /// Clones each source action, then redirects its main script, profile script,
        /// IDLIST_MyMMProfileScriptProxies, selection choice and each cloned argument's ParamProxy
        /// to the copies. For a ParamQueryRef it also redirects the selection and input reference
        /// IDs. The return value counts every argument across all actions.
        /// </summary>
        private static int _TransferActions( EntityContext dstctx, ActionContextItem[] srcActions,
                                             ISelection[] srcSels, ISelection[] dstSels,
                                             ScriptProxy[] srcScripts, ScriptProxy[] dstScripts,
                                             ParamProxy[] srcParams, ParamProxy[] dstParams,
                                             TagItem tag = null )
        {
            int cntValues = 0;

            foreach ( var item in srcActions )
            {
                var srcAction = item as ActionContext;

                if ( srcAction == null )
                    _ThrowError( string.Format( "{0}: Unexpected type!", item.ToStringD() ) );

                var dstAction = _TransferActionRAW( srcAction, dstctx, tag );

                Log.DALVIREN.InfoFormat( "{0} -> {1}...", srcAction.ToStringD(), dstAction.ToStringD() );

                dstAction.MyScriptProxy = _GetTransferedInstance( srcScripts, srcAction.MyScriptProxy, dstScripts );
                Log.DALVIREN.InfoFormat( "  Script {0} = {1}", dstAction.MyScriptProxy.ToStringD(), dstAction.MyScriptProxy.ExtRef );

                if ( srcAction.MyProfileScriptProxy != null )
                {
                    dstAction.MyProfileScriptProxy = _GetTransferedInstance( srcScripts, srcAction.MyProfileScriptProxy, dstScripts );
                    Log.DALVIREN.InfoFormat( "  Profile {0} = {1}", dstAction.MyProfileScriptProxy.ToStringD(), dstAction.MyProfileScriptProxy.ExtRef );
                }

                List<ScriptProxy> dstMMProfileScriptProxies = new List<ScriptProxy>();
                foreach ( var prf in srcAction.MyMMProfileScriptProxies )
                {
                    dstMMProfileScriptProxies.Add( _GetTransferedInstance( srcScripts, prf, dstScripts ) );
                }
                dstAction.IDLIST_MyMMProfileScriptProxies = IDList.ToSerializedIDs( dstMMProfileScriptProxies, false );
                Log.DALVIREN.InfoFormat( "  Profiles '{0}' -> '{1}'", srcAction.IDLIST_MyMMProfileScriptProxies, dstAction.IDLIST_MyMMProfileScriptProxies );

                if ( srcAction.MySelectionChoice != null )
                {
                    dstAction.MySelectionChoice = _GetTransferedInstance( srcSels, srcAction.MySelectionChoice, dstSels ) as SelectionChoice;
                    Log.DALVIREN.InfoFormat( "  Choice {0} -> {1}", srcAction.MySelectionChoice.ToStringD(), dstAction.MySelectionChoice.ToStringD() );
                }

                foreach ( var arg in srcAction.MyArguments )
                {
                    var dstArg = BaseEntity.CloneToContext( arg, dstctx, false );
                    dstArg.MyAction = dstAction;
                    dstArg.MyParamProxy = _GetTransferedInstance( srcParams, arg.MyParamProxy, dstParams );
                    Log.DALVIREN.InfoFormat( "  Value {0} = {1}", dstArg.ToStringD(), dstArg.MyParamProxy.ExtRef );

                    cntValues++;

                    if ( arg is ParamQueryRef )
                    {
                        var srcQVal = arg as ParamQueryRef;
                        var dstQVal = dstArg as ParamQueryRef;

                        dstQVal.MySelection = _GetTransferedInstance( srcSels, srcQVal.MySelection, dstSels );
                        Log.DALVIREN.InfoFormat( "    ParamQueryRef: {0} -> {1}", srcQVal.MySelection.ToStringD(), dstQVal.MySelection.ToStringD() );

                        // The input reference list is remapped ID by ID against the parameter
                        // proxy arrays.
                        dstQVal.IDLIST_MyMMInputRefs = _GetTransferedIDs( srcParams, srcQVal.IDLIST_MyMMInputRefs, dstParams );
                        Log.DALVIREN.InfoFormat( "        InputRefs: {0} -> {1}", srcQVal.IDLIST_MyMMInputRefs, dstQVal.IDLIST_MyMMInputRefs );
                    }

                    // Credential references lose their name and user credential, so no credential
                    // is carried into the target.
                    if ( arg is ParamCredentialRef )
                    {
                        ( dstArg as ParamCredentialRef ).CredName = "";
                        ( dstArg as ParamCredentialRef ).MyUserCredential = null;
                    }
                }
            }

            return cntValues;
        }

        /// <summary>
        /// Parses the ','-separated list, maps each ID to the destination ID at the same index, and
        /// serializes the result. For example, "12,15", with source IDs 12 and 15 at indices 0 and
        /// 1 and destination IDs 40 and 41, yields the serialized form of 40 and 41.
        /// </summary>
        private static string _GetTransferedIDs( ParamProxy[] srcParams,
                                                 string inputrefs, ParamProxy[] dstParams )
        {
            return IDList.ToSerializedIDs(
                IDList.ToIDs( inputrefs, ',' ).Select( ( id ) => _GetTransferedInstance( srcParams, id, dstParams ) ),
                false );
        }

        /// <summary>
        /// Clones the action without its user credential, sets IDLIST_Tabs and IDLIST_Tags to only
        /// the transfer tag (or ""), and resets run statistics and owner. Only source targets with
        /// a negative ID get a new MNActionTarget in dstctx, linked to the copy with the same
        /// ToN_ID; other targets are not recreated.
        /// </summary>
        private static ActionContext _TransferActionRAW( ActionContext srcAction, EntityContext dstctx, TagItem tag = null )
        {
            var dstAction = BaseEntity.CloneToContext( srcAction, dstctx, false );

            dstAction.MyUserCredential = null;
            dstAction.IDLIST_Tabs = ( tag != null ) ? IDList.ToSerializedIDs( tag.ID ) : "";
            dstAction.IDLIST_Tags = ( tag != null ) ? IDList.ToSerializedIDs( tag.ID ) : "";

            foreach ( var target in srcAction.MyTargets )
            {
                if ( target.ID < 0 )
                {
                    var mn = dstctx.CreatePublishedEntity<MNActionTarget>();
                    mn.MyActionContext = dstAction;
                    mn.ToN_ID = target.ID;
                }
            }

            dstAction.AvgRuntime = 0;
            dstAction.LastStartUTC = new DateTime();
            dstAction.Owner = "";
            dstAction.StartedCount = 0;

            return dstAction;
        }

        /// <summary>
        /// Builds dstSels index-aligned with srcSels. For each entry it clones the selection,
        /// remaps a QueryScripted's script, sets only the transfer tag, clears a SelectionQuery's
        /// user credential and resets the response time.
        /// </summary>
        private static ISelection[] _TransferQueries( ISelection[] srcSels,
                                                      EntityContext dstctx,
                                                      ScriptProxy[] srcScripts, ScriptProxy[] dstScripts,
                                                      TagItem tag = null )
        {
            var dstSels = new ISelection[srcSels.Length];

            for ( int i = 0; i < srcSels.Length; i++ )
            {
                dstSels[i] = BaseEntity.CloneToContext<ISelection>( srcSels[i], dstctx, false );

                Log.DALVIREN.InfoFormat( "  {0} -> {1}...", srcSels[i].ToStringD(), dstSels[i].ToStringD() );

                if ( srcSels[i] is QueryScripted )
                {
                    var srcQS = srcSels[i] as QueryScripted;
                    var dstQS = dstSels[i] as QueryScripted;

                    dstQS.MyScriptProxy = _GetTransferedInstance( srcScripts, srcQS.MyScriptProxy, dstScripts );
                    Log.DALVIREN.InfoFormat( "    Script {0} -> {1}", srcQS.MyScriptProxy.ExtRef, dstQS.MyScriptProxy.ToStringD() );
                }

                dstSels[i].IDLIST_Tags = ( tag != null ) ? IDList.ToSerializedIDs( tag.ID ) : "";

                if ( srcSels[i] is SelectionQuery )
                {
                    var dstSQ = dstSels[i] as SelectionQuery;
                    dstSQ.MyUserCredential = null;

                    // Only a positive MyTargetItem_ID is reset to 0; zero and negative values are
                    // kept.
                    if ( dstSQ.MyTargetItem_ID > 0 )
                        dstSQ.MyTargetItem_ID = 0;
                }

                dstSels[i].ResponseTimeSec = 0;
            }

            return dstSels;
        }

        /// <summary>
        /// Each destination proxy comes from ProxyHelper.GrantProxy, given only the source
        /// DisplayName and ExtRef, not from a clone. dstParams[i] corresponds to srcParams[i],
        /// which the lookup methods rely on.
        /// </summary>
        private static ParamProxy[] _TransferParamProxies( ParamProxy[] srcParams, EntityContext dstctx )
        {
            var dstParams = new ParamProxy[srcParams.Length];

            for ( int i = 0; i < srcParams.Length; i++ )
            {
                dstParams[i] = ProxyHelper.GrantProxy<ParamProxy>( dstctx, srcParams[i].DisplayName, srcParams[i].ExtRef, false );

                Log.DALVIREN.InfoFormat( "  Parameter {0} -> {1}", srcParams[i].ExtRef, dstParams[i].ToStringD() );
            }

            return dstParams;
        }

        /// <summary>
        /// Obtained the same way as parameter proxies; afterwards the tags, lock state, lock owner
        /// and owner of each destination script proxy are cleared.
        /// </summary>
        private static ScriptProxy[] _TransferScriptProxies( ScriptProxy[] srcScripts, EntityContext dstctx )
        {
            var dstScripts = new ScriptProxy[srcScripts.Length];

            for ( int i = 0; i < srcScripts.Length; i++ )
            {
                dstScripts[i] = ProxyHelper.GrantProxy<ScriptProxy>( dstctx, srcScripts[i].DisplayName, srcScripts[i].ExtRef, false );

                Log.DALVIREN.InfoFormat( "  Script {0} -> {1}", srcScripts[i].ExtRef, dstScripts[i].ToStringD() );

                dstScripts[i].IDLIST_Tags = "";
                dstScripts[i].Locked = false;
                dstScripts[i].LockOwner = "";
                dstScripts[i].Owner = "";
            }

            return dstScripts;
        }

        /// <summary>
        /// Reuses a destination tag whose name matches ignoring case, or creates one for a
        /// non-empty name. An empty name gives null, and the copies then get empty tag lists.
        /// </summary>
        private static TagItem _TransferTagItem( string tagname, EntityContext dstctx )
        {
            var tag = _GetTagItem( tagname, dstctx );

            if ( tag == null && !string.IsNullOrEmpty( tagname ) )
            {
                tag = dstctx.CreatePublishedEntity<TagItem>();
                tag.DisplayName = tagname;
            }

            return tag;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Returns the first tag whose DisplayName matches under invariant-culture,
        /// case-insensitive comparison, so "Import" finds "IMPORT". A null or empty name returns
        /// null without querying.
        /// </summary>
        private static TagItem _GetTagItem( string tagname, EntityContext ctx )
        {
            if ( string.IsNullOrEmpty( tagname ) )
                return null;

            return ctx.GetEntities<TagItem>( false ).Where( ( t ) => t.DisplayName.Equals( tagname, StringComparison.InvariantCultureIgnoreCase ) ).FirstOrDefault();
        }

        /// <summary>
        /// Skips null items and items List.Contains already finds. Returns whether the item was
        /// added, which decides logging in _AddDependingScript.
        /// </summary>
        private static bool _TryAddInstance<EntityType>( List<EntityType> sels, EntityType sel )
        {
            if ( sel != null && !sels.Contains( sel ) )
            {
                sels.Add( sel );
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches src linearly for entity using == and returns the element at the same index of
        /// dst. A null entity maps to null, and an entity absent from src throws.
        /// </summary>
        private static EntityType _GetTransferedInstance<EntityType>( EntityType[] src, EntityType entity, EntityType[] dst )
            where EntityType : BaseEntity
        {
            if ( entity == null )
                return null;

            Log.DALVIREN.DbgAssertFormat( src.Length == dst.Length, "Unmatching transfer lists of type {0} ({1} <> {2})!",
                                     entity.ClassName, src.Length, dst.Length );

            for ( int i = 0; i < src.Length; i++ )
            {
                if ( src[i] == entity )
                    return dst[i];
            }

            _ThrowError( string.Format( "Element missing in transfer list: {0}", entity.ToStringD() ) );

            return null;
        }

        /// <summary>
        /// Finds the source element with srcID and returns the ID of its destination counterpart.
        /// WellKnownIDs.NullID maps to itself, and an unknown ID throws.
        /// </summary>
        private static long _GetTransferedInstance<EntityType>( EntityType[] src, long srcID, EntityType[] dst )
            where EntityType : BaseEntity
        {
            if ( srcID == WellKnownIDs.NullID )
                return WellKnownIDs.NullID;

            Log.DALVIREN.DbgAssertFormat( src.Length > 0, "Empty transfer lists of type {0}!",
                                     typeof( EntityType ).Name );
            Log.DALVIREN.DbgAssertFormat( src.Length == dst.Length, "Unmatching transfer lists of type {0} ({1} <> {2})!",
                                     src[0].ClassName, src.Length, dst.Length );

            for ( int i = 0; i < src.Length; i++ )
            {
                if ( src[i].ID == srcID )
                    return dst[i].ID;
            }

            _ThrowError( string.Format( "Element missing in transfer list: {0}", BaseEntity.DbgString<EntityType>( srcID ) ) );

            return WellKnownIDs.NullID;
        }

        /// <summary>
        /// Logs the message as an error and throws a plain Exception. Callers rely on it never
        /// returning, so code after a failed check is not reached.
        /// </summary>
        private static void _ThrowError( string error )
        {
            Log.DALVIREN.Error( error );
            throw new Exception( error );
        }

        #endregion
    }

    #endregion
}
