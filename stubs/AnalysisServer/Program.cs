/*
 * Stands in for the maker's remote image-analysis service: a console program that serves the one
 * analysis POST on 127.0.0.1 until Enter is pressed. Arguments: [port] [path], default 5098 analyze.
 */
using System;

namespace AnalysisServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5098;
            var path = args.Length > 1 ? args[1].Trim('/') : "analyze";
            var prefix = $"http://127.0.0.1:{port}/{path}/";

            using (AnalysisHost.Start(prefix))
            {
                Console.WriteLine($"Analysis stand-in listening on {prefix} (Enter stops it)");
                Console.ReadLine();
            }
        }
    }
}
