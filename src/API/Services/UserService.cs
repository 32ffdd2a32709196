/*
 * Handles login, user permissions, roles and session listing for the API. Authenticate optionally
 * checks a license-derived key, then tries Active Directory and falls back to the local user
 * table; both paths map the database user through the injected Mapper and return it with a signed
 * JWT. The permission methods edit the KVM.Protocol Authority users and UserRole list, and replace
 * a user's allowed and favourite extender lists from the IDs they are given. Methods that return
 * NotFoundResult or null right away do no other work.
 */
using API.Helpers;
using API.Interfaces;
using API.Models;
using API.Models.Users;
using AutoMapper;
using Database;
using Database.Model;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.PermissionSystem;
using log4net;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Claims;
using System.Text;

namespace API.Services
{
    public class UserService : IUserService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the JWT signing secret, read once from options in the constructor.
        /// </summary>
        private readonly AppSettings _appSettings;

        /// <summary>
        /// Must be assigned before any login attempt, because both authentication paths call Map on
        /// it.
        /// </summary>
        public IMapper Mapper { get; set; }

        public UserService(IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings.Value;
        }

        /// <summary>
        /// Returns null on any failed check, and the caller treats null as a failed login.
        /// </summary>
        public AuthenticateResponse Authenticate(AuthenticateRequest userToAuthenticate)
        {
            // When the API token licence is not enabled, the request must carry an ApiKey and a
            // BaseNumber of at least 100.
            if (Licensing.APITokenEnabled == false)
            {
                if (userToAuthenticate.ApiKey is null || userToAuthenticate.BaseNumber < 100)
                {
                    return null;
                }
                // The key is derived as (BaseNumber >> 6) * 2, so BaseNumber 640 gives 10 * 2 =
                // 20. The encoded text of "20" must equal ApiKey exactly.
                var licenseKeyDecode = (userToAuthenticate.BaseNumber >> 6) * 2;
                var licenseKeyDecodeEncrypted = (HashEnDeCoder.EncodeString(licenseKeyDecode.ToString()));
                if (licenseKeyDecodeEncrypted != userToAuthenticate.ApiKey)
                {
                    return null;
                }
            }
            // return null if user not found
            AuthenticateResponse user = AuthenticateAD(userToAuthenticate);
            // The database is tried only when Active Directory is not configured or rejects the
            // credentials.
            if (user == null)
            {
                user = AuthenticateFromDatabase(userToAuthenticate);
            }

            return user;
        }

        private AuthenticateResponse AuthenticateAD(AuthenticateRequest userToAuthenticate)
        {
            // With no domain configured, Active Directory login is skipped entirely.
            if (GlobalSettings.Current.ActiveDirectoryDomain == null || GlobalSettings.Current.ActiveDirectoryDomain == string.Empty)
            {
                return null;
            }
            bool adUserExist = false;

            // Only AD
            using (var principalContext = new PrincipalContext(ContextType.Domain, GlobalSettings.Current.ActiveDirectoryDomain))
            {
                // The context is disposed once the credentials are checked; only the yes or no
                // result is kept.
                adUserExist = principalContext.ValidateCredentials(userToAuthenticate.Username, userToAuthenticate.Password);
            }

            if (adUserExist == false)
            {
                return null;
            }

            // Update Catalog with that found user
            Database.Model.User user = null;

            // A user who passes Active Directory but has no row yet gets one created with a
            // username and role and no password. Such a user cannot later pass
            // AuthenticateFromDatabase, whose check needs a stored password.
            using (var context = new SwitchingManagerContext())
            {
                user = context.Users.FirstOrDefault(x => x.Username == userToAuthenticate.Username);
                if (user == default)
                {
                    // UniversalAdmin is given only when the table holds exactly one row before the
                    // insert. An empty table or two or more rows give "User".
                    int count = context.Users.Count();
                    // First login gets Admin
                    string role = (count == 1) ? "UniversalAdmin" : "User";

                    user = new Database.Model.User()
                    {
                        Username = userToAuthenticate.Username,
                        Role = role
                    };

                    context.Users.Add(user);
                    context.SaveChanges();
                }
                // Move on with the process
            }

            API.Models.Users.User mappedUser = Mapper.Map<API.Models.Users.User>(user);

            //Generate JWT token after Database check and return removing password
            var tokenAD = generateJwtToken(mappedUser);
            return new AuthenticateResponse(mappedUser, tokenAD);
        }

        private AuthenticateResponse AuthenticateFromDatabase(AuthenticateRequest userToAuthenticate)
        {
            Database.Model.User foundUser = null;
            using (var dbContext = new SwitchingManagerContext())
            {
                foundUser = dbContext.Users.FirstOrDefault(x => x.Username == userToAuthenticate.Username);
            }

            // A missing user or a null stored hash fails straight away. Only
            // PasswordVerificationResult.Failed is rejected, so a result that asks for a rehash
            // still logs in.
            if (foundUser?.Password is null || new PasswordHasher<Database.Model.User>().VerifyHashedPassword(foundUser, foundUser.Password, userToAuthenticate.Password) == PasswordVerificationResult.Failed)
            {
                return null;
            }

            API.Models.Users.User mappedUser = Mapper.Map<API.Models.Users.User>(foundUser);

            //Generate JWT token after Database check and return removing password
            var token = generateJwtToken(mappedUser);
            return new AuthenticateResponse(mappedUser, token);
        }

        /// <summary>
        /// Refused with 409 while APIAdvancedMode is on. Otherwise the user's allowed extenders are
        /// replaced by the given list.
        /// </summary>
        public IActionResult AddExtenders(JsonUser jsonUser)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }

            // uint.Parse throws on an id that is not a number, and nothing here catches it.
            KVM.Protocol.PermissionSystem.User user = Authority.GetUsers().FirstOrDefault(x => x.Id == uint.Parse(jsonUser.id));
            if (user == null)
            {
                return new NotFoundResult();
            }
            // Cleared before the new IDs are resolved, so the result is always a replacement,
            // never a merge.
            user.AllowedExtenders.Clear();

            List<BaseKvmExtender> kvmExtenders = new List<BaseKvmExtender>();

            //get extenders
            foreach (string extId in jsonUser.extenderIds)
            {
                // Unlike the update service, this lookup does not filter on Active, and an
                // unmatched ID adds the FirstOrDefault default to the list.
                kvmExtenders.Add(KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extId)));
            }

            foreach (BaseKvmExtender extender in kvmExtenders)
            {
                user.AddAllowedExtender(extender);
            }

            return new OkResult();
        }

        public IActionResult AddFavExtenders(JsonUser jsonUser)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }

            KVM.Protocol.PermissionSystem.User user = Authority.GetUsers().FirstOrDefault(x => x.Id == uint.Parse(jsonUser.id));
            if (user == null)
            {
                return new NotFoundResult();
            }
            user.FavoriteExtenders.Clear();

            List<BaseKvmExtender> kvmExtenders = new List<BaseKvmExtender>();

            //get extenders
            foreach (string extId in jsonUser.favExtenderIds)
            {
                kvmExtenders.Add(KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extId)));
            }

            // Favourite order follows the order of favExtenderIds starting at 1, so IDs ["7","3"]
            // give order 1 for 7 and order 2 for 3.
            int order = 1;
            foreach (BaseKvmExtender extender in kvmExtenders)
            {
                user.AddFavoriteExtender(extender, order);
                order++;
            }
            return new OkResult();
        }
        public IActionResult AddRole(JsonUserRole jsonUserRole)
        {
            // An empty id creates a role with a new Guid. Any other id must match an existing role
            // ID string, or the result is 404.
            if (jsonUserRole.id == "")
            {
                UserRole role = new UserRole(System.Guid.NewGuid(), jsonUserRole.name, int.Parse(jsonUserRole.securityLevel));
                UserRole.AddUserRole(role);
                return new OkResult();
            }

            List<UserRole> userRoles = UserRole.GetAllUserRoles();
            UserRole userRole = userRoles.Find(x => x.ID.ToString() == jsonUserRole.id);
            if (userRole == null)
            {
                return new NotFoundResult();
            }
            else
            {
                userRole.Name = jsonUserRole.name;
                userRole.SecurityLevel = int.Parse(jsonUserRole.securityLevel);
                // The edited role is handed back through AddUserRole after its name and level are
                // changed.
                UserRole.AddUserRole(userRole);
                return new OkResult();
            }
        }

        /// <summary>
        /// Sets isAdmin on the static Startup.debugUser object, which stays set until something
        /// resets it.
        /// </summary>
        public IActionResult Debug()
        {
            // Force Debug UniversalAdmin
            Startup.debugUser.isAdmin = true;

            return new OkResult();
        }

        public KVM.Protocol.PermissionSystem.User GetById(int id)
        {
            return KVM.Protocol.PermissionSystem.User.GetById(id);
        }

        public IActionResult GetAll()
        {
            return new NotFoundResult();
        }

        public IActionResult GetRoles()
        {
            // Each role is flattened into string fields; the Guid and the security level are
            // turned into text.
            List<UserRole> userRoles = UserRole.GetAllUserRoles();
            List<JsonUserRole> jsonUserRole = new List<JsonUserRole>();
            foreach (var userRole in userRoles)
            {
                JsonUserRole roleTmp = new JsonUserRole();
                roleTmp.id = userRole.ID.ToString();
                roleTmp.name = userRole.Name.ToString();
                roleTmp.securityLevel = userRole.SecurityLevel.ToString();
                jsonUserRole.Add(roleTmp);
            }
            return new OkObjectResult(jsonUserRole);
        }

        public IActionResult GetSessions()
        {
            List<JsonSession> jsonSessions = new List<JsonSession>();
            List<Session> sessions = Session.SessionsGetter;
            foreach (Session session in sessions)
            {
                JsonSession sessionTmp = new JsonSession();
                sessionTmp.CurrentPartnerExtenderName = session.CurrentPartnerExtenderName;
                sessionTmp.ReasonforClosing = session.ReasonforClosing;
                sessionTmp.RemoteExtenderName = session.RemoteExtenderName;
                sessionTmp.SessionClosed = session.SessionClosed;
                sessionTmp.SessionUserName = session.SessionUserName;
                sessionTmp.StartDate = session.StartDateString;
                sessionTmp.StopDate = session.StopDateString;
                // Each session entry becomes a dictionary with the keys Extendername, Timestamp
                // and Type.
                sessionTmp.EntryHistory = new List<Dictionary<string, string>>();
                foreach (ExtenderSessionEntry entry in session.EntryHistory)
                {
                    Dictionary<string, string> history = new Dictionary<string, string>
                    {
                        { "Extendername", entry.Extender },
                        { "Timestamp", entry.TimeStampString },
                        { "Type", entry.TypeString }
                    };
                    sessionTmp.EntryHistory.Add(history);
                }
                jsonSessions.Add(sessionTmp);
            }
            return new OkObjectResult(jsonSessions);
        }

        public IActionResult RemoveRole(string id)
        {
            return new NotFoundResult();
        }

        public IActionResult RemoveUser(string id)
        {
            // The id is parsed before the checks, so a non-numeric id throws. Id "1" is refused
            // with 404 even when that user exists.
            KVM.Protocol.PermissionSystem.User user = Authority.GetUsers().FirstOrDefault(x => x.Id == uint.Parse(id));
            if (user == null || id == "1")
            {
                return new NotFoundResult();
            }
            Authority.RemoveAuthority(user);
            return new OkResult();
        }

        public IActionResult UpdateUser(JsonUser jsonUser)
        {
            return new NotFoundResult();
        }

        private List<JsonUser> GetUserList()
        {
            return null;
        }

        /// <summary>
        /// Signs an HMAC-SHA256 token that carries the user id as NameIdentifier and the role as
        /// Role, and expires seven days after the current UTC time.
        /// </summary>
        private string generateJwtToken(API.Models.Users.User user)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // The secret is turned into bytes as ASCII, so characters outside ASCII become '?' in
            // the signing key.
            var key = Encoding.ASCII.GetBytes(_appSettings.Secret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new Claim[]
                {
                    new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                    new Claim(ClaimTypes.Role, user.Role)
                }),
                Expires = System.DateTime.UtcNow.AddDays(7),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }




    }
}
