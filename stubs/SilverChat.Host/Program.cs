// Stand-in for the host program: it does the host's part for the chat module (sign-in, registration,
// controllers, module start, hub mapping) and nothing more.
using Microsoft.AspNetCore.Authentication;
using SilverChat.Core.Interfaces;
using SilverChat.Host;
using SilverChat.Server;
using SilverChat.Server.Extensions;
using SilverSHELL.AMS.Interfaces;
using SilverSHELL.AMS.Models;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IExternalReachabilityProvider, InMemoryReachabilityProvider>();
builder.Services.AddSilverChatServer(builder.Configuration);
builder.Services.AddControllers().AddApplicationPart(typeof(ChatServerModule).Assembly);

var app = builder.Build();

foreach (var module in app.Services.GetServices<IAppModule>())
{
    await module.InitializeAsync(new ModuleContext { Configuration = app.Configuration, ServiceProvider = app.Services });
    if (module is IServerModule serverModule)
        serverModule.MapEndpoints(app);
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
