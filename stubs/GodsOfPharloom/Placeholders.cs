// Stand-in for the host (the other mod): the plug-in imports these namespaces but names nothing in them.
namespace GodsOfPharloom.Api
{
    public static class ModApi { }
}

namespace GodsOfPharloom.Controllers
{
    public static class BossController { }
}
