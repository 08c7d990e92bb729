using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using Com.JalreNix.Util.Util;
using System.Reflection;

namespace Com.JalreNix.Util.Entities.WebApiSupport
{

    /// <summary>
    /// Helpers for WebAPI construction and handling
    /// </summary>
    public class WebApiHelper
    {
        #region Construction

        /// <summary>
        /// Register an schema to the model builder. Exception: if schema is given special tags then it
        /// will not be registered and 0 will be returned.
        /// </summary>
        public static int RegisterToEdmModel<ModelType>(ODataConventionModelBuilder modelBuilder, EntitySchema schema ) 
            where ModelType : BaseEntity
        {
            // some schema's must not be registered
            if (schema != null && (!schema.HasTag(DYNTAGS.INTERNAL)))
            {
                modelBuilder.EntitySet<ModelType>(schema.ClassName);
                return 1;
            }

            return 0;
        }


        // Names of all WebApiRawType classes that have been registered
        static List<string> _RegisteredRawTypes = new List<string>();


        /// <summary>
        /// Register an object to the edm model. The object must be a derived of WebApiRawType. The given
        /// typename acts as the name for the registration.
        /// Returns 1 in case of success.
        /// </summary>
        public static int RegisterToEdmModel<RawType>(ODataConventionModelBuilder modelBuilder, string typename)
            where RawType : WebApiRawType
        {
            modelBuilder.EntitySet<RawType>(typename);

            // Duplicates are not checked, so registering the same name twice lists it twice.
            _RegisteredRawTypes.Add(typename);
            return 1;
        }


        /// <summary>
        /// Filter internal properties. Returns 0 if no property has been filtered, >0 e.g. if there are some internal properties.
        /// </summary>
        public static int  FilterInternalProperties (ODataConventionModelBuilder modelBuilder, ISchemaRegistry model )
        {
            int cnt = 0;

            foreach (var edt in modelBuilder.EntitySets)
            {
                string name = edt.ClrType.Name;

                // Raw types are keyed by the set name given at registration, yet this compares the
                // CLR type name, so a raw type is only skipped when both names match; otherwise
                // its schema is looked up below.
                if (_RegisteredRawTypes.Contains(name))
                    continue;

                EntitySchema schema = model.GetRegisteredSchema(edt.ClrType);
                EntityTypeConfiguration tcfg = edt.EntityType;

                cnt += FilterInternalProperties (tcfg, schema);
            }

            return cnt;
        }


        // filter the internal properties. 
        private static int FilterInternalProperties (EntityTypeConfiguration tcfg, EntitySchema schema )
        {
            int cnt = 0;

            foreach (SchemaDataProperty sdp in schema.DataProperties)
            {
                if (sdp.HasTag(DYNTAGS.INTERNAL))
                {
                    // Non-public properties are searched too, so an internal property is removed
                    // from the model even when it is not public; a data property with no matching
                    // CLR property is left as is and not counted.
                    PropertyInfo pi = schema.ClrType.GetProperty(sdp.Name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (pi != null)
                    {
                        tcfg.RemoveProperty(pi);
                        cnt++;
                    }
                }
            }
             
            return cnt;
        }
        #endregion


        #region Message Sending

        /// <summary><see cref="MakeMessage(HttpStatusCode, string)"/></summary>
        static public HttpResponseMessage MakeMessage(string errormsg)
        {
            // Without an explicit code, the error goes out as 404 Not Found.
            return MakeMessage(HttpStatusCode.NotFound, errormsg);
        }

        /// <summary><see cref="MakeMessage(HttpStatusCode, HttpRequestMessage, string)"/></summary>
        static public HttpResponseMessage MakeMessage(HttpStatusCode code, string errormsg)
        {
            // The reason phrase must be a single line, so line breaks are removed there, while the
            // body keeps the full original text.
            string cleanmsg = StrHelper.RemoveLineBreaks(errormsg);

            return new HttpResponseMessage(code)
            {
                ReasonPhrase = cleanmsg,
                Content = new StringContent(errormsg)
            };
        }

        /// <summary>
        /// Make a simple message
        /// </summary>
        static public HttpResponseMessage MakeMessage(HttpStatusCode code, HttpRequestMessage request, string errormsg)
        {
            HttpError theerr = new HttpError(errormsg);
            return request.CreateErrorResponse(code, theerr);
        }

        /// <summary>
        /// Evaluate an exception
        /// </summary>
        static public string EvalException(Exception ex)
        {
            StringBuilder exmsg = new StringBuilder();
            if (ex != null)
            {
                exmsg.Append(ex.Message);
                if (ex.InnerException != null)
                {
                    // Only the first inner exception is included; deeper causes are not.
                    exmsg.Append(" / (" + ex.InnerException.Message + ")");
                }
                if (ex.TargetSite != null)
                {
                    exmsg.Append(" / [" + ex.TargetSite.ToString() + "]");
                }
            }

            return exmsg.ToString();
        }

        /// <summary>
        /// Make a simple message, out of this modelstate
        /// </summary>
        static public HttpResponseMessage MakeMessage(HttpStatusCode code, HttpRequestMessage request, ModelStateDictionary modelState)
        {
            StringBuilder exmsg = new StringBuilder();
            Exception exception = null;

            // Keys and values are taken by the same position, which relies on both collections
            // enumerating in the same order; each ElementAt call walks the collection again.
            for (int j = 0; j < modelState.Count; j++)
            {
                string key = modelState.Keys.ElementAt(j);
                ModelState value = modelState.Values.ElementAt(j);

                // A state without an attempted value is shown as the word null; a value whose
                // RawValue is null is not guarded here.
                string s = (value.Value != null) ? value.Value.RawValue.ToString() : "null";
                exmsg.AppendFormat("'{0}'/'{1}'", key, s);
                if (value.Errors.Count > 0)
                {
                    // For example, a key with two errors reads 'Name'/'x' 2 errors: {a}{b}, while
                    // a key without errors ends in a semicolon.
                    exmsg.AppendFormat(" {0} errors: ", value.Errors.Count);
                }
                else
                {
                    exmsg.Append("; ");
                }


                foreach (var ms in value.Errors)
                {
                    exmsg.Append("{" + ms.ErrorMessage);
                    if (ms.Exception != null)
                    {
                        // Only the last exception found across all keys is passed to the log;
                        // every exception's text still appears in the message.
                        exception = ms.Exception;
                        exmsg.Append("/" + EvalException(ms.Exception));
                    }
                    exmsg.Append("}");
                }
            }

            string context = request.Method.Method;

            if (request.RequestUri != null)
                context += " " + request.RequestUri.OriginalString;

            // The full text, including raw values and exception details, is both logged and sent
            // to the client.
            string msg = string.Format("Model state ({0}): {1} {2}", modelState.Count, exmsg.ToString(), context);

            if (exception != null)
                Log.OData.Error(exception, msg);
            else
                Log.OData.Error(msg);

            HttpError theerr = new HttpError(msg);

            return request.CreateErrorResponse(code, theerr);
        }

        /// <summary>
        /// Make a simple message out of an exception
        /// </summary>
        static public HttpResponseMessage MakeMessage(HttpStatusCode code, HttpRequestMessage request, Exception ex)
        {
            // A null exception yields an empty text, so the response then carries no content text
            // and the log line shows empty brackets for it.
            string exmsg = EvalException(ex);

            string str = request.Method.Method;
            if (request.RequestUri != null)
            {
                str = str + " " + request.RequestUri.OriginalString;
            }

            Log.OData.ErrorFormat(ex, "OData Controller error: {0} [{1}]", exmsg, str);
            // This overload builds the response without the request, so no content negotiation
            // takes place, unlike the model state variant.
            return MakeMessage(code, exmsg);
        }

        #endregion
    }
}
