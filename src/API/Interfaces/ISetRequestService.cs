/*
 * Contract behind SetRequestController: a parameterless SetRequest plus six methods that each take
 * a SetRequest body, for destination, login, Mgs setup, Mvc setup, setting and share list.
 */
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface ISetRequestService
    {
        IActionResult SetRequest();
        IActionResult SetRequestDestination(SetRequest setRequest);
        IActionResult SetRequestLogin(SetRequest setRequest);
        IActionResult SetRequestMgsSetup(SetRequest setRequest);
        IActionResult SetRequestMvcSetup(SetRequest setRequest);
        IActionResult SetRequestSetting(SetRequest setRequest);
        IActionResult SetRequestShareList(SetRequest setRequest);
    }
}
