/*
 * Abstract selection entity that holds three string inputs, a flag and two link IDs, and reaches a
 * user credential and a target item through those IDs. Each setter returns early if the value is
 * unchanged and otherwise passes the value to its schema descriptor's SetData instead of writing
 * the backing field. Object-valued links are reduced to their IDs on write and rebuilt with
 * Navigate1 plus an overridable filter on read. The schema is built in two stages: the static
 * constructor creates it partially, and reading Schema completes it and assigns the
 * SchemaProperties descriptors the setters use.
 */
using System;
using System.Linq;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public abstract class SelectionQuery : ISelection
    {
        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected string ValParamInputs_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected string ValInputNames_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected string ValInputActive_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected bool DynamicTarget_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected long MyUserCredential_ID_PROP;

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        protected long MyTargetItem_ID_PROP;

        public SelectionQuery() : base()
        {
            // Strings start as "" rather than null, so the unchanged-value checks in the setters
            // compare against an empty string.
            this.ValParamInputs_PROP = "";
            this.ValInputNames_PROP = "";
            this.ValInputActive_PROP = "";
            this.DynamicTarget_PROP = false;
            // An ID of 0 means no linked object; the Set methods store 0 when given null.
            this.MyUserCredential_ID_PROP = 0L;
            this.MyTargetItem_ID_PROP = 0L;
        }

        /// <summary>
        /// Deriving from ISelection.SchemaProperties lets inherited descriptors such as
        /// RT_InputNames be reached through this type too.
        /// </summary>
        public class SchemaProperties : ISelection.SchemaProperties
        {
            public static SchemaDataProperty ValParamInputs;
            public static SchemaDataProperty ValInputNames;
            public static SchemaDataProperty ValInputActive;
            public static SchemaDataProperty DynamicTarget;
            public static SchemaNavLProperty MyUserCredential;
            public static SchemaNavLProperty MyTargetItem;
        }

        #region Get-Set-Properties
        public virtual string ValParamInputs
        {
            get
            {
                return this.ValParamInputs_PROP;
            }
            set
            {
                if (this.ValParamInputs_PROP == value) return;
                SchemaProperties.ValParamInputs.SetData(this, value);
            }
        }

        public virtual string ValInputNames
        {
            get
            {
                return this.ValInputNames_PROP;
            }
            set
            {
                if (this.ValInputNames_PROP == value) return;
                SchemaProperties.ValInputNames.SetData(this, value);
            }
        }

        public virtual string ValInputActive
        {
            get
            {
                return this.ValInputActive_PROP;
            }
            set
            {
                if (this.ValInputActive_PROP == value) return;
                SchemaProperties.ValInputActive.SetData(this, value);
            }
        }

        public virtual bool DynamicTarget
        {
            get
            {
                return this.DynamicTarget_PROP;
            }
            set
            {
                if (this.DynamicTarget_PROP == value) return;
                SchemaProperties.DynamicTarget.SetData(this, value);
            }
        }

        public virtual UserCredentials MyUserCredential
        {
            get
            {
                return (GetMyUserCredential());
            }

            set
            {
                SetMyUserCredential (value);
            }
        }

        public virtual UserCredentials GetMyUserCredential()
        {
            UserCredentials result = Navigate1<UserCredentials>(UserCredentials.Schema, SchemaProperties.MyUserCredential);
            // The filter hook sits between navigation and the caller, so a subclass can replace or
            // drop the resolved credential without overriding the getter.
            result = FilterGetMyUserCredential (result);
            return result;
        }

        protected virtual UserCredentials FilterGetMyUserCredential (UserCredentials result)
        {
            return result;
        }

        public virtual void SetMyUserCredential(UserCredentials value)
        {
            // Only the ID is stored, so the next read resolves the credential again through
            // Navigate1. Passing null stores 0; if the ID is already 0, the ID setter returns
            // without calling SetData.
            this.MyUserCredential_ID = value == null ? 0L : value.ID;
        }

        public virtual long MyUserCredential_ID
        {
            get
            {
                return this.MyUserCredential_ID_PROP;
            }

            set
            {
                if (this.MyUserCredential_ID_PROP == value) return;
                SchemaProperties.MyUserCredential.SetData(this, value);
            }
        }

        public virtual TargetItem MyTargetItem
        {
            get
            {
                return (GetMyTargetItem());
            }

            set
            {
                SetMyTargetItem (value);
            }
        }

        public virtual TargetItem GetMyTargetItem()
        {
            TargetItem result = Navigate1<TargetItem>(TargetItem.Schema, SchemaProperties.MyTargetItem);
            result = FilterGetMyTargetItem (result);
            return result;
        }

        protected virtual TargetItem FilterGetMyTargetItem (TargetItem result)
        {
            return result;
        }

        public virtual void SetMyTargetItem(TargetItem value)
        {
            // For example, SetMyTargetItem(null) sets MyTargetItem_ID to 0, and a later
            // GetMyTargetItem resolves whatever Navigate1 yields for that ID.
            this.MyTargetItem_ID = value == null ? 0L : value.ID;
        }

        public virtual long MyTargetItem_ID
        {
            get
            {
                return this.MyTargetItem_ID_PROP;
            }

            set
            {
                if (this.MyTargetItem_ID_PROP == value) return;
                SchemaProperties.MyTargetItem.SetData(this, value);
            }
        }
        #endregion

        private static void InitializeSchema(bool partial = true)
        {
            // The schema object is created once and reused; later calls only decide whether to
            // complete it.
            if (RawSchema == null)
                RawSchema = new EntitySchema(typeof(SelectionQuery), null, "selectionquery", "SelectionQuery");
            // The static constructor uses partial=true and stops here. A call with false also
            // stops once the schema is no longer partial, so the completion below runs at most
            // once per schema.
            if (partial || !RawSchema.Partial) return;

            // Completion builds on ISelection.Schema, which supplies the inherited properties.
            var entity = RawSchema.FinishSchema(Base.ModelData.ISelection.Schema);

            SchemaProperties.ValParamInputs = entity.AddDataProperty(typeof (string), "ValParamInputs");
            SchemaProperties.ValInputNames = entity.AddDataProperty(typeof (string), "ValInputNames");
            SchemaProperties.ValInputActive = entity.AddDataProperty(typeof (string), "ValInputActive");
            SchemaProperties.DynamicTarget = entity.AddDataProperty(typeof (bool), "DynamicTarget");
            // Each link descriptor is given the target type's RawSchema and the name of the
            // backing field that holds its ID.
            SchemaProperties.MyUserCredential = entity.AddNavLProperty("MyUserCredential", ModelData.UserCredentials.RawSchema, "MyUserCredential_ID_PROP");
            SchemaProperties.MyTargetItem = entity.AddNavLProperty("MyTargetItem", ModelData.TargetItem.RawSchema, "MyTargetItem_ID_PROP");
        }

        static SelectionQuery()
        {
            InitializeSchema ();
        }

        internal static EntitySchema RawSchema { get; private set; }
        /// <summary>
        /// Every read calls InitializeSchema(false), so the first access completes the schema and
        /// assigns the descriptors that the property setters rely on.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema (false); return RawSchema;} }

        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema { get { return Schema; } }

        /// <summary>
        /// Hides the base member so that static-typed access also yields this class's schema.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
        public new EntitySchema StaticSchema { get { return Schema; } }

        // INPUTS

        protected void _SetInputNames(params string[] names)
        {
            // A null array or an empty list clears RT_InputNames to "".
            if (names == null || names.Count() == 0)
            {
                ISelection.SchemaProperties.RT_InputNames.SetData(this, "");
                return;
            }

            // A single name is stored as-is, with a null or empty entry becoming "", e.g. ("a")
            // stores "a".
            if (names.Count() == 1)
            {
                ISelection.SchemaProperties.RT_InputNames.SetData(this, String.IsNullOrEmpty(names[0]) ? "" : names[0]);
                return;
            }

            // Two or more names go through ModelHelper.SetStrCollProp with "," as the separator,
            // e.g. ("a", "b").
            ModelHelper.SetStrCollProp(this, ISelection.SchemaProperties.RT_InputNames, names, ",");
        }
    }
}
