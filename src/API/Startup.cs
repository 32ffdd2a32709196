/*
 * Configures the web API and brings up the KVM backend before any request is served.
 * ConfigureServices registers controllers with a global action filter, JWT bearer authentication
 * keyed by the configured secret, AutoMapper, and the services: two singletons, with the rest
 * scoped per request. Configure starts the backend first, then builds the middleware pipeline and
 * maps the controllers plus a /ws websocket endpoint.
 */
using API.Helpers;
using API.Helpers.AutoMappers;
using API.Interfaces;
using API.Interfaces.RoleBased;
using API.Models;
using API.Services;
using Database;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.PermissionSystem;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace API
{
    public class Startup
    {
        public static JsonUser debugUser = new JsonUser();

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            // The config path is built from the app's base directory rather than the working
            // directory, so starting the app from another folder still finds log4net.config.
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(Startup).Assembly), new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Every controller action passes through ControllerActionFilter. IncludeFields makes
            // System.Text.Json read and write public fields as well as properties.
            services.AddControllers(options => options.Filters.Add(new ControllerActionFilter()))
                .AddJsonOptions(options => options.JsonSerializerOptions.IncludeFields = true);

            var appSettingsSection = Configuration.GetSection("AppSettings");
            services.Configure<AppSettings>(appSettingsSection);
            // The signing key is the ASCII bytes of AppSettings.Secret, so any non-ASCII character
            // becomes '?'. If the AppSettings section is missing, Get returns null and startup
            // throws here.
            var key = Encoding.ASCII.GetBytes(appSettingsSection.Get<AppSettings>().Secret);
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // Tokens are checked for a signature made with the shared symmetric key and, by
                // the library's default, for lifetime. Issuer and audience are not checked.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };
            });

            services.AddAutoMapper(configuration => configuration.AddProfile<AutoMapperProfiles>());
            // Singletons live for the whole process, so StartBackend can resolve them from the
            // root provider and their event wiring outlasts any request.
            services.AddSingleton<IWebSocketService, WebSocketService>();
            services.AddSingleton<IExtenderDataService, ExtenderDataService>();
            // Scoped services are created fresh for each request, so when a controller sets
            // Mapper, Controller or WebHostEnvironment on one, other requests are not affected.
            services.AddScoped<IApiService, ApiService>();
            services.AddScoped<IExtenderService, ExtenderService>();
            services.AddScoped<IGetRequestService, GetRequestService>();
            services.AddScoped<IGlobalSettingsService, GlobalSettingsService>();
            services.AddScoped<IImportExportService, ImportExportService>();
            services.AddScoped<IInformRequestService, InformRequestService>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<IResponseService, ResponseService>();
            services.AddScoped<IRoleBasedService, RoleBasedService>();
            services.AddScoped<IScenarioService, ScenarioService>();
            services.AddScoped<ISetRequestService, SetRequestService>();
            services.AddScoped<ISwitchingService, SwitchingService>();
            services.AddScoped<IUpdateService, UpdateService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped(typeof(IServiceScopeFactory<>), typeof(ServiceScopeFactory<>));
        }

        public void Configure(IApplicationBuilder app, IHostApplicationLifetime lifetime)
        {
            // The backend starts before the pipeline is built, so extenders and users are loaded
            // before the first request. An exception here stops the host from starting.
            StartBackend(app.ApplicationServices);
            lifetime.ApplicationStopping.Register(KvmProtocol.Stop);

            // Order matters. Routing selects the endpoint, authentication sets User, authorization
            // enforces [Authorize], and JwtMiddleware runs after both and before the endpoint.
            app.UseRouting();
            app.UseWebSockets();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseMiddleware<JwtMiddleware>();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // This endpoint is mapped directly rather than through MVC, so the controllers'
                // attributes and action filter do not apply to it.
                endpoints.Map("/ws", async context =>
                {
                    if (!context.WebSockets.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        return;
                    }
                    var socket = await context.WebSockets.AcceptWebSocketAsync();
                    // The handler awaits AddClient, so the HTTP request stays open for as long as
                    // that task runs.
                    await context.RequestServices.GetRequiredService<IWebSocketService>().AddClient(socket);
                });
            });
        }

        /// <summary>
        /// Loads the settings and the database from the settings folder, registers the services on the extender manager,
        /// adds the saved extenders and configurations, makes the runtime users and groups, then starts the manager.
        /// </summary>
        private void StartBackend(IServiceProvider services)
        {
            // The folder comes from the SettingsFolder configuration key; if the key is absent,
            // null is passed.
            KvmProtocol.Init(Configuration["SettingsFolder"]);
            var manager = KvmProtocol.ExtenderManager;
            var extenderDataService = services.GetRequiredService<IExtenderDataService>();
            // IExtenderService is scoped, so it is resolved from a temporary scope rather than the
            // root provider. The scope ends as soon as the registration call returns.
            using (var scope = services.CreateScope())
            {
                extenderDataService.RegisterAssociatedCollectionChangedEvent(scope.ServiceProvider.GetRequiredService<IExtenderService>());
            }
            // Wait blocks until the websocket events are registered, so registration finishes
            // before any extender is added below.
            services.GetRequiredService<IWebSocketService>().RegisterEvents().Wait();
            // Extenders must be associated before groups are built, because the group loop looks
            // each one up in the manager and skips any it cannot find.
            foreach (var extender in extenderDataService.Init())
            {
                manager.AssociatedExtenders.Add(extender);
            }
            MultiheadGroup.LoadAllFromDatabase();
            MGSConfiguration.LoadAllFromDatabase();

            using (var db = new SwitchingManagerContext())
            {
                foreach (var group in db.Groups.Include(g => g.Extenders).ToList())
                {
                    // Runtime group ids are the negated database ids, so stored group 3 becomes
                    // runtime group -3. The group is not kept in a variable; the user loop below
                    // looks for it through Authority.GetGroups().
                    var runtimeGroup = new Group(-(int)group.Id, group.Name, group.ViewOnly);
                    // Each stored id is cast to ExtenderId and looked up. An id with no associated
                    // extender gives null and is dropped.
                    foreach (var extender in group.Extenders.Select(e => manager.GetAssociatedExtender((ExtenderId)e.Id)).Where(e => e != null))
                    {
                        runtimeGroup.AddAllowedExtender(extender);
                    }
                }
                foreach (var user in db.Users.Include(u => u.Groups).ToList())
                {
                    // Only the exact, case-sensitive role string UniversalAdmin makes a runtime
                    // admin. The stored password string is passed as it is.
                    var runtimeUser = new User((int)user.Id, user.Username, user.Password) { RoleString = user.Role, IsAdmin = user.Role == "UniversalAdmin" };
                    // Groups are matched by negating the stored group id, the same mapping the
                    // group loop uses: stored group 3 matches runtime group -3.
                    runtimeUser.Groups.AddRange(Authority.GetGroups().Where(g => user.Groups.Any(ug => -(int)ug.Id == g.Id)));
                }
            }
            // The manager starts only after extenders, configurations, groups and users are all in
            // place.
            manager.Start();
        }
    }
}
