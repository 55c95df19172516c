using System;
using System.IO;

namespace HostsHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0) return;

            try
            {
                string file = args[0];
                string[] items = File.ReadAllLines(file);
                bool required_item_found = false;
                foreach(string item in items)
                {
                    // Both substrings may sit anywhere on the line, and only the host name ignores
                    // case.
                    if(!item.StartsWith("#") && item.Contains("127.0.0.1") && item.IndexOf("localhost.vendor.example", StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        required_item_found = true;
                        break;
                    }
                }
                if (!required_item_found)
                {
                    // The leading newline keeps the entry off an unterminated last line.
                    File.AppendAllText(file, "\n127.0.0.1\tlocalhost.vendor.example");
                }
            }catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
