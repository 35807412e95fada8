/*
 * Answers GET /version with the configured service version as plain text.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Nancy;

namespace Common.NancyServiceInfrastructure.Modules
{
    public class VersionModule : NancyModule
    {
        public VersionModule(IServiceRegistrationConfiguration serviceRegistrationConfiguration) : base("/version")
        {
            Get("/", _ => Response.AsText(serviceRegistrationConfiguration.ServiceVersion));
        }
    }
}
