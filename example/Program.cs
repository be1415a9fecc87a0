using System;
using System.Xml;

namespace torneTec.EIF
{
    /// <summary>
    /// Example: prints type, path, name and lines of locations
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Import the location types of a xml file, then print each location
        /// </summary>
        /// <param name="args">xml file, then location urls</param>
        public static void Main(string[] args)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            // Types are imported before any location is made, so GetObjType can find them.
            Location.Import(doc.DocumentElement.ChildNodes);
            // Starts at 1, as args[0] is the xml file.
            for (int i = 1; i < args.Length; i++)
            {
                // Each location is named by its argument index, e.g. location2 for args[2].
                Location location = new Location("location" + i, args[i]);
                Console.WriteLine("Type: " + location.GetObjType());
                Console.WriteLine("Path: " + location.GetFilePath());
                Console.WriteLine("Name: " + location.GetFileName());
                foreach (string line in location.ReadLines())
                {
                    Console.WriteLine("  " + line);
                }
            }
        }
    }
}
