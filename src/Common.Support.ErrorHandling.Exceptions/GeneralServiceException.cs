using System;

namespace Common.Support.ErrorHandling.Exceptions
{
    public class GeneralServiceException : Exception
    {
        public GeneralServiceException(ServiceErrorResponse serviceErrorReponse) : base(serviceErrorReponse.FriendlyMessage)
        {
            ServiceErrorReponse = serviceErrorReponse;
        }

        public ServiceErrorResponse ServiceErrorReponse { get; }
    }
}
