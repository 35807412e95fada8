/*
 * Sets up the Nancy bootstrapper for one service. The constructor stores the service name, an
 * Elasticsearch URI, a service registrar, the registration configuration and a request-logging
 * flag. ConfigureApplicationContainer then puts the registrar and configuration into the TinyIoC
 * container so modules such as the health and reregister modules can take them as constructor
 * arguments. It also installs a custom JSON serializer and the JSON error handler.
 */
using Common.ServiceInfrastructure;
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Service;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.TinyIoc;
using Newtonsoft.Json;
using System;

namespace Common.NancyServiceInfrastructure
{
    public class CustomServiceBootstrapper : CustomBootstrapperBase
    {
        private readonly IServiceRegistrar _serviceRegistrar;
        private readonly IServiceRegistrationConfiguration _serviceRegistrationConfiguration;
        protected override string ServiceName { get; }
        public CustomServiceBootstrapper(string serviceName, Uri elasticSearchUri, IServiceRegistrar serviceRegistrar, IServiceRegistrationConfiguration serviceRegistrationConfiguration, bool logBeforeAndAfterRequests = true)
        {
            ServiceName = serviceName;
            ElasticSearchUri = elasticSearchUri;
            _serviceRegistrar = serviceRegistrar;
            LogBeforeAndAfterRequests = logBeforeAndAfterRequests;
            _serviceRegistrationConfiguration = serviceRegistrationConfiguration;
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            // The base registrations run first, so the registrations below come after whatever the
            // base class adds.
            base.ConfigureApplicationContainer(container);

            container.Register(_serviceRegistrar);
            container.Register(_serviceRegistrationConfiguration);
            // AsSingleton makes every request for JsonSerializer get the same CustomJsonSerializer
            // instance.
            container.Register<JsonSerializer, CustomJsonSerializer>().AsSingleton();
            // The container builds InternalServerErrorHandler itself, and its
            // IServiceRegistrationConfiguration argument comes from the registration above.
            container.Register<IStatusCodeHandler, InternalServerErrorHandler>();
        }
    }
}
