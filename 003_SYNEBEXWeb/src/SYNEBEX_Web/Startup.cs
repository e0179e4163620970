/*
 * Configures the web host. It stores the configuration statically for Globals, then registers
 * CORS, Newtonsoft JSON, controllers and JWT bearer authentication keyed by the decrypted ini
 * JWTKey. The pipeline runs routing, authentication and authorization before the API endpoints,
 * and serves the ui folder as static files.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

namespace SYNEBEX_Web
{
    public class Startup
    {

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Static so that Globals can read configuration outside dependency injection; it is null
        /// until the host constructs Startup.
        /// </summary>
        internal static IConfiguration Configuration { get; private set; }

        public void ConfigureServices(IServiceCollection services)
        {
            var SyneBexFolder = Configuration.GetSection("Paths:JALNOLIOFolder").Value;
            // Makes the JALNOLIOPath fallback the parent of the application folder, not of the
            // directory the process started in.
            if (string.IsNullOrEmpty(SyneBexFolder)) Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            // Create New and add CORs
            services.AddCors(c => { c.AddPolicy("AllowOrigin", options => options.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()); });

            services.AddControllersWithViews().AddNewtonsoftJson(options =>
            {
                options.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
                // Keeps property names as declared, for example UserAuthUsername, instead of the
                // camelCase names AddNewtonsoftJson uses by default.
                options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();
            });

            // Add API controller
            services.AddControllers();

            services.AddDirectoryBrowser();

            // Add JWT Handling + Key
            var Key = SYNEBEX_Web.Globals.JWTKey();
            byte[] key = Encoding.UTF8.GetBytes(Key);

            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(options =>
            {
                options.RequireHttpsMetadata = true;
                options.SaveToken = true;
                // A token passes only if its issuer and audience are both jalnolio.local, it has
                // not expired, and its signature verifies with this key.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = "jalnolio.local",
                    ValidAudience = "jalnolio.local",
                    IssuerSigningKey = new SymmetricSecurityKey(key)
                };
            });
            services.AddAuthorization();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseCors("AllowOrigin");

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Add Routing
            app.UseRouting();

            // int.Parse throws at startup if Security:ForceHTTPS is missing or not a number; any
            // value other than 1 leaves HTTP requests unredirected.
            if (int.Parse(Configuration.GetSection("Security:ForceHTTPS").Value) == 1)
            {
                app.UseHttpsRedirection();
            }

            // Add Authentication + Authoriselation
            app.UseAuthentication();
            // Must sit between UseRouting and UseEndpoints so the [Authorize] roles on the matched
            // controller are enforced.
            app.UseAuthorization();

            // Endpoints for Api Controller
            app.UseEndpoints(endpoints => {endpoints.MapControllers(); });

            // Serve Files
            app.UseDefaultFiles(new DefaultFilesOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                    Path.Combine(env.ContentRootPath, "ui")),
                RequestPath = ""
            });
            // UseDefaultFiles rewrites a folder request such as "/" to a default page, and this
            // middleware then serves it from ui. Requests reach it only when no controller route
            // matched.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                    Path.Combine(env.ContentRootPath, "ui")),
                RequestPath = ""
            });
        }
    }
}
