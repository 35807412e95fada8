/*
 * Offers GET routes under /throwmockexception that each throw a different kind of exception. The
 * kinds are a GeneralServiceException carrying a prefilled ServiceErrorResponse, a plain Exception
 * and a SimpleFriendlyException, so each error path can be triggered by a request.
 */
using Common.Support.ErrorHandling;
using Common.Support.ErrorHandling.Exceptions;
using Nancy;
using System;

namespace Common.NancyServiceInfrastructure.Modules
{
    public class ThrowMockExceptionModule : NancyModule
    {
        public ThrowMockExceptionModule() : base("/throwmockexception")
        {
            Get("/GeneralServiceException", _ =>
            {
                throw new GeneralServiceException(new ServiceErrorResponse()
                {
                    DebugMessage = "TEST Debug Message",
                    FriendlyMessage = "TEST Friendly Message",
                    MachineName = Environment.MachineName,
                    Request = Request.Path,
                    Source = "TEST",
                    Timestamp = DateTime.Now
                });
            });
            Get("/Exception", _ =>
            {
                // A plain Exception carries no error payload of its own, so only its message is
                // there for an error handler to report.
                throw new Exception("TEST Exception Message");
            });
            Get("/SimpleFriendlyException", _ =>
            {
                throw new SimpleFriendlyException("TEST Friendly Message", "TEST Debug Message");
            });
        }
    }
}
