/*
 * Contract with a single parameterless Get that returns an action result.
 */
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IInformRequestService
    {
        IActionResult Get();
    }
}
