/*
 * POST /reregister registers the service only if it is missing. POST /reregister/force deregisters
 * the service if it is registered and then always registers it again. Both wait one second and
 * then ask the registrar again. They answer 200 when the service is registered and 417
 * (ExpectationFailed) when it is not.
 */
using Common.ServiceInfrastructure.Service;
using Nancy;
using System;
using System.Threading.Tasks;

namespace Common.NancyServiceInfrastructure.Modules
{
    public class ReregisterModule : NancyModule
    {
        public ReregisterModule(IServiceRegistrar serviceRegistrar) : base("/reregister")
        {
            Post("/", async o => {
                if (!(await serviceRegistrar.IsRegistered()))
                {
                    await serviceRegistrar.RegisterThisService(120);
                }
                await Task.Delay(1000);
                return (await serviceRegistrar.IsRegistered()) ? HttpStatusCode.OK : HttpStatusCode.ExpectationFailed;
            });
            Post("/force", async o => {
                if (await serviceRegistrar.IsRegistered())
                {
                    await serviceRegistrar.DeregisterThisService();
                }
                await Task.Delay(1000);
                // Registration runs even when nothing was deregistered, so the force route always
                // re-registers.
                await serviceRegistrar.RegisterThisService(120);
                await Task.Delay(1000);
                return (await serviceRegistrar.IsRegistered()) ? HttpStatusCode.OK : HttpStatusCode.ExpectationFailed;
            });
        }
    }
}
