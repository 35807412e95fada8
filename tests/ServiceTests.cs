using Common.NancyServiceInfrastructure;
using Common.NancyServiceInfrastructure.Modules;
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Service;
using Common.Support.ErrorHandling;
using Elasticsearch;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds and disposes a new instance of this class for each test, so this clears any
        /// functional check a test set before the next test of the class starts.
        /// </summary>
        public void Dispose() => HealthModule.SetFunctionalHealthCheck(null);

        [Fact]
        public async Task HealthSucceedsUntilTheFunctionalCheckFails()
        {
            using var service = new TestService();
            // With no functional check set, health succeeds and names the service and its version.
            Assert.Equal($"SUCCESS: Health Check - {service.Name}! 1.2.3", await service.Client.GetStringAsync("health"));
            HealthModule.SetFunctionalHealthCheck(() => false);
            var response = await service.Client.GetAsync("health");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("ERROR. Service Not Healthy!", (await ReadError(response)).FriendlyMessage);
        }

        [Fact]
        public async Task PingFixesTheRegistrationOfAHealthyServiceOnly()
        {
            using var service = new TestService();
            HealthModule.SetFunctionalHealthCheck(() => false);
            // An unhealthy service answers a ping with FAIL and must not touch the registrar, even
            // when asked to fix the registration.
            Assert.StartsWith("FAIL: Ping", await service.Client.GetStringAsync("health/ping?fixregistration=true"));
            Assert.Empty(service.Registrar.Calls);
            HealthModule.SetFunctionalHealthCheck(() => true);
            Assert.EndsWith("(with fix registration)", await service.Client.GetStringAsync("health/ping?fixregistration=true"));
            // Once healthy, fixing the registration registers the unregistered service once, with
            // a 120-second time to live.
            Assert.Equal(new[] { "register 120" }, service.Registrar.Calls);
        }

        [Fact]
        public async Task ReregisterLeavesTheServiceRegisteredOrAnswersExpectationFailed()
        {
            using var service = new TestService();
            Assert.Equal(HttpStatusCode.OK, (await service.Client.PostAsync("reregister", null)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await service.Client.PostAsync("reregister/force", null)).StatusCode);
            // Expected calls: the first reregister registers, and the forced one deregisters and
            // registers again.
            Assert.Equal(new[] { "register 120", "deregister", "register 120" }, service.Registrar.Calls);
            service.Registrar.Refuses = true;
            // With Refuses set, RegisterThisService leaves Registered false, so a forced
            // reregister ends unregistered and must answer 417.
            Assert.Equal(HttpStatusCode.ExpectationFailed, (await service.Client.PostAsync("reregister/force", null)).StatusCode);
        }

        [Fact]
        public async Task VersionAnswersTheVersion()
        {
            using var service = new TestService();
            Assert.Equal("1.2.3", await service.Client.GetStringAsync("version"));
        }

        [Theory]
        [InlineData("Exception", "TEST Exception Message")]
        [InlineData("SimpleFriendlyException", "TEST Friendly Message")]
        [InlineData("GeneralServiceException", "TEST Friendly Message")]
        public async Task ThrownExceptionsAnswerAServiceErrorResponse(string exception, string message)
        {
            using var service = new TestService();
            var response = await service.Client.GetAsync($"throwmockexception/{exception}");
            var error = await ReadError(response);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(message, error.FriendlyMessage);
            // Source is the service name and version joined by a comma and a space.
            Assert.Equal($"{service.Name}, 1.2.3", error.Source);
            // Error answers must carry no trace.
            Assert.Null(error.Trace);
        }

        [Fact]
        public async Task BadRequestsKeepTheirStatus()
        {
            using var service = new TestService();
            // BadRequestModule below answers 400 itself, and the response must keep that status
            // rather than have it replaced.
            Assert.Equal(HttpStatusCode.BadRequest, (await service.Client.GetAsync("badrequest")).StatusCode);
        }

        [Fact]
        public async Task RequestsWithAnOriginGetCorsHeaders()
        {
            using var service = new TestService();
            // A CORS preflight: the answer must allow any origin, a fixed list of methods and a
            // fixed list of headers, whatever headers the request named.
            var options = await service.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "version")
            {
                Headers = { { "Origin", "http://localhost" }, { "Access-Control-Request-Headers", "Authorization" } }
            });
            Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET, POST, PUT, DELETE, OPTIONS", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("Authorization, Accept, Origin, Content-type", options.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        private static async Task<ServiceErrorResponse> ReadError(HttpResponseMessage response) =>
            JsonConvert.DeserializeObject<ServiceErrorResponse>(await response.Content.ReadAsStringAsync());
    }

    public sealed class TestService : IDisposable
    {
        private static readonly string ElasticsearchUrl = $"http://127.0.0.1:{FreePort()}/";
        private readonly NancyHost _host;

        static TestService()
        {
            ElasticsearchStandIn.Start(ElasticsearchUrl);
        }

        public TestService(bool logBeforeAndAfterRequests = true)
        {
            var url = new Uri($"http://127.0.0.1:{FreePort()}/");
            // logBeforeAndAfterRequests defaults to true; LoggingTests turns it off to check that
            // only exceptions are then logged.
            _host = new NancyHost(new CustomServiceBootstrapper(Name, new Uri(ElasticsearchUrl), Registrar,
                new Configuration(Name, "1.2.3"), logBeforeAndAfterRequests), url);
            _host.Start();
            Client = new HttpClient { BaseAddress = url };
        }

        public string Name { get; } = "service" + Guid.NewGuid().ToString("N");
        public Registrar Registrar { get; } = new Registrar();
        public HttpClient Client { get; }

        /// <summary>
        /// Parses every stored document of an index; an index that was never created gives an empty
        /// list rather than throwing.
        /// </summary>
        public List<JObject> Documents(string index) => ElasticsearchStandIn.Indices.TryGetValue(index, out var documents)
            ? documents.Values.Select(JObject.Parse).ToList()
            : new List<JObject>();

        /// <summary>
        /// Disposing the host stops the service and frees its port.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            _host.Dispose();
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free loopback port, which is read and then released
        /// for the host to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class BadRequestModule : Nancy.NancyModule
    {
        public BadRequestModule() : base("/badrequest")
        {
            // Returning a bare status code gives a response with only that status.
            Get("/", _ => Nancy.HttpStatusCode.BadRequest);
        }
    }

    public record Configuration(string ServiceName, string ServiceVersion) : IServiceRegistrationConfiguration;

    public class Registrar : IServiceRegistrar
    {
        /// <summary>
        /// Registered follows the last call: register sets it to the opposite of Refuses, and
        /// deregister clears it.
        /// </summary>
        public bool Registered { get; private set; }
        public bool Refuses { get; set; }
        /// <summary>
        /// Every register and deregister call in order, for example "register 120".
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        public Task<bool> IsRegistered() => Task.FromResult(Registered);

        public Task RegisterThisService(int timeToLiveSeconds) => Record($"register {timeToLiveSeconds}", !Refuses);

        public Task DeregisterThisService() => Record("deregister", false);

        private Task Record(string call, bool registered)
        {
            Calls.Add(call);
            Registered = registered;
            return Task.CompletedTask;
        }
    }
}
