/*
 * Holds a Components Dispatcher that only code in this assembly can set.
 */
using Microsoft.AspNetCore.Components;

namespace API.Helpers
{
    class DispatcherObject
    {
        public Dispatcher Dispatcher { get; internal set; }
    }
}
