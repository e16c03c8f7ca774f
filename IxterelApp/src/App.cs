/*
 * The product's name and version, as the window title and the support mail show them.
 */
namespace Ixterel.App
{
    internal static class App
    {
        public const string Title = "YMPDF";
        public const string Version = "6.0.16.0";
    }
}
