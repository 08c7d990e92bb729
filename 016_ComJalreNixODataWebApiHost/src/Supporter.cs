/*
 * Registers a fixed list of entity types with an OData convention model builder and returns the
 * sum of the integers those registrations report. The static RegisterModel is the only working
 * member: it hands the caller's builder to WebApiHelper.RegisterToEdmModel once per type, each
 * time with that type's own static Schema, and adds each result to a running total. The builder is
 * the only shared state. ODataConventionModelBuilder turns its configuration into a model when
 * GetEdmModel is called, so RegisterModel has to run on a builder before that call for these types
 * to be in the model it produces.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Entities.WebApiSupport;
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Holds no fields or instance state; all the work is in the static RegisterModel, so callers
    /// never need an instance.
    /// </summary>
    public class Supporter
    {
        /// <summary>
        /// An empty public constructor; creating a Supporter sets nothing up and is not needed
        /// before calling RegisterModel.
        /// </summary>
        public Supporter() { }
        /// <summary>
        /// Works only on the builder passed in: every line below registers into that same object,
        /// so one call adds all 72 types to it. The return value is the plain sum of the 72 results
        /// from RegisterToEdmModel; it is not a count of the lines here.
        /// </summary>
        public static int RegisterModel(ODataConventionModelBuilder modelBuilder)
        {
            // The total starts at zero and only grows by what each call returns. For example,
            // results of 1, 0 and 1 from three calls would leave it at 2.
            int nEntitiesSetsAdded = 0;
            // Every line follows one pattern: the generic type argument and the class whose static
            // Schema is passed are the same type. A new entry should keep that pairing, so the
            // builder receives each type together with its own schema.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ActionContext>(modelBuilder, Com.JalreNix.Base.ModelData.ActionContext.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ActionContextAuto>(modelBuilder, Com.JalreNix.Base.ModelData.ActionContextAuto.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ActionContextItem>(modelBuilder, Com.JalreNix.Base.ModelData.ActionContextItem.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.AppStats>(modelBuilder, Com.JalreNix.Base.ModelData.AppStats.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.AzureHomeConnect>(modelBuilder, Com.JalreNix.Base.ModelData.AzureHomeConnect.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.DecodedSchedule>(modelBuilder, Com.JalreNix.Base.ModelData.DecodedSchedule.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.EmailInConnect>(modelBuilder, Com.JalreNix.Base.ModelData.EmailInConnect.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.EmailInInstance>(modelBuilder, Com.JalreNix.Base.ModelData.EmailInInstance.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.EmailOutConnect>(modelBuilder, Com.JalreNix.Base.ModelData.EmailOutConnect.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.EntityInfo>(modelBuilder, Com.JalreNix.Base.ModelData.EntityInfo.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.GlobalSettings>(modelBuilder, Com.JalreNix.Base.ModelData.GlobalSettings.Schema);
            // The I-prefixed types here (IConnect through IHostConnect, and ISelection below) are
            // registered the same way as the others, each with its own Schema. Nothing in this
            // method treats them differently.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.IConnect>(modelBuilder, Com.JalreNix.Base.ModelData.IConnect.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.IConnectCred>(modelBuilder, Com.JalreNix.Base.ModelData.IConnectCred.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.IConnectInstance>(modelBuilder, Com.JalreNix.Base.ModelData.IConnectInstance.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.IConnectSettings>(modelBuilder, Com.JalreNix.Base.ModelData.IConnectSettings.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.IHostConnect>(modelBuilder, Com.JalreNix.Base.ModelData.IHostConnect.Schema);
            // QueryScriptedController casts a loaded QueryScripted to ISelection to read its
            // ParamQueryRefs. Both ISelection and ParamQueryRef are registered in this list.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ISelection>(modelBuilder, Com.JalreNix.Base.ModelData.ISelection.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.JobControl>(modelBuilder, Com.JalreNix.Base.ModelData.JobControl.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.LicDemo>(modelBuilder, Com.JalreNix.Base.ModelData.LicDemo.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.LicFull>(modelBuilder, Com.JalreNix.Base.ModelData.LicFull.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.LicInfo>(modelBuilder, Com.JalreNix.Base.ModelData.LicInfo.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.LocalSettings>(modelBuilder, Com.JalreNix.Base.ModelData.LocalSettings.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.MNActionTarget>(modelBuilder, Com.JalreNix.Base.ModelData.MNActionTarget.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.MNContainerTarget>(modelBuilder, Com.JalreNix.Base.ModelData.MNContainerTarget.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.MNRoleActionRestriction>(modelBuilder, Com.JalreNix.Base.ModelData.MNRoleActionRestriction.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.MNScriptSequence>(modelBuilder, Com.JalreNix.Base.ModelData.MNScriptSequence.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamCredentialRef>(modelBuilder, Com.JalreNix.Base.ModelData.ParamCredentialRef.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParameterInfo>(modelBuilder, Com.JalreNix.Base.ModelData.ParameterInfo.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamProxy>(modelBuilder, Com.JalreNix.Base.ModelData.ParamProxy.Schema);
            // ParamQueryRef is the element type of the IQueryable that
            // QueryScriptedController.GetParamQueryRefs returns.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamQueryRef>(modelBuilder, Com.JalreNix.Base.ModelData.ParamQueryRef.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamTargetRef>(modelBuilder, Com.JalreNix.Base.ModelData.ParamTargetRef.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamValue>(modelBuilder, Com.JalreNix.Base.ModelData.ParamValue.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamValueItem>(modelBuilder, Com.JalreNix.Base.ModelData.ParamValueItem.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamValueItemImpl>(modelBuilder, Com.JalreNix.Base.ModelData.ParamValueItemImpl.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ParamVariableRef>(modelBuilder, Com.JalreNix.Base.ModelData.ParamVariableRef.Schema);
            // This is the only entry whose type comes from Com.JalreNix.Util.Entities.Framework
            // rather than Com.JalreNix.Base.ModelData. The fully qualified name keeps that source
            // explicit even though the namespace is imported at the top.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Util.Entities.Framework.Proxy>(modelBuilder, Com.JalreNix.Util.Entities.Framework.Proxy.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.PSScript>(modelBuilder, Com.JalreNix.Base.ModelData.PSScript.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.PwdConnect>(modelBuilder, Com.JalreNix.Base.ModelData.PwdConnect.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.QueryAz>(modelBuilder, Com.JalreNix.Base.ModelData.QueryAz.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.QueryDir>(modelBuilder, Com.JalreNix.Base.ModelData.QueryDir.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.QueryResult>(modelBuilder, Com.JalreNix.Base.ModelData.QueryResult.Schema);
            // QueryScripted is registered with QueryScripted.Schema, the same schema object that
            // QueryScriptedController returns from its SRTypeSchema override. The model entry and
            // the controller therefore describe the type through one schema.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.QueryScripted>(modelBuilder, Com.JalreNix.Base.ModelData.QueryScripted.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.RawData>(modelBuilder, Com.JalreNix.Base.ModelData.RawData.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.Role>(modelBuilder, Com.JalreNix.Base.ModelData.Role.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.RoleAssignment>(modelBuilder, Com.JalreNix.Base.ModelData.RoleAssignment.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.RoleClaim>(modelBuilder, Com.JalreNix.Base.ModelData.RoleClaim.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptFunction>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptFunction.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptItem>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptItem.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptParameter>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptParameter.Schema);
            // ScriptProxy is returned by QueryScriptedController both as a single value
            // (GetMyScriptProxy) and as a collection (GetMyMMProfileScriptProxies). Its
            // registration sits here with the other Script types.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptProxy>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptProxy.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptRef>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptRef.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptSequence>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptSequence.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.ScriptSpec>(modelBuilder, Com.JalreNix.Base.ModelData.ScriptSpec.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.SelectionChoice>(modelBuilder, Com.JalreNix.Base.ModelData.SelectionChoice.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.SelectionList>(modelBuilder, Com.JalreNix.Base.ModelData.SelectionList.Schema);
            // QueryScriptedController casts QueryScripted to SelectionQuery to call
            // GetMyUserCredential and GetMyTargetItem, and it passes both the update and the
            // original entity as SelectionQuery to the selection service's BeforeChange.
            // SelectionQuery is registered alongside its neighbours SelectionChoice and
            // SelectionList.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.SelectionQuery>(modelBuilder, Com.JalreNix.Base.ModelData.SelectionQuery.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.SQLConnect>(modelBuilder, Com.JalreNix.Base.ModelData.SQLConnect.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.SRXParam>(modelBuilder, Com.JalreNix.Base.ModelData.SRXParam.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.SRXRequest>(modelBuilder, Com.JalreNix.Base.ModelData.SRXRequest.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TagItem>(modelBuilder, Com.JalreNix.Base.ModelData.TagItem.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.Target>(modelBuilder, Com.JalreNix.Base.ModelData.Target.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetCoded>(modelBuilder, Com.JalreNix.Base.ModelData.TargetCoded.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetConnection>(modelBuilder, Com.JalreNix.Base.ModelData.TargetConnection.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetContainer>(modelBuilder, Com.JalreNix.Base.ModelData.TargetContainer.Schema);
            // TargetItem is the type returned by QueryScriptedController.GetMyTargetItem.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetItem>(modelBuilder, Com.JalreNix.Base.ModelData.TargetItem.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetO365>(modelBuilder, Com.JalreNix.Base.ModelData.TargetO365.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetServices>(modelBuilder, Com.JalreNix.Base.ModelData.TargetServices.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.TargetVariable>(modelBuilder, Com.JalreNix.Base.ModelData.TargetVariable.Schema);
            // UserCredentials is returned by QueryScriptedController as a single value
            // (GetMyUserCredential) and as a collection (GetMyMMCredsInputs). Both getters filter
            // the result through the request policy before returning it.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.UserCredentials>(modelBuilder, Com.JalreNix.Base.ModelData.UserCredentials.Schema);
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.UserSettings>(modelBuilder, Com.JalreNix.Base.ModelData.UserSettings.Schema);
            // The entries run in alphabetical order of simple type name, ignoring case. For
            // example, Proxy sits before PSScript, and SelectionQuery sits before SQLConnect and
            // SRXParam. A new type can be placed by name.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.VCConnect>(modelBuilder, Com.JalreNix.Base.ModelData.VCConnect.Schema);
            // WebSvcConnect is the last of the 72 registrations. Any type added after this line
            // still counts toward the total, because the return comes only after every call.
            nEntitiesSetsAdded += WebApiHelper.RegisterToEdmModel<Com.JalreNix.Base.ModelData.WebSvcConnect>(modelBuilder, Com.JalreNix.Base.ModelData.WebSvcConnect.Schema);
            // Hands back the accumulated sum. If every one of the 72 calls returned 1, the caller
            // would receive 72. A call that returns 0 lowers the total without stopping the
            // remaining registrations.
            return nEntitiesSetsAdded;
        }
    }
}
