/*
 * Contract for the extender service. It queries extenders and their properties, changes settings,
 * manages multihead groups, blinks, reboots and deletes extenders, and exposes the manager's
 * associated extenders as an observable collection. Adding or removing multihead groups, changing
 * settings, rebooting and deleting take the acting username; blinking does not. Single extenders
 * are named by string ids, and batch operations take lists of ulong ids.
 */
using API.Models;
using KVM.Protocol.Classes.Extender;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace API.Interfaces
{
    public interface IExtenderService
    {
        /// <summary>
        /// The extender manager's collection of associated extenders.
        /// </summary>
        ObservableCollection<BaseKvmExtender> AssociatedExtenders { get; }
        IActionResult AddMultiheadGroup(JsonMultiheadGroup jsonMultiheadGroup, string username);
        /// <summary>
        /// settings is a raw JsonElement, so model binding does not enforce any shape on it.
        /// </summary>
        IActionResult ChangeExtenderSettings(string extenderID, JsonElement settings, string username);
        IActionResult GetAllExtenders();
        IActionResult GetIpForExtenders();
        IActionResult GetExtenderInfo(string extenderID);
        IActionResult GetExtenderProperties(string extenderID, List<string> propertyNames);
        IActionResult GetMultiheadGroups();
        IActionResult RemoveMultiheadGroup(string multiheadGroupID, string username);
        IActionResult GetExtendersForUser(long userID);
        IActionResult StartBlinkExtenders(List<ulong> extenderIDs);
        IActionResult StopBlinkExtenders(List<ulong> extenderIDs);
        IActionResult RebootExtenders(List<ulong> extenderIDs, string username);
        IActionResult DeleteById(ulong id, string username);
        IActionResult GetDataBaseName(ulong id);
        IActionResult GetMCGroup();
        IActionResult GetMgsConfigs();
    }
}
