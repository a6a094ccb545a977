/*
 * Starts the API: it opens the shared database connection from DBMS_CONNECTION, settles the listen
 * URLs, then builds an ASP.NET Core host. The host serves controllers, static files and an
 * index.html fallback. The connection is opened before the host runs because every controller
 * works through the static DBAccess.
 */
using DBMS;
using Microsoft.AspNetCore.Mvc;
using ServerSDK;
using Utils;

namespace ERPAPI;

public class Program
{
    /// <summary>
    /// A single instance for the whole process, shared by all requests through Program.DBAccess.
    /// </summary>
    public static DBAccess DBAccess = new DBAccess();

    public static void Main(string[] args)
    {
        // The match ignores case, so "production" also counts as Production.
        var isProduction = string.Equals(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
            "Production",
            StringComparison.OrdinalIgnoreCase);

        var dbConnection = RequiredEnvironmentConfiguration.RequirePostgresConnection(
            "DBMS_CONNECTION",
            isProduction);

        Console.WriteLine("[ERPAPI] Applying catalogue EF migrations...");
        DBAccess.OpenConnection(dbConnection);
        Console.WriteLine("[ERPAPI] PostgreSQL catalogue ready");

        // An unset ASPNETCORE_URLS defaults to port 5000 on all interfaces and is written back
        // before the builder is created, so the host binds to the logged value.
        var listenUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "http://*:5000";
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", listenUrls);
        Console.WriteLine($"[ERPAPI] Kestrel starting on {listenUrls}");
        Console.WriteLine($"[ERPAPI] Content root {AppContext.BaseDirectory}");

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(options =>
        {
            // Only the client address and scheme are taken from proxy headers. UseForwardedHeaders
            // runs first so that later middleware sees them.
            options.ForwardedHeaders =
                Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor
                | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
        });

        builder.Services.AddControllers();
        builder.Services.Configure<ApiBehaviorOptions>(options =>
        {
            // This turns off ApiController's automatic 400 for invalid model state.
            options.SuppressModelStateInvalidFilter = true;
            options.InvalidModelStateResponseFactory = context =>
            {
                // Only fields with at least one error are listed, giving {message:"Validation
                // failed", errors:[{field, messages}]}.
                var errors = context.ModelState
                    .Where(x => x.Value?.Errors is { Count: > 0 })
                    .Select(x => new
                    {
                        field = x.Key,
                        messages = x.Value!.Errors.Select(e => e.ErrorMessage).ToArray()
                    });

                return new BadRequestObjectResult(new
                {
                    message = "Validation failed",
                    errors
                });
            };
        });
        // This registration lets the ServiceFilter attributes resolve ValidateModelFilter.
        builder.Services.AddScoped<ValidateModelFilter>();
        var app = builder.Build();

        app.UseForwardedHeaders();
        // UseDefaultFiles must precede UseStaticFiles so a folder request is rewritten to its
        // default page before files are served.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.MapControllers();
        // Paths that match no controller or file get index.html.
        app.MapFallbackToFile("index.html");

        app.Run();
    }
}
