using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Reflection;

/// <summary>
/// eif class
/// </summary>
namespace torneTec.EIF
{
    /// <summary>
    /// Location for root element
    /// </summary>
    public class Location
    {
        /// <summary>
        /// Key for experimentfile en/decryption.
        /// </summary>
        private static string _KeyCoded = "CHANGEME";
        /// <summary>
        /// Key for experimentfile en/decryption.
        /// </summary>
        private static string Key {
            get {
                char preC = ' ';

                List<char> list = new List<char>();
                foreach (char c in _KeyCoded) {
                    list.Add((char)(c + preC));
                    preC = c;
                }
                return _KeyCoded;
            }
        }
        /// <summary>
        /// Location type structure for experiment file
        /// </summary>
        private class LocationType {
            /// <summary>
            /// Root element type
            /// </summary>
            public string Type = "";
            /// <summary>
            /// Prefix url
            /// </summary>
            public string Prefix = "";
            /// <summary>
            /// postFix End of url
            /// </summary>
            public List<string> PostFix = new List<string>();
            /// <summary>
            /// Content or first line in url
            /// </summary>
            public List<string> Content = new List<string>();
            /// <summary>
            /// Create location type
            /// </summary>
            /// <param name="type">location type</param>
            /// <param name="prefix">prefix string</param>
            public LocationType(string type, string prefix){
                Type = type;
                Prefix = prefix;
            }
        }
        /// <summary>
        /// Library with all possible location types
        /// </summary>
        private static Dictionary<string, Dictionary<string, Dictionary<string, LocationType>>> LocationTypes = new Dictionary<string, Dictionary<string, Dictionary<string, LocationType>>>();
        /// <summary>
        /// Library with all possible location types
        /// </summary>
        private static Dictionary<string, LocationType> LocationTypeList = new Dictionary<string, LocationType>();
        /// <summary>
        /// List of location to parse for xml input file
        /// </summary>
        private static XMLImporter.XMLImportSchema[] XmlImportSchema = 
        {
            new XMLImporter.XMLImportSchema("Type", XMLImporter.XMLNodeImportType.Attribute),
            new XMLImporter.XMLImportSchema("Prefix", XMLImporter.XMLNodeImportType.Attribute),
        };
        /// <summary>
        /// Subnodes for xml input
        /// </summary>
        private static string[] XmlImportSchemaSubNodes = { "Postfix", "Content" };

        /// <summary>
        /// Location name for list of locations
        /// </summary>
        protected string name = "";
        /// <summary>
        /// url of this location
        /// </summary>
        protected string location = "";
        /// <summary>
        /// presorted type
        /// </summary>
        private LocationType _locationType = null;
        /// <summary>
        /// type of file
        /// </summary>
        private LocationType locationType {
            get {
                // The type stays null when nothing matched, so every later read repeats the
                // lookup. For content patterns that means re-reading the file. This also lets a
                // type be found once Import has run after construction.
                if (_locationType == null) {
                    SetFileType();
                }
                return _locationType;
            }
            set {
                _locationType = value;
            }
        }
        /// <summary>
        /// parent location, e.g. for zipped location
        /// </summary>
        protected Location parent = null;
        /// <summary>
        /// Create new location
        /// </summary>
        /// <param name="name">Location name for list of locations</param>
        /// <param name="location">url of this location</param>
        public Location(string name, string location)
        {
            this.name = name;
            this.location = location;
            // Only this constructor resolves the type eagerly. The others wait until the type is
            // first read.
            SetFileType();
        }
        /// <summary>
        /// Create new location
        /// </summary>
        /// <param name="location">url of this location</param>
        public Location(string location)
        {
            this.location = location;
        }
        /// <summary>
        /// Create new location with zipped location
        /// </summary>
        /// <param name="location">url of this location</param>
        /// <param name="parent">parent zipped location</param>
        public Location(string location, Location parent) {
            this.location = location;
            this.parent = parent;
        }

        /// <summary>
        /// import all locations types from experimentFile
        /// </summary>
        /// <param name="xNodeList">Root xml element</param>
        public static void Import(XmlNodeList xNodeList) {
            Dictionary<string, List<string>> nodeResult;
            Dictionary<string, XmlNodeList> subNodeResult;
            LocationType temp = null;

            foreach (XmlNode node in xNodeList)
            {
                
                nodeResult = XMLImporter.GetXMLContent(node, XmlImportSchema);
                subNodeResult = XMLImporter.GetXMLNodes(node, XmlImportSchemaSubNodes);

                    // Only the first definition of a Type is kept; later nodes with the same Type
                    // are skipped. Each node must yield at least one Type and one Prefix value, or
                    // the indexing throws.
                    if (!LocationTypeList.ContainsKey(nodeResult["Type"][0]))
                    {
                        temp = new LocationType(nodeResult["Type"][0], nodeResult["Prefix"][0]);
                        foreach (XmlNode postFix in subNodeResult["Postfix"])
                        {
                            temp.PostFix.Add(postFix.InnerText);
                        }
                        // With no Content subnodes a single empty pattern is stored, which
                        // SetFileType treats as matching on prefix and postfix alone.
                        if (0 < subNodeResult["Content"].Count)
                        {
                            foreach (XmlNode content in subNodeResult["Content"])
                            {
                                temp.Content.Add(content.InnerText);
                            }
                        }
                        else
                        {
                            temp.Content.Add("");
                        }
                        LocationTypeList.Add(temp.Type, temp);
                        if (!LocationTypes.ContainsKey(temp.Prefix))
                        {
                            LocationTypes.Add(temp.Prefix, new Dictionary<string, Dictionary<string, LocationType>>());
                        }
                        // Builds the prefix, postfix and content index that SetFileType walks. For
                        // a triple already taken by an earlier type, the earlier type stays.
                        foreach (string post in temp.PostFix)
                        {
                            if (!LocationTypes[temp.Prefix].ContainsKey(post))
                            {
                                LocationTypes[temp.Prefix].Add(post, new Dictionary<string, LocationType>());
                            }
                            foreach (string content in temp.Content)
                            {
                                if (!LocationTypes[temp.Prefix][post].ContainsKey(content))
                                {
                                    LocationTypes[temp.Prefix][post].Add(content, temp);
                                }
                            }
                        }

                    }
            }
        }

        /// <summary>
        /// find out the type of this location
        /// </summary>
        private void SetFileType()
        {
            // Matching is case-insensitive on prefix and postfix. The first hit in dictionary
            // enumeration order wins, so overlapping prefixes or postfixes depend on Import order.
            foreach (string prefix in LocationTypes.Keys)
            {
                if (location.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase) && LocationTypes[prefix].Keys.Count != 0)
                {
                    foreach (string postfix in LocationTypes[prefix].Keys)
                    {
                        if (location.EndsWith(postfix, StringComparison.CurrentCultureIgnoreCase))
                        {
                            foreach (string content in LocationTypes[prefix][postfix].Keys)
                            {
                                // An empty pattern decides the type without opening the file.
                                if ("" == content)
                                {
                                    locationType = LocationTypes[prefix][postfix][content];
                                    return;
                                }
                                else
                                {
                                    // Any other content key is a regular expression tried on each
                                    // line of the file. OpenStream decrypts .dpkg files, so their
                                    // plain text is scanned.
                                    using (StreamReader reader = OpenStream(FileMode.Open))
                                    {
                                        System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(content, System.Text.RegularExpressions.RegexOptions.Compiled);
                                        String contentString = null;
                                        while ((contentString = reader.ReadLine()) != null)
                                        {
                                            // The first line that matches decides the type. If no
                                            // line matches, the next content pattern is tried with
                                            // a fresh reader.
                                            if (r.IsMatch(contentString))
                                            {
                                                locationType = LocationTypes[prefix][postfix][content];
                                                reader.ReadToEnd();
                                                reader.Close();
                                                return;
                                            }
                                        }
                                        reader.Close();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Get file type of location
        /// </summary>
        /// <returns>file type</returns>
        public string GetObjType() {
            // Locations whose type could not be resolved report "Unknown" rather than null.
            if (null == locationType) {
                return "Unknown";
            }
            return locationType.Type;
        }
        /// <summary>
        /// Get the url of this location
        /// </summary>
        /// <returns>location url</returns>
        public string GetLocation() {
            return location;
        }
        /// <summary>
        /// Get the absolute file path and name of this location
        /// </summary>
        /// <returns>absolute file path and name </returns>
        public string GetFilePathAndName() {
            if (null == parent) {
                return GetFilePathAndName(location);
            }
            return GetFilePathAndName(location, parent.GetFilePath());
        }
        /// <summary>
        /// Get the absolute file path of this location
        /// </summary>
        /// <returns>absolute file path</returns>
        public string GetFilePath() {
            if (null == parent) {
                return GetFilePath(location);
            }
            return GetFilePath(location, parent.GetFilePath());
        }
        /// <summary>
        /// Get the absolute file name of this location
        /// </summary>
        /// <returns>absolute file name</returns>
        public string GetFileName() {
            if (null == parent) {
                return GetFileName(location);
            }
            // A nested location reports the parent's file name, not its own.
            return parent.GetFileName();
        }
        /// <summary>
        /// Get a list of sub directories for this directory
        /// </summary>
        /// <returns>list of sub locations</returns>
        public virtual List<Location> GetSubLocations()
        {
            List<Location> subLocations = new List<Location>();
            if (!this.location.StartsWith("file://")) {
                return null;
            }
            // Only files are listed, not subdirectories. The whole location is used as the
            // directory.
            String[] files = Directory.GetFiles(GetFilePathAndName());
            var paths = from member in files
                        orderby member ascending, member.Length descending
                        select member;
            foreach (string path in paths)
            {
                subLocations.Add(new Location("file://"+path));
            }
            
            return subLocations;
        }

        /// <summary>
        /// Get absolute file path and name for provided location url
        /// </summary>
        /// <param name="location">url for parse</param>
        /// <returns>absolute file path and name</returns>
        public static string GetFilePathAndName(string location) {
            return GetFilePathAndName(location, null);
        }
        /// <summary>
        /// Get absolute file path and name for provided location url
        /// </summary>
        /// <param name="location">url for parse</param>
        /// <param name="currentPath">path if parse type == "file://.\"</param>
        /// <returns>absolute file path and name</returns>
        public static string GetFilePathAndName(string location, string currentPath) {
            int index = location.LastIndexOf("\\");
            string path = GetFilePath(location, currentPath);
            string name = location.Substring(index + 1);
            if (null == path) {
                return null;
            }
            return path + "\\" + name;
        }
        /// <summary>
        /// Get absolute file path for provided location url
        /// </summary>
        /// <param name="location">url for parse</param>
        /// <returns>absolute file path</returns>
        public static string GetFilePath(string location) {
            return GetFilePath(location, null);
        }
        /// <summary>
        /// Get absolute file path for provided location url
        /// </summary>
        /// <param name="location">url for parse</param>
        /// <param name="currentPath">path if parse type == "file://.\"</param>
        /// <returns>absolute file path</returns>
        public static string GetFilePath(string location, string currentPath) {
            
            // The scheme check is case-sensitive, unlike the prefix matching in SetFileType.
            if (!location.StartsWith("file://"))
            {
                return null;
            }
            if (location.StartsWith("file://.\\")) {
                if (null == currentPath) {
                    // Without a currentPath, relative locations resolve against the directory of
                    // the entry assembly.
                    string path = Assembly.GetEntryAssembly().Location;
                    int pathIndex = path.LastIndexOf("\\");
                    currentPath = path.Substring(0, pathIndex).Replace("file://", "");
                }
                int index = location.LastIndexOf("\\");
                return location.Substring(0, index).Replace("file://.", currentPath);
            }
            // The location must contain a backslash. Otherwise LastIndexOf returns -1 and
            // Substring throws.
            int index1 = location.LastIndexOf("\\");
            return location.Substring(0, index1).Replace("file://", "");
        }
        /// <summary>
        /// Get absolute file name for provided location url
        /// </summary>
        /// <param name="location">url for parse</param>
        /// <returns>absolute file file name</returns>
        public static string GetFileName(string location) {
            
            if (!location.StartsWith("file://"))
            {
                return null;
            }
            // With no backslash the index is -1, so the whole location after nothing is returned,
            // scheme included.
            int index = location.LastIndexOf("\\");
            string name = location.Substring(index + 1);
            return name;
        }

        /// <summary>
        /// Open a streamreader for internal file operations
        /// </summary>
        /// <returns>open streamreader of this location</returns>
        public virtual StreamReader OpenStream(FileMode fileMode) {
            return OpenStream(fileMode, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Open a streamreader for internal file operations
        /// </summary>
        /// <param name="fileMode">filemode of operation</param>
        /// <param name="fileAccess">fileAccess of operation</param>
        /// <param name="fileShare">fileShare of operation</param>
        /// <returns>open streamreader of this location</returns>
        public virtual StreamReader OpenStream(FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
        {
            //variables
            String filePath = GetFilePathAndName();

            //decrypt -> *.dpkg
            if (filePath.ToLower().EndsWith(".dpkg"))
            {
                string key = Key; // instance of key
                GCHandle gch = GCHandle.Alloc(key, GCHandleType.Pinned); // fix in memory

                FileStream fs = new FileStream(filePath, fileMode, fileAccess, fileShare);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // DES needs 8-byte Key and IV values, so the key string must be exactly 8 ASCII
                // characters or these setters throw.
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(key);

                ICryptoTransform desDecrypt = des.CreateDecryptor();
                // Disposing the returned reader closes the crypto stream and the file stream under
                // it.
                CryptoStream cs = new CryptoStream(fs, desDecrypt, CryptoStreamMode.Read);
                gch.Free(); // defix in memory
                return new StreamReader(cs);
            }

            return new StreamReader(File.Open(filePath, fileMode, fileAccess, fileShare));
        }

        /// <summary>
        /// Open a cryptstream for internal file operations
        /// </summary>
        /// <param name="fileMode">filemode of operation</param>
        /// <param name="fileAccess">fileAccess of operation</param>
        /// <param name="fileShare">fileShare of operation</param>
        /// <returns>open streamreader of this location</returns>
        public virtual Stream OpenCryptStream(FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
        {
            //variables
            String filePath = GetFilePathAndName();
            // The file is opened before the extension check, so plain files get this same stream
            // back unwrapped.
            FileStream fs = new FileStream(filePath, fileMode, fileAccess, fileShare);

            //en/decrypt -> *.dpkg, *.eifp
            if (filePath.ToLower().EndsWith(".dpkg") || filePath.ToLower().EndsWith(".eifp"))
            {
                string key = Key; // instance of key
                GCHandle gch = GCHandle.Alloc(key, GCHandleType.Pinned); // fix in memory

                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = Encoding.ASCII.GetBytes(key);
                des.IV = Encoding.ASCII.GetBytes(key);

                ICryptoTransform desTransform = null;
                CryptoStream cs = null;
                // Any access that includes Read, ReadWrite among them, gets a decrypting stream.
                // Only pure Write access encrypts.
                if ((fileAccess & FileAccess.Read) == FileAccess.Read)
                {
                    desTransform = des.CreateDecryptor();
                    cs = new CryptoStream(fs, desTransform, CryptoStreamMode.Read);
                }
                else
                {
                    desTransform = des.CreateEncryptor();
                    // Encrypted output is only complete once the caller disposes the stream, which
                    // flushes the final DES block.
                    cs = new CryptoStream(fs, desTransform, CryptoStreamMode.Write);
                }
                
                gch.Free(); // defix in memory
                return cs;
            }

            return fs;
        }

        /// <summary>
        /// Read all lines of given location.
        /// </summary>
        /// <returns>List of lines.</returns>
        public IEnumerable<string> ReadLines()
        {
            using (StreamReader reader = OpenStream(FileMode.Open))
            {
                // The lines are fully collected into a list before the reader is disposed. A
                // lazily yielded sequence would read from a closed stream.
                return ReadLines(reader);
            }
        }
        /// <summary>
        /// Read all lines of given streamreader.
        /// </summary>
        /// <param name="stream">opened streamreader</param>
        /// <returns>List of lines.</returns>
        public static IEnumerable<string> ReadLines(StreamReader stream)
        {
            List<string> lines = new List<string>();
            string line = null;
            // Reads until end of stream. An empty file gives an empty list, not null.
            while((line = stream.ReadLine()) != null){
                lines.Add(line);
            }
            return lines;
        }
    }
}
