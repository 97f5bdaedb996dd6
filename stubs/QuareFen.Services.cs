// Stand-in for the maker's QuareFen.Services library: the contract of a service that the host runs.
using System;
using System.Threading;

namespace QuareFen.Services
{
    public interface IService : IDisposable
    {
        void Run(CancellationToken cancellationToken);
    }
}
