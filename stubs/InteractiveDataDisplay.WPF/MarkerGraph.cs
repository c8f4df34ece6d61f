// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// The app only names this type in a 'using static' directive and calls none of its members.
    /// </summary>
    public static class MarkerGraph
    {
    }
}
