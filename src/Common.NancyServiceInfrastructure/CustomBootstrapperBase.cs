/*
 * Logs requests and errors of a Nancy service to Elasticsearch and adds CORS headers to responses.
 * Startup reads LogBeforeAndAfterRequests to decide whether request hooks are attached, so derived
 * classes must set it and ElasticSearchUri before Nancy calls ApplicationStartup. Request entries
 * go to an index named after ServiceName, and error and non-OK entries go to "error-" plus
 * ServiceName. Each hook creates its target index with an automapped schema when it cannot confirm
 * that the index exists.
 */
using Common.ServiceInfrastructure.Logging;
using Common.Support.ErrorHandling.Exceptions;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Cryptography;
using Nancy.Diagnostics;
using Nancy.TinyIoc;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Common.NancyServiceInfrastructure
{
    public abstract class CustomBootstrapperBase : DefaultNancyBootstrapper
    {
        /// <summary>
        /// Base address for every Elasticsearch client that the hooks create.
        /// </summary>
        protected Uri ElasticSearchUri;
        /// <summary>
        /// Read once in ApplicationStartup, so changing it later has no effect on the running
        /// pipelines.
        /// </summary>
        protected bool LogBeforeAndAfterRequests;

        /// <summary>
        /// Names both log indexes. For example, "orders" gives the request index "orders" and the
        /// error index "error-orders".
        /// </summary>
        protected abstract string ServiceName { get; }

        public override void Configure(
            Nancy.Configuration.INancyEnvironment environment)
        {
            // Turns on the diagnostics dashboard at the "dash" path, protected by the given
            // password and cookie.
            environment.AddValue(new DiagnosticsConfiguration(
                enabled: true,
                password: "DIAGNOSTICS_PASSWORD",
                path: "dash",
                cookieName: "VDSDash",
                slidingTimeout: 5,
                cryptographyConfiguration: CryptographyConfiguration.Default
          ));

            // Tracing stays on, but error traces are kept out of the responses sent to callers.
            environment.AddValue(new TraceConfiguration(enabled: true, displayErrorTraces: false));
            base.Configure(environment);
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            // The before and after hooks are optional, but the error hook below is registered in
            // every case.
            if (LogBeforeAndAfterRequests)
            {
                pipelines.BeforeRequest += OnBeforeRequest;
                pipelines.AfterRequest += OnAfterRequest;
            }
            pipelines.OnError += OnError;
            base.ApplicationStartup(container, pipelines);
        }

        protected override void RequestStartup(TinyIoCContainer container,
            IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            // This runs per request and at the end of the after pipeline, so the CORS headers land
            // on whatever response the route or earlier hooks produced. Requests without an Origin
            // header get no CORS headers.
            pipelines.AfterRequest.AddItemToEndOfPipeline((ctx) =>
            {
                if (ctx.Request.Headers.Keys.Contains("Origin"))
                {
                    ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";

                    // Only preflight requests receive the allowed methods and headers.
                    if (ctx.Request.Method == "OPTIONS")
                    {
                        ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                        if (ctx.Request.Headers.Keys.Contains("Access-Control-Request-Headers"))
                        {
                            ctx.Response.Headers["Access-Control-Allow-Headers"] = "Authorization, Accept, Origin, Content-type";
                        }
                    }
                }
            });
        }

        private void OnAfterRequest(NancyContext context)
        {
            // This is a substring match, so a path such as "/api/healthcheck" is skipped too.
            if (context.Request.Path.Contains("/health") || context.Request.Path.Contains("/reregister"))
                return;

            // Any status other than 200 is logged as an error entry, including 201 and 404.
            if (context.Response.StatusCode != HttpStatusCode.OK)
            {
                var parameters = JsonConvert.SerializeObject(
                    context.Parameters?.ToDictionary());

                // With no exception, the entry's StackTrace stays null and the serialized route
                // parameters are used.
                ErrorResponseLogEntry log = this.BuildLogResponseBasedOnExceptionType(context, parameters: parameters, ex: null);
                string indexName = $"error-{ServiceName}";
                var client = new ElasticClient(new ConnectionSettings(ElasticSearchUri));
                ExistsResponse indexExists = null;
                // If the existence check throws, indexExists stays null and index creation is
                // attempted anyway.
                try
                {
                    indexExists = client.Indices.Exists(new IndexExistsRequest(indexName));
                }
                catch
                {
                }
                if (indexExists == null || !indexExists.Exists)
                {
                    client.Indices.Create(indexName, (index) =>
                        index.Mappings(ms => ms.Map<ErrorResponseLogEntry>(x => x.AutoMap())));
                }
                client.Index(log, idx =>
                       idx.Index(indexName));
            }
        }

        private Response OnBeforeRequest(NancyContext context)
        {
            // Returning null lets Nancy continue to the route.
            if (context.Request.Path.Contains("/health") || context.Request.Path.Contains("/reregister")) return null;

            // Defaults to (0, 0) when no form value parses as a location.
            var geoLocation = new GeoLocation(0, 0);
            var parameters = context?.Request?.Form;

            if (parameters != null && parameters.Count > 0)
            {
                // Each form value is tried as GeoLocation JSON, and the last one with a nonzero
                // latitude wins. A value that fails to parse, or a JSON "null" that makes GetType
                // throw, is skipped by the empty catch.
                foreach (var parameter in parameters.Values)
                {
                    try
                    {
                        var value = JsonConvert.DeserializeObject<GeoLocation>(parameter.Value);
                        if (value.GetType() == typeof(GeoLocation) && value.Latitude != 0)
                        {
                            geoLocation = value;
                        }
                    }
                    catch { }
                }
            }

            ServiceRequestLogEntry log = new ServiceRequestLogEntry
            {
                Path = context.Request.Path,
                Method = context.Request.Method,
                Parameters = context?.Parameters?.ToString(),
                UserHostAddress = context.Request.UserHostAddress,
                Timestamp = System.DateTime.Now,
                GeoLocation = geoLocation
            };
            string indexName = ServiceName;
            var client = new ElasticClient(new ConnectionSettings(ElasticSearchUri));
            ExistsResponse indexExists = null;
            try
            {
                indexExists = client.Indices.Exists(new IndexExistsRequest(indexName));
            }
            catch
            {
            }
            if (indexExists == null || !indexExists.Exists)
            {
                client.Indices.Create(indexName, (index) =>
                    index.Mappings(ms => ms.Map<ServiceRequestLogEntry>(x => x.AutoMap())));
            }
            client.Index(log, idx =>
                   idx.Index(indexName));

            return null;
        }

        /// <summary>
        /// Returning null leaves the error response to Nancy's other error handling.
        /// </summary>
        private object OnError(NancyContext context, Exception ex)
        {
            var parameters = JsonConvert.SerializeObject(
                context.Parameters?.ToDictionary());

            // The exception decides which branch BuildLogResponseBasedOnExceptionType takes.
            ErrorResponseLogEntry log = this.BuildLogResponseBasedOnExceptionType(context, ex, parameters);
            string indexName = $"error-{ServiceName}";
            var client = new ElasticClient(new ConnectionSettings(ElasticSearchUri));
            ExistsResponse indexExists=null;
            try
            {
                indexExists = client.Indices.Exists(new IndexExistsRequest(indexName));

            }
            catch
            {   
            }
            if (indexExists==null || !indexExists.Exists)
            {
                client.Indices.Create(indexName, (index) =>
                    index.Mappings(ms => ms.Map<ErrorResponseLogEntry>(x => x.AutoMap())));
            }

            // The same entry is indexed twice here, the second time under a new GUID id.
            client.Index(log, idx =>
                   idx.Index(indexName));
            client.Index(log, idx =>
                   idx.Index(indexName).Id(new Id(Guid.NewGuid().ToString())));

            return null;
        }

        protected ErrorResponseLogEntry
            BuildLogResponseBasedOnExceptionType(NancyContext context, Exception ex, string parameters)
        {
            // For service exceptions, the passed parameters string is ignored and replaced by the
            // single parameter that the exception reports. For example, name "id" and value "42"
            // give the JSON object {"id": "42"}.
            if (ex is GeneralServiceException)
            {
                var serviceException = (GeneralServiceException)ex;
                JObject requestParameter = new JObject(
                    new JProperty(serviceException.ServiceErrorReponse.RequestParameterName,
                     serviceException.ServiceErrorReponse.RequestParameterValue));

                // Here StackTrace holds only the stack trace, while the general branch stores the
                // full exception text.
                return new ErrorResponseLogEntry
                {
                    Path = context?.Request?.Path,
                    Method = context?.Request?.Method,
                    Parameters = requestParameter.ToString(),
                    UserHostAddress = context?.Request?.UserHostAddress,
                    Timestamp = System.DateTime.Now,
                    StackTrace = ex.StackTrace,
                    Tags = new[] {
                        $"Machine: {serviceException.ServiceErrorReponse?.MachineName}"
                    },
                    StatusCode = context?.Response != null ? (int)context.Response.StatusCode : 0
                };
            }

            // StatusCode falls back to 0 when the context has no response attached yet.
            return new ErrorResponseLogEntry
            {
                Path = context?.Request?.Path,
                Method = context?.Request?.Method,
                Parameters = parameters,
                UserHostAddress = context?.Request?.UserHostAddress,
                Timestamp = System.DateTime.Now,
                StackTrace = ex?.ToString(),
                StatusCode = context?.Response != null ? (int)context.Response.StatusCode : 0
            };
        }
    }
}
