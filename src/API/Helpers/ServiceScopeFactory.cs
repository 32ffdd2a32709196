/*
 * Wraps the DI scope factory so callers get scopes that resolve a single service type T. Each
 * CreateScope call opens a new underlying scope, which the returned ServiceScope owns and
 * disposes. Disposal runs at most once, and only an explicit Dispose call releases the inner
 * scope.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace API.Helpers
{
    public class ServiceScopeFactory<T> : IServiceScopeFactory<T> where T : class
    {
        private readonly Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _serviceScopeFactory;

        public ServiceScopeFactory(Microsoft.Extensions.DependencyInjection.IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        public IServiceScope<T> CreateScope()
        {
            // The caller owns the returned scope and must dispose it, or the scoped services it
            // resolved stay alive.
            return new ServiceScope<T>(_serviceScopeFactory.CreateScope());
        }
    }

    public class ServiceScope<T> : IServiceScope<T> where T : class
    {
        private readonly Microsoft.Extensions.DependencyInjection.IServiceScope _scope;
        private bool _disposed;

        public ServiceScope(Microsoft.Extensions.DependencyInjection.IServiceScope scope)
        {
            _scope = scope;
        }

        public T GetRequiredService()
        {
            // Throws if T is not registered, whereas GetService returns null and GetServices
            // returns an empty sequence.
            return _scope.ServiceProvider.GetRequiredService<T>();
        }

        public T GetService()
        {
            return _scope.ServiceProvider.GetService<T>();
        }

        public IEnumerable<T> GetServices()
        {
            return _scope.ServiceProvider.GetServices<T>();
        }

        public void Dispose()
        {
            Dispose(true);
            // The scope is already released here, so the finalizer is cancelled.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool calledFromCodeNotTheGarbageCollector)
        {
            // This guard makes a second Dispose call do nothing.
            if (_disposed)
            {
                return;
            }

            // The inner scope is only disposed on an explicit Dispose call. When the finalizer
            // runs, the scope may already have been collected, so it is left alone.
            if (calledFromCodeNotTheGarbageCollector)
            {
                _scope?.Dispose();
            }

            _disposed = true;
        }

        ~ServiceScope()
        {
            Dispose(false);
        }
    }
}
