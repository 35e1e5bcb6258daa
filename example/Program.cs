using System;

namespace KeymanLinkExample
{
    // Finds and starts Keyman, lists its keyboards, switches to the keyboard named as the
    // argument (an empty one switches back to the normal keyboard) and shows the active one.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var link = new KeymanLink.KeymanLink();

            object path = "";
            Console.WriteLine("Keyman version: {0} at \"{1}\"", link.GetKeymanVersion(ref path), path);
            Console.WriteLine("Keyman running: {0}", link.KeymanOn());

            if (!link.StartKeyman())
            {
                Console.WriteLine("Keyman could not be started.");
                return 1;
            }

            for (int i = 0; i < (int)link.KeyboardCount; i++)
                Console.WriteLine("{0}: {1} (ID {2})", i, link.KeyboardName(i), link.KeymanID(link.KeyboardName(i)));

            if (args.Length > 0)
                link.SelectKeymanKeyboard(args[0]);

            var active = link.ActiveKeymanKeyboard();
            Console.WriteLine(active == null ? "No Keyman keyboard is active." : "Active: " + active.KbdName + " (ID " + active.ID + ")");
            return 0;
        }
    }
}
