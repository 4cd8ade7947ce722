/*
 * Plugin id, name and version constants; LobbyCompatibility registration parses the version
 * string.
 */
namespace BestiaryRedux;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "com.github.dordavex.bestiaryredux";
    public const string PLUGIN_NAME = "BestiaryRedux";
    public const string PLUGIN_VERSION = "1.0.0";
}
