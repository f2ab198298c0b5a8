// Stand-in for the host program's module contract (SilverSHELL.AMS.Models); the host is not to be had here.
using Microsoft.Extensions.Configuration;

namespace SilverSHELL.AMS.Models;

/// <summary>What the host hands a module when it initialises it.</summary>
public sealed class ModuleContext
{
    public required IConfiguration Configuration { get; init; }
    public required IServiceProvider ServiceProvider { get; init; }
}

public sealed class ModuleEndPoint;

public sealed class ModuleWidget;
