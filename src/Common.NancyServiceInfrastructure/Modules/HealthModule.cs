/*
 * Serves /health and /health/ping. An optional functional check, held in a static field and set
 * through SetFunctionalHealthCheck, decides whether the service counts as healthy. GET /health
 * throws when the check returns false, and otherwise returns a success line with the service name
 * and version. /ping always succeeds unless the fixregistration flag is true; then it re-registers
 * an unregistered service, but only if the check does not fail.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Service;
using Nancy;
using System;

namespace Common.NancyServiceInfrastructure.Modules
{
    public class HealthModule : NancyModule
    {
        /// <summary>
        /// This field is static, so one check is shared by every HealthModule instance. Null means
        /// no check, and the service is then treated as healthy.
        /// </summary>
        private static Func<bool> _functionalHealthCheckFunc;
        public HealthModule(IServiceRegistrar serviceRegistrar, IServiceRegistrationConfiguration serviceRegistrationConfiguration) : base("/health")
        {
            Get("/", _ =>
            {
                bool? functionalityBeingMet = _functionalHealthCheckFunc?.Invoke();
                // Only an explicit false fails the check; a missing check gives null and passes.
                if (functionalityBeingMet != null && !functionalityBeingMet.Value)
                {
                    throw new Exception("ERROR. Service Not Healthy!");
                }
                else
                {
                    return $"SUCCESS: Health Check - {serviceRegistrationConfiguration?.ServiceName}! {serviceRegistrationConfiguration?.ServiceVersion}";
                }
            });
            Get("/ping", async _ =>
            {
                // bool.TryParse ignores case, so "true" and "True" both turn the flag on. A
                // missing value, or "1", leaves it false.
                bool.TryParse(Request.Query["fixregistration"], out bool fixRegistrationBool);
                if (fixRegistrationBool)
                {
                    if (!(await serviceRegistrar.IsRegistered()))
                    {
                        bool? functionalityBeingMet = _functionalHealthCheckFunc?.Invoke();
                        // Only re-register if functionality is met
                        if (functionalityBeingMet != null && !functionalityBeingMet.Value)
                        {
                            return $"FAIL: Ping - {serviceRegistrationConfiguration?.ServiceName}! {serviceRegistrationConfiguration?.ServiceVersion} (failed functional health check)";
                        }
                        else
                        {
                            await serviceRegistrar.RegisterThisService(120);
                        }
                    }
                    // This success line is returned both when the service was already registered
                    // and right after registering it. Registration is not checked again here.
                    return $"SUCCESS: Ping - {serviceRegistrationConfiguration?.ServiceName}! {serviceRegistrationConfiguration?.ServiceVersion} (with fix registration)";
                }
                else
                {
                    return $"SUCCESS: Ping - {serviceRegistrationConfiguration?.ServiceName}! {serviceRegistrationConfiguration?.ServiceVersion}";
                }
            });
        }

        /// <summary>
        /// Each call replaces the previous check, and passing null removes it.
        /// </summary>
        public static void SetFunctionalHealthCheck(Func<bool> functionalHealthCheckFunc)
        {
            _functionalHealthCheckFunc = functionalHealthCheckFunc;
        }
    }
}
