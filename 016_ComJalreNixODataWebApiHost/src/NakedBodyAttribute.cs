/*
 * Binds the whole request body to a string or byte[] action parameter without any formatter.
 * GetBinding checks the parameter type when the action is described, and the nested binding reads
 * the content when the request runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Metadata;

namespace Com.JalreNix.OData.WebApiHost
{
    /// <summary>
    /// Binds the raw request body to a <c>string</c> or <c>byte[]</c> parameter, whatever its content type
    /// (webhooks post bodies no formatter knows).
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NakedBodyAttribute : ParameterBindingAttribute
    {
        public override HttpParameterBinding GetBinding(HttpParameterDescriptor parameter)
        {
            // A parameter of any other type gets an error binding instead of an exception, so the
            // action reports a binding failure for each request.
            if (parameter == null)
                throw new ArgumentNullException("parameter");
            if (parameter.ParameterType != typeof(string) && parameter.ParameterType != typeof(byte[]))
                return parameter.BindAsError("[NakedBody] binds string or byte[] parameters only");
            return new NakedBodyParameterBinding(parameter);
        }

        sealed class NakedBodyParameterBinding : HttpParameterBinding
        {
            public NakedBodyParameterBinding(HttpParameterDescriptor descriptor) : base(descriptor) { }

            public override async Task ExecuteBindingAsync(ModelMetadataProvider metadataProvider, HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                var content = actionContext.Request.Content;
                object value;
                // A request without content binds an empty array or empty string, never null.
                if (Descriptor.ParameterType == typeof(byte[]))
                    value = content == null ? new byte[0] : await content.ReadAsByteArrayAsync();
                else
                    value = content == null ? string.Empty : await content.ReadAsStringAsync();
                // Stores the read value as the parameter value for the action.
                SetValue(actionContext, value);
            }
        }
    }
}
