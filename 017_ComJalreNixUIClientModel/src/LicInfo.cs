/*
 * Holds one set of licence data as a schema-backed entity, with 43 typed properties covering owner
 * and address, limits, dates, serial numbers and flags. Each property keeps its value in a
 * protected backing field that the getter returns directly, while the setter ignores an unchanged
 * value and otherwise hands the new value to a shared SchemaDataProperty descriptor through
 * SetData. The descriptors live as static fields in the nested SchemaProperties class and are
 * filled in by InitializeSchema. The static constructor only creates the raw schema, and the
 * descriptors are registered when Schema is first read. Schema must therefore be read before any
 * setter is given a changed value.
 */
using System;
using Com.JalreNix.Util.Entities.Framework;
using System.Diagnostics;

namespace Com.JalreNix.UI.ClientModel
{
    /// <summary>
    /// Derives from BaseEntity. Per-instance state sits in protected fields, so code in a subclass
    /// can read or assign them directly without going through SetData.
    /// </summary>
    public class LicInfo : BaseEntity
    {
        /// <summary>
        /// Hides the base nested class with new while inheriting its members, so
        /// LicInfo.SchemaProperties exposes both the base descriptors and the ones declared here.
        /// Every field is static and shared by all LicInfo instances, and each stays null until
        /// InitializeSchema runs with partial set to false.
        /// </summary>
        public new class SchemaProperties : BaseEntity.SchemaProperties
        {
            /// <summary>
            /// Descriptor that the FirstName setter calls. It is assigned by AddDataProperty and is
            /// null before that, so a changed FirstName assigned before then throws a
            /// NullReferenceException.
            /// </summary>
            public static SchemaDataProperty FirstName;
            public static SchemaDataProperty LastName;
            public static SchemaDataProperty MailAddress;
            public static SchemaDataProperty Company;
            public static SchemaDataProperty RemainingDays;
            public static SchemaDataProperty ExpiresOn;
            public static SchemaDataProperty LicenseType;
            public static SchemaDataProperty Street;
            public static SchemaDataProperty ZIPCode;
            public static SchemaDataProperty City;
            public static SchemaDataProperty Country;
            public static SchemaDataProperty Expired;
            public static SchemaDataProperty UserLimit;
            public static SchemaDataProperty UsersRemaining;
            public static SchemaDataProperty Features;
            public static SchemaDataProperty WebsLimit;
            public static SchemaDataProperty WebsMicroLimit;
            public static SchemaDataProperty EmailInLimit;
            public static SchemaDataProperty OEMName;
            public static SchemaDataProperty RT_LicOwner;
            public static SchemaDataProperty HWID;
            public static SchemaDataProperty RT_InternetProxy;
            public static SchemaDataProperty MntUntil;
            public static SchemaDataProperty MntVersion;
            public static SchemaDataProperty SerNoBase;
            public static SchemaDataProperty SerNoMNT;
            public static SchemaDataProperty SerNoOEM;
            public static SchemaDataProperty SerNoWebS;
            public static SchemaDataProperty SerNoSQL;
            public static SchemaDataProperty SerNoMail;
            public static SchemaDataProperty InitNotes;
            public static SchemaDataProperty Initialized;
            public static SchemaDataProperty EndUserLimit;
            public static SchemaDataProperty EndUserActions;
            public static SchemaDataProperty EndUserRaw;
            public static SchemaDataProperty EndUserRemaining;
            public static SchemaDataProperty SerNoEndUser;
            public static SchemaDataProperty SerNoPWS;
            public static SchemaDataProperty Registered;
            public static SchemaDataProperty RT_Registered;
            public static SchemaDataProperty ActionLimit;
            public static SchemaDataProperty OEMEditionId;
            public static SchemaDataProperty OEMEditionName;
        }
        /// <summary>
        /// Puts every backing field into a known state without calling SetData, so building an
        /// instance never touches the descriptors. After construction, string properties read as
        /// empty rather than null, and numeric and boolean properties read as zero or false.
        /// </summary>
        public LicInfo()
        {
            FirstName_PROP = "";
            LastName_PROP = "";
            MailAddress_PROP = "";
            Company_PROP = "";
            RemainingDays_PROP = 0;
            // default(DateTime) is DateTime.MinValue, midnight of 1 January in year 1. A MinValue
            // here means no date has been set since construction.
            ExpiresOn_PROP = default(DateTime);
            // default of an enum is the value zero, whether or not LicenseTypes names a member
            // with that value.
            LicenseType_PROP = default(LicenseTypes);
            Street_PROP = "";
            ZIPCode_PROP = "";
            City_PROP = "";
            Country_PROP = "";
            Expired_PROP = false;
            UserLimit_PROP = 0;
            UsersRemaining_PROP = 0;
            Features_PROP = "";
            WebsLimit_PROP = 0;
            WebsMicroLimit_PROP = 0;
            EmailInLimit_PROP = 0;
            OEMName_PROP = "";
            RT_LicOwner_PROP = "";
            HWID_PROP = "";
            RT_InternetProxy_PROP = "";
            MntUntil_PROP = default(DateTime);
            MntVersion_PROP = "";
            SerNoBase_PROP = "";
            SerNoMNT_PROP = "";
            SerNoOEM_PROP = "";
            SerNoWebS_PROP = "";
            SerNoSQL_PROP = "";
            SerNoMail_PROP = "";
            InitNotes_PROP = "";
            Initialized_PROP = "";
            EndUserLimit_PROP = 0;
            EndUserActions_PROP = 0;
            EndUserRaw_PROP = 0;
            EndUserRemaining_PROP = 0;
            SerNoEndUser_PROP = "";
            SerNoPWS_PROP = "";
            Registered_PROP = "";
            RT_Registered_PROP = false;
            ActionLimit_PROP = 0;
            OEMEditionId_PROP = 0;
            OEMEditionName_PROP = "";
        }
        /// <summary>
        /// Hides the backing field from debugger variable windows, so only the public property
        /// appears there. The same attribute is applied to every backing field below.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string FirstName_PROP;
        /// <summary>
        /// The getter returns the backing field as it stands. The setter never writes
        /// FirstName_PROP itself, so a new value shows up in the getter only through whatever
        /// SetData does with this instance. Every other property in this class follows the same
        /// pattern.
        /// </summary>
        public string FirstName { 
            get { 
                return FirstName_PROP; 
            } 
            set { 
                // String == compares by value and ordinally, so assigning the same text again
                // returns early. Null and the empty string are not equal, so assigning null after
                // construction, where the field holds "", still reaches SetData.
                if (FirstName_PROP == value) 
                    return; 
                // Passes both the entity and the new value to the shared descriptor, which serves
                // every instance and needs the instance argument to know which object to act on.
                SchemaProperties.FirstName.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string LastName_PROP;
        public string LastName { 
            get { 
                return LastName_PROP; 
            } 
            set { 
                if (LastName_PROP == value) 
                    return; 
                SchemaProperties.LastName.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string MailAddress_PROP;
        public string MailAddress { 
            get { 
                return MailAddress_PROP; 
            } 
            set { 
                if (MailAddress_PROP == value) 
                    return; 
                SchemaProperties.MailAddress.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Company_PROP;
        public string Company { 
            get { 
                return Company_PROP; 
            } 
            set { 
                if (Company_PROP == value) 
                    return; 
                SchemaProperties.Company.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int RemainingDays_PROP;
        public int RemainingDays { 
            get { 
                return RemainingDays_PROP; 
            } 
            set { 
                // Plain integer comparison. For example, if RemainingDays is already 30, assigning
                // 30 returns here and SetData is not called.
                if (RemainingDays_PROP == value) 
                    return; 
                SchemaProperties.RemainingDays.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime ExpiresOn_PROP;
        public DateTime ExpiresOn { 
            get { 
                return ExpiresOn_PROP; 
            } 
            set { 
                // DateTime equality compares only Ticks and ignores Kind. A value with the same
                // ticks but a different Kind therefore counts as unchanged and is not passed on.
                if (ExpiresOn_PROP == value) 
                    return; 
                SchemaProperties.ExpiresOn.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected LicenseTypes LicenseType_PROP;
        /// <summary>
        /// Exposed as the LicenseTypes enum, although InitializeSchema registers this property with
        /// typeof(int).
        /// </summary>
        public LicenseTypes LicenseType { 
            get { 
                return LicenseType_PROP; 
            } 
            set { 
                // Enum values compare by their underlying numeric value, so two distinct
                // LicenseTypes names that share a number are treated as equal here.
                if (LicenseType_PROP == value) 
                    return; 
                SchemaProperties.LicenseType.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Street_PROP;
        public string Street { 
            get { 
                return Street_PROP; 
            } 
            set { 
                if (Street_PROP == value) 
                    return; 
                SchemaProperties.Street.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string ZIPCode_PROP;
        public string ZIPCode { 
            get { 
                return ZIPCode_PROP; 
            } 
            set { 
                if (ZIPCode_PROP == value) 
                    return; 
                SchemaProperties.ZIPCode.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string City_PROP;
        public string City { 
            get { 
                return City_PROP; 
            } 
            set { 
                if (City_PROP == value) 
                    return; 
                SchemaProperties.City.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Country_PROP;
        public string Country { 
            get { 
                return Country_PROP; 
            } 
            set { 
                if (Country_PROP == value) 
                    return; 
                SchemaProperties.Country.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool Expired_PROP;
        public bool Expired { 
            get { 
                return Expired_PROP; 
            } 
            set { 
                // For a bool, only a flip between true and false gets past this check.
                if (Expired_PROP == value) 
                    return; 
                SchemaProperties.Expired.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int UserLimit_PROP;
        public int UserLimit { 
            get { 
                return UserLimit_PROP; 
            } 
            set { 
                if (UserLimit_PROP == value) 
                    return; 
                SchemaProperties.UserLimit.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int UsersRemaining_PROP;
        public int UsersRemaining { 
            get { 
                return UsersRemaining_PROP; 
            } 
            set { 
                if (UsersRemaining_PROP == value) 
                    return; 
                SchemaProperties.UsersRemaining.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Features_PROP;
        public string Features { 
            get { 
                return Features_PROP; 
            } 
            set { 
                if (Features_PROP == value) 
                    return; 
                SchemaProperties.Features.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int WebsLimit_PROP;
        public int WebsLimit { 
            get { 
                return WebsLimit_PROP; 
            } 
            set { 
                if (WebsLimit_PROP == value) 
                    return; 
                SchemaProperties.WebsLimit.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int WebsMicroLimit_PROP;
        public int WebsMicroLimit { 
            get { 
                return WebsMicroLimit_PROP; 
            } 
            set { 
                if (WebsMicroLimit_PROP == value) 
                    return; 
                SchemaProperties.WebsMicroLimit.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int EmailInLimit_PROP;
        public int EmailInLimit { 
            get { 
                return EmailInLimit_PROP; 
            } 
            set { 
                if (EmailInLimit_PROP == value) 
                    return; 
                SchemaProperties.EmailInLimit.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OEMName_PROP;
        public string OEMName { 
            get { 
                return OEMName_PROP; 
            } 
            set { 
                if (OEMName_PROP == value) 
                    return; 
                SchemaProperties.OEMName.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_LicOwner_PROP;
        public string RT_LicOwner { 
            get { 
                return RT_LicOwner_PROP; 
            } 
            set { 
                if (RT_LicOwner_PROP == value) 
                    return; 
                SchemaProperties.RT_LicOwner.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string HWID_PROP;
        public string HWID { 
            get { 
                return HWID_PROP; 
            } 
            set { 
                if (HWID_PROP == value) 
                    return; 
                SchemaProperties.HWID.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string RT_InternetProxy_PROP;
        public string RT_InternetProxy { 
            get { 
                return RT_InternetProxy_PROP; 
            } 
            set { 
                if (RT_InternetProxy_PROP == value) 
                    return; 
                SchemaProperties.RT_InternetProxy.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected DateTime MntUntil_PROP;
        /// <summary>
        /// Another DateTime property, so it follows the same tick-only comparison as ExpiresOn, and
        /// MinValue stands for not yet set.
        /// </summary>
        public DateTime MntUntil { 
            get { 
                return MntUntil_PROP; 
            } 
            set { 
                if (MntUntil_PROP == value) 
                    return; 
                SchemaProperties.MntUntil.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string MntVersion_PROP;
        public string MntVersion { 
            get { 
                return MntVersion_PROP; 
            } 
            set { 
                if (MntVersion_PROP == value) 
                    return; 
                SchemaProperties.MntVersion.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoBase_PROP;
        public string SerNoBase { 
            get { 
                return SerNoBase_PROP; 
            } 
            set { 
                if (SerNoBase_PROP == value) 
                    return; 
                SchemaProperties.SerNoBase.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoMNT_PROP;
        public string SerNoMNT { 
            get { 
                return SerNoMNT_PROP; 
            } 
            set { 
                if (SerNoMNT_PROP == value) 
                    return; 
                SchemaProperties.SerNoMNT.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoOEM_PROP;
        public string SerNoOEM { 
            get { 
                return SerNoOEM_PROP; 
            } 
            set { 
                if (SerNoOEM_PROP == value) 
                    return; 
                SchemaProperties.SerNoOEM.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoWebS_PROP;
        public string SerNoWebS { 
            get { 
                return SerNoWebS_PROP; 
            } 
            set { 
                if (SerNoWebS_PROP == value) 
                    return; 
                SchemaProperties.SerNoWebS.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoSQL_PROP;
        public string SerNoSQL { 
            get { 
                return SerNoSQL_PROP; 
            } 
            set { 
                if (SerNoSQL_PROP == value) 
                    return; 
                SchemaProperties.SerNoSQL.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoMail_PROP;
        public string SerNoMail { 
            get { 
                return SerNoMail_PROP; 
            } 
            set { 
                if (SerNoMail_PROP == value) 
                    return; 
                SchemaProperties.SerNoMail.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string InitNotes_PROP;
        public string InitNotes { 
            get { 
                return InitNotes_PROP; 
            } 
            set { 
                if (InitNotes_PROP == value) 
                    return; 
                SchemaProperties.InitNotes.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Initialized_PROP;
        public string Initialized { 
            get { 
                return Initialized_PROP; 
            } 
            set { 
                if (Initialized_PROP == value) 
                    return; 
                SchemaProperties.Initialized.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int EndUserLimit_PROP;
        public int EndUserLimit { 
            get { 
                return EndUserLimit_PROP; 
            } 
            set { 
                if (EndUserLimit_PROP == value) 
                    return; 
                SchemaProperties.EndUserLimit.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int EndUserActions_PROP;
        public int EndUserActions { 
            get { 
                return EndUserActions_PROP; 
            } 
            set { 
                if (EndUserActions_PROP == value) 
                    return; 
                SchemaProperties.EndUserActions.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int EndUserRaw_PROP;
        public int EndUserRaw { 
            get { 
                return EndUserRaw_PROP; 
            } 
            set { 
                if (EndUserRaw_PROP == value) 
                    return; 
                SchemaProperties.EndUserRaw.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int EndUserRemaining_PROP;
        public int EndUserRemaining { 
            get { 
                return EndUserRemaining_PROP; 
            } 
            set { 
                if (EndUserRemaining_PROP == value) 
                    return; 
                SchemaProperties.EndUserRemaining.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoEndUser_PROP;
        public string SerNoEndUser { 
            get { 
                return SerNoEndUser_PROP; 
            } 
            set { 
                if (SerNoEndUser_PROP == value) 
                    return; 
                SchemaProperties.SerNoEndUser.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string SerNoPWS_PROP;
        public string SerNoPWS { 
            get { 
                return SerNoPWS_PROP; 
            } 
            set { 
                if (SerNoPWS_PROP == value) 
                    return; 
                SchemaProperties.SerNoPWS.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string Registered_PROP;
        public string Registered { 
            get { 
                return Registered_PROP; 
            } 
            set { 
                if (Registered_PROP == value) 
                    return; 
                SchemaProperties.Registered.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool RT_Registered_PROP;
        /// <summary>
        /// Boolean flag distinct from the string-typed Registered property above, and each has its
        /// own descriptor.
        /// </summary>
        public bool RT_Registered { 
            get { 
                return RT_Registered_PROP; 
            } 
            set { 
                if (RT_Registered_PROP == value) 
                    return; 
                SchemaProperties.RT_Registered.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int ActionLimit_PROP;
        public int ActionLimit { 
            get { 
                return ActionLimit_PROP; 
            } 
            set { 
                if (ActionLimit_PROP == value) 
                    return; 
                SchemaProperties.ActionLimit.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected int OEMEditionId_PROP;
        public int OEMEditionId { 
            get { 
                return OEMEditionId_PROP; 
            } 
            set { 
                if (OEMEditionId_PROP == value) 
                    return; 
                SchemaProperties.OEMEditionId.SetData(this, value); 
            } 
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected string OEMEditionName_PROP;
        public string OEMEditionName { 
            get { 
                return OEMEditionName_PROP; 
            } 
            set { 
                if (OEMEditionName_PROP == value) 
                    return; 
                SchemaProperties.OEMEditionName.SetData(this, value); 
            } 
        }
        /// <summary>
        /// Builds the schema in two stages. The first call creates RawSchema. A later call with
        /// partial set to false finishes it against BaseEntity.Schema and registers every
        /// descriptor. A call with partial left at true never gets past the early return, so it can
        /// only create RawSchema.
        /// </summary>
        static void InitializeSchema(bool partial = true)
        {
            // Creates the schema only on the first call, so repeated calls keep the same
            // EntitySchema instance. The type, a lowercase name and a cased name are passed in,
            // along with a null second argument.
            if (RawSchema == null)
            {
                RawSchema = new EntitySchema(typeof(LicInfo), null,"licinfo","LicInfo");
            }
            // Returns when only the raw stage was asked for, or when RawSchema no longer reports
            // Partial. Registration therefore runs only for a call with partial false while
            // RawSchema.Partial is true.
            if (partial || !RawSchema.Partial)
                return;
            // FinishSchema is given the base entity's schema, which means BaseEntity.Schema gets
            // evaluated here. The descriptors below are added to the object it returns, not added
            // through RawSchema directly.
            var baseSchema = RawSchema.FinishSchema(BaseEntity.Schema);
            // Each call pairs a CLR type with a name string and stores the returned descriptor for
            // use by the matching setter. Each name string here matches its C# property name, so
            // renaming a property leaves the string unchanged unless it is edited too.
            SchemaProperties.FirstName = baseSchema.AddDataProperty(typeof(string),"FirstName");
            SchemaProperties.LastName = baseSchema.AddDataProperty(typeof(string),"LastName");
            SchemaProperties.MailAddress = baseSchema.AddDataProperty(typeof(string),"MailAddress");
            SchemaProperties.Company = baseSchema.AddDataProperty(typeof(string),"Company");
            SchemaProperties.RemainingDays = baseSchema.AddDataProperty(typeof(int),"RemainingDays");
            SchemaProperties.ExpiresOn = baseSchema.AddDataProperty(typeof(DateTime),"ExpiresOn");
            // Registered as int, whereas the LicenseType property and its backing field use the
            // LicenseTypes enum.
            SchemaProperties.LicenseType = baseSchema.AddDataProperty(typeof(int),"LicenseType");
            SchemaProperties.Street = baseSchema.AddDataProperty(typeof(string),"Street");
            SchemaProperties.ZIPCode = baseSchema.AddDataProperty(typeof(string),"ZIPCode");
            SchemaProperties.City = baseSchema.AddDataProperty(typeof(string),"City");
            SchemaProperties.Country = baseSchema.AddDataProperty(typeof(string),"Country");
            // The boolean properties Expired and, further down, RT_Registered are registered with
            // typeof(bool), which matches their backing fields.
            SchemaProperties.Expired = baseSchema.AddDataProperty(typeof(bool),"Expired");
            SchemaProperties.UserLimit = baseSchema.AddDataProperty(typeof(int),"UserLimit");
            SchemaProperties.UsersRemaining = baseSchema.AddDataProperty(typeof(int),"UsersRemaining");
            SchemaProperties.Features = baseSchema.AddDataProperty(typeof(string),"Features");
            SchemaProperties.WebsLimit = baseSchema.AddDataProperty(typeof(int),"WebsLimit");
            SchemaProperties.WebsMicroLimit = baseSchema.AddDataProperty(typeof(int),"WebsMicroLimit");
            SchemaProperties.EmailInLimit = baseSchema.AddDataProperty(typeof(int),"EmailInLimit");
            SchemaProperties.OEMName = baseSchema.AddDataProperty(typeof(string),"OEMName");
            SchemaProperties.RT_LicOwner = baseSchema.AddDataProperty(typeof(string),"RT_LicOwner");
            SchemaProperties.HWID = baseSchema.AddDataProperty(typeof(string),"HWID");
            SchemaProperties.RT_InternetProxy = baseSchema.AddDataProperty(typeof(string),"RT_InternetProxy");
            // Both DateTime properties, ExpiresOn and MntUntil, are registered with
            // typeof(DateTime).
            SchemaProperties.MntUntil = baseSchema.AddDataProperty(typeof(DateTime),"MntUntil");
            SchemaProperties.MntVersion = baseSchema.AddDataProperty(typeof(string),"MntVersion");
            SchemaProperties.SerNoBase = baseSchema.AddDataProperty(typeof(string),"SerNoBase");
            SchemaProperties.SerNoMNT = baseSchema.AddDataProperty(typeof(string),"SerNoMNT");
            SchemaProperties.SerNoOEM = baseSchema.AddDataProperty(typeof(string),"SerNoOEM");
            SchemaProperties.SerNoWebS = baseSchema.AddDataProperty(typeof(string),"SerNoWebS");
            SchemaProperties.SerNoSQL = baseSchema.AddDataProperty(typeof(string),"SerNoSQL");
            SchemaProperties.SerNoMail = baseSchema.AddDataProperty(typeof(string),"SerNoMail");
            SchemaProperties.InitNotes = baseSchema.AddDataProperty(typeof(string),"InitNotes");
            SchemaProperties.Initialized = baseSchema.AddDataProperty(typeof(string),"Initialized");
            SchemaProperties.EndUserLimit = baseSchema.AddDataProperty(typeof(int),"EndUserLimit");
            SchemaProperties.EndUserActions = baseSchema.AddDataProperty(typeof(int),"EndUserActions");
            SchemaProperties.EndUserRaw = baseSchema.AddDataProperty(typeof(int),"EndUserRaw");
            SchemaProperties.EndUserRemaining = baseSchema.AddDataProperty(typeof(int),"EndUserRemaining");
            SchemaProperties.SerNoEndUser = baseSchema.AddDataProperty(typeof(string),"SerNoEndUser");
            SchemaProperties.SerNoPWS = baseSchema.AddDataProperty(typeof(string),"SerNoPWS");
            SchemaProperties.Registered = baseSchema.AddDataProperty(typeof(string),"Registered");
            SchemaProperties.RT_Registered = baseSchema.AddDataProperty(typeof(bool),"RT_Registered");
            SchemaProperties.ActionLimit = baseSchema.AddDataProperty(typeof(int),"ActionLimit");
            SchemaProperties.OEMEditionId = baseSchema.AddDataProperty(typeof(int),"OEMEditionId");
            // The last descriptor is assigned here. Once this line has run, every SchemaProperties
            // field declared in this class is non-null.
            SchemaProperties.OEMEditionName = baseSchema.AddDataProperty(typeof(string),"OEMEditionName");
        }
        /// <summary>
        /// The runtime runs this before the first instance is created or any static member of
        /// LicInfo is used. Because InitializeSchema is called with its default partial set to
        /// true, this only ensures RawSchema exists, and all descriptors remain null.
        /// </summary>
        static LicInfo()
        {
            InitializeSchema();
        }
        /// <summary>
        /// Assignable only inside this class and readable within the assembly. It may still be in
        /// its partial state, so code that needs the registered descriptors should read Schema
        /// instead.
        /// </summary>
        internal static EntitySchema RawSchema { get; private set; }
        /// <summary>
        /// Hides BaseEntity.Schema with new. Reading it forces the full registration step and then
        /// returns RawSchema, so LicInfo.Schema is the only accessor shown here that guarantees the
        /// setters have descriptors to call.
        /// </summary>
        public static new EntitySchema Schema {get { InitializeSchema(false); return RawSchema; } }
        /// <summary>
        /// Overrides the base member to return LicInfo.Schema. Code holding a BaseEntity reference
        /// therefore gets this type's schema, and reading it also triggers full registration.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override EntitySchema VirtualSchema {get { return Schema; } }
        /// <summary>
        /// Same result as VirtualSchema, but as a non-virtual member, so a subclass cannot override
        /// it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public EntitySchema StaticSchema {get { return Schema; } }
    }
}
