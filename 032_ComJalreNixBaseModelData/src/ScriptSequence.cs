/*
 * Models a script sequence entity that groups scripts through an M:N link to ScriptProxy items and
 * owns ActionContextItem children. Its schema is built in two stages: the static constructor only
 * creates RawSchema, and the first read of Schema finishes it against ScriptSpec.Schema and fills
 * the SchemaProperties navigation handles. SetComputedProps resolves each proxy to its ScriptRef
 * and serializes their IDs. It then merges the scripts' parameters by name into
 * RT_IDLIST_ParamIDs. GetMyScriptParameters returns that same merged set instead of navigating
 * parameters of its own.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Entities.Framework;

//ScriptSequence (shadowing E.ScriptSequence with relationships in S.ScriptSequence + MNScriptSequence)
namespace Com.JalreNix.Base.ModelData
{
    //---------------------------------------------------------------------------------
    // Schema
    //   Name: ScriptSequence
    //   Table: scriptsequence
    // MyBase
    //   Type:ScriptSpec
    // Navigations
    //  MyMNScriptProxies
    //  MyActions
    //---------------------------------------------------------------------------------

    public class ScriptSequence : ScriptSpec
    {
        #region Constructors

        public ScriptSequence()
        {
        }

        #endregion


        #region Entity Creation [Entity]

        /// <summary>
        /// Factory handed to EntitySchema in InitializeSchema so the framework can create instances
        /// of this type; `new` hides an inherited CreateEntity.
        /// </summary>
        internal static new ScriptSequence CreateEntity()
        {
            return new ScriptSequence();
        }

        #endregion


        #region MN Basic Members [MNBasic]

            #region MyMNScriptProxies

        public virtual IEnumerable<ScriptProxy> MyMNScriptProxies
        {
            get
            {
                return GetMyMNScriptProxies();
            }
        }

        public virtual IEnumerable<ScriptProxy> GetMyMNScriptProxies()
        {
            IEnumerable<ScriptProxy> result;
            
            // Follows the M:N navigation defined through the MNScriptSequence link schema, then
            // passes the result through the overridable filter hook below.
            result = NavigateN<ScriptProxy>(ScriptProxy.Schema, SchemaProperties.MyMNScriptProxies);
            result = FilterGetMyMNScriptProxies(result);
            return result;
        }

        protected virtual IEnumerable<ScriptProxy> FilterGetMyMNScriptProxies(IEnumerable<ScriptProxy> result)
        {
            return result;
        }

            #endregion
            
            #region MyActions

        public virtual IEnumerable<ActionContextItem> MyActions
        {
            get
            {
                return GetMyActions();
            }
        }

        public virtual IEnumerable<ActionContextItem> GetMyActions()
        {
            IEnumerable<ActionContextItem> result;
            
            result = NavigateN<ActionContextItem>(ActionContextItem.Schema, SchemaProperties.MyActions);
            result = FilterGetMyActions(result);
            return result;
        }

        protected virtual IEnumerable<ActionContextItem> FilterGetMyActions(IEnumerable<ActionContextItem> result)
        {
            return result;
        }

        /// <summary>
        /// Links toAdd from its side of the relation, which InitializeSchema names MyScriptSequence
        /// on ActionContextItem.
        /// </summary>
        public void More_MyActions(ActionContextItem toAdd)
        {
            AddToOpposite(toAdd, SchemaProperties.MyActions);
        }

            #endregion
        #endregion


        #region Schema [Schema]

        static ScriptSequence()
        {
            // Creates only the bare RawSchema, so other types' schema setup can refer to it before
            // it is finished, just as this class uses ScriptProxy.RawSchema.
            InitializeSchema(true);
        }

        internal static EntitySchema RawSchema { get; private set; }

        public static EntitySchema Schema
        {
            get
            {
                // Finishes the schema on demand; the SchemaProperties handles stay null until this
                // has run once.
                InitializeSchema(false);
                return RawSchema;
            }
        }

        //for inheritance ~ virtual properties
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;
            }
        }

        //for readability
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema { get {  return Schema; } }

            #region SchemaProperties [SchemaPropsF]
        /// <summary>
        /// Static navigation handles, assigned only in the finishing branch of InitializeSchema;
        /// `new` hides the inherited SchemaProperties class while still deriving from it.
        /// </summary>
        public new class SchemaProperties : ScriptSpec.SchemaProperties
        {
            public static SchemaNavMNProperty MyMNScriptProxies;
            public static SchemaNavRProperty MyActions;
        }
            #endregion
        
            #region InitializeSchema [SchemaInit]
        
        private static void InitializeSchema(bool partial = true)
        {
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(ScriptSequence), CreateEntity, pTableName: "scriptsequence", pShortName: "ScriptSequence");
            }

            // Stops after the bare schema when called from the static constructor, or when
            // RawSchema.Partial is false; the finishing steps run only while Partial is true.
            if (partial || !RawSchema.Partial)
                return;

            // Reading ScriptSpec.Schema finishes the base schema first, so inherited properties
            // exist before these navigations are added to s.
            EntitySchema s = RawSchema.FinishSchema(ScriptSpec.Schema);

            // Raw schemas are used for ScriptProxy and MNScriptSequence so those types need not be
            // finished yet.
            SchemaProperties.MyMNScriptProxies = s.AddNavMNProperty("MyMNScriptProxies", ScriptProxy.RawSchema, MNScriptSequence.RawSchema, true);
            SchemaProperties.MyActions = s.AddNavRProperty("MyActions", ActionContextItem.RawSchema, "MyScriptSequence");
        }
            #endregion
        #endregion


        #region Computed Properties [Computed]

        public override void SetComputedProps()
        {
            // Must run first: the base resets both ID lists to empty, so calling it afterwards
            // would wipe the values computed below.
            base.SetComputedProps();

            // Example: proxies P1 -> S1, P2 -> no script, P3 -> S2 give scripts [S1, S2], which
            // are serialized into RT_IDLIST_ScriptIDs.
            IEnumerable<ScriptRef> scripts = _GetScripts();
            
            RT_IDLIST_ScriptIDs = IDList.ToSerializedIDs(scripts, true);


            IEnumerable<ScriptParameter> parameters = _CollectScriptParameters(scripts);

            // Script IDs are serialized with true as the second argument; for parameter IDs it
            // becomes false when the RT_IDLIST_ParamIDs schema property carries the ORDERED or
            // NOVALIDATE tag, with false as each tag's fallback.
            bool noValidate = SchemaProperties.RT_IDLIST_ParamIDs.GetTag(DYNTAGS.ORDERED, false) || SchemaProperties.RT_IDLIST_ParamIDs.GetTag(DYNTAGS.NOVALIDATE, false);
            RT_IDLIST_ParamIDs = IDList.ToSerializedIDs(parameters, !noValidate);
        }

        
        protected override IEnumerable<ScriptParameter> FilterGetMyScriptParameters(IEnumerable<ScriptParameter> result)
        {
            // sort parameters
            result = base.FilterGetMyScriptParameters(result);
            // OrderBy is stable, so parameters with equal Order keep the order the base filter
            // returned.
            return result.OrderBy(p => p.Order);
        }

        #endregion

        #region Parameter Collection [ComputedX]

        /// <summary>
        /// Keeps proxy navigation order and skips proxies whose GetMyScript returns null, so a
        /// sequence without resolvable scripts yields an empty list.
        /// </summary>
        private IEnumerable<ScriptRef> _GetScripts()
        {
            List<ScriptRef> list = new List<ScriptRef>();
            foreach(ScriptProxy sp in GetMyMNScriptProxies())
            {
                ScriptRef sr = sp.GetMyScript();
                if (sr != null)
                    list.Add(sr);
            }
            return list;
        }


        /// <summary>
        /// Merges by Name, case-insensitively under the current culture, and a later script
        /// overwrites an earlier one: if S1 declares "Path" as string and S2 declares "path" as
        /// int, only S2's parameter remains.
        /// </summary>
        private static IEnumerable<ScriptParameter> _CollectScriptParameters(IEnumerable<ScriptRef> list)
        {
            // use a dictionary NOT list cause of possible cross-duplicate declarations (with different types)
            Dictionary<string, ScriptParameter> result = new Dictionary<string, ScriptParameter>(StringComparer.CurrentCultureIgnoreCase);

            foreach (ScriptRef s in list)
            {
                foreach (ScriptParameter p in s.GetMyScriptParameters().ToList())
                {
                    string key = p.Name;
                    result[key] = p;
                }
            }
            return result.Values;
        }

        // runner base gets parameters directly
        public override IEnumerable<ScriptParameter> GetMyScriptParameters()
        {
            // Rebuilt from the linked scripts on every call, so the inherited MyScriptParameters
            // property also yields this merged set.
            return _CollectScriptParameters(_GetScripts());
        }

        #endregion
    }
}
