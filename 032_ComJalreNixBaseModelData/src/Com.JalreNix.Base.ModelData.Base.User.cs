/*
 * Defines the TargetItem entity: stored string fields, ID links to a default UserCredentials and a
 * via Target, collection navigations, and read-only computed RT_ properties. Getters read
 * protected backing fields, and setters skip unchanged values and otherwise pass the new value to
 * the matching static SchemaProperties entry through SetData. The static constructor creates only
 * a partial RawSchema, and the first read of Schema finishes it by registering every data and
 * navigation property. Navigation getters call NavigateN or Navigate1 with those properties, then
 * a protected Filter hook a subclass may override.
 */
#region PERMISSIONS

#endregion // PERMISSIONS

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;

using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;



namespace Com.JalreNix.Base.ModelData
{
    /// <summary>
    /// Base class for TargetItem model object
    /// </summary>
    public class TargetItem : BaseOwnedEntity, IOwner, IIDListTags
    {
        #region PRIVATE INSTANCE member variable declarations

            /// <summary>
            /// Backing fields that the public getters return directly; the public setters never
            /// assign them here but hand the new value to the matching schema property's SetData.
            /// The DebuggerBrowsable attribute hides each field from debugger variable windows, so
            /// the properties are what appear there.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string IDLIST_Tags_PROP;
            /// <summary>
            /// Stored tag-name list; SetComputedProps overwrites it through the RT_LIST_TagNames
            /// setter with the value ModelHelper.ToTagNames derives.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LIST_TagNames_PROP;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRXRemotingURI_PROP;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRXRemotingUser_PROP;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SRXRemotingCred_PROP;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Owner_PROP;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SessionOptionsINI_PROP;
            /// <summary>
            /// ID of the linked UserCredentials, where 0 means no link: SetMyDefaultUserCredential
            /// writes 0 for null and RT_CredName skips navigation when it is 0. InitializeSchema
            /// names this field by the string "MyDefaultUserCredential_ID_PROP", so a rename must
            /// change both places.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyDefaultUserCredential_ID_PROP;
            /// <summary>
            /// ID of the linked via Target, with the same 0-means-none rule and the same string
            /// reference "MyViaTarget_ID_PROP" in InitializeSchema.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyViaTarget_ID_PROP;
    #endregion

    #region CONSTRUCTORS

        /// <summary>
        /// Default constructor for TargetItem
        /// </summary>
        public TargetItem()
        {
            // set default variable values, if any
                IDLIST_Tags_PROP = "";
                // Strings start as empty rather than null, so a fresh item's getters return "" and
                // assigning "" to one hits the early return in the setter without calling SetData.
                RT_LIST_TagNames_PROP = "";
                SRXRemotingURI_PROP = "";
                SRXRemotingUser_PROP = "";
                SRXRemotingCred_PROP = "";
                Owner_PROP="";
                SessionOptionsINI_PROP="";
                // Both links start unset; RT_CredName and RT_ViaTargetName return an empty string
                // while these stay 0.
                MyDefaultUserCredential_ID_PROP = 0L;
                MyViaTarget_ID_PROP = 0L;

            // call custom constructor initializer, if any
            Initialize_TargetItem();
        }
    #endregion

    #region CUSTOM CONSTRUCTORS

        /// <summary>
        /// Custom initializer for TargetItem
        /// </summary>
        private void Initialize_TargetItem()
        {
        }


    #endregion

    #region PUBLIC INSTANCE member functions
        #region FIELD ACCESS

            public virtual string IDLIST_Tags
            {
                get { return IDLIST_Tags_PROP; }
                set
                {
                    // string == compares contents, so assigning an equal string, even a different
                    // instance, counts as no change and returns before SetData.
                    if (IDLIST_Tags_PROP == value)
                        return;
                    // The write goes through the schema property; SchemaProperties.IDLIST_Tags is
                    // assigned only inside InitializeSchema(false), which the Schema getter runs.
                    TargetItem.SchemaProperties.IDLIST_Tags.SetData(this, value);
                }
            }

            public virtual string RT_LIST_TagNames
            {
                get { return RT_LIST_TagNames_PROP; }
                set
                {
                    // Same guard as the other setters; SetComputedProps assigns this property on
                    // every refresh, so an unchanged tag list causes no SetData call.
                    if (RT_LIST_TagNames_PROP == value)
                        return;
                    TargetItem.SchemaProperties.RT_LIST_TagNames.SetData(this, value);
                }
            }

            /// <summary>
            /// Stored remoting address for this item, with the same compare-then-SetData setter as
            /// the other string fields.
            /// </summary>
            public virtual string SRXRemotingURI
            {
                get { return SRXRemotingURI_PROP; }
                set
                {
                    if (SRXRemotingURI_PROP == value)
                        return;
                    TargetItem.SchemaProperties.SRXRemotingURI.SetData(this, value);
                }
            }

            /// <summary>
            /// Stored remoting user name; same setter pattern.
            /// </summary>
            public virtual string SRXRemotingUser
            {
                get { return SRXRemotingUser_PROP; }
                set
                {
                    if (SRXRemotingUser_PROP == value)
                        return;
                    TargetItem.SchemaProperties.SRXRemotingUser.SetData(this, value);
                }
            }

            /// <summary>
            /// Stored remoting credential string; same setter pattern, and the value is kept
            /// exactly as assigned.
            /// </summary>
            public virtual string SRXRemotingCred
            {
                get { return SRXRemotingCred_PROP; }
                set
                {
                    if (SRXRemotingCred_PROP == value)
                        return;
                    TargetItem.SchemaProperties.SRXRemotingCred.SetData(this, value);
                }
            }

            /// <summary>
            /// Stored owner string, separate from the RT_OwnerName value that SetComputedProps
            /// derives with ModelHelper.GetOwnerName.
            /// </summary>
            public virtual string Owner
            {
                get { return Owner_PROP; }
                set
                {
                    if (Owner_PROP == value)
                        return;
                    TargetItem.SchemaProperties.Owner.SetData(this, value);
                }
            }

            /// <summary>
            /// Stored session options text; same compare-then-SetData setter.
            /// </summary>
            public virtual string SessionOptionsINI
            {
                get { return SessionOptionsINI_PROP; }
                set
                {
                    if (SessionOptionsINI_PROP == value)
                        return;
                    TargetItem.SchemaProperties.SessionOptionsINI.SetData(this, value);
                }
            }

        #region NAV TARGETVARIABLE
        /// <summary>
        /// 1:n navigation function to target item
        /// </summary>
            public virtual IEnumerable<TargetVariable> MyTargetVariables                              // R navigation to TargetVariable
            {
                get { return GetMyTargetVariables(); }
            }

            public virtual IEnumerable<TargetVariable> GetMyTargetVariables()                         // R navigation to TargetVariable
            {
                // Every navigation getter here uses two steps: NavigateN resolves the related
                // entities through the schema property, then the protected Filter hook, which
                // returns its input unchanged in this class, lets a subclass narrow the result.
                IEnumerable<TargetVariable> result = NavigateN<TargetVariable>(TargetVariable.Schema, TargetItem.SchemaProperties.MyTargetVariables);
                result = FilterGetMyTargetVariables(result);
                return result;
            }

            /// <summary>
            /// Override point for narrowing MyTargetVariables; the base returns the sequence it was
            /// given.
            /// </summary>
            protected virtual IEnumerable<TargetVariable> FilterGetMyTargetVariables(IEnumerable<TargetVariable> result)  // R navigation to TargetVariable
            {
                return result;
            }

            public void More_MyTargetVariables(TargetVariable toAdd)
            {
                // Adds toAdd to this relation through AddToOpposite; InitializeSchema registered
                // the relation with TargetVariable's "MyTarget" as the opposite end.
                AddToOpposite(toAdd, TargetItem.SchemaProperties.MyTargetVariables);
            }
        #endregion
        #region NAV ACTIONCONTEXT
        /// <summary>
        /// m:n navigation function to target.
        /// </summary>
            public virtual IEnumerable<ActionContext> MyMNActions                              // MN navigation to ActionContext
            {
                get { return GetMyMNActions(); }
            }

            public virtual IEnumerable<ActionContext> GetMyMNActions()                         // MN navigation to ActionContext
            {
                // An m:n navigation: InitializeSchema registered MyMNActions with MNActionTarget's
                // schema as the link between this item and ActionContext.
                IEnumerable<ActionContext> result = NavigateN<ActionContext>(ActionContext.Schema, TargetItem.SchemaProperties.MyMNActions);
                result = FilterGetMyMNActions(result);
                return result;
            }

            /// <summary>
            /// Override point for narrowing the actions; RT_IDLIST_Actions serializes whatever
            /// GetMyMNActions returns, so an override here also changes that computed list.
            /// </summary>
            protected virtual IEnumerable<ActionContext> FilterGetMyMNActions(IEnumerable<ActionContext> result)  // MN navigation to ActionContext
            {
                return result;
            }
        #endregion
        #region NAV USERCREDENTIALS
        /// <summary>
        /// 1:1 navigation function to target
        /// </summary>
            public virtual UserCredentials MyDefaultUserCredential         // 1:1 INVERSE navigation to UserCredentials
            {
                get { return GetMyDefaultUserCredential(); }
                set { SetMyDefaultUserCredential(value); }
            }

            public virtual UserCredentials GetMyDefaultUserCredential()    // 1:1 INVERSE navigation to UserCredentials
            {
                // Navigate1 resolves the single credential linked by
                // MyDefaultUserCredential_ID_PROP, then passes it through the filter hook.
                UserCredentials result = Navigate1<UserCredentials>(UserCredentials.Schema, TargetItem.SchemaProperties.MyDefaultUserCredential);
                result = FilterGetMyDefaultUserCredential(result);
                return result;
            }

            protected virtual UserCredentials FilterGetMyDefaultUserCredential(UserCredentials result)  // 1:1 INVERSE navigation to UserCredentials
            {
                return result;
            }

            public virtual void SetMyDefaultUserCredential(UserCredentials value)      // 1:1 INVERSE navigation to UserCredentials
            {
                // Null becomes 0 and any other value its ID, written through the ID property, so
                // the link is held only by ID. Example: passing a credential with ID 42 while the
                // field already holds 42 returns early and calls no SetData.
                this.MyDefaultUserCredential_ID = null == value ? 0 : value.ID;
            }

            public virtual long MyDefaultUserCredential_ID // A/I The INVERSE ID navigation to UserCredentials
            {
                get { return MyDefaultUserCredential_ID_PROP; }
                set
                {
                    // Skips SetData when the ID is unchanged, as the string setters do.
                    if (MyDefaultUserCredential_ID_PROP == value)
                        return;
                    TargetItem.SchemaProperties.MyDefaultUserCredential.SetData(this, value);
                }
            }
        #endregion
        #region NAV TARGETCONTAINER
        /// <summary>
        /// m:n navigation function to target items.
        /// </summary>
            public virtual IEnumerable<TargetContainer> MyContainers                              // MN navigation to TargetContainer
            {
                get { return GetMyContainers(); }
            }

            public virtual IEnumerable<TargetContainer> GetMyContainers()                         // MN navigation to TargetContainer
            {
                // Another m:n navigation, linked through MNContainerTarget's schema;
                // RT_IDLIST_Containers serializes this result.
                IEnumerable<TargetContainer> result = NavigateN<TargetContainer>(TargetContainer.Schema, TargetItem.SchemaProperties.MyContainers);
                result = FilterGetMyContainers(result);
                return result;
            }

            /// <summary>
            /// Override point for narrowing the containers; an override also changes
            /// RT_IDLIST_Containers.
            /// </summary>
            protected virtual IEnumerable<TargetContainer> FilterGetMyContainers(IEnumerable<TargetContainer> result)  // MN navigation to TargetContainer
            {
                return result;
            }
        #endregion
        #region NAV SELECTIONQUERY
        /// <summary>
        /// navigation function to selection query object of target item
        /// </summary>
            public virtual IEnumerable<SelectionQuery> MySelectionQueries                              // R navigation to SelectionQuery
            {
                get { return GetMySelectionQueries(); }
            }

            public virtual IEnumerable<SelectionQuery> GetMySelectionQueries()                         // R navigation to SelectionQuery
            {
                // Resolves SelectionQuery entities related through the property registered with
                // "MyTargetItem" as its opposite end.
                IEnumerable<SelectionQuery> result = NavigateN<SelectionQuery>(SelectionQuery.Schema, TargetItem.SchemaProperties.MySelectionQueries);
                result = FilterGetMySelectionQueries(result);
                return result;
            }

            protected virtual IEnumerable<SelectionQuery> FilterGetMySelectionQueries(IEnumerable<SelectionQuery> result)  // R navigation to SelectionQuery
            {
                return result;
            }

            public void More_MySelectionQueries(SelectionQuery toAdd)
            {
                // Adds a query to this relation via AddToOpposite, using the same schema property
                // as the getter.
                AddToOpposite(toAdd, TargetItem.SchemaProperties.MySelectionQueries);
            }
        #endregion
        #region NAV SRXREQUEST
        /// <summary>
        /// navigation function to remote SRX request objects of target item
        /// </summary>
            public virtual IEnumerable<SRXRequest> MySRXRequests                              // R navigation to SRXRequest
            {
                get { return GetMySRXRequests(); }
            }

            public virtual IEnumerable<SRXRequest> GetMySRXRequests()                         // R navigation to SRXRequest
            {
                // Resolves SRXRequest entities related through the property registered with
                // "MyEffectiveTarget" as its opposite end.
                IEnumerable<SRXRequest> result = NavigateN<SRXRequest>(SRXRequest.Schema, TargetItem.SchemaProperties.MySRXRequests);
                result = FilterGetMySRXRequests(result);
                return result;
            }

            protected virtual IEnumerable<SRXRequest> FilterGetMySRXRequests(IEnumerable<SRXRequest> result)  // R navigation to SRXRequest
            {
                return result;
            }

            public void More_MySRXRequests(SRXRequest toAdd)
            {
                // Adds a request to this relation via AddToOpposite.
                AddToOpposite(toAdd, TargetItem.SchemaProperties.MySRXRequests);
            }
        #endregion
        #region NAV SRXPARAM
        /// <summary>
        /// navigation function to target value of SRX params
        /// </summary>
            public virtual IEnumerable<SRXParam> MySRXParams                              // R navigation to SRXParam
            {
                get { return GetMySRXParams(); }
            }

            public virtual IEnumerable<SRXParam> GetMySRXParams()                         // R navigation to SRXParam
            {
                // Resolves SRXParam entities related through the property registered with
                // "prmTargetValue" as its opposite end.
                IEnumerable<SRXParam> result = NavigateN<SRXParam>(SRXParam.Schema, TargetItem.SchemaProperties.MySRXParams);
                result = FilterGetMySRXParams(result);
                return result;
            }

            protected virtual IEnumerable<SRXParam> FilterGetMySRXParams(IEnumerable<SRXParam> result)  // R navigation to SRXParam
            {
                return result;
            }

            public void More_MySRXParams(SRXParam toAdd)
            {
                // Adds a parameter to this relation via AddToOpposite.
                AddToOpposite(toAdd, TargetItem.SchemaProperties.MySRXParams);
            }
        #endregion
        #region NAV TARGET
        /// <summary>
        /// 1:1 navigation function to target item
        /// The via target instance is used to connect to the target instance.
        /// </summary>
            public virtual Target MyViaTarget         // 1:1 INVERSE navigation to Target
            {
                get { return GetMyViaTarget(); }
                set { SetMyViaTarget(value); }
            }

            public virtual Target GetMyViaTarget()    // 1:1 INVERSE navigation to Target
            {
                // Navigate1 resolves the single Target linked by MyViaTarget_ID_PROP, then the
                // filter hook may replace it.
                Target result = Navigate1<Target>(Target.Schema, TargetItem.SchemaProperties.MyViaTarget);
                result = FilterGetMyViaTarget(result);
                return result;
            }

            protected virtual Target FilterGetMyViaTarget(Target result)  // 1:1 INVERSE navigation to Target
            {
                return result;
            }

            public virtual void SetMyViaTarget(Target value)      // 1:1 INVERSE navigation to Target
            {
                // Null clears the link to 0; otherwise the Target's ID is stored through the ID
                // setter below.
                this.MyViaTarget_ID = null == value ? 0 : value.ID;
            }

            public virtual long MyViaTarget_ID // A/I The INVERSE ID navigation to Target
            {
                get { return MyViaTarget_ID_PROP; }
                set
                {
                    // Unchanged IDs return early; otherwise the schema property performs the
                    // write.
                    if (MyViaTarget_ID_PROP == value)
                        return;
                    TargetItem.SchemaProperties.MyViaTarget.SetData(this, value);
                }
            }
        #endregion

        #endregion FIELD ACCESS
        #region EXTRA PROPS
        #endregion EXTRA PROPS
        #region FUNCTIONS

        #region SCHEMA CACHING

        /// <summary>
        /// Builds the schema in two stages. With partial true only the raw schema object exists;
        /// with partial false it is finished once and all SchemaProperties fields are assigned. The
        /// partial stage gives other schemas a RawSchema to reference, just as this method passes
        /// TargetVariable.RawSchema and others.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // Creates the raw schema only once; later calls reuse it.
            if (null == RawSchema)
            {
                RawSchema = new EntitySchema(typeof(TargetItem), null, "targetitem", "TargetItem");
            }
            // Runs only when a full schema is asked for and the raw one is still partial, so
            // repeated Schema reads do this registration work a single time.
            if (!partial && RawSchema.Partial)
            {
                // Finishes against the BaseOwnedEntity schema, and all properties below are added
                // to the finished schema s.
                EntitySchema s = RawSchema.FinishSchema(BaseOwnedEntity.Schema);
                    SchemaProperties.IDLIST_Tags = s.AddDataProperty(typeof(string), "IDLIST_Tags");
                    SchemaProperties.RT_LIST_TagNames = s.AddDataProperty(typeof(string), "RT_LIST_TagNames");
                    // Each computed property is tagged VIRTUAL, RUNTIME and COMPUTED; these are
                    // the ones whose setters below only log or do nothing, while the untagged
                    // string properties are stored fields.
                    SchemaProperties.RT_IDLIST_Actions = s.AddDataProperty(typeof(string), "RT_IDLIST_Actions");
                    SchemaProperties.RT_IDLIST_Actions.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_IDLIST_Actions.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_IDLIST_Actions.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.RT_IDLIST_ViaParents = s.AddDataProperty(typeof(string), "RT_IDLIST_ViaParents");
                    SchemaProperties.RT_IDLIST_ViaParents.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_IDLIST_ViaParents.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_IDLIST_ViaParents.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.RT_IDLIST_Containers = s.AddDataProperty(typeof(string), "RT_IDLIST_Containers");
                    SchemaProperties.RT_IDLIST_Containers.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_IDLIST_Containers.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_IDLIST_Containers.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.Category = s.AddDataProperty(typeof(string), "Category");
                    SchemaProperties.Category.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.Category.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.Category.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.RT_CredName = s.AddDataProperty(typeof(string), "RT_CredName");
                    SchemaProperties.RT_CredName.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_CredName.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_CredName.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.RT_ViaTargetName = s.AddDataProperty(typeof(string), "RT_ViaTargetName");
                    SchemaProperties.RT_ViaTargetName.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_ViaTargetName.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_ViaTargetName.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.RT_DisplayValue = s.AddDataProperty(typeof(string), "RT_DisplayValue");
                    SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_DisplayValue.SetTag(DYNTAGS.COMPUTED, true);
                    SchemaProperties.RT_DisplayString = s.AddDataProperty(typeof(string), "RT_DisplayString");
                    SchemaProperties.RT_DisplayString.SetTag(DYNTAGS.VIRTUAL, true);
                    SchemaProperties.RT_DisplayString.SetTag(DYNTAGS.RUNTIME, true);
                    SchemaProperties.RT_DisplayString.SetTag(DYNTAGS.COMPUTED, true);
                    // Plain stored string fields, with no tags, matching the backing fields of
                    // this class.
                    SchemaProperties.SRXRemotingURI = s.AddDataProperty(typeof(string), "SRXRemotingURI");
                    SchemaProperties.SRXRemotingUser = s.AddDataProperty(typeof(string), "SRXRemotingUser");
                    SchemaProperties.SRXRemotingCred = s.AddDataProperty(typeof(string), "SRXRemotingCred");
                    SchemaProperties.Owner = s.AddDataProperty(typeof(string), "Owner");
                    SchemaProperties.SessionOptionsINI = s.AddDataProperty(typeof(string), "SessionOptionsINI");
                    // R navigations name the property on the other entity's schema that points
                    // back here, such as "MyTarget" on TargetVariable.
                    SchemaProperties.MyTargetVariables = s.AddNavRProperty("MyTargetVariables", TargetVariable.RawSchema, "MyTarget");
                    // MN navigations take the target schema and a link schema, MNActionTarget
                    // here.
                    SchemaProperties.MyMNActions = s.AddNavMNProperty("MyMNActions", ActionContext.RawSchema, MNActionTarget.RawSchema, true);
                    // L navigations take the name of this class's backing ID field as a string,
                    // which must match the field declaration exactly.
                    SchemaProperties.MyDefaultUserCredential = s.AddNavLProperty("MyDefaultUserCredential", UserCredentials.RawSchema, "MyDefaultUserCredential_ID_PROP");
                    SchemaProperties.MyContainers = s.AddNavMNProperty("MyContainers", TargetContainer.RawSchema, MNContainerTarget.RawSchema, true);
                    SchemaProperties.MySelectionQueries = s.AddNavRProperty("MySelectionQueries", SelectionQuery.RawSchema, "MyTargetItem");
                    SchemaProperties.MySRXRequests = s.AddNavRProperty("MySRXRequests", SRXRequest.RawSchema, "MyEffectiveTarget");
                    SchemaProperties.MySRXParams = s.AddNavRProperty("MySRXParams", SRXParam.RawSchema, "prmTargetValue");
                    SchemaProperties.MyViaTarget = s.AddNavLProperty("MyViaTarget", Target.RawSchema, "MyViaTarget_ID_PROP");
            }
        }
        /// <summary>
        /// Runs InitializeSchema with its default partial true, so loading the type creates only
        /// the raw schema and assigns no SchemaProperties fields.
        /// </summary>
        static TargetItem()
        {
            InitializeSchema();
        }
        /// <summary>
        /// May still be partial; code inside the model uses it to cross-reference schemas before
        /// they are finished.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }

        /// <summary>
        /// Public access always finishes the schema first, so callers never see the partial form.
        /// </summary>
        public static EntitySchema Schema
        {
            get
            {
                InitializeSchema(false);
                return RawSchema;
            }
        }



        /// <summary>
        /// The instance-level schema is the finished static schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema => Schema;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema => Schema;

        #endregion
    #endregion
    #endregion
          #region SCHEMA COMPUTED PROPERTIES
        /// <summary>
        /// Set values for all supported computed properties.
        /// Note that derived classes that introduce computed properties
        /// should override this method and - when done - call
        /// this (base) method to set the properties that this (base)
        /// class introduced.
        /// </summary>
        public override void SetComputedProps()
        {
            // The base properties are set first; then a zombie instance is logged and left without
            // the values this class computes.
            base.SetComputedProps();
            if (IsZombie())
            {
                Log.DALVIREN.DbgAssertFormat("Zombie {0} in SetComputedProps", this);
                return;
            }

                // Both values are derived from the entity's current state and written through
                // their setters, so unchanged values cause no SetData call.
                RT_OwnerName = ModelHelper.GetOwnerName(this, null);
                RT_LIST_TagNames = ModelHelper.ToTagNames(this, GetContext());
        }

        /// <summary>
        /// computed (read-only) property to display target information
        /// </summary>

        public virtual string RT_DisplayValue
        {
            // Always empty here; the getter is virtual, and RT_DisplayString and RT_ViaTargetName
            // read it, so an override feeds both.
            get { return ""; }
            // Assignments are ignored apart from the debug log message.
            set { Log.DALVIREN.DbgAssertFormat("Don't set TargetItem.RT_DisplayValue of {0} - read-only COMPUTED property!", this.ToStringD()); }
        }
        /// <summary>
        /// Computed, virtual field that shows the RT_DisplayValue and the DisplayName of this target item.
        /// </summary>

        public virtual string RT_DisplayString
        {
            get
            {
                TargetItem obj = this;
                // The DisplayName is the base text; a leading value comes from RT_DisplayValue for
                // TargetServices, from ComputerName for TargetConnection, and is empty otherwise.
                string displayValue = obj.DisplayName;
                string leadingDisplayValue = null;
                if (obj is TargetServices) leadingDisplayValue = obj.RT_DisplayValue;
                else if (obj is TargetConnection) leadingDisplayValue = (obj as TargetConnection).ComputerName;
                else leadingDisplayValue = string.Empty;

                // Containers, and items with no leading value, show only the DisplayName.
                if (string.IsNullOrWhiteSpace(leadingDisplayValue) || obj is TargetContainer) return displayValue;
                if (string.IsNullOrWhiteSpace(displayValue)) return leadingDisplayValue;
                // The leading value is not repeated when the name already starts with it, ignoring
                // case. Example: ComputerName "srv01" with DisplayName "SRV01 main" returns "SRV01
                // main", while DisplayName "Backup" gives "[srv01] Backup".
                if (displayValue.StartsWith(leadingDisplayValue, StringComparison.InvariantCultureIgnoreCase)) return displayValue;
                return $"[{leadingDisplayValue}] {displayValue}";
            }
            set { Log.DALVIREN.DbgAssertFormat("Don't set TargetItem.RT_DisplayString of {0} - read-only COMPUTED property!", this.ToStringD()); }
        }
        /// <summary>
        /// computed ReadOnly property that shows the name of the default credential, if defined
        /// </summary>
            public virtual string RT_CredName
            {
                get
                {
                    UserCredentials locDefaultCred = null;
                    // Checks the stored ID first, so an unlinked item returns an empty string
                    // without a navigation call.
                    if (this.MyDefaultUserCredential_ID_PROP != 0L)
                        locDefaultCred = this.MyDefaultUserCredential;
                    // An empty string also results when the ID is set but Navigate1 or the filter
                    // hook yields null.
                    return (locDefaultCred == null) ? string.Empty : locDefaultCred.DisplayName;
                }
                set { Log.DALVIREN.DbgAssertFormat("Don't set TargetItem.RT_CredName of {0} - PURE-COMPUTED property!", this.ToStringD()); }
            }
        /// <summary>
        /// computed property that shows the via target name (configured or via configured node)
        /// </summary>

            public virtual string RT_ViaTargetName
            {
                get
                {
                    TargetItem locViaTarget = null;
                    // Same ID-first check as RT_CredName; the Target result is held as a
                    // TargetItem, and its RT_DisplayValue is the text returned.
                    if (this.MyViaTarget_ID_PROP != 0L)
                        locViaTarget = this.MyViaTarget;
                    return (locViaTarget == null) ? string.Empty : locViaTarget.RT_DisplayValue;
                }
                set { Log.DALVIREN.DbgAssertFormat("Don't set TargetItem.RT_ViaTargetName of {0} - PURE-COMPUTED property!", this.ToStringD()); }
            }
        /// <summary>
        /// Computed serialized list of IDs of all actons this target(group) belongs to.
        /// </summary>

            public virtual string RT_IDLIST_Actions
            {
                get
                {
                    // Materializes the filtered actions and serializes their IDs into one string
                    // each time it is read; nothing is cached.
                    return GetMyMNActions().ToList().ToSerializedIDs();
                }
                set { Log.DALVIREN.DbgAssertFormat("Don't set TargetItem.RT_IDLIST_Actions of {0} - PURE-COMPUTED property!", this.ToStringD()); }
            }
        /// <summary>
        /// DEPRECATED
        /// </summary>

            public virtual string RT_IDLIST_ViaParents
            {
                get
                {
                    // Always returns an empty string, whatever links exist.
                    return string.Empty;
                }
                set { Log.DALVIREN.DbgAssertFormat("Don't set TargetItem.RT_IDLIST_ViaParents of {0} - PURE-COMPUTED property!", this.ToStringD()); }
            }
        /// <summary>
        /// Computed serialized list of IDs of all containers this target is member of.
        /// </summary>

            public virtual string RT_IDLIST_Containers
            {
                get
                {
                    // Built from GetMyContainers on every read, so it reflects the current
                    // filtered m:n links.
                    return GetMyContainers().ToList().ToSerializedIDs();
                }
                set { Log.DALVIREN.DbgAssertFormat("Don't set TargetConnection.RT_IDLIST_Containers of {0} - PURE-COMPUTED property!", this.ToStringD()); }
            }
        /// <summary>
        /// DEPRECATED - use Query UI for such grouping, now.
        /// </summary>

            public virtual string Category
            {
                get
                {
                    // Always empty; unlike the other computed properties, its setter discards
                    // assignments without logging.
                    return string.Empty;
                }
                set { }
            }

        /// <summary>
        /// query over all job controls using this target via selection query or containment.
        /// </summary>
            public virtual IEnumerable<JobControl> GetMyJobControls(EntityContext jobcontext)
            {
                // Searches the given context rather than this entity's own, matching JobControl
                // entities through their MyUsedTarget_ID property, and applies no filter hook.
                return NavigateN<JobControl>(jobcontext, JobControl.SchemaProperties.MyUsedTarget_ID);
            }
        #endregion                                // SCHEMA COMPUTED PROPERTIES

        /// <summary>
        /// internal class for schema properties
        /// </summary>
        #region INNER CLASS TargetItem.SchemaProperties
        public new class SchemaProperties : BaseOwnedEntity.SchemaProperties
        {
                /// <summary>
                /// Static descriptors for each property, shared by all TargetItem instances; all
                /// stay null until InitializeSchema(false) assigns them.
                /// </summary>
                public static SchemaDataProperty IDLIST_Tags;    // string
                public static SchemaDataProperty RT_LIST_TagNames;    // string
                public static SchemaDataProperty RT_IDLIST_Actions;    // string
                public static SchemaDataProperty RT_IDLIST_ViaParents;    // string
                public static SchemaDataProperty RT_IDLIST_Containers;    // string
                public static SchemaDataProperty Category;    // string
                public static SchemaDataProperty RT_CredName;    // string
                public static SchemaDataProperty RT_ViaTargetName;    // string
                public static SchemaDataProperty RT_DisplayValue;    // string
                public static SchemaDataProperty RT_DisplayString;    // string
                public static SchemaDataProperty SRXRemotingURI;    // string
                public static SchemaDataProperty SRXRemotingUser;    // string
                public static SchemaDataProperty SRXRemotingCred;    // string
                public static SchemaDataProperty Owner;    // string
                public static SchemaDataProperty SessionOptionsINI;    // string
                /// <summary>
                /// Navigation descriptors used by the getters, the More_ methods and the ID
                /// setters; the two L properties are bound to the backing ID fields by name.
                /// </summary>
                public static SchemaNavRProperty MyTargetVariables;   // R NAV
                public static SchemaNavMNProperty MyMNActions;   // MN NAV
                public static SchemaNavLProperty MyDefaultUserCredential;   // UP NAV
                public static SchemaNavMNProperty MyContainers;   // MN NAV
                public static SchemaNavRProperty MySelectionQueries;   // R NAV
                public static SchemaNavRProperty MySRXRequests;   // R NAV
                public static SchemaNavRProperty MySRXParams;   // R NAV
                public static SchemaNavLProperty MyViaTarget;   // UP NAV
        }
        #endregion                                // INNER CLASS TargetItem.SchemaProperties
    }


}
