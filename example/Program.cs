/*
 * Runs one API call from the command line: loads the session from session.json beside the
 * executable, passes it with the arguments to ApiHost.Call and prints the JSON reply.
 */
using System;
using System.IO;
using Cloud.Public;

namespace BRARINO.Produce.Example
{
    /// <summary>dotnet run --project example -- &lt;api name&gt; '&lt;params json&gt;' ['&lt;body json&gt;']</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: <api name> ['<params json>'] ['<body json>']");
                return 2;
            }
            var session = JsonHelper.JsonToDbObject(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "session.json")));
            // The params default to an empty JSON object and the body to null when they are not
            // given.
            var ok = ApiHost.Call(args[0], args.Length > 1 ? args[1] : "{}", args.Length > 2 ? args[2] : null, session, out var output);
            Console.WriteLine(output);
            return ok ? 0 : 1;
        }
    }
}
