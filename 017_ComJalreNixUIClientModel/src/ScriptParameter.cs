using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Com.JalreNix.Util.Entities;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.UI.ClientModel {
	#region Entities

	#region ScriptParameter
	// generated, do not edit
	
	 public class ScriptParameter : BaseEntity
	 {
	 
	 	#region Properties
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected ParamType ParamType_PROP = ParamType.ptDefault;
			
			public ParamType ParamType 
			{
				get { return ParamType_PROP; }
				set
				{
					if (ParamType_PROP == value) return;
					SchemaProperties.ParamType.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string RawType_PROP = "";
			
			public string RawType 
			{
				get { return RawType_PROP; }
				set
				{
					if (RawType_PROP == value) return;
					SchemaProperties.RawType.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected bool IsArray_PROP = false;
			
			public bool IsArray 
			{
				get { return IsArray_PROP; }
				set
				{
					if (IsArray_PROP == value) return;
					SchemaProperties.IsArray.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string Name_PROP = "";
			
			public string Name 
			{
				get { return Name_PROP; }
				set
				{
					if (Name_PROP == value) return;
					SchemaProperties.Name.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int Order_PROP = 0;
			
			public int Order 
			{
				get { return Order_PROP; }
				set
				{
					if (Order_PROP == value) return;
					SchemaProperties.Order.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string Description_PROP = "";
			
			public string Description 
			{
				get { return Description_PROP; }
				set
				{
					if (Description_PROP == value) return;
					SchemaProperties.Description.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string GUID_PROP = "";
			
			public string GUID 
			{
				get { return GUID_PROP; }
				set
				{
					if (GUID_PROP == value) return;
					SchemaProperties.GUID.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string ValidateSet_PROP = "";
			
			public string ValidateSet 
			{
				get { return ValidateSet_PROP; }
				set
				{
					if (ValidateSet_PROP == value) return;
					SchemaProperties.ValidateSet.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string DALVIRENChoiceRef_PROP = "";
			
			public string DALVIRENChoiceRef 
			{
				get { return DALVIRENChoiceRef_PROP; }
				set
				{
					if (DALVIRENChoiceRef_PROP == value) return;
					SchemaProperties.DALVIRENChoiceRef.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string ValidatePattern_PROP = "";
			
			public string ValidatePattern 
			{
				get { return ValidatePattern_PROP; }
				set
				{
					if (ValidatePattern_PROP == value) return;
					SchemaProperties.ValidatePattern.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int ValidatePatternOptions_PROP = 0;
			
			public int ValidatePatternOptions 
			{
				get { return ValidatePatternOptions_PROP; }
				set
				{
					if (ValidatePatternOptions_PROP == value) return;
					SchemaProperties.ValidatePatternOptions.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int ValidateRangeMin_PROP = 0;
			
			public int ValidateRangeMin 
			{
				get { return ValidateRangeMin_PROP; }
				set
				{
					if (ValidateRangeMin_PROP == value) return;
					SchemaProperties.ValidateRangeMin.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int ValidateRangeMax_PROP = 0;
			
			public int ValidateRangeMax 
			{
				get { return ValidateRangeMax_PROP; }
				set
				{
					if (ValidateRangeMax_PROP == value) return;
					SchemaProperties.ValidateRangeMax.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int ValidateLengthMin_PROP = 0;
			
			public int ValidateLengthMin 
			{
				get { return ValidateLengthMin_PROP; }
				set
				{
					if (ValidateLengthMin_PROP == value) return;
					SchemaProperties.ValidateLengthMin.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int ValidateLengthMax_PROP = 0;
			
			public int ValidateLengthMax 
			{
				get { return ValidateLengthMax_PROP; }
				set
				{
					if (ValidateLengthMax_PROP == value) return;
					SchemaProperties.ValidateLengthMax.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected bool IsMandatory_PROP = false;
			
			public bool IsMandatory 
			{
				get { return IsMandatory_PROP; }
				set
				{
					if (IsMandatory_PROP == value) return;
					SchemaProperties.IsMandatory.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected int DALVIRENDisplay_PROP = 0;
			
			public int DALVIRENDisplay 
			{
				get { return DALVIRENDisplay_PROP; }
				set
				{
					if (DALVIRENDisplay_PROP == value) return;
					SchemaProperties.DALVIRENDisplay.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string DALVIRENAlias_PROP = "";
			
			public string DALVIRENAlias 
			{
				get { return DALVIRENAlias_PROP; }
				set
				{
					if (DALVIRENAlias_PROP == value) return;
					SchemaProperties.DALVIRENAlias.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string LIST_ParamSetFilter_PROP = "";
			
			public string LIST_ParamSetFilter 
			{
				get { return LIST_ParamSetFilter_PROP; }
				set
				{
					if (LIST_ParamSetFilter_PROP == value) return;
					SchemaProperties.LIST_ParamSetFilter.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string LIST_MandatoryParamSetFilter_PROP = "";
			
			public string LIST_MandatoryParamSetFilter 
			{
				get { return LIST_MandatoryParamSetFilter_PROP; }
				set
				{
					if (LIST_MandatoryParamSetFilter_PROP == value) return;
					SchemaProperties.LIST_MandatoryParamSetFilter.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string DefaultValue_PROP = "";
			
			public string DefaultValue 
			{
				get { return DefaultValue_PROP; }
				set
				{
					if (DefaultValue_PROP == value) return;
					SchemaProperties.DefaultValue.SetData(this, value);
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected string DefaultValueRawType_PROP = "";
			
			public string DefaultValueRawType 
			{
				get { return DefaultValueRawType_PROP; }
				set
				{
					if (DefaultValueRawType_PROP == value) return;
					SchemaProperties.DefaultValueRawType.SetData(this, value);
				}
			}
	 
	 
		#endregion
		
		#region Relationships
		
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected long MyParamProxy_ID_PROP = 0;
			
			public virtual long MyParamProxy_ID 
			{
				get { return MyParamProxy_ID_PROP; }
				set
				{
					if (MyParamProxy_ID_PROP == value) return;
					MyParamProxy_ID_PROP = value;
				}
			}
	 
	 
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			protected long MyScriptSpec_ID_PROP = 0;
			
			public virtual long MyScriptSpec_ID 
			{
				get { return MyScriptSpec_ID_PROP; }
				set
				{
					if (MyScriptSpec_ID_PROP == value) return;
					MyScriptSpec_ID_PROP = value;
				}
			}
		#endregion
		
		#region constructors
		
		public ScriptParameter() {}
		
		#endregion
		
		#region create entity
		
		internal static ScriptParameter CreateEntity() 
		{
			return new ScriptParameter();
		}
		
		#endregion

		/// <summary>
		/// This method should be called from the static constructor of derived classes.
		/// The "partial" parameter controls, if the schema is only initialized or also completed.
		/// </summary>
		private static void InitializeSchema(bool partial = true)
		{
			// Raw = without inherited properties.
			if (RawSchema == null)
			{
				RawSchema = new EntitySchema(typeof(ScriptParameter), CreateEntity, "scriptparameter","ScriptParameter");
				

			}
			
			// The schema is completed on accessing the Schema property.
			if (!partial && RawSchema.Partial) 
			{
				var schema = RawSchema.FinishSchema(BaseEntity.Schema);

				SchemaProperties.ParamType = schema.AddDataProperty(typeof(int), "ParamType");
				SchemaProperties.RawType = schema.AddDataProperty(typeof(string), "RawType");
				SchemaProperties.IsArray = schema.AddDataProperty(typeof(bool), "IsArray");
				SchemaProperties.Name = schema.AddDataProperty(typeof(string), "Name");
				SchemaProperties.Order = schema.AddDataProperty(typeof(int), "Order");
				SchemaProperties.Description = schema.AddDataProperty(typeof(string), "Description");
				SchemaProperties.GUID = schema.AddDataProperty(typeof(string), "GUID");
				SchemaProperties.ValidateSet = schema.AddDataProperty(typeof(string), "ValidateSet");
				SchemaProperties.DALVIRENChoiceRef = schema.AddDataProperty(typeof(string), "DALVIRENChoiceRef");
				SchemaProperties.ValidatePattern = schema.AddDataProperty(typeof(string), "ValidatePattern");
				SchemaProperties.ValidatePatternOptions = schema.AddDataProperty(typeof(int), "ValidatePatternOptions");
				SchemaProperties.ValidateRangeMin = schema.AddDataProperty(typeof(int), "ValidateRangeMin");
				SchemaProperties.ValidateRangeMax = schema.AddDataProperty(typeof(int), "ValidateRangeMax");
				SchemaProperties.ValidateLengthMin = schema.AddDataProperty(typeof(int), "ValidateLengthMin");
				SchemaProperties.ValidateLengthMax = schema.AddDataProperty(typeof(int), "ValidateLengthMax");
				SchemaProperties.IsMandatory = schema.AddDataProperty(typeof(bool), "IsMandatory");
				SchemaProperties.DALVIRENDisplay = schema.AddDataProperty(typeof(int), "DALVIRENDisplay");
				SchemaProperties.DALVIRENAlias = schema.AddDataProperty(typeof(string), "DALVIRENAlias");
				SchemaProperties.LIST_ParamSetFilter = schema.AddDataProperty(typeof(string), "LIST_ParamSetFilter");
				SchemaProperties.LIST_MandatoryParamSetFilter = schema.AddDataProperty(typeof(string), "LIST_MandatoryParamSetFilter");
				SchemaProperties.DefaultValue = schema.AddDataProperty(typeof(string), "DefaultValue");
				SchemaProperties.DefaultValueRawType = schema.AddDataProperty(typeof(string), "DefaultValueRawType");
				SchemaProperties.MyParamProxy_ID = schema.AddDataProperty(typeof(long), "MyParamProxy_ID");
				SchemaProperties.MyScriptSpec_ID = schema.AddDataProperty(typeof(long), "MyScriptSpec_ID");
			}
		}

		static ScriptParameter()
		{
			InitializeSchema();
		}

		#region Schema access

		/// <summary>
		/// Contains only the properties of this class without the inherited properties.
		/// </summary>
		internal new static EntitySchema RawSchema { get; private set; }

		/// <summary>
		/// The completed schema of this class in the context of the inheritance hierarchy.
		/// </summary>
		public new static EntitySchema Schema
		{
			get
			{
				InitializeSchema(false); // Volatile instances can still finish their schema
				return RawSchema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override EntitySchema VirtualSchema { get { return Schema; } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public new EntitySchema StaticSchema { get { return Schema; } }

		#endregion

		#region SchemaProperties

		/// <summary>
		/// The schema propertes of the schema defined in this class.
		/// </summary>
		public class SchemaProperties : BaseEntity.SchemaProperties 
		{
			public new static SchemaDataProperty ParamType;
			public new static SchemaDataProperty RawType;
			public new static SchemaDataProperty IsArray;
			public new static SchemaDataProperty Name;
			public new static SchemaDataProperty Order;
			public new static SchemaDataProperty Description;
			public new static SchemaDataProperty GUID;
			public new static SchemaDataProperty ValidateSet;
			public new static SchemaDataProperty DALVIRENChoiceRef;
			public new static SchemaDataProperty ValidatePattern;
			public new static SchemaDataProperty ValidatePatternOptions;
			public new static SchemaDataProperty ValidateRangeMin;
			public new static SchemaDataProperty ValidateRangeMax;
			public new static SchemaDataProperty ValidateLengthMin;
			public new static SchemaDataProperty ValidateLengthMax;
			public new static SchemaDataProperty IsMandatory;
			public new static SchemaDataProperty DALVIRENDisplay;
			public new static SchemaDataProperty DALVIRENAlias;
			public new static SchemaDataProperty LIST_ParamSetFilter;
			public new static SchemaDataProperty LIST_MandatoryParamSetFilter;
			public new static SchemaDataProperty DefaultValue;
			public new static SchemaDataProperty DefaultValueRawType;
			public new static SchemaDataProperty MyParamProxy_ID;
			public new static SchemaDataProperty MyScriptSpec_ID;

		}

		#endregion

	}

	#endregion

	#endregion

}
