/*
 * Serves the extender part of the web API. Each public method takes request data, works on the
 * live extender list in the static KvmProtocol.ExtenderManager, and turns the result into an
 * ASP.NET Core IActionResult. Extenders are found by matching the text of their numeric ExtenderID
 * against the requested ID, so they must already be in that list. Multihead groups change through
 * static MultiheadGroup methods, and database reads go through SwitchingManagerContext or the
 * injected IExtenderDataService. Most methods catch any exception and answer 500, and three of
 * them answer 409 while the global APIAdvancedMode flag is set.
 */
using API.Interfaces;
using API.Models;
using API.Models.Extenders;
using API.Serialization;
using Database;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EnumCollection;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace API.Services
{
	/// <summary>
	/// Holds no extender state of its own beyond the logger and the data service; the extender list
	/// lives in KvmProtocol.ExtenderManager and is shared by every instance.
	/// </summary>
	public class ExtenderService : IExtenderService
	{
		/// <summary>
		/// One logger for the class, named after the declaring type found by reflection on the
		/// current method.
		/// </summary>
		private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Used to rename multihead groups and to look up an extender's database name; it stays
		/// null when the parameterless constructor runs.
		/// </summary>
		private readonly IExtenderDataService extenderDataService;

		public ExtenderService(IExtenderDataService extenderDataService)
		{
			// A null service is refused here, so instances built with this constructor can rely on
			// the field being set.
			this.extenderDataService = extenderDataService ?? throw new ArgumentNullException(nameof(extenderDataService));
		}

		/// <summary>
		/// With this constructor extenderDataService stays null, so GetExtenderProperties,
		/// GetDataBaseName and the edit path of AddMultiheadGroup throw inside their try blocks and
		/// answer 500.
		/// </summary>
		public ExtenderService()
		{
		}

		/// <summary>
		/// Passes through whatever ExtenderManager.AssociatedExtenders returns; the methods below
		/// use that same collection for every lookup.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<BaseKvmExtender> AssociatedExtenders => KvmProtocol.ExtenderManager.AssociatedExtenders;

		/// <summary>
		/// Creates a group when jsonMultiheadGroup.id is the empty string, and otherwise edits the
		/// group with that GUID. On both paths an extender joins only if its IsRemote flag fits the
		/// type: remote extenders for Remote groups, local ones for Local groups. Extenders that do
		/// not fit are skipped without error. An ID that is not among the associated extenders
		/// answers 400, and on the edit path any changes made earlier in the call stay in place.
		/// </summary>
		public IActionResult AddMultiheadGroup(JsonMultiheadGroup jsonMultiheadGroup, string username)
		{
			try
			{
				Database.Model.MultiheadGroupType multiheadGroupType;
				// The type text must name a MultiheadGroupType member; the generic Enum.TryParse
				// also accepts a numeric string.
				bool parsed = Enum.TryParse(jsonMultiheadGroup.type, out multiheadGroupType);
				if (!parsed)
				{
					return new BadRequestObjectResult("type was not recognized");
				}

				MultiheadGroup multiheadGroup = null;
				//Check if it is a new multiheadgroup
				if (jsonMultiheadGroup.id == string.Empty)
				{
					// The new group gets a fresh GUID, and a 400 from the loop below returns
					// before MultiheadGroup.Add is reached.
					multiheadGroup = new MultiheadGroup()
					{
						ID = Guid.NewGuid(),
						Name = jsonMultiheadGroup.name
					};
					multiheadGroup.Type = multiheadGroupType;
					foreach (string extenderID in jsonMultiheadGroup.extenders)
					{
						BaseKvmExtender ext = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
						if (ext == null)
						{
							return new BadRequestObjectResult("ExtenderId was null");
						}

						// Example: with type Local, an extender whose IsRemote is true fails both
						// halves of this test and is left out.
						if ((ext.IsRemote && multiheadGroupType == Database.Model.MultiheadGroupType.Remote) || (!ext.IsRemote && multiheadGroupType == Database.Model.MultiheadGroupType.Local))
						{
							multiheadGroup.Extenders.Add(ext);
						}
					}

					_logger.Debug(username + " added Multiheadgroup: " + multiheadGroup.Name);
					// The group is registered first, and DisconnectAllConnections then runs on the
					// registered group.
					MultiheadGroup.Add(multiheadGroup);
					multiheadGroup.DisconnectAllConnections();
				}
				else
				{
					using (SwitchingManagerContext database = new SwitchingManagerContext())
					{
						// Guid.Parse throws on a malformed id, which reaches the catch and answers
						// 500. A well-formed but unknown GUID skips every edit and still answers
						// 200.
						multiheadGroup = MultiheadGroup.GetMultiHeadGroupByID(Guid.Parse(jsonMultiheadGroup.id));
						if (multiheadGroup != null)
						{
							//For changing Extenderset
							extenderDataService.UpdateMultiHeadGroupName(multiheadGroup.ID, jsonMultiheadGroup.name);
							// The name is written through the data service first and then set on
							// the in-memory group.
							multiheadGroup.Name = jsonMultiheadGroup.name;
							multiheadGroup.Type = multiheadGroupType;
							// Sessions are dropped before membership changes.
							multiheadGroup.DisconnectAllConnections();

							// First pass: looks at every associated extender that points at this
							// group, and detaches those that are no longer requested or whose
							// remote or local side no longer fits the type.
							foreach (BaseKvmExtender extender in KvmProtocol.ExtenderManager.AssociatedExtenders)
							{
								//Extender is in a mgr group
								if (extender.MultiheadGroup == multiheadGroup)
								{
									//Remove Extender from MGR Group if not needed
									if (jsonMultiheadGroup.extenders.FirstOrDefault(x => x == extender.ExtenderID.ToString()) == null)
									{
										// Detaching takes three steps that belong together:
										// removal from the group's list, deletion of the stored
										// index rows, and clearing of the extender's link back to
										// the group.
										multiheadGroup.Extenders.Remove(extender);
										MultiheadGroup.DeleteExtenderIndicesFromDatabase(extender, multiheadGroup);
										extender.MultiheadGroup = null;
									}
									//Remove if type doesnt match
									if ((!extender.IsRemote && multiheadGroupType == Database.Model.MultiheadGroupType.Remote) ||
										(extender.IsRemote && multiheadGroupType == Database.Model.MultiheadGroupType.Local))
									{
										multiheadGroup.Extenders.Remove(extender);
										MultiheadGroup.DeleteExtenderIndicesFromDatabase(extender, multiheadGroup);
										extender.MultiheadGroup = null;
										continue;
									}
								}
							}

							//Add extender to mgr group
							foreach (string extenderID in jsonMultiheadGroup.extenders)
							{
								// Second pass: IDs are looked up as in the create path. An unknown
								// ID answers 400 after the first pass has already detached
								// extenders.
								BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
								if (extender == null)
								{
									return new BadRequestObjectResult("ExtenderId was null");
								}
								//Add if not already there
								if (!multiheadGroup.Extenders.Contains(extender))
								{
									if ((extender.IsRemote && multiheadGroupType == Database.Model.MultiheadGroupType.Remote) || (!extender.IsRemote && multiheadGroupType == Database.Model.MultiheadGroupType.Local))
									{
										multiheadGroup.Extenders.Add(extender);
										// The group is written to the database after each extender
										// is added, not once at the end.
										MultiheadGroup.AddOrUpdateDatabase(multiheadGroup);
									}
								}
							}
						}
						// Runs even when no group matched the id.
						database.SaveChanges();
					}
				}
				return new OkResult();
			}
			catch (Exception ex)
			{
				_logger.Error("Error AddMultiheadGroup");
				_logger.Error(ex);
				// Any exception, including one from a malformed GUID, ends here as 500.
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Applies each top-level property of the JSON object to the extender's public property of
		/// the same name. The property is found by reflection with case-sensitive matching, and
		/// names the extender type lacks are ignored. Settings are applied one at a time, so a
		/// value that fails to parse stops the loop with 500 after earlier values were already set.
		/// </summary>
		public IActionResult ChangeExtenderSettings(string extenderID, JsonElement settings, string username)
		{
			try
			{
				// Refused with 409 while APIAdvancedMode is on, before any lookup.
				if (GlobalSettings.Current.APIAdvancedMode)
				{
					return new ConflictObjectResult("ApiAdvancedmode is enabled");
				}
				BaseKvmExtender item = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
				if (item == null)
				{
					_logger.Error("ExtenderId was null");
					return new NotFoundResult();
				}

				foreach (JsonProperty setting in settings.EnumerateObject())
				{
					string name = setting.Name;
					// JsonElement.ToString gives a string's content and a number's literal text,
					// so both "12" and 12 reach the parsers below as 12.
					string value = setting.Value.ToString();
					if (item.GetType().GetProperty(name) != null)
					{
						PropertyInfo thisItemProperty = item.GetType().GetProperty(name);

						// DDC and DDC1 take a DDCSetting name; text that does not parse is skipped
						// and the property keeps its value.
						if (thisItemProperty.Name == "DDC" || thisItemProperty.Name == "DDC1")
						{
							bool parsed = Enum.TryParse(value, out DDCSetting setting1);
							if (parsed)
							{
								thisItemProperty.SetValue(item, setting1, null);
							}
						}
						else
						{
							switch (Type.GetTypeCode(thisItemProperty.PropertyType))
							{
								case TypeCode.Int32:
									break;

								case TypeCode.Int64:
									break;

								case TypeCode.UInt16:
								case TypeCode.UInt32:
								case TypeCode.UInt64:
									// Unsigned properties are parsed as uint and then converted to
									// the property's own type. Example: "300" for a UInt16
									// property becomes 300 as a ushort, while "70000" parses as a
									// uint but overflows in Convert.ChangeType and ends in the
									// catch.
									thisItemProperty.SetValue(item, Convert.ChangeType(uint.Parse(value), thisItemProperty.PropertyType));
									break;

								case TypeCode.Boolean:
									// bool.Parse accepts true or false in any letter case and
									// throws on any other text.
									thisItemProperty.SetValue(item, bool.Parse(value));
									break;

								case TypeCode.String:
									thisItemProperty.SetValue(item, value);
									break;

								default:
									break;
							}
						}
					}
				}

				_logger.Debug("User: " + username + ", changed Extender Settings of " + item.Id);
				return new OkResult();
			}
			catch (Exception ex)
			{
				_logger.Error("Error ChangeExtenderSettings()");
				_logger.Error(ex);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Returns the ID of every associated extender as text, in list order.
		/// </summary>
		public IActionResult GetAllExtenders()
		{
			if (GlobalSettings.Current.APIAdvancedMode)
			{
				return new ConflictObjectResult("ApiAdvancedmode is enabled");
			}
			try
			{
				List<string> extenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Select(extender => extender.ExtenderID.Value.ToString()).ToList();
				return new OkObjectResult(extenders);
			}
			catch (Exception ex)
			{
				_logger.Error("Error GetAllExtenders()");
				_logger.Error(ex);
				return new StatusCodeResult(500);
			}
		}

		public IActionResult GetIpForExtenders()
		{
			try
			{
				// ToList takes a snapshot, so the loop runs over a copy of the list and not over
				// the shared collection.
				List<BaseKvmExtender> kvmExtenders = KvmProtocol.ExtenderManager.AssociatedExtenders.ToList();
				List<IpExtender> extendersIP = new List<IpExtender>();
				foreach (BaseKvmExtender kvmExtender in kvmExtenders)
				{
					// The address KvmProtocol reports for each ID is sent as text next to that ID.
					string ip = KvmProtocol.GetAddressfromID(kvmExtender.ExtenderID).ToString();
					string id = kvmExtender.ExtenderID.Value.ToString();
					extendersIP.Add(new IpExtender(id, ip));
				}
				return new OkObjectResult(extendersIP);
			}
			catch (Exception ex)
			{
				_logger.Error("Error GetIpForExtenders()");
				_logger.Error(ex);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Reports every public property of the extender by reflection. Properties with a public
		/// setter go into Settings, and all others, whether read-only or with a non-public setter,
		/// go into Info. Properties typed IKvmExtender are reported by the linked extender's Name,
		/// or as null when none is linked. The result is serialized by Newtonsoft into indented
		/// JSON, so the 200 body is that string.
		/// </summary>
		public IActionResult GetExtenderInfo(string extenderID)
		{
			ExtenderJson ej = new ExtenderJson();

			try
			{
				if (GlobalSettings.Current.APIAdvancedMode)
				{
					return new ConflictObjectResult("ApiAdvancedmode is enabled");
				}

				// The ID is trimmed here, unlike in the other lookups, so an ID with spaces around
				// it still matches.
				extenderID = extenderID.Trim();
				BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
				if (extender == null)
				{
					_logger.Error("ExtenderId was null");
					return new NotFoundResult();
				}
				ej.DeviceId = extender.ExtenderID.Value.ToString();
				PropertyInfo[] propertyInfos = extender.GetType().GetProperties();
				foreach (PropertyInfo property in propertyInfos)
				{
					// GetSetMethod(true) also returns non-public setters, so IsPublic decides
					// between Settings and Info.
					if (property.CanWrite && property.GetSetMethod(true).IsPublic)
					{
						if (typeof(List<ulong>).IsAssignableFrom(property.PropertyType))
						{
							try
							{
								ej.Settings.Add(property.Name, property.GetValue(extender));
							}
							catch
							{
							}
						}
						if (property.PropertyType == typeof(IKvmExtender))
						{
							IKvmExtender tmp = (IKvmExtender)property.GetValue(extender);
							if (tmp != null)
							{
								try
								{
									ej.Settings.Add(property.Name, tmp.Name);
								}
								catch
								{
								}
							}
							else
							{
								try
								{
									ej.Settings.Add(property.Name, null);
								}
								catch
								{
								}
							}
						}
						else
						{
							ej.Settings.Add(property.Name, property.GetValue(extender));
						}
					}
					else if (!property.CanWrite || (property.GetSetMethod(true) == null) || !property.GetSetMethod(true).IsPublic)
					{
						if (typeof(List<ulong>).IsAssignableFrom(property.PropertyType))
						{
							try
							{
								ej.Info.Add(property.Name, property.GetValue(extender));
							}
							catch
							{
							}
						}
						if (property.PropertyType == typeof(IKvmExtender))
						{
							IKvmExtender tmp = (IKvmExtender)property.GetValue(extender);
							if (tmp != null)
							{
								try
								{
									ej.Info.Add(property.Name, tmp.Name);
								}
								catch
								{
								}
							}
							else
							{
								try
								{
									ej.Info.Add(property.Name, null);
								}
								catch
								{
								}
							}
						}
						else
						{
							try
							{
								ej.Info.Add(property.Name, property.GetValue(extender));
							}
							catch
							{
							}
						}
					}
				}
				// ReferenceLoopHandling.Ignore skips references back to an object that is already
				// being written, and StringEnumConverter writes enum values by name.
				string json = JsonConvert.SerializeObject(ej, Formatting.Indented, new JsonSerializerSettings()
				{
					ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
					Converters =
					{
						new StringEnumConverter(),
						new IPAddressConverter(),
						new IPEndPointConverter()
					}
				});
				return new OkObjectResult(json);
			}
			catch (Exception ex)
			{
				_logger.Error("Error getExtenderInfo");
				_logger.Error(ex.Message);

				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Returns only the named properties. Names that match no public property are skipped, and
		/// a getter that throws is logged and reported as an empty string. DatabaseName from the
		/// data service is added after the requested properties.
		/// </summary>
		public IActionResult GetExtenderProperties(string extenderID, List<string> propertyNames)
		{
			try
			{
				BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));

				if (extender == null)
				{
					_logger.Error("ExtenderId was null");
					return new NotFoundResult();
				}

				ExtenderJson returnObject = new ExtenderJson()
				{
					DeviceId = extender.ExtenderID.Value.ToString()
				};

				foreach (string propertyName in propertyNames)
				{
					PropertyInfo property = extender.GetType().GetProperty(propertyName);
					if (property != null)
					{
						object value;
						try
						{
							value = property.GetValue(extender);
						}
						catch (Exception ex)
						{
							_logger.Error(ex.Message);
							value = "";
						}

						returnObject.Settings.Add(property.Name, value);
					}
				}

				returnObject.Settings.Add("DatabaseName", this.extenderDataService.GetNameById(extender.ExtenderID.Value));

				string json = JsonConvert.SerializeObject(returnObject, Formatting.Indented, new JsonSerializerSettings()
				{
					ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
					Converters =
					{
						new StringEnumConverter(),
						new IPAddressConverter(),
						new IPEndPointConverter()
					}
				});

				return new OkObjectResult(json);
			}
			catch (Exception ex)
			{
				_logger.Error("Error hapend in GetExtenderProperties");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Converts every stored group to JsonMultiheadGroup, the same shape AddMultiheadGroup
		/// takes, with the type as its enum name and each member as its ExtenderID text.
		/// </summary>
		public IActionResult GetMultiheadGroups()
		{
			try
			{
				List<MultiheadGroup> groups = MultiheadGroup.GetAllMultiHeadGroups();
				List<JsonMultiheadGroup> mhgReturn = new List<JsonMultiheadGroup>();
				foreach (MultiheadGroup group in groups)
				{
					JsonMultiheadGroup jsonGroup = new JsonMultiheadGroup();
					jsonGroup.id = group.ID.ToString();
					jsonGroup.name = group.Name.ToString();
					jsonGroup.type = group.Type.ToString();
					jsonGroup.extenders = new List<string>();

					foreach (IKvmExtender ext in group.Extenders)
					{
						jsonGroup.extenders.Add(ext.ExtenderID.ToString());
					}

					mhgReturn.Add(jsonGroup);
				}

				return new OkObjectResult(mhgReturn);
			}
			catch (Exception ex)
			{
				_logger.Error("Error while getting GetMultiheadGroups");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Sessions are dropped first. Every associated extender that points at the group then
		/// loses that link, and only after that is the group deleted. A malformed GUID answers 500
		/// and an unknown one answers 404.
		/// </summary>
		public IActionResult RemoveMultiheadGroup(string multiheadGroupID, string username)
		{
			try
			{
				MultiheadGroup multiheadToDelete = MultiheadGroup.GetMultiHeadGroupByID(Guid.Parse(multiheadGroupID));
				if (multiheadToDelete == null)
				{
					return new NotFoundResult();
				}

				//Disconnect all Sessions
				multiheadToDelete.DisconnectAllConnections();

				// ToList snapshots the matching extenders before the loop clears their
				// MultiheadGroup.
				List<BaseKvmExtender> multiHeadExtenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(x => x.MultiheadGroup == multiheadToDelete).ToList();
				foreach (BaseKvmExtender extender in multiHeadExtenders)
				{
					if (extender.MultiheadGroup == multiheadToDelete)
					{
						extender.MultiheadGroup = null;
					}
				}

				MultiheadGroup.Delete(multiheadToDelete);

				// The name is read from the deleted object, which is still held in memory.
				_logger.Debug("User: " + username + ", removed Multiheadgroup: " + multiheadToDelete.Name);
				return new OkResult();
			}
			catch (Exception ex)
			{
				_logger.Error("Error while RemoveMultiheadGroup");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Users with the role UniversalAdmin get every associated extender. Other users get the
		/// extenders of all their groups, kept only if those extenders are currently associated. An
		/// unknown user gets an empty list, not 404.
		/// </summary>
		public IActionResult GetExtendersForUser(long userID)
		{
			try
			{
				List<string> activeExtenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Select(ext => ext.ExtenderID.Value.ToString()).ToList();
				using (var db = new SwitchingManagerContext())
				{
					// The long ID is cast to ulong for the lookup; in the default unchecked
					// context -1 wraps to 18446744073709551615 and finds no user.
					var user = db.Users.Include(x => x.Groups).FirstOrDefault(x => x.Id == (ulong)userID);
					if (user == null)
					{
						return new OkObjectResult(new List<string>());
					}

					if (user.Role == "UniversalAdmin")
					{
						return new OkObjectResult(activeExtenders);
					}

					List<string> allowedExtenders = new List<string>();
					foreach (var userGroup in user.Groups)
					{
						var groupId = userGroup.Id;
						// Each group is loaded again with its Extenders, because the Include on
						// Users brought in only the groups.
						var group = db.Groups.Include(x => x.Extenders).FirstOrDefault(x => x.Id == groupId);
						if (group != null)
						{
							allowedExtenders.AddRange(group.Extenders.Select(ext => ext.Id.ToString()).ToList());
						}
					}

					// Intersect keeps only IDs that are also in activeExtenders and drops repeats,
					// so an extender shared by two groups appears once.
					allowedExtenders = allowedExtenders.Intersect(activeExtenders).ToList();

					return new OkObjectResult(allowedExtenders);
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error while getting GetExtendersForUser");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Answers 200 whatever happens in BlinkExtender, which logs its own errors.
		/// </summary>
		public IActionResult StartBlinkExtenders(List<ulong> extenderIDs)
		{
			BlinkExtender(extenderIDs, true);
			return new OkResult();
		}

		public IActionResult StopBlinkExtenders(List<ulong> extenderIDs)
		{
			BlinkExtender(extenderIDs, false);
			return new OkResult();
		}

		/// <summary>
		/// Unknown IDs are logged and skipped, and a failed Reboot is logged as well; both still
		/// leave the answer at 200 with the request's own ID list. Only an exception stops the loop
		/// and answers 500.
		/// </summary>
		public IActionResult RebootExtenders(List<ulong> extenderIDs, string username)
		{
			try
			{
				foreach (ulong extenderID in extenderIDs)
				{
					BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == extenderID);
					if (extender == null)
					{
						_logger.Error("ExtenderId was null");
						continue;
					}

					bool success = extender.Reboot();
					_logger.Debug("User: " + username + ", reboots " + extender.Id);
					if (!success)
					{
						_logger.Error("Error while rebooting device: " + extenderID.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error while getting");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
			return new OkObjectResult(extenderIDs);
		}

		/// <summary>
		/// Removes an extender from the associated list only when three things hold: no
		/// ExtenderIndex or VirtualMonitor row references its ID, it is found in the list, and it
		/// is not Active. Every other case, including an unknown or active extender, answers 409
		/// with the configuration message.
		/// </summary>
		public IActionResult DeleteById(ulong id, string username)
		{
			try
			{
				using (var db = new SwitchingManagerContext())
				{
					Database.Model.ExtenderIndex extender = db.ExtenderIndexes.FirstOrDefault(x => x.ExtenderId == id);
					Database.Model.VirtualMonitor monitor = db.VirtualMonitors.FirstOrDefault(x => x.ExtenderId == id);
					if (extender == null && monitor == null)
					{
						//Is not part of another config
						BaseKvmExtender toDelete = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => (ulong)x.ExtenderID == id);
						if (toDelete != null && !toDelete.Active)
						{
							KvmProtocol.ExtenderManager.AssociatedExtenders.Remove(toDelete);

							_logger.Debug("User: " + username + ", delets offline Extender " + toDelete.Id);
							return new OkResult();
						}
					}
				}
				return new ConflictObjectResult("Extender is in MGS or MH config, please remove before delete");
			}
			catch (Exception ex)
			{
				_logger.Error("Error in DeleteById");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// A null name and an empty name both come back as an empty string with 200.
		/// </summary>
		public IActionResult GetDataBaseName(ulong id)
		{
			try
			{
				string name = this.extenderDataService.GetNameById(id);
				if (!string.IsNullOrEmpty(name))
				{
					return new OkObjectResult(name);
				}

				return new OkObjectResult(string.Empty);
			}
			catch (Exception ex)
			{
				_logger.Error("Error in GetDataBaseName");
				_logger.Error(ex.Message);
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Builds a diagnostic view of the multicast groups from ExtenderManager. For each group it
		/// gives the ID, multicast address, main local extender and passive extenders, sorted by
		/// ID, together with the missing and repeated IDs.
		/// </summary>
		public IActionResult GetMCGroup()
		{
			try
			{
				var mcgs = KvmProtocol.ExtenderManager.GetMCGroup();
				var list = new List<MCGroup>();

				foreach (MulticastGroup mg in mcgs)
				{
					MCGroup mc = new MCGroup();
					mc.ID = mg.ID;
					mc.IP = mg.McAddress.ToString();
					IKvmExtender mainExtender = mg.GetMainLocalExtender();
					if (mainExtender != null)
					{
						// A group without a main local extender keeps ExtenderID at 0.
						mc.ExtenderID = mainExtender.ExtenderID.Value;
					}
					foreach (IKvmExtender passiveExt in mg.PassiveExtenders)
					{
						mc.PassiveExtenders.Add(passiveExt.ExtenderID.Value);
					}

					list.Add(mc);
				}

				var sortedList = list.OrderBy(o => o.ID).ToList();

				// ids is built from the unsorted list and sorted in place, so the gap scan below
				// sees ascending values.
				var ids = list.Select(x => x.ID).ToList();
				var gaps = new List<uint>();
				ids.Sort();
				// Walks from the smallest ID up to, but not including, the largest and records
				// each value missing from ids. Example: ids 3, 5, 5, 8 give the gaps 4, 6 and 7.
				// An empty list starts and ends at 0, so it yields no gaps.
				uint startId = ids.Count > 0 ? ids[0] : 0;
				while (startId < ids.LastOrDefault())
				{
					if (!ids.Contains(startId))
					{
						gaps.Add(startId);
					}
					startId++;
				}

				// IDs that occur more than once; for 3, 5, 5, 8 this is 5.
				var duplicates = ids
				  .GroupBy(x => x)
				  .Where(g => g.Count() > 1)
				  .Select(x => x.Key);
				var debugGroups = new DebugGroups();
				debugGroups.MCGroups = sortedList;
				// Both lists are joined with commas into single strings, which are empty when the
				// list is empty.
				debugGroups.GoupGaps = string.Join(',', gaps);
				debugGroups.Duplicates = string.Join(',', duplicates);
				var returnJson = JsonConvert.SerializeObject(debugGroups, Formatting.Indented);
				return new OkObjectResult(returnJson);
			}
			catch (Exception)
			{
				// Errors answer 500 here without being logged.
				return new StatusCodeResult(500);
			}
		}

		/// <summary>
		/// Lists every MouseGlideSwitchConfigurations entry from the database with the associated
		/// extenders its virtual monitors reference, including their USB and partner settings.
		/// There is no catch here, so exceptions reach the caller.
		/// </summary>
		public IActionResult GetMgsConfigs()
		{
			var configs = new List<MgsConfig>();
			using (var db = new SwitchingManagerContext())
			{
				var data = db.MouseGlideSwitchConfigurations.Include(x => x.VirtualMonitors).ToList();
				foreach (var conf in data)
				{
					var newObj = new MgsConfig()
					{
						Name = conf.Name,
						Guid = conf.Guid,
						Id = conf.Id,
					};

					var extIds = conf.VirtualMonitors.Select(x => x.ExtenderId).ToList();
					// Extenders that a monitor references but that are not in the associated list
					// are left out.
					var fromProtocol = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(e => extIds.Contains(e.ExtenderID.Value)).ToList();
					foreach (var ext in fromProtocol)
					{
						var item = new DebugExtender();
						item.ExtenderId = ext.ExtenderID.Value;
						item.IsRemote = ext.IsRemote;
						item.USBHIDMode = ext.USBHIDMode;
						if (ext.VideoPartner != null)
						{
							// The video partner is copied one level deep; its own VideoPartner
							// stays null.
							item.VideoPartner = new DebugExtender()
							{
								ExtenderId = ext.VideoPartner.ExtenderID.Value,
								IsRemote = ext.VideoPartner.IsRemote,
								USBHIDMode = ext.VideoPartner.USBHIDMode,
								UsbPartnerID = ext.VideoPartner.UsbPartnerID.Value,
								ConnectChanelUSB2 = (ext.VideoPartner as BaseKvmExtender).ConnectChanelUSB2,
								ConnectChanelUSBHID = (ext.VideoPartner as BaseKvmExtender).ConnectChanelUSBHID,
							};
						}
						item.UsbPartnerID = ext.UsbPartnerID.Value;
						item.ConnectChanelUSB2 = ext.ConnectChanelUSB2;
						item.ConnectChanelUSBHID = ext.ConnectChanelUSBHID;
						newObj.Extenders.Add(item);
					}

					configs.Add(newObj);
				}
			}
			var res = JsonConvert.SerializeObject(configs, Formatting.Indented);
			return new OkObjectResult(res);
		}

		/// <summary>
		/// Turns the notify LED on or off for each listed extender found in the list, except
		/// products of type KVM_EXTENDER_PLUS and KVM_EXTENDER_96W. Unknown IDs are skipped. An
		/// exception skips the remaining IDs and is only logged.
		/// </summary>
		private void BlinkExtender(List<ulong> extenderIDs, bool blinking)
		{
			try
			{
				foreach (ulong extenderID in extenderIDs)
				{
					BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == extenderID);
					if (extender != null && extender.ProductType != ProductType.KVM_EXTENDER_PLUS && extender.ProductType != ProductType.KVM_EXTENDER_96W)
					{
						extender.SendNotifyLedCommand(blinking);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error in Method ExtenderServie.BlinkExtender");
				_logger.Error(ex.Message);
			}
		}

		/// <summary>
		/// The shape GetMgsConfigs returns for one configuration.
		/// </summary>
		public class MgsConfig
		{
			public string Name { get; set; }
			public Guid Guid { get; set; }
			public ulong Id { get; set; }
			public List<DebugExtender> Extenders { get; set; } = new List<DebugExtender>();
		}

		/// <summary>
		/// A flat copy of an extender's USB and partner settings, used by GetMgsConfigs.
		/// </summary>
		public class DebugExtender
		{
			public ulong ExtenderId { get; set; }
			public bool IsRemote { get; set; }
			public bool ConnectChanelUSBHID { get; set; }
			public bool ConnectChanelUSB2 { get; set; }
			public ulong UsbPartnerID { get; set; }
			public DebugExtender VideoPartner { get; set; }
			public bool USBHIDMode { get; set; }
		}

		/// <summary>
		/// The result of GetMCGroup. Newtonsoft also writes the public field MCGroups, and IPCount
		/// is derived from it.
		/// </summary>
		public class DebugGroups
		{
			public int IPCount
			{
				get
				{
					return MCGroups.Count;
				}
			}

			public List<MCGroup> MCGroups = new List<MCGroup>();
			public string GoupGaps { get; set; }
			public string Duplicates { get; set; }
		}

		/// <summary>
		/// One multicast group as GetMCGroup reports it; PassiveExtenders is a field that starts
		/// empty so that GetMCGroup can add to it.
		/// </summary>
		public class MCGroup
		{
			public uint ID { get; set; }
			public string IP { get; set; }
			public ulong ExtenderID { get; set; }
			public List<ulong> PassiveExtenders = new List<ulong>();
		}
	}
}
