// Placeholders, not the libraries' code: HuntDollarSR imports these namespaces and calls nothing in them,
// and no package serves them. Each namespace gets one empty type named after a type its library has.
namespace BepInEx
{
    public class BaseUnityPlugin
    {
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
    }
}

namespace OtherLoader
{
    public class ItemSpawnerEntry
    {
    }
}

namespace ProBuilder2.Common
{
    public class pb_Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
    }
}
