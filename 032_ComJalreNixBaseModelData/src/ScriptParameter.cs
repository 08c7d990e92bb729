/*
 * Defines the data entity for a script parameter: its type, name, order, validation limits (set,
 * pattern, numeric range, length), a display bit mask, a default value, and links to a ParamProxy,
 * a ScriptSpec and a collection of ParamValueItem. Getters read the protected backing fields
 * directly. Setters hand each changed value to a per-property descriptor held in the nested
 * SchemaProperties class. Those descriptors are created only when the Schema getter finishes the
 * partial schema that the static constructor starts, so the schema has to be finished before any
 * setter records a change. Single links are stored as IDs and resolved through the base class's
 * navigation calls, with virtual filter hooks in between; helper methods narrow the validation
 * range and edit the display flags.
 */
namespace Com.JalreNix.Base.ModelData
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Com.JalreNix.Util.Entities.Framework;

    public class ScriptParameter: Com.JalreNix.Util.Entities.Framework.BaseEntity 
    {
        /// <summary>
        /// Apart from the constructor, no code in this class assigns these backing fields; each
        /// property setter passes the new value to the matching SchemaProperties descriptor instead
        /// of writing the field.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected ParamType ParamType_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RawType_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool IsArray_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Name_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int Order_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Description_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string GUID_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValidateSet_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string DALVIRENChoiceRef_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ValidatePattern_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ValidatePatternOptions_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ValidateRangeMin_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ValidateRangeMax_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ValidateLengthMin_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ValidateLengthMax_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool IsMandatory_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int DALVIRENDisplay_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string DALVIRENAlias_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_ParamSetFilter_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LIST_MandatoryParamSetFilter_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string DefaultValue_PROP;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string DefaultValueRawType_PROP;

        /// <summary>
        /// ID of the linked ParamProxy, 0 when there is none. The field's name is also passed as a
        /// string to AddNavLProperty in InitializeSchema, so renaming it means changing that string
        /// too.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyParamProxy_ID_PROP;

        /// <summary>
        /// ID of the linked ScriptSpec, 0 when there is none; like MyParamProxy_ID_PROP, its name
        /// is repeated as a string in InitializeSchema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected long MyScriptSpec_ID_PROP;

        /// <summary>
        /// Every string starts as "" rather than null, and every number and ID starts at 0, so a
        /// new entity's getters never return null and its links read as empty.
        /// </summary>
        public ScriptParameter()
        {
            this.ParamType_PROP = ParamType.ptDefault;
            this.RawType_PROP = "";
            this.IsArray_PROP = false;
            this.Name_PROP = "";
            this.Order_PROP = 0;
            this.Description_PROP = "";
            this.GUID_PROP = "";
            this.ValidateSet_PROP = "";
            this.DALVIRENChoiceRef_PROP = "";
            this.ValidatePattern_PROP = "";
            this.ValidatePatternOptions_PROP = 0;
            this.ValidateRangeMin_PROP = 0;
            this.ValidateRangeMax_PROP = 0;
            this.ValidateLengthMin_PROP = 0;
            this.ValidateLengthMax_PROP = 0;
            this.IsMandatory_PROP = false;
            this.DALVIRENDisplay_PROP = 0;
            this.DALVIRENAlias_PROP = "";
            this.LIST_ParamSetFilter_PROP = "";
            this.LIST_MandatoryParamSetFilter_PROP = "";
            this.DefaultValue_PROP = "";
            this.DefaultValueRawType_PROP = "";
            this.MyParamProxy_ID_PROP = 0L;
            this.MyScriptSpec_ID_PROP = 0L;
        }
        /// <summary>
        /// Factory handed to the EntitySchema constructor in InitializeSchema so the schema can
        /// create instances without knowing this type's constructor.
        /// </summary>
        static internal ScriptParameter CreateEntity()
        {
            return new ScriptParameter();
        }
        
        /// <summary>
        /// The enum value is registered in the schema as typeof(int), so the descriptor sees its
        /// numeric value.
        /// </summary>
        public virtual ParamType ParamType
        {
          get
          {
                return this.ParamType_PROP;
          }
          set
          {
                // An unchanged value returns early, so SetData is called only for a real change.
                // For strings, == compares contents, so assigning an equal but distinct string is
                // also skipped. Every data property below follows this same pattern.
                if ((this.ParamType_PROP == value)) return ;
                SchemaProperties.ParamType.SetData(this, value);
          }
        }

        public virtual string RawType
        {
          get
          {
                return this.RawType_PROP;
          }
          set
          {
                if ((this.RawType_PROP == value)) return ;
                SchemaProperties.RawType.SetData(this, value);
          }
        }

        public virtual bool IsArray
        {
          get
          {
                return this.IsArray_PROP;
          }
          set
          {
                if ((this.IsArray_PROP == value)) return ;
                SchemaProperties.IsArray.SetData(this, value);
          }
        }

        public virtual string Name
        {
          get
          {
                return this.Name_PROP;
          }
          set
          {
                if ((this.Name_PROP == value)) return ;
                SchemaProperties.Name.SetData(this, value);
          }
        }

        public virtual int Order
        {
          get
          {
                return this.Order_PROP;
          }
          set
          {
                if ((this.Order_PROP == value)) return ;
                SchemaProperties.Order.SetData(this, value);
          }
        }

        public virtual string Description
        {
          get
          {
                return this.Description_PROP;
          }
          set
          {
                if ((this.Description_PROP == value)) return ;
                SchemaProperties.Description.SetData(this, value);
          }
        }

        public virtual string GUID
        {
          get
          {
                return this.GUID_PROP;
          }
          set
          {
                if ((this.GUID_PROP == value)) return ;
                SchemaProperties.GUID.SetData(this, value);
          }
        }

        public virtual string ValidateSet
        {
          get
          {
                return this.ValidateSet_PROP;
          }
          set
          {
                if ((this.ValidateSet_PROP == value)) return ;
                SchemaProperties.ValidateSet.SetData(this, value);
          }
        }

        public virtual string DALVIRENChoiceRef
        {
          get
          {
                return this.DALVIRENChoiceRef_PROP;
          }
          set
          {
                if ((this.DALVIRENChoiceRef_PROP == value)) return ;
                SchemaProperties.DALVIRENChoiceRef.SetData(this, value);
          }
        }

        public virtual string ValidatePattern
        {
          get
          {
                return this.ValidatePattern_PROP;
          }
          set
          {
                if ((this.ValidatePattern_PROP == value)) return ;
                SchemaProperties.ValidatePattern.SetData(this, value);
          }
        }

        public virtual int ValidatePatternOptions
        {
          get
          {
                return this.ValidatePatternOptions_PROP;
          }
          set
          {
                if ((this.ValidatePatternOptions_PROP == value)) return ;
                SchemaProperties.ValidatePatternOptions.SetData(this, value);
          }
        }

        public virtual int ValidateRangeMin
        {
          get
          {
                return this.ValidateRangeMin_PROP;
          }
          set
          {
                if ((this.ValidateRangeMin_PROP == value)) return ;
                SchemaProperties.ValidateRangeMin.SetData(this, value);
          }
        }

        public virtual int ValidateRangeMax
        {
          get
          {
                return this.ValidateRangeMax_PROP;
          }
          set
          {
                if ((this.ValidateRangeMax_PROP == value)) return ;
                SchemaProperties.ValidateRangeMax.SetData(this, value);
          }
        }

        public virtual int ValidateLengthMin
        {
          get
          {
                return this.ValidateLengthMin_PROP;
          }
          set
          {
                if ((this.ValidateLengthMin_PROP == value)) return ;
                SchemaProperties.ValidateLengthMin.SetData(this, value);
          }
        }

        public virtual int ValidateLengthMax
        {
          get
          {
                return this.ValidateLengthMax_PROP;
          }
          set
          {
                if ((this.ValidateLengthMax_PROP == value)) return ;
                SchemaProperties.ValidateLengthMax.SetData(this, value);
          }
        }

        public virtual bool IsMandatory
        {
          get
          {
                return this.IsMandatory_PROP;
          }
          set
          {
                if ((this.IsMandatory_PROP == value)) return ;
                SchemaProperties.IsMandatory.SetData(this, value);
          }
        }

        public virtual int DALVIRENDisplay
        {
          get
          {
                return this.DALVIRENDisplay_PROP;
          }
          set
          {
                if ((this.DALVIRENDisplay_PROP == value)) return ;
                SchemaProperties.DALVIRENDisplay.SetData(this, value);
          }
        }

        public virtual string DALVIRENAlias
        {
          get
          {
                return this.DALVIRENAlias_PROP;
          }
          set
          {
                if ((this.DALVIRENAlias_PROP == value)) return ;
                SchemaProperties.DALVIRENAlias.SetData(this, value);
          }
        }

        public virtual string LIST_ParamSetFilter
        {
          get
          {
                return this.LIST_ParamSetFilter_PROP;
          }
          set
          {
                if ((this.LIST_ParamSetFilter_PROP == value)) return ;
                SchemaProperties.LIST_ParamSetFilter.SetData(this, value);
          }
        }

        public virtual string LIST_MandatoryParamSetFilter
        {
          get
          {
                return this.LIST_MandatoryParamSetFilter_PROP;
          }
          set
          {
                if ((this.LIST_MandatoryParamSetFilter_PROP == value)) return ;
                SchemaProperties.LIST_MandatoryParamSetFilter.SetData(this, value);
          }
        }

        public virtual string DefaultValue
        {
          get
          {
                return this.DefaultValue_PROP;
          }
          set
          {
                if ((this.DefaultValue_PROP == value)) return ;
                SchemaProperties.DefaultValue.SetData(this, value);
          }
        }

        public virtual string DefaultValueRawType
        {
          get
          {
                return this.DefaultValueRawType_PROP;
          }
          set
          {
                if ((this.DefaultValueRawType_PROP == value)) return ;
                SchemaProperties.DefaultValueRawType.SetData(this, value);
          }
        }

        /// <summary>
        /// Routes through GetMyParamProxy and SetMyParamProxy, so overriding those methods also
        /// changes how this property behaves.
        /// </summary>
        public virtual ParamProxy MyParamProxy
        {
            get
            {
                return this.GetMyParamProxy();
            }
            set
            {
                this.SetMyParamProxy(value);
            }
        }
        
        /// <summary>
        /// Resolves the link through the base class's Navigate1, using the ParamProxy schema and
        /// this type's MyParamProxy descriptor, and then passes the result through the filter hook
        /// before returning it.
        /// </summary>
        public virtual ParamProxy GetMyParamProxy()
        {
            ParamProxy result = this.Navigate1<ParamProxy>(ParamProxy.Schema, SchemaProperties.MyParamProxy);
            result = this.FilterGetMyParamProxy(result);
            return result;

        }
        
        /// <summary>
        /// Hook for subclasses to replace or adjust the navigated ParamProxy; this version returns
        /// it unchanged.
        /// </summary>
        protected virtual ParamProxy FilterGetMyParamProxy(ParamProxy result)
        {
            return result;
        }

        /// <summary>
        /// Only the ID is stored, not the object. A null value becomes ID 0, which is the same
        /// state the constructor leaves.
        /// </summary>
        public virtual void SetMyParamProxy(ParamProxy value)
        {
            this.MyParamProxy_ID = ((value == null)? 0: value.ID);
        }

        /// <summary>
        /// The setter reports through the MyParamProxy navigation descriptor rather than a data
        /// descriptor, so changing the ID is how the link itself changes.
        /// </summary>
        public virtual long MyParamProxy_ID
        {
          get
          {
                return this.MyParamProxy_ID_PROP;
          }
          set
          {
                if ((this.MyParamProxy_ID_PROP == value)) return ;
                SchemaProperties.MyParamProxy.SetData(this, value);
          }
        }

        /// <summary>
        /// Read-only collection of ParamValueItem. Items are added through More_RT_MyValues, since
        /// there is no setter.
        /// </summary>
        public virtual IEnumerable<ParamValueItem> RT_MyValues
        {
            get
            {
                return this.GetRT_MyValues();
            }
        }
        
        /// <summary>
        /// Uses NavigateN with the RT_MyValues descriptor, which InitializeSchema registers as a
        /// reverse link through ParamValueItem's RT_MyScriptParameter, and then runs the result
        /// through the filter hook.
        /// </summary>
        public virtual IEnumerable<ParamValueItem> GetRT_MyValues()
        {
            IEnumerable<ParamValueItem> result = this.NavigateN<ParamValueItem>(ParamValueItem.Schema, SchemaProperties.RT_MyValues);
            result = this.FilterGetRT_MyValues(result);
            return result;

        }
        
        /// <summary>
        /// Hook for subclasses to filter or reorder the value items; this version returns them as
        /// they are.
        /// </summary>
        protected virtual IEnumerable<ParamValueItem> FilterGetRT_MyValues(IEnumerable<ParamValueItem> result)
        {
            return result;
        }

        /// <summary>
        /// The link is set from the item's side via AddToOpposite with the RT_MyValues descriptor.
        /// This object keeps no list of its own.
        /// </summary>
        public void More_RT_MyValues(ParamValueItem toAdd)
        {
            this.AddToOpposite(toAdd, SchemaProperties.RT_MyValues);
        }
        
        /// <summary>
        /// Same arrangement as MyParamProxy, applied to the owning ScriptSpec.
        /// </summary>
        public virtual ScriptSpec MyScriptSpec
        {
            get
            {
                return this.GetMyScriptSpec();
            }
            set
            {
                this.SetMyScriptSpec(value);
            }
        }
        
        /// <summary>
        /// Resolves the ScriptSpec through Navigate1 with the MyScriptSpec descriptor and then
        /// applies FilterGetMyScriptSpec.
        /// </summary>
        public virtual ScriptSpec GetMyScriptSpec()
        {
            ScriptSpec result = this.Navigate1<ScriptSpec>(ScriptSpec.Schema, SchemaProperties.MyScriptSpec);
            result = this.FilterGetMyScriptSpec(result);
            return result;

        }
        
        /// <summary>
        /// Hook for subclasses to adjust the navigated ScriptSpec; this version returns it
        /// unchanged.
        /// </summary>
        protected virtual ScriptSpec FilterGetMyScriptSpec(ScriptSpec result)
        {
            return result;
        }

        /// <summary>
        /// As with SetMyParamProxy, null becomes ID 0 and only the ID is kept.
        /// </summary>
        public virtual void SetMyScriptSpec(ScriptSpec value)
        {
            this.MyScriptSpec_ID = ((value == null)? 0: value.ID);
        }

        /// <summary>
        /// The setter reports through the MyScriptSpec navigation descriptor, so changing the ID
        /// changes the link.
        /// </summary>
        public virtual long MyScriptSpec_ID
        {
          get
          {
                return this.MyScriptSpec_ID_PROP;
          }
          set
          {
                if ((this.MyScriptSpec_ID_PROP == value)) return ;
                SchemaProperties.MyScriptSpec.SetData(this, value);
          }
        }

        /// <summary>
        /// Builds the schema in two phases. With partial true it only creates the bare
        /// EntitySchema; with partial false it finishes the schema once and fills every
        /// SchemaProperties field.
        /// </summary>
        private static void InitializeSchema(bool partial = true)
        {
            // Creating the schema only when it is missing keeps both the static constructor and
            // the Schema getter from replacing an existing schema.
            if ((RawSchema == null))
            {
                RawSchema = new EntitySchema(typeof(ScriptParameter), CreateEntity, "scriptparameter", "ScriptParameter");
            }
            // RawSchema.Partial guards against finishing twice. After the first full run, later
            // Schema reads skip this block and just return RawSchema.
            if ((!partial && RawSchema.Partial))
            {
                // The schema is finished against BaseEntity.Schema, so the base entity's own
                // properties are part of it before the ones below are added.
                EntitySchema entityProperties = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.ParamType = entityProperties.AddDataProperty(typeof(int), "ParamType");
                SchemaProperties.RawType = entityProperties.AddDataProperty(typeof(string), "RawType");
                SchemaProperties.IsArray = entityProperties.AddDataProperty(typeof(bool), "IsArray");
                SchemaProperties.Name = entityProperties.AddDataProperty(typeof(string), "Name");
                SchemaProperties.Order = entityProperties.AddDataProperty(typeof(int), "Order");
                SchemaProperties.Description = entityProperties.AddDataProperty(typeof(string), "Description");
                SchemaProperties.GUID = entityProperties.AddDataProperty(typeof(string), "GUID");
                SchemaProperties.ValidateSet = entityProperties.AddDataProperty(typeof(string), "ValidateSet");
                SchemaProperties.DALVIRENChoiceRef = entityProperties.AddDataProperty(typeof(string), "DALVIRENChoiceRef");
                SchemaProperties.ValidatePattern = entityProperties.AddDataProperty(typeof(string), "ValidatePattern");
                SchemaProperties.ValidatePatternOptions = entityProperties.AddDataProperty(typeof(int), "ValidatePatternOptions");
                SchemaProperties.ValidateRangeMin = entityProperties.AddDataProperty(typeof(int), "ValidateRangeMin");
                SchemaProperties.ValidateRangeMax = entityProperties.AddDataProperty(typeof(int), "ValidateRangeMax");
                SchemaProperties.ValidateLengthMin = entityProperties.AddDataProperty(typeof(int), "ValidateLengthMin");
                SchemaProperties.ValidateLengthMax = entityProperties.AddDataProperty(typeof(int), "ValidateLengthMax");
                SchemaProperties.IsMandatory = entityProperties.AddDataProperty(typeof(bool), "IsMandatory");
                SchemaProperties.DALVIRENDisplay = entityProperties.AddDataProperty(typeof(int), "DALVIRENDisplay");
                SchemaProperties.DALVIRENAlias = entityProperties.AddDataProperty(typeof(string), "DALVIRENAlias");
                SchemaProperties.LIST_ParamSetFilter = entityProperties.AddDataProperty(typeof(string), "LIST_ParamSetFilter");
                SchemaProperties.LIST_MandatoryParamSetFilter = entityProperties.AddDataProperty(typeof(string), "LIST_MandatoryParamSetFilter");
                SchemaProperties.DefaultValue = entityProperties.AddDataProperty(typeof(string), "DefaultValue");
                SchemaProperties.DefaultValueRawType = entityProperties.AddDataProperty(typeof(string), "DefaultValueRawType");
                // The related types' RawSchema is passed rather than their Schema, so registering
                // these links does not itself call their Schema getters. The last argument names
                // the backing field that holds the link's ID.
                SchemaProperties.MyParamProxy = entityProperties.AddNavLProperty("MyParamProxy", ParamProxy.RawSchema, "MyParamProxy_ID_PROP");
                // A reverse link: nothing is stored here, and the relation is matched through
                // ParamValueItem's RT_MyScriptParameter.
                SchemaProperties.RT_MyValues = entityProperties.AddNavRProperty("RT_MyValues", ParamValueItem.RawSchema, "RT_MyScriptParameter");
                SchemaProperties.MyScriptSpec = entityProperties.AddNavLProperty("MyScriptSpec", ScriptSpec.RawSchema, "MyScriptSpec_ID_PROP");
            }
        }

        /// <summary>
        /// Runs only the partial phase, so loading the type creates the schema object without
        /// filling the descriptors yet.
        /// </summary>
        static ScriptParameter()
        {
            InitializeSchema();
        }

        /// <summary>
        /// Can be read without finishing the schema; InitializeSchema sets it, and other types read
        /// it when declaring links to this one.
        /// </summary>
        static internal EntitySchema RawSchema
        {
            get;
            private set;
        }

        /// <summary>
        /// Each read first makes sure the schema is finished, so reading Schema is what fills the
        /// SchemaProperties descriptors that the setters need.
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
        /// Returns the finished schema through the Schema getter, so reading it through a base
        /// reference also finishes initialization.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema
        {
            get
            {
                return Schema;
            }
        }

        /// <summary>
        /// Same schema as VirtualSchema, exposed as an instance property that is not an override.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema
        {
            get
            {
                return Schema;
            }
        }

        /// <summary>
        /// A range counts as present when either bound is non-zero, so 0..0 reads as no range at
        /// all.
        /// </summary>
        public bool HasValidateRange()
        {
            return ((this.ValidateRangeMin != 0) || (this.ValidateRangeMax != 0));
        }

        /// <summary>
        /// Narrows the stored range to its overlap with the new one. For example, with an existing
        /// range of 1..10, calling AddValidateRange(5, 20) raises the minimum to 5 and keeps the
        /// maximum at 10, giving 5..10.
        /// </summary>
        public void AddValidateRange(int min, int max)
        {
            bool noRange = !this.HasValidateRange();
            // When no range exists yet, both bounds are taken as given rather than compared with
            // the zeros already stored.
            if ((noRange || (min > this.ValidateRangeMin)))
            {
                this.ValidateRangeMin = min;
            }
            // The maximum is only ever lowered; a larger max leaves the current one in place.
            if ((noRange || (max < this.ValidateRangeMax)))
            {
                this.ValidateRangeMax = max;
            }
        }

        /// <summary>
        /// As with the range, a length of 0..0 counts as no length limit.
        /// </summary>
        public bool HasValidateLength()
        {
            return ((this.ValidateLengthMin != 0) || (this.ValidateLengthMax != 0));
        }

        /// <summary>
        /// Reinterprets the stored int as the flags enum and tests it with Enum.HasFlag, which
        /// returns true for any mask when flag is None (0).
        /// </summary>
        public bool HasDALVIRENDisplayFlag(DALVIRENDisplayAttributes flag)
        {
            DALVIRENDisplayAttributes current = (DALVIRENDisplayAttributes)this.DALVIRENDisplay;
            return current.HasFlag(flag);
        }

        /// <summary>
        /// ORs the flag into the current mask, for example mask 1 plus flag 4 gives 5. If the bit
        /// is already set, the value does not change and the setter returns without calling
        /// SetData.
        /// </summary>
        public void AddDALVIRENDisplayFlag(DALVIRENDisplayAttributes flag)
        {
            // This writes through the DALVIRENDisplay setter, so
            // SchemaProperties.DALVIRENDisplay.SetData records the change. Flags are only
            // ever ORed in here, and the only way to remove them is ClearDALVIRENDisplayFlags.
            this.DALVIRENDisplay = this.DALVIRENDisplay_PROP | (int)flag;
        }

        /// <summary>
        /// Parses a flag name case-insensitively, and on success ORs the parsed value into the mask
        /// and returns it.
        /// </summary>
        public DALVIRENDisplayAttributes AddDALVIRENDisplayFromString(string flagvalue)
        {
            DALVIRENDisplayAttributes parsed = DALVIRENDisplayAttributes.None;
            // Enum.TryParse also accepts comma-separated names and numeric strings, so one call
            // can add several bits; null or unknown text fails.
            if (Enum.TryParse<DALVIRENDisplayAttributes>(flagvalue, true, out parsed))
            {
                this.AddDALVIRENDisplayFlag(parsed);
                return parsed;
            }
            // On a failed parse the mask is left untouched, and None is returned.
            return DALVIRENDisplayAttributes.None;
        }

        /// <summary>
        /// If the mask is already 0, the setter returns early and this method returns 0.
        /// </summary>
        public int ClearDALVIRENDisplayFlags()
        {
            int previous = this.DALVIRENDisplay_PROP;
            // This also goes through the setter and SetData, in the same way as AddDALVIRENDisplayFlag. The
            // previous bit mask is returned so a caller can restore it or compare against it.
            this.DALVIRENDisplay = 0;
            return previous;
        }

        /// <summary>
        /// Hides the base SchemaProperties with this type's descriptors. The fields are static, so
        /// all instances share them, and they stay null until InitializeSchema runs its finishing
        /// step.
        /// </summary>
        new public class SchemaProperties: BaseEntity.SchemaProperties
        {
            
            public static SchemaDataProperty ParamType;

            public static SchemaDataProperty RawType;

            public static SchemaDataProperty IsArray;

            public static SchemaDataProperty Name;

            public static SchemaDataProperty Order;

            public static SchemaDataProperty Description;

            public static SchemaDataProperty GUID;

            public static SchemaDataProperty ValidateSet;

            public static SchemaDataProperty DALVIRENChoiceRef;

            public static SchemaDataProperty ValidatePattern;

            public static SchemaDataProperty ValidatePatternOptions;

            public static SchemaDataProperty ValidateRangeMin;

            public static SchemaDataProperty ValidateRangeMax;

            public static SchemaDataProperty ValidateLengthMin;

            public static SchemaDataProperty ValidateLengthMax;

            public static SchemaDataProperty IsMandatory;

            public static SchemaDataProperty DALVIRENDisplay;

            public static SchemaDataProperty DALVIRENAlias;

            public static SchemaDataProperty LIST_ParamSetFilter;

            public static SchemaDataProperty LIST_MandatoryParamSetFilter;

            public static SchemaDataProperty DefaultValue;

            public static SchemaDataProperty DefaultValueRawType;

            /// <summary>
            /// Navigation descriptor for the ID-based link to ParamProxy; the MyParamProxy_ID
            /// setter reports through it.
            /// </summary>
            public static SchemaNavLProperty MyParamProxy;

            /// <summary>
            /// Reverse navigation descriptor used both to read and to add ParamValueItem entries.
            /// </summary>
            public static SchemaNavRProperty RT_MyValues;

            /// <summary>
            /// Navigation descriptor for the ID-based link to ScriptSpec; the MyScriptSpec_ID
            /// setter reports through it.
            /// </summary>
            public static SchemaNavLProperty MyScriptSpec;
        }
    }
}
