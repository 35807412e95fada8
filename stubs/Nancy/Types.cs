// Stands in for the Nancy framework, which no registry here serves: the types that the project uses.
using Microsoft.Extensions.Primitives;
using Nancy.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Nancy
{
    /// <summary>
    /// Only five codes exist here; Nancy's enum names every standard HTTP status, so casting
    /// another number gives an unnamed value.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        ExpectationFailed = 417,
        InternalServerError = 500
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
        public DynamicDictionary Parameters { get; } = new DynamicDictionary(new Dictionary<string, StringValues>());
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
        public INancyEnvironment Environment { get; set; }
    }

    public class Request
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public IDictionary<string, StringValues> Headers { get; set; }
        public DynamicDictionary Query { get; set; }
        public DynamicDictionary Form { get; set; }
        public Stream Body { get; set; }
        public string UserHostAddress { get; set; }
    }

    public class Response : IDisposable
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        internal string ContentType { get; set; } = "text/html";
        internal string Contents { get; set; } = "";

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string contents) => new Response { Contents = contents };

        public void Dispose()
        {
        }
    }

    public abstract class NancyModule
    {
        private readonly string _modulePath;

        protected NancyModule(string modulePath)
        {
            _modulePath = modulePath;
        }

        internal List<(string Method, string Path, Func<object, Task<object>> Handler)> Routes { get; } = new List<(string, string, Func<object, Task<object>>)>();

        internal NancyContext Context { get; set; }

        public Request Request => Context.Request;

        public ResponseFormatter Response { get; } = new ResponseFormatter();

        public void Get(string path, Func<dynamic, object> action) => Add("GET", path, parameters => Task.FromResult(action(parameters)));

        public void Get<T>(string path, Func<dynamic, Task<T>> action) => Add("GET", path, async parameters => await action(parameters));

        public void Post<T>(string path, Func<dynamic, Task<T>> action) => Add("POST", path, async parameters => await action(parameters));

        private void Add(string method, string path, Func<object, Task<object>> handler) => Routes.Add((method, _modulePath + path, handler));
    }

    public class ResponseFormatter
    {
        public Response AsText(string contents) => new Response { ContentType = "text/plain", Contents = contents };
    }

    public class DynamicDictionary : Dictionary<string, DynamicDictionaryValue>
    {
        public DynamicDictionary(IEnumerable<KeyValuePair<string, StringValues>> values) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (var pair in values)
            {
                Add(pair.Key, new DynamicDictionaryValue(pair.Value));
            }
        }

        public new DynamicDictionaryValue this[string key] => TryGetValue(key, out var value) ? value : new DynamicDictionaryValue(null);

        public Dictionary<string, string> ToDictionary() => this.ToDictionary(pair => pair.Key, pair => pair.Value.Value);
    }

    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator string(DynamicDictionaryValue value) => value.Value;
    }

    public class RequestExecutionException : Exception
    {
        public RequestExecutionException(Exception innerException) : base(null, innerException)
        {
        }
    }

    public class TraceConfiguration
    {
        /// <summary>
        /// The enabled flag is ignored; only whether error traces are displayed is kept.
        /// </summary>
        public TraceConfiguration(bool enabled, bool displayErrorTraces)
        {
            DisplayErrorTraces = displayErrorTraces;
        }

        public bool DisplayErrorTraces { get; }
    }
}

namespace Nancy.Configuration
{
    public interface INancyEnvironment
    {
        void AddValue<T>(T value);
        T GetValue<T>();
    }

    internal class NancyEnvironment : Dictionary<Type, object>, INancyEnvironment
    {
        public void AddValue<T>(T value) => this[typeof(T)] = value;

        public T GetValue<T>() => (T)this[typeof(T)];
    }
}

namespace Nancy.Cryptography
{
    public class CryptographyConfiguration
    {
        public static CryptographyConfiguration Default { get; } = new CryptographyConfiguration();
    }
}

namespace Nancy.Diagnostics
{
    public class DiagnosticsConfiguration
    {
        /// <summary>
        /// Every argument is dropped, so diagnostics settings have no effect here.
        /// </summary>
        public DiagnosticsConfiguration(bool enabled, string password, string path, string cookieName, int slidingTimeout,
            Cryptography.CryptographyConfiguration cryptographyConfiguration)
        {
        }
    }
}

namespace Nancy.ErrorHandling
{
    public interface IStatusCodeHandler
    {
        bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context);
        void Handle(HttpStatusCode statusCode, NancyContext context);
    }
}

namespace Nancy.Responses
{
    public class DefaultJsonSerializer
    {
        public DefaultJsonSerializer(INancyEnvironment environment)
        {
        }

        /// <summary>
        /// Ignores the environment's JSON settings and uses Json.NET's defaults, so property names
        /// keep their declared casing; Nancy's own serializer camel-cases them by default.
        /// </summary>
        internal string Serialize<T>(T model) => JsonConvert.SerializeObject(model);
    }

    public class JsonResponse<T> : Response
    {
        public JsonResponse(T model, DefaultJsonSerializer serializer, INancyEnvironment environment)
        {
            ContentType = "application/json";
            Contents = serializer.Serialize(model);
        }
    }
}

namespace Nancy.ViewEngines
{
    public interface IViewFactory
    {
    }

    public class DefaultViewRenderer
    {
        /// <summary>
        /// The view factory is dropped, and nothing here renders views.
        /// </summary>
        public DefaultViewRenderer(IViewFactory factory)
        {
        }
    }
}
