using System;
using System.Collections.Generic;

namespace API.Helpers
{
    /// <summary>
    /// Creates scopes that resolve services of type T.
    /// </summary>
    public interface IServiceScopeFactory<T> where T : class
    {
        IServiceScope<T> CreateScope();
    }

    /// <summary>
    /// A scope is IDisposable. Dispose it once done with the services it returned.
    /// </summary>
    public interface IServiceScope<T> : IDisposable where T : class
    {
        T GetRequiredService();
        T GetService();
        IEnumerable<T> GetServices();
    }
}
