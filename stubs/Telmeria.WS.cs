// Stand-in for the maker's Telmeria.WS web service types: the exception, statuses and publication link that the sync engine reads.
using System;

namespace Telmeria.WS
{
    public enum WebserviceStatus
    {
        FILE_ALREADY_PUBLISHED,
        FILE_NOT_PUBLISHED,
        FILE_NOT_FOUND,
        FORBIDDEN
    }

    public class WebServiceException : Exception
    {
        public WebServiceException(WebserviceStatus status) : base(status.ToString())
        {
            Status = status;
        }

        public WebserviceStatus Status { get; private set; }
    }
}

namespace Telmeria.WS.SysatiaType
{
    public interface IPublishUrl
    {
        string ContainerName { get; }
        string FileResource { get; }
        string IndirectUrl { get; }
    }
}
