/*
 * Describes one connection target as a schema-backed entity: its host, port, authentication, SSL
 * flag and remoting, VM, Docker and CIM options. Each public setter ignores an unchanged value and
 * otherwise hands the new value to the matching static descriptor in SchemaProperties, while each
 * getter reads the protected backing field. WSManKind and LocalKind are computed from those fields
 * rather than stored, and their setters only raise a debug assertion. The static constructor
 * creates a partial schema. The first read of Schema, VirtualSchema or StaticSchema completes it
 * on top of the TargetItem schema and fills the SchemaProperties descriptors that the setters and
 * the navigation methods call through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ScrR = Com.JalreNix;
using ENTFRM = Com.JalreNix.Util.Entities.Framework;
using SRLOG = Com.JalreNix.Util.Logging;
using CLS_MD = Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.ModelData
{
	/// <summary>
	/// Holds Computername and Execution Options 
	///
	/// </summary>
	public class TargetConnection : TargetItem
	{
		#region "Constructors"
		/// <summary>
		/// Fields are assigned directly here, not through the setters, so construction makes no
		/// SetData call; the object starts with an empty host, port 0, ConnectionTypes.NONE and
		/// every option off.
		/// </summary>
		public TargetConnection() : base()
		{
			ComputerName_PROP = "";
			Port_PROP = (int) 0;
			TargetKind_PROP = CLS_MD.ConnectionTypes.NONE;
			PSAuth_PROP = CLS_MD.AuthMethod.Basic;
			UseSSL_PROP = false;
			ImplicitRemoting_PROP = false;
			ImplicitNoImport_PROP = false;
			ImplicitImports_PROP = "";
			UriApplicationName_PROP = "";
			PSConfigName_PROP = "";
			VMUseVMId_PROP = false;
			DOCKERRunAsAdministrator_PROP = false;
			CimSkipTestConnection_PROP = false;
			CimOperationTimeoutSec_PROP = (int) 0;

			// Runs after the defaults above, so its AuthMethod.Default replaces the Basic assigned
			// a few lines earlier; a constructed object ends with PSAuth set to Default.
			Initialize_TargetConnection();
		}

		private void Initialize_TargetConnection()
		{
			PSAuth_PROP = CLS_MD.AuthMethod.Default;
		}
		#endregion


		#region "Properties"
		/// <summary>
		/// Name of the remote computer, or one of the local name "LOCALHOST" and "(LOCAL)". A host name with alias, an IP address, or a fully-qualified domain name (FQDN) is permitted. 
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string ComputerName_PROP;
		public virtual string ComputerName
		{
			get
			{
				return this.ComputerName_PROP;
			}
			set
			{
				// An equal string returns early, so assigning the same name again makes no SetData
				// call. The setter never writes the field itself, and its descriptor stays null
				// until InitializeSchema has run with partial false. The other setters below
				// follow the same pattern.
				if (this.ComputerName_PROP == value) return;
				SchemaProperties.ComputerName.SetData(this, value);
			}
		}

		/// <summary>
		/// Port number for the WinRM service to use for WSMandv2 or PSCustomName.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected int Port_PROP;
		public virtual int Port
		{
			get
			{
				return this.Port_PROP;
			}
			set
			{
				if (this.Port_PROP == value) return;
				SchemaProperties.Port.SetData(this, value);
			}
		}

		/// <summary>
		/// Starts at ConnectionTypes.NONE; the schema registers this enum, like PSAuth and the
		/// other enums, as an int data property.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected CLS_MD.ConnectionTypes TargetKind_PROP;
		public virtual CLS_MD.ConnectionTypes TargetKind
		{
			get
			{
				return this.TargetKind_PROP;
			}
			set
			{
				if (this.TargetKind_PROP == value) return;
				SchemaProperties.TargetKind.SetData(this, value);
			}
		}


		/// <summary>
		/// Specifies the mechanism that is used to authenticate the user's credentials.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected CLS_MD.AuthMethod PSAuth_PROP;
		public virtual CLS_MD.AuthMethod PSAuth
		{
			get
			{
				return this.PSAuth_PROP;
			}
			set
			{
				if (this.PSAuth_PROP == value) return;
				SchemaProperties.PSAuth.SetData(this, value);
			}
		}

		/// <summary>
		/// Used a Secure Socket Layer for the connection specifies Port 5986 else Port 5985
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool UseSSL_PROP;
		public virtual bool UseSSL
		{
			get
			{
				return this.UseSSL_PROP;
			}
			set
			{
				if (this.UseSSL_PROP == value) return;
				SchemaProperties.UseSSL.SetData(this, value);
			}
		}

		/// <summary>
		/// If true, then all commands are executed locally except the ones that are defined with a target name, e.g. MyCommand@Target 
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool ImplicitRemoting_PROP;
		public virtual bool ImplicitRemoting
		{
			get
			{
				return this.ImplicitRemoting_PROP;
			}
			set
			{
				if (this.ImplicitRemoting_PROP == value) return;
				SchemaProperties.ImplicitRemoting.SetData(this, value);
			}
		}

		/// <summary>
		/// If true, no initializing actions for a speed up are made
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool ImplicitNoImport_PROP;
		public virtual bool ImplicitNoImport
		{
			get
			{
				return this.ImplicitNoImport_PROP;
			}
			set
			{
				if (this.ImplicitNoImport_PROP == value) return;
				SchemaProperties.ImplicitNoImport.SetData(this, value);
			}
		}

		/// <summary>
		/// WinRM module name to import for implicit remote connection
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string ImplicitImports_PROP;
		public virtual string ImplicitImports
		{
			get
			{
				return this.ImplicitImports_PROP;
			}
			set
			{
				if (this.ImplicitImports_PROP == value) return;
				SchemaProperties.ImplicitImports.SetData(this, value);
			}
		}

		/// <summary>
		/// Application name 
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string UriApplicationName_PROP;
		public virtual string UriApplicationName
		{
			get
			{
				return this.UriApplicationName_PROP;
			}
			set
			{
				if (this.UriApplicationName_PROP == value) return;
				SchemaProperties.UriApplicationName.SetData(this, value);
			}
		}

		/// <summary>
		/// Configuration Name of PS Endpoint
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string PSConfigName_PROP;
		public virtual string PSConfigName
		{
			get
			{
				return this.PSConfigName_PROP;
			}
			set
			{
				if (this.PSConfigName_PROP == value) return;
				SchemaProperties.PSConfigName.SetData(this, value);
			}
		}

		/// <summary>
		/// If true, a parameter -VMId is added instead of the parameter -VMName
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool VMUseVMId_PROP;
		public virtual bool VMUseVMId
		{
			get
			{
				return this.VMUseVMId_PROP;
			}
			set
			{
				if (this.VMUseVMId_PROP == value) return;
				SchemaProperties.VMUseVMId.SetData(this, value);
			}
		}

		/// <summary>
		/// If true, all docker commands were executed with administrative rights (temporary docker host)
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool DOCKERRunAsAdministrator_PROP;
		public virtual bool DOCKERRunAsAdministrator
		{
			get
			{
				return this.DOCKERRunAsAdministrator_PROP;
			}
			set
			{
				if (this.DOCKERRunAsAdministrator_PROP == value) return;
				SchemaProperties.DOCKERRunAsAdministrator.SetData(this, value);
			}
		}

		/// <summary>
		/// If true, the Cim Connection will bypass the auto test to connect.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected bool CimSkipTestConnection_PROP;
		public virtual bool CimSkipTestConnection
		{
			get
			{
				return this.CimSkipTestConnection_PROP;
			}
			set
			{
				if (this.CimSkipTestConnection_PROP == value) return;
				SchemaProperties.CimSkipTestConnection.SetData(this, value);
			}
		}

		/// <summary>
		/// Timeout in Seconds to wait for Operation
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected int CimOperationTimeoutSec_PROP;
		public virtual int CimOperationTimeoutSec
		{
			get
			{
				return this.CimOperationTimeoutSec_PROP;
			}
			set
			{
				if (this.CimOperationTimeoutSec_PROP == value) return;
				SchemaProperties.CimOperationTimeoutSec.SetData(this, value);
			}
		}

		/// <summary>
		/// Has no setter, and each read builds the sequence anew through GetMyParamTargetRefs and
		/// its filter hook.
		/// </summary>
		public virtual IEnumerable<CLS_MD.ParamTargetRef> MyParamTargetRefs
		{
			get
			{
				return this.GetMyParamTargetRefs();
			}
		}
		#endregion


		#region "Computed Properties"
		/// <summary>
		/// In this class the getter answers LocalNone whatever the fields hold, so IsLocalExecution
		/// and the other Is-methods report false unless a subclass overrides it. The setter stores
		/// nothing and only raises a debug assertion naming the entity.
		/// </summary>
		public virtual CLS_MD.LocalExecutionTypes LocalKind
		{
			get
			{
				return CLS_MD.LocalExecutionTypes.LocalNone;
			}
			set
			{
				SRLOG.Log.DALVIREN.DbgAssertFormat("Don't set TargetConnection.LocalKind of {0} - PURE-COMPUTED property!", base.ToStringD());
			}
		}

		public bool IsLocalExecution()
		{
			return LocalKind != CLS_MD.LocalExecutionTypes.LocalNone;
		}

		public bool IsLocalRunAs()
		{
			return LocalKind == CLS_MD.LocalExecutionTypes.LocalRunAs;
		}

		public bool IsLocalLoopback()
		{
			return LocalKind == CLS_MD.LocalExecutionTypes.LocalLoopback;
		}

		public bool IsLocalImpersonate()
		{
			return LocalKind == CLS_MD.LocalExecutionTypes.LocalImpersonate;
		}

		/// <summary>
		/// Decides in order: a local RunAs or Impersonate target is LOCAL, then the WinRM
		/// default-port check, then the Exchange check, and anything else is CUSTOM. A
		/// LocalLoopback target is not mapped to LOCAL and goes on to the port checks.
		/// </summary>
		public virtual CLS_MD.WSManTypes WSManKind
		{
			get
			{
				if (IsLocalRunAs() || IsLocalImpersonate())
					return CLS_MD.WSManTypes.LOCAL;
				if (_isWSMANKind())
					return CLS_MD.WSManTypes.WSMAN;
				if (_isEXCHANGEKind())
					return CLS_MD.WSManTypes.EXCHANGE;
				return CLS_MD.WSManTypes.CUSTOM;
			}
			// Like LocalKind, the value is never stored; assigning only logs a debug assertion.
			set
			{
				SRLOG.Log.DALVIREN.DbgAssertFormat("Don't set TargetConnection.WSManKind of {0} - PURE-COMPUTED property!", base.ToStringD());
			}
		}

		/// <summary>
		/// True only for port 5985 or 5986, an application name that is empty or WSMAN, a
		/// configuration name that is empty or Microsoft.PowerShell (both compared ignoring case),
		/// and SSL matching the port. Example: port 5986 with UseSSL true gives true, while port
		/// 5986 with UseSSL false passes the first three checks and still returns false. The
		/// Exchange check then rejects that port, so WSManKind ends at CUSTOM.
		/// </summary>
		private bool _isWSMANKind()
		{
			if (Port_PROP != 5985 && Port_PROP != 5986)
				return false;
			// A null or empty name counts as the default here.
			if (!String.IsNullOrEmpty(UriApplicationName_PROP) && !UriApplicationName_PROP.Equals("WSMAN", StringComparison.OrdinalIgnoreCase))
				return false;
			if (!String.IsNullOrEmpty(PSConfigName_PROP) && !PSConfigName_PROP.Equals("Microsoft.PowerShell", StringComparison.OrdinalIgnoreCase))
				return false;
			if (UseSSL_PROP && Port_PROP == 5986)
				return true;
			if (!UseSSL_PROP && Port_PROP == 5985)
				return true;
			return false;
		}

		/// <summary>
		/// True for port 443 with UseSSL true or port 80 with it false, application name powershell
		/// and configuration Microsoft.Exchange, both ignoring case. Unlike the WinRM check, an
		/// empty name fails here. Both names are compared through instance Equals, so neither field
		/// may be null when this runs; the constructor starts them as empty strings. Example: port
		/// 443 with UseSSL false returns false, giving CUSTOM.
		/// </summary>
		private bool _isEXCHANGEKind()
		{
			if (Port_PROP != 80 && Port_PROP != 443)
				return false;
			if (!UriApplicationName_PROP.Equals("powershell", StringComparison.OrdinalIgnoreCase))
				return false;
			if (!PSConfigName_PROP.Equals("Microsoft.Exchange", StringComparison.OrdinalIgnoreCase))
				return false;
			if (UseSSL_PROP && Port_PROP == 443)
				return true;
			if (!UseSSL_PROP && Port_PROP == 80)
				return true;
			return false;
		}
		#endregion


		#region "SubClasses"
		#region SchemaProperties Class
		/// <summary>
		/// TargetConnectionSchemaProperties represent the relation information of the TargetConnection entity.
		/// </summary>
		public new class SchemaProperties : TargetItem.SchemaProperties
		{
			new public static ENTFRM.SchemaDataProperty ComputerName;
			new public static ENTFRM.SchemaDataProperty Port;
			new public static ENTFRM.SchemaDataProperty TargetKind;
			new public static ENTFRM.SchemaDataProperty WSManKind;
			new public static ENTFRM.SchemaDataProperty LocalKind;
			new public static ENTFRM.SchemaDataProperty PSAuth;
			new public static ENTFRM.SchemaDataProperty UseSSL;
			new public static ENTFRM.SchemaDataProperty ImplicitRemoting;
			new public static ENTFRM.SchemaDataProperty ImplicitNoImport;
			new public static ENTFRM.SchemaDataProperty ImplicitImports;
			new public static ENTFRM.SchemaDataProperty UriApplicationName;
			new public static ENTFRM.SchemaDataProperty PSConfigName;
			new public static ENTFRM.SchemaDataProperty VMUseVMId;
			new public static ENTFRM.SchemaDataProperty DOCKERRunAsAdministrator;
			new public static ENTFRM.SchemaDataProperty CimSkipTestConnection;
			new public static ENTFRM.SchemaDataProperty CimOperationTimeoutSec;
			new public static ENTFRM.SchemaNavRProperty MyParamTargetRefs;
			new public static ENTFRM.SchemaNavRMProperty MyRMParamTargetRefs;

		}
		#endregion
		#endregion


		#region "Statics and Shared"
		/// <summary>
		/// The schema object as it currently stands, which may still be partial; unlike Schema,
		/// reading it never triggers completion.
		/// </summary>
		internal static ENTFRM.EntitySchema RawSchema
		{
			get;
			private set;
		}

		/// <summary>
		/// Every read calls InitializeSchema(false), which finishes the schema only while RawSchema
		/// still reports Partial.
		/// </summary>
		public static ENTFRM.EntitySchema Schema
		{
			get
			{
				InitializeSchema(false);
				return RawSchema;
			}
		}

		/// <summary>
		/// Overrides the base accessor, so code holding a TargetItem reference to this object gets
		/// this type's completed schema.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override ENTFRM.EntitySchema VirtualSchema
		{
			get
			{
				return Schema;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public ENTFRM.EntitySchema StaticSchema
		{
			get
			{
				return Schema;
			}
		}

		/// <summary>
		/// With partial true, the static constructor's default, it only creates RawSchema, passing
		/// null where TargetContainer passes its creation delegate. With partial false, and while
		/// RawSchema.Partial holds, it finishes the schema against TargetItem.Schema and registers
		/// each property. Enums go in as int. WSManKind and LocalKind are tagged VIRTUAL, RUNTIME
		/// and COMPUTED because their getters compute rather than store.
		/// </summary>
		private static void InitializeSchema(bool partial=true)
		{
			if(RawSchema == null) RawSchema = new ENTFRM.EntitySchema(typeof(CLS_MD.TargetConnection), null, "targetconnection", "TargetConnection");
			if(!(partial) && RawSchema.Partial)
			{
				ENTFRM.EntitySchema Baseclass = RawSchema.FinishSchema( CLS_MD.TargetItem.Schema);
				SchemaProperties.ComputerName = Baseclass.AddDataProperty(typeof(string), "ComputerName");
				SchemaProperties.Port = Baseclass.AddDataProperty(typeof(int), "Port");
				SchemaProperties.TargetKind = Baseclass.AddDataProperty(typeof(int), "TargetKind");
				SchemaProperties.WSManKind = Baseclass.AddDataProperty(typeof(int), "WSManKind");
				SchemaProperties.WSManKind.SetTag(ENTFRM.DYNTAGS.VIRTUAL, true);
				SchemaProperties.WSManKind.SetTag(ENTFRM.DYNTAGS.RUNTIME, true);
				SchemaProperties.WSManKind.SetTag(ENTFRM.DYNTAGS.COMPUTED, true);
				SchemaProperties.LocalKind = Baseclass.AddDataProperty(typeof(int), "LocalKind");
				SchemaProperties.LocalKind.SetTag(ENTFRM.DYNTAGS.VIRTUAL, true);
				SchemaProperties.LocalKind.SetTag(ENTFRM.DYNTAGS.RUNTIME, true);
				SchemaProperties.LocalKind.SetTag(ENTFRM.DYNTAGS.COMPUTED, true);
				SchemaProperties.PSAuth = Baseclass.AddDataProperty(typeof(int), "PSAuth");
				SchemaProperties.UseSSL = Baseclass.AddDataProperty(typeof(bool), "UseSSL");
				SchemaProperties.ImplicitRemoting = Baseclass.AddDataProperty(typeof(bool), "ImplicitRemoting");
				SchemaProperties.ImplicitNoImport = Baseclass.AddDataProperty(typeof(bool), "ImplicitNoImport");
				SchemaProperties.ImplicitImports = Baseclass.AddDataProperty(typeof(string), "ImplicitImports");
				SchemaProperties.UriApplicationName = Baseclass.AddDataProperty(typeof(string), "UriApplicationName");
				SchemaProperties.PSConfigName = Baseclass.AddDataProperty(typeof(string), "PSConfigName");
				SchemaProperties.VMUseVMId = Baseclass.AddDataProperty(typeof(bool), "VMUseVMId");
				SchemaProperties.DOCKERRunAsAdministrator = Baseclass.AddDataProperty(typeof(bool), "DOCKERRunAsAdministrator");
				SchemaProperties.CimSkipTestConnection = Baseclass.AddDataProperty(typeof(bool), "CimSkipTestConnection");
				SchemaProperties.CimOperationTimeoutSec = Baseclass.AddDataProperty(typeof(int), "CimOperationTimeoutSec");
				// Two links to ParamTargetRef: one whose opposite end is named MyTarget, and a
				// second whose opposite end is named MyMMTargetConnections.
				SchemaProperties.MyParamTargetRefs = Baseclass.AddNavRProperty("MyParamTargetRefs", CLS_MD.ParamTargetRef.RawSchema, "MyTarget");
				SchemaProperties.MyRMParamTargetRefs = Baseclass.AddNavRMProperty("MyRMParamTargetRefs", CLS_MD.ParamTargetRef.RawSchema, "MyMMTargetConnections");
			}
		}

		/// <summary>
		/// Only the partial step runs here, so the full schema, and with it the SchemaProperties
		/// descriptors, is built on the first Schema read rather than at type load.
		/// </summary>
		static TargetConnection()
		{
			InitializeSchema();
		}
		#endregion


		#region "Navigation"
		/// <summary>
		/// Navigates with the completed ParamTargetRef schema and this type's descriptor, then
		/// passes the sequence through FilterGetMyParamTargetRefs, which a subclass can override to
		/// narrow it; here that hook returns it unchanged.
		/// </summary>
		public virtual IEnumerable<CLS_MD.ParamTargetRef> GetMyParamTargetRefs()
		{
			IEnumerable<CLS_MD.ParamTargetRef> result = this.NavigateN<CLS_MD.ParamTargetRef>(CLS_MD.ParamTargetRef.Schema, SchemaProperties.MyParamTargetRefs);
			result = this.FilterGetMyParamTargetRefs(result);
			return result;
		}

		protected virtual IEnumerable<CLS_MD.ParamTargetRef> FilterGetMyParamTargetRefs(IEnumerable<CLS_MD.ParamTargetRef> result)
		{
			return result;
		}

		/// <summary>
		/// Links toAdd to this target through AddToOpposite on the MyParamTargetRefs relation,
		/// since the MyParamTargetRefs property has no setter.
		/// </summary>
		public void More_MyParamTargetRefs(CLS_MD.ParamTargetRef toAdd)
		{
			this.AddToOpposite(toAdd, SchemaProperties.MyParamTargetRefs);
		}
		#endregion


	}
}
