// Stand-in for Jotunn's Configs namespace (entity settings). The mod only imports the namespace
// and sets no configs, so it holds just the creature config type, with nothing in it.
namespace Jotunn.Configs
{
    public class CreatureConfig
    {
    }
}
