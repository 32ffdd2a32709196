/*
 * Contract for read requests. Most lookups take a string id, but status takes a ulong extender id.
 * The Mgs setup index is a uint and the Mvc setup index is a byte.
 */
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IGetRequestService
    {
        IActionResult GetRequest();
        IActionResult GetRequestDestination(string id);
        IActionResult GetRequestMGSSetup(string id, uint index);
        IActionResult GetRequestMVCSetup(string id, byte index);
        IActionResult GetRequestSetting(string id);
        IActionResult GetRequestStatus(ulong extenderID);
    }
}
