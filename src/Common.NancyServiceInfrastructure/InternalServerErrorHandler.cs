/*
 * Turns 500 and 400 responses into a JSON ServiceErrorResponse. Handle finds the exception Nancy
 * stored on the context, or makes a placeholder if there is none. It reads the request body and
 * puts the body, the method, the URL and the machine name into the payload. The stack trace is
 * added only when TraceConfiguration allows it, and the response keeps the original status code.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.Support.ErrorHandling;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Responses;
using Nancy.ViewEngines;
using System;
using System.IO;

namespace Common.NancyServiceInfrastructure
{
    public class InternalServerErrorHandler : DefaultViewRenderer, IStatusCodeHandler
    {
        private readonly IServiceRegistrationConfiguration _serviceRegistrationConfiguration;
        public InternalServerErrorHandler(IViewFactory factory, IServiceRegistrationConfiguration serviceRegistrationConfiguration) : base(factory)
        {
            _serviceRegistrationConfiguration = serviceRegistrationConfiguration;
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            // Any other status code is left to Nancy's other status-code handlers.
            return statusCode == HttpStatusCode.InternalServerError || statusCode == HttpStatusCode.BadRequest;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            Exception exceptionFromNancy = null;
            if (context.Items != null && context.Items.Count > 0)
            {
                // If both keys exist, "ERROR_EXCEPTION" is used. The stored wrapper is unwrapped
                // to its InnerException, which is the exception the route threw. A null entry
                // gives null through the ?. operator.
                if (context.Items.ContainsKey("ERROR_EXCEPTION"))
                {
                    exceptionFromNancy = ((RequestExecutionException)context.Items["ERROR_EXCEPTION"])?.InnerException;
                }
                else if (context.Items.ContainsKey("ERROR_TRACE"))
                {
                    exceptionFromNancy = ((RequestExecutionException)context.Items["ERROR_TRACE"])?.InnerException;
                }
            }

            if (exceptionFromNancy == null)
            {
                // The placeholder covers three cases: no items, neither key present, or a null
                // inner exception. Because of it, Message and StackTrace below never run on null.
                exceptionFromNancy = new Exception("Unknown error - could not get exception from Nancy");
            }

            string requestBodyString = string.Empty;
            try
            {
                // Any failure while reading the body is swallowed, so the body stays empty and the
                // error response is still built.
                requestBodyString = new StreamReader(context.Request.Body).ReadToEnd();
            }
            catch { }

            // Both message fields carry the same exception text. With an empty body the parameter
            // name is "No Content", otherwise "Content". If the configuration is null, Source
            // becomes just ", ".
            var response = new JsonResponse<ServiceErrorResponse>(new ServiceErrorResponse()
                {
                    FriendlyMessage = exceptionFromNancy.Message,
                    DebugMessage = exceptionFromNancy.Message,
                    Request = $"{context.Request.Method} {context.Request.Url}",
                    RequestParameterName = string.IsNullOrEmpty(requestBodyString) ? "No Content" : "Content",
                    RequestParameterValue = requestBodyString,
                    Trace = context.Environment.GetValue<TraceConfiguration>().DisplayErrorTraces ? exceptionFromNancy.StackTrace : null,
                    MachineName = Environment.MachineName,
                    Timestamp = DateTime.Now,
                    Source = $"{_serviceRegistrationConfiguration?.ServiceName}, {_serviceRegistrationConfiguration?.ServiceVersion}"
                }, 
                new DefaultJsonSerializer(context.Environment),
                context.Environment)
            {
                // Keeping the incoming code means a 400 stays a 400 and is not turned into a 500.
                StatusCode = statusCode
            };

            using (response)
            {
                // This assignment replaces whatever response Nancy had built for the failed
                // request.
                context.Response = response;
            }

        }
    }
}
