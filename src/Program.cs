/*
 * Creates the App with the command-line arguments and awaits its Entry method.
 */
using System.Threading.Tasks;

namespace ValdeNix.ZenmeLioWoWAddonManagerUpdater.Console
{
    internal class Program
    {
        public static async Task Main(string[] args)
        {
            var app = new App(args);
            await app.Entry();
        }
    }
}
