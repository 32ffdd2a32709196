/*
 * Contract for a service that returns the API's version as an action result.
 */
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IApiService
    {
        IActionResult GetVersion();
    }
}
