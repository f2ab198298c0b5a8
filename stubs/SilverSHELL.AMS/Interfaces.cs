// Stand-in for the host program's module contract (SilverSHELL.AMS.Interfaces); the host is not to be had here.
using Microsoft.AspNetCore.Routing;
using SilverSHELL.AMS.Models;

namespace SilverSHELL.AMS.Interfaces;

public interface IAppModule
{
    Task InitializeAsync(ModuleContext context);
}

public interface IServerModule : IAppModule
{
    void MapEndpoints(IEndpointRouteBuilder endpoints);
}

public interface IModuleSearchProvider;

public interface IModuleTest;
