// Stand-in for Jotunn's Jotunn.Configs namespace: the plug-in imports it but uses none of its types, so it holds
// one empty type that makes the namespace exist.
namespace Jotunn.Configs
{
    public class ButtonConfig
    {
    }
}
