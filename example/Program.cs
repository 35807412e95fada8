/*
 * Starts a self-hosted service from the CustomServiceBootstrapper and runs it until a line is read
 * from the console. Main takes the listen address and the Elasticsearch address from the first two
 * arguments and falls back to local defaults when they are missing. It then hands the bootstrapper
 * the service name, that address, a console-only registrar and the configuration. ExampleRegistrar
 * keeps its registered flag in one field, which its three methods read and set, printing each
 * change.
 */
using Common.NancyServiceInfrastructure;
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Service;
using Nancy.Hosting.Self;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Example
{
    // Hosts CustomServiceBootstrapper the way a service does.
    public static class Program
    {
        public static void Main(string[] args)
        {
            // ElementAtOrDefault gives null when fewer arguments are passed, so running with no
            // arguments listens on port 8080; an argument that is not an absolute URI makes the
            // Uri constructor throw before anything starts.
            var listenUri = new Uri(args.ElementAtOrDefault(0) ?? "http://localhost:8080/");
            var elasticSearchUri = new Uri(args.ElementAtOrDefault(1) ?? "http://localhost:9200");
            var configuration = new ExampleConfiguration("example", "1.0.0");
            var bootstrapper = new CustomServiceBootstrapper(configuration.ServiceName, elasticSearchUri, new ExampleRegistrar(), configuration);
            using (var host = new NancyHost(bootstrapper, listenUri))
            {
                host.Start();
                Console.WriteLine($"{configuration.ServiceName} listening on {listenUri}, logging to {elasticSearchUri}; Enter stops it");
                Console.ReadLine();
            }
        }
    }

    public record ExampleConfiguration(string ServiceName, string ServiceVersion) : IServiceRegistrationConfiguration;

    public class ExampleRegistrar : IServiceRegistrar
    {
        private bool _registered;

        public Task<bool> IsRegistered() => Task.FromResult(_registered);

        /// <summary>
        /// Only prints the time to live, and nothing here expires the registration afterwards.
        /// </summary>
        public Task RegisterThisService(int timeToLiveSeconds) => Set(true, $"Registered with {timeToLiveSeconds}");

        public Task DeregisterThisService() => Set(false, "Deregistered");

        private Task Set(bool registered, string message)
        {
            Console.WriteLine(message);
            _registered = registered;
            return Task.CompletedTask;
        }
    }
}
