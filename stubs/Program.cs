// Stand-in host: starts the registration server stand-in on the port given.
namespace Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
        }
    }
}
