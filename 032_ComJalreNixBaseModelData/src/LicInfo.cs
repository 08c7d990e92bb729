/*
 * Holds licence data as 43 members of type string, int, bool, DateTime and the LicenseTypes enum,
 * bound to the schema data properties of a BaseEntity, plus three helpers that derive product
 * names from the OEM fields. The static constructor creates a bare "licinfo" schema, and the first
 * read of Schema finishes it against BaseEntity.Schema and registers all 43 properties in
 * declaration order. Setters return on an unchanged value and pass every change to the matching
 * SchemaDataProperty; within this class the backing fields are written only by the constructor.
 */
using System;
using System.Diagnostics;

using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData {
    /// <summary>
    /// Licence record shared by LicFull and LicDemo; a runtime entity filled from the licence store.
    /// </summary>
    public class LicInfo : BaseEntity {
        #region Class Entity
        /// <summary>
        /// The backing fields are protected, so subclasses can read them directly; the public
        /// properties are the path that goes through SetData.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string FirstName_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string LastName_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string MailAddress_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Company_PROP; 
        /// <summary>
        /// RemainingDays and Expired are separate members. Nothing in this class computes either
        /// one from ExpiresOn, so keeping them in step is up to the code that fills them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int RemainingDays_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DateTime ExpiresOn_PROP; 
        /// <summary>
        /// LicenseType keeps the enum type here, although the schema registers it as Int32.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected LicenseTypes LicenseType_PROP; 
        /// <summary>
        /// Street through Country are free strings with no format rules in this class.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Street_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string ZIPCode_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string City_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Country_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool Expired_PROP; 
        /// <summary>
        /// UserLimit and UsersRemaining, like the EndUser counters below, are plain ints with no
        /// bounds checks here. Negative values, or a remaining count above its limit, are accepted
        /// as given.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int UserLimit_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int UsersRemaining_PROP; 
        /// <summary>
        /// Features is a single string; this class does not split it into individual entries.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Features_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int WebsLimit_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int WebsMicroLimit_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int EmailInLimit_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OEMName_PROP; 
        /// <summary>
        /// The RT_-prefixed members are registered in the schema exactly like the others, and this
        /// class treats them no differently.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_LicOwner_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string HWID_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string RT_InternetProxy_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected DateTime MntUntil_PROP; 
        /// <summary>
        /// MntVersion is a string compared as text by its setter, so "1.0" and "1.00" count as
        /// different values.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string MntVersion_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoBase_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoMNT_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoOEM_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoWebS_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoSQL_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoMail_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string InitNotes_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Initialized_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int EndUserLimit_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int EndUserActions_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int EndUserRaw_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int EndUserRemaining_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoEndUser_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string SerNoPWS_PROP; 
        /// <summary>
        /// Registered is a string and RT_Registered a bool. Nothing here derives one from the
        /// other, so each has to be set on its own.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string Registered_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected bool RT_Registered_PROP; 
        /// <summary>
        /// ActionLimit is an int like the other limits; 0, the constructor default, gets no special
        /// handling in this class.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int ActionLimit_PROP; 
        /// <summary>
        /// OEMEditionId and OEMEditionName are independent. GetLicensedOEMProduct uses only the
        /// name, so an ID without a name adds nothing to the product text.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected int OEMEditionId_PROP; 
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] protected string OEMEditionName_PROP; 

        /// <summary>
        /// Every string starts empty, every number at 0 and every bool false. Both DateTimes start
        /// at DateTime.MinValue, and LicenseType starts at the enum's zero value, whether or not
        /// LicenseTypes names a member for it. With OEMName empty, a fresh instance reports IsOEM
        /// as false.
        /// </summary>
        public LicInfo(){
            this.FirstName_PROP = ""; 
            this.LastName_PROP = ""; 
            this.MailAddress_PROP = ""; 
            this.Company_PROP = ""; 
            this.RemainingDays_PROP = 0; 
            this.ExpiresOn_PROP = default(DateTime); 
            this.LicenseType_PROP = default(LicenseTypes); 
            this.Street_PROP = ""; 
            this.ZIPCode_PROP = ""; 
            this.City_PROP = ""; 
            this.Country_PROP = ""; 
            this.Expired_PROP = false; 
            this.UserLimit_PROP = 0; 
            this.UsersRemaining_PROP = 0; 
            this.Features_PROP = ""; 
            this.WebsLimit_PROP = 0; 
            this.WebsMicroLimit_PROP = 0; 
            this.EmailInLimit_PROP = 0; 
            this.OEMName_PROP = ""; 
            this.RT_LicOwner_PROP = ""; 
            this.HWID_PROP = ""; 
            this.RT_InternetProxy_PROP = ""; 
            this.MntUntil_PROP = default(DateTime); 
            this.MntVersion_PROP = ""; 
            this.SerNoBase_PROP = ""; 
            this.SerNoMNT_PROP = ""; 
            this.SerNoOEM_PROP = ""; 
            this.SerNoWebS_PROP = ""; 
            this.SerNoSQL_PROP = ""; 
            this.SerNoMail_PROP = ""; 
            this.InitNotes_PROP = ""; 
            this.Initialized_PROP = ""; 
            this.EndUserLimit_PROP = 0; 
            this.EndUserActions_PROP = 0; 
            this.EndUserRaw_PROP = 0; 
            this.EndUserRemaining_PROP = 0; 
            this.SerNoEndUser_PROP = ""; 
            this.SerNoPWS_PROP = ""; 
            this.Registered_PROP = ""; 
            this.RT_Registered_PROP = false; 
            this.ActionLimit_PROP = 0; 
            this.OEMEditionId_PROP = 0; 
            this.OEMEditionName_PROP = ""; 
        }

        /// <summary>
        /// A name equal to the current one returns before SetData. The SchemaProperties field used
        /// here is assigned only when Schema is finished, so Schema must have been read before a
        /// changed value is set.
        /// </summary>
        public virtual string FirstName { get { return FirstName_PROP; } set { if(FirstName_PROP == value){ return; } SchemaProperties.FirstName.SetData(this, value); }}
        public virtual string LastName { get { return LastName_PROP; } set { if(LastName_PROP == value){ return; } SchemaProperties.LastName.SetData(this, value); }}
        public virtual string MailAddress { get { return MailAddress_PROP; } set { if(MailAddress_PROP == value){ return; } SchemaProperties.MailAddress.SetData(this, value); }}
        public virtual string Company { get { return Company_PROP; } set { if(Company_PROP == value){ return; } SchemaProperties.Company.SetData(this, value); }}
        /// <summary>
        /// int compares by value; setting RemainingDays to 0 on a fresh instance returns at once,
        /// since 0 is the constructor default.
        /// </summary>
        public virtual int RemainingDays { get { return RemainingDays_PROP; } set { if(RemainingDays_PROP == value){ return; } SchemaProperties.RemainingDays.SetData(this, value); }}
        /// <summary>
        /// DateTime == compares ticks only and ignores Kind. Assigning the same instant with a
        /// different Kind therefore returns early and does not reach SetData.
        /// </summary>
        public virtual DateTime ExpiresOn { get { return ExpiresOn_PROP; } set { if(ExpiresOn_PROP == value){ return; } SchemaProperties.ExpiresOn.SetData(this, value); }}
        /// <summary>
        /// Enum comparison uses the underlying number, matching the Int32 form in which the schema
        /// holds LicenseType.
        /// </summary>
        public virtual LicenseTypes LicenseType { get { return LicenseType_PROP; } set { if(LicenseType_PROP == value){ return; } SchemaProperties.LicenseType.SetData(this, value); }}
        public virtual string Street { get { return Street_PROP; } set { if(Street_PROP == value){ return; } SchemaProperties.Street.SetData(this, value); }}
        public virtual string ZIPCode { get { return ZIPCode_PROP; } set { if(ZIPCode_PROP == value){ return; } SchemaProperties.ZIPCode.SetData(this, value); }}
        public virtual string City { get { return City_PROP; } set { if(City_PROP == value){ return; } SchemaProperties.City.SetData(this, value); }}
        public virtual string Country { get { return Country_PROP; } set { if(Country_PROP == value){ return; } SchemaProperties.Country.SetData(this, value); }}
        /// <summary>
        /// Expired is stored as given; the setter does not compare ExpiresOn with the current time,
        /// so the flag changes only when it is assigned.
        /// </summary>
        public virtual bool Expired { get { return Expired_PROP; } set { if(Expired_PROP == value){ return; } SchemaProperties.Expired.SetData(this, value); }}
        public virtual int UserLimit { get { return UserLimit_PROP; } set { if(UserLimit_PROP == value){ return; } SchemaProperties.UserLimit.SetData(this, value); }}
        public virtual int UsersRemaining { get { return UsersRemaining_PROP; } set { if(UsersRemaining_PROP == value){ return; } SchemaProperties.UsersRemaining.SetData(this, value); }}
        public virtual string Features { get { return Features_PROP; } set { if(Features_PROP == value){ return; } SchemaProperties.Features.SetData(this, value); }}
        public virtual int WebsLimit { get { return WebsLimit_PROP; } set { if(WebsLimit_PROP == value){ return; } SchemaProperties.WebsLimit.SetData(this, value); }}
        public virtual int WebsMicroLimit { get { return WebsMicroLimit_PROP; } set { if(WebsMicroLimit_PROP == value){ return; } SchemaProperties.WebsMicroLimit.SetData(this, value); }}
        public virtual int EmailInLimit { get { return EmailInLimit_PROP; } set { if(EmailInLimit_PROP == value){ return; } SchemaProperties.EmailInLimit.SetData(this, value); }}
        public virtual string OEMName { get { return OEMName_PROP; } set { if(OEMName_PROP == value){ return; } SchemaProperties.OEMName.SetData(this, value); }}
        public virtual string RT_LicOwner { get { return RT_LicOwner_PROP; } set { if(RT_LicOwner_PROP == value){ return; } SchemaProperties.RT_LicOwner.SetData(this, value); }}
        public virtual string HWID { get { return HWID_PROP; } set { if(HWID_PROP == value){ return; } SchemaProperties.HWID.SetData(this, value); }}
        public virtual string RT_InternetProxy { get { return RT_InternetProxy_PROP; } set { if(RT_InternetProxy_PROP == value){ return; } SchemaProperties.RT_InternetProxy.SetData(this, value); }}
        /// <summary>
        /// MntUntil, like ExpiresOn, starts at DateTime.MinValue, so an unset date looks the same
        /// as one explicitly set to that value.
        /// </summary>
        public virtual DateTime MntUntil { get { return MntUntil_PROP; } set { if(MntUntil_PROP == value){ return; } SchemaProperties.MntUntil.SetData(this, value); }}
        public virtual string MntVersion { get { return MntVersion_PROP; } set { if(MntVersion_PROP == value){ return; } SchemaProperties.MntVersion.SetData(this, value); }}
        /// <summary>
        /// The eight SerNo members are independent strings; nothing in this class validates them or
        /// links them to the limit fields.
        /// </summary>
        public virtual string SerNoBase { get { return SerNoBase_PROP; } set { if(SerNoBase_PROP == value){ return; } SchemaProperties.SerNoBase.SetData(this, value); }}
        public virtual string SerNoMNT { get { return SerNoMNT_PROP; } set { if(SerNoMNT_PROP == value){ return; } SchemaProperties.SerNoMNT.SetData(this, value); }}
        public virtual string SerNoOEM { get { return SerNoOEM_PROP; } set { if(SerNoOEM_PROP == value){ return; } SchemaProperties.SerNoOEM.SetData(this, value); }}
        public virtual string SerNoWebS { get { return SerNoWebS_PROP; } set { if(SerNoWebS_PROP == value){ return; } SchemaProperties.SerNoWebS.SetData(this, value); }}
        public virtual string SerNoSQL { get { return SerNoSQL_PROP; } set { if(SerNoSQL_PROP == value){ return; } SchemaProperties.SerNoSQL.SetData(this, value); }}
        public virtual string SerNoMail { get { return SerNoMail_PROP; } set { if(SerNoMail_PROP == value){ return; } SchemaProperties.SerNoMail.SetData(this, value); }}
        public virtual string InitNotes { get { return InitNotes_PROP; } set { if(InitNotes_PROP == value){ return; } SchemaProperties.InitNotes.SetData(this, value); }}
        public virtual string Initialized { get { return Initialized_PROP; } set { if(Initialized_PROP == value){ return; } SchemaProperties.Initialized.SetData(this, value); }}
        public virtual int EndUserLimit { get { return EndUserLimit_PROP; } set { if(EndUserLimit_PROP == value){ return; } SchemaProperties.EndUserLimit.SetData(this, value); }}
        public virtual int EndUserActions { get { return EndUserActions_PROP; } set { if(EndUserActions_PROP == value){ return; } SchemaProperties.EndUserActions.SetData(this, value); }}
        public virtual int EndUserRaw { get { return EndUserRaw_PROP; } set { if(EndUserRaw_PROP == value){ return; } SchemaProperties.EndUserRaw.SetData(this, value); }}
        public virtual int EndUserRemaining { get { return EndUserRemaining_PROP; } set { if(EndUserRemaining_PROP == value){ return; } SchemaProperties.EndUserRemaining.SetData(this, value); }}
        public virtual string SerNoEndUser { get { return SerNoEndUser_PROP; } set { if(SerNoEndUser_PROP == value){ return; } SchemaProperties.SerNoEndUser.SetData(this, value); }}
        public virtual string SerNoPWS { get { return SerNoPWS_PROP; } set { if(SerNoPWS_PROP == value){ return; } SchemaProperties.SerNoPWS.SetData(this, value); }}
        public virtual string Registered { get { return Registered_PROP; } set { if(Registered_PROP == value){ return; } SchemaProperties.Registered.SetData(this, value); }}
        public virtual bool RT_Registered { get { return RT_Registered_PROP; } set { if(RT_Registered_PROP == value){ return; } SchemaProperties.RT_Registered.SetData(this, value); }}
        public virtual int ActionLimit { get { return ActionLimit_PROP; } set { if(ActionLimit_PROP == value){ return; } SchemaProperties.ActionLimit.SetData(this, value); }}
        public virtual int OEMEditionId { get { return OEMEditionId_PROP; } set { if(OEMEditionId_PROP == value){ return; } SchemaProperties.OEMEditionId.SetData(this, value); }}
        /// <summary>
        /// OEMEditionName feeds GetLicensedOEMProduct, which appends it after OEMName, with one
        /// space, only when it is non-empty.
        /// </summary>
        public virtual string OEMEditionName { get { return OEMEditionName_PROP; } set { if(OEMEditionName_PROP == value){ return; } SchemaProperties.OEMEditionName.SetData(this, value); }}
        #endregion

        #region Class EntitySchema Definition
        /// <summary>
        /// LicInfo itself is never created from its schema (no creation delegate); LicFull and LicDemo are.
        /// </summary>
        static void InitializeSchema(bool partial = true) {
            if(RawSchema == null){ RawSchema = new EntitySchema(typeof(LicInfo), null, "licinfo", "LicInfo"); }
            // Schema passes partial false. The registration branch runs only while
            // RawSchema.Partial is true, and it adds the 43 properties to the schema that
            // FinishSchema returns for BaseEntity.
            if(!partial && RawSchema.Partial) {
                // FinishSchema receives BaseEntity.Schema, so the parent's schema is requested
                // before any licence property is added.
                EntitySchema myBaseSchemaDef = RawSchema.FinishSchema(BaseEntity.Schema);
                SchemaProperties.FirstName = myBaseSchemaDef.AddDataProperty(typeof(string), "FirstName");
                SchemaProperties.LastName = myBaseSchemaDef.AddDataProperty(typeof(string), "LastName");
                SchemaProperties.MailAddress = myBaseSchemaDef.AddDataProperty(typeof(string), "MailAddress");
                SchemaProperties.Company = myBaseSchemaDef.AddDataProperty(typeof(string), "Company");
                // typeof(int) and typeof(Int32) name the same type, so RemainingDays and
                // LicenseType below get the same schema type, although one property is an int and
                // the other an enum.
                SchemaProperties.RemainingDays = myBaseSchemaDef.AddDataProperty(typeof(int), "RemainingDays");
                // ExpiresOn and MntUntil are the only DateTime registrations.
                SchemaProperties.ExpiresOn = myBaseSchemaDef.AddDataProperty(typeof(DateTime), "ExpiresOn");
                // LicenseType is stored under Int32, so the schema carries the enum's number;
                // renumbering LicenseTypes members changes the meaning of existing integer values.
                SchemaProperties.LicenseType = myBaseSchemaDef.AddDataProperty(typeof(Int32), "LicenseType");
                SchemaProperties.Street = myBaseSchemaDef.AddDataProperty(typeof(string), "Street");
                SchemaProperties.ZIPCode = myBaseSchemaDef.AddDataProperty(typeof(string), "ZIPCode");
                SchemaProperties.City = myBaseSchemaDef.AddDataProperty(typeof(string), "City");
                SchemaProperties.Country = myBaseSchemaDef.AddDataProperty(typeof(string), "Country");
                SchemaProperties.Expired = myBaseSchemaDef.AddDataProperty(typeof(bool), "Expired");
                SchemaProperties.UserLimit = myBaseSchemaDef.AddDataProperty(typeof(int), "UserLimit");
                SchemaProperties.UsersRemaining = myBaseSchemaDef.AddDataProperty(typeof(int), "UsersRemaining");
                SchemaProperties.Features = myBaseSchemaDef.AddDataProperty(typeof(string), "Features");
                SchemaProperties.WebsLimit = myBaseSchemaDef.AddDataProperty(typeof(int), "WebsLimit");
                SchemaProperties.WebsMicroLimit = myBaseSchemaDef.AddDataProperty(typeof(int), "WebsMicroLimit");
                SchemaProperties.EmailInLimit = myBaseSchemaDef.AddDataProperty(typeof(int), "EmailInLimit");
                SchemaProperties.OEMName = myBaseSchemaDef.AddDataProperty(typeof(string), "OEMName");
                SchemaProperties.RT_LicOwner = myBaseSchemaDef.AddDataProperty(typeof(string), "RT_LicOwner");
                SchemaProperties.HWID = myBaseSchemaDef.AddDataProperty(typeof(string), "HWID");
                SchemaProperties.RT_InternetProxy = myBaseSchemaDef.AddDataProperty(typeof(string), "RT_InternetProxy");
                SchemaProperties.MntUntil = myBaseSchemaDef.AddDataProperty(typeof(DateTime), "MntUntil");
                SchemaProperties.MntVersion = myBaseSchemaDef.AddDataProperty(typeof(string), "MntVersion");
                SchemaProperties.SerNoBase = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoBase");
                SchemaProperties.SerNoMNT = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoMNT");
                SchemaProperties.SerNoOEM = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoOEM");
                SchemaProperties.SerNoWebS = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoWebS");
                SchemaProperties.SerNoSQL = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoSQL");
                SchemaProperties.SerNoMail = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoMail");
                SchemaProperties.InitNotes = myBaseSchemaDef.AddDataProperty(typeof(string), "InitNotes");
                SchemaProperties.Initialized = myBaseSchemaDef.AddDataProperty(typeof(string), "Initialized");
                // The four EndUser counters are registered together as int; no relation between
                // limit, actions, raw and remaining is enforced here.
                SchemaProperties.EndUserLimit = myBaseSchemaDef.AddDataProperty(typeof(int), "EndUserLimit");
                SchemaProperties.EndUserActions = myBaseSchemaDef.AddDataProperty(typeof(int), "EndUserActions");
                SchemaProperties.EndUserRaw = myBaseSchemaDef.AddDataProperty(typeof(int), "EndUserRaw");
                SchemaProperties.EndUserRemaining = myBaseSchemaDef.AddDataProperty(typeof(int), "EndUserRemaining");
                SchemaProperties.SerNoEndUser = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoEndUser");
                SchemaProperties.SerNoPWS = myBaseSchemaDef.AddDataProperty(typeof(string), "SerNoPWS");
                SchemaProperties.Registered = myBaseSchemaDef.AddDataProperty(typeof(string), "Registered");
                SchemaProperties.RT_Registered = myBaseSchemaDef.AddDataProperty(typeof(bool), "RT_Registered");
                SchemaProperties.ActionLimit = myBaseSchemaDef.AddDataProperty(typeof(int), "ActionLimit");
                SchemaProperties.OEMEditionId = myBaseSchemaDef.AddDataProperty(typeof(int), "OEMEditionId");
                // Registration ends with OEMEditionName; its SchemaProperties field, like the
                // others, is null until this line has run.
                SchemaProperties.OEMEditionName = myBaseSchemaDef.AddDataProperty(typeof(string), "OEMEditionName");
            }
        }

        /// <summary>
        /// Deriving from BaseEntity.SchemaProperties makes the parent's static properties reachable
        /// through LicInfo.SchemaProperties, besides the 43 declared here.
        /// </summary>
        public class SchemaProperties : BaseEntity.SchemaProperties { 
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
        /// Runs once per type on first use and only creates the bare schema; registering the
        /// properties waits until Schema is read.
        /// </summary>
        static LicInfo(){ LicInfo.InitializeSchema(); }
        internal static EntitySchema RawSchema { get; private set; } // Must happen before initialization of inheriting classes!!

        /// <summary>
        /// Each read calls InitializeSchema(false): the first caller completes the schema, and
        /// later reads skip the branch once RawSchema.Partial is false.
        /// </summary>
        public static EntitySchema Schema { get { InitializeSchema(false); return RawSchema;}}
        /// <summary>
        /// VirtualSchema is the override of the base type's member; here it returns the completed
        /// LicInfo schema.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public override EntitySchema VirtualSchema { get { return Schema; } }
        /// <summary>
        /// StaticSchema is not virtual, so code holding a LicInfo reference gets the LicInfo schema
        /// from it even when the object is a subclass, while VirtualSchema follows any override.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] public        EntitySchema StaticSchema  { get { return Schema; } }

        #endregion

        /// <summary>
        /// An OEM licence carries the OEM's product name.
        /// </summary>
        public bool IsOEM() { return !string.IsNullOrEmpty(this.OEMName); }

        /// <summary>
        /// The product the licence is for: the OEM name for OEM licences, else the plain product name.
        /// </summary>
        public string GetLicensedProduct() { return IsOEM() ? this.OEMName : "JalreNix"; }

        /// <summary>
        /// The OEM product with its edition, e.g. "Acme Tool Standard"; empty for a non-OEM licence.
        /// </summary>
        public string GetLicensedOEMProduct() {
            // A non-OEM licence returns the empty string even when OEMEditionName is set, so an
            // edition alone never yields product text.
            if (!IsOEM())
                return "";
            // The edition is appended with one space only when it is non-empty: OEMName "Suite"
            // with edition "Pro" gives "Suite Pro", and with an empty edition just "Suite". IsOEM
            // uses IsNullOrEmpty, so an OEMName of only spaces still passes and is returned as it
            // is.
            return string.IsNullOrEmpty(this.OEMEditionName) ? this.OEMName : this.OEMName + " " + this.OEMEditionName;
        }
    }
}
