/*
 * Tests Location's type matching, path handling, folder listing and file reading, using xUnit.
 * Each test gets a fresh temporary folder from the constructor, and Dispose removes it. Location
 * types are loaded through the Import helper from XML fragments. Files are created through Write,
 * which also returns the url Location is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace torneTec.EIF.Tests
{
    /// <summary>
    /// Tests of Location; one class, as the location types are static and shared
    /// </summary>
    public class LocationTests : IDisposable
    {
        /// <summary>
        /// Temporary folder of this test
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Folder of the test files, as Location sees it
        /// </summary>
        private readonly string dir;

        public LocationTests()
        {
            // Test files go in a "data" subfolder of root, so deleting root in Dispose removes
            // them too.
            dir = Path.Combine(root, "data");
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive flag deletes root even when a test has left files and subfolders in
            // it.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Import location types given as xml elements
        /// </summary>
        private static void Import(string types)
        {
            XmlDocument doc = new XmlDocument();
            // The fragments are wrapped in one root element so they parse as a single document;
            // its children are what Import receives.
            doc.LoadXml("<LocationTypes>" + types + "</LocationTypes>");
            Location.Import(doc.DocumentElement.ChildNodes);
        }

        /// <summary>
        /// Write a file in the test folder at the path Location gives for its url
        /// </summary>
        /// <returns>url of the file</returns>
        private string Write(string name, params string[] lines)
        {
            // The path is joined with a backslash rather than Path.Combine, so it has the exact
            // form the tests expect Location to return.
            File.WriteAllLines(dir + "\\" + name, lines);
            return "file://" + dir + "\\" + name;
        }

        [Fact]
        public void ImportReadsTypesAndIgnoresATypeNameImportedBefore()
        {
            // The second element repeats the type name 'Notes' with a new postfix.
            Import("<T Type='Notes' Prefix='file://'><Postfix>.note</Postfix><Postfix>.memo</Postfix></T>"
                + "<T Type='Notes' Prefix='file://'><Postfix>.jot</Postfix></T>");
            Assert.Equal("Notes", new Location("a", "file://x\\a.note").GetObjType());
            Assert.Equal("Notes", new Location("b", "file://x\\b.memo").GetObjType());
            // This expects the repeated 'Notes' to be ignored, so .jot matches no type.
            Assert.Equal("Unknown", new Location("c", "file://x\\c.jot").GetObjType());
        }

        [Fact]
        public void TypeIsFoundByPrefixPostfixAndContent()
        {
            Import("<T Type='Report' Prefix='file://'><Postfix>.report</Postfix></T>"
                + "<T Type='PeopleList' Prefix='file://'><Postfix>.people</Postfix><Content>^id;name$</Content></T>");
            Assert.Equal("Report", new Location("t", "file://x\\t.report").GetObjType());
            Assert.Equal("Unknown", new Location("h", "http://x\\t.report").GetObjType());
            // The first line "# people" fails ^id;name$ but the second line fits. The test expects
            // a match on any line to be enough.
            Assert.Equal("PeopleList", new Location("l", Write("l.people", "# people", "id;name", "1;Ada")).GetObjType());
            // The postfix fits, but no line matches the content pattern, so the type is rejected.
            Assert.Equal("Unknown", new Location("o", Write("o.people", "x;y")).GetObjType());
            Assert.Equal("Unknown", new Location("n", "file://x\\n.none").GetObjType());
        }

        [Fact]
        public void PathsOfAbsoluteRelativeAndOtherUrls()
        {
            Location absolute = new Location("file://" + dir + "\\a.txt");
            Assert.Equal("file://" + dir + "\\a.txt", absolute.GetLocation());
            Assert.Equal(dir + "\\a.txt", absolute.GetFilePathAndName());
            Assert.Equal(dir, absolute.GetFilePath());
            Assert.Equal("a.txt", absolute.GetFileName());

            // The ".\" url is expected to resolve against the folder of the location passed as the
            // second argument, giving dir + "\b.txt".
            Location relative = new Location("file://.\\b.txt", absolute);
            Assert.Equal(dir + "\\b.txt", relative.GetFilePathAndName());
            Assert.Equal(dir, relative.GetFilePath());

            // The urls in this test differ only in scheme. For a non-file url, each path part is
            // expected to be null.
            Location other = new Location("http://host\\c.txt");
            Assert.Null(other.GetFilePathAndName());
            Assert.Null(other.GetFilePath());
            Assert.Null(other.GetFileName());
        }

        [Fact]
        public void SubLocationsAreTheFilesOfAFolderInOrder()
        {
            string folder = dir + "\\sub";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "b.txt"), "");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "");
            List<Location> subLocations = new Location("file://" + folder).GetSubLocations();
            Assert.Equal(new[] { "file://" + Path.Combine(folder, "a.txt"), "file://" + Path.Combine(folder, "b.txt") },
                subLocations.Select(sub => sub.GetLocation()));
            // For a non-file url the result is null, not an empty list.
            Assert.Null(new Location("http://host\\sub").GetSubLocations());
        }

        [Fact]
        public void ReadLinesReadsAPlainFileAndClosesIt()
        {
            Assert.Equal(new[] { "first", "second" }, new Location(Write("r.txt", "first", "second")).ReadLines());
            // Opening with FileShare.None throws if ReadLines still holds a handle, so this line
            // passing shows the file was closed.
            File.Open(dir + "\\r.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void DpkgAndEifpAreEncryptedOtherFilesStayPlain()
        {
            Import("<T Type='DataPackage' Prefix='file://'><Postfix>.dpkg</Postfix><Content>^secret$</Content></T>");
            string url = "file://" + dir + "\\p.dpkg";
            using (StreamWriter writer = new StreamWriter(new Location(url).OpenCryptStream(FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.WriteLine("header");
                writer.WriteLine("secret");
            }
            // The raw bytes read as ASCII must not contain the written plaintext.
            Assert.DoesNotContain("secret", Encoding.ASCII.GetString(File.ReadAllBytes(dir + "\\p.dpkg")));
            Location package = new Location("p", url);
            // The type's content pattern ^secret$ only matches if the file's lines are read
            // through decryption.
            Assert.Equal("DataPackage", package.GetObjType());
            Assert.Equal(new[] { "header", "secret" }, package.ReadLines());

            foreach (string name in new[] { "e.eifp", "e.txt" })
            {
                Location location = new Location("file://" + dir + "\\" + name);
                using (StreamWriter writer = new StreamWriter(location.OpenCryptStream(FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    writer.Write("experiment");
                }
                // The raw text must equal "experiment" for e.txt only. For e.eifp it must differ,
                // as that file is stored transformed.
                Assert.Equal(name == "e.txt", File.ReadAllText(dir + "\\" + name) == "experiment");
                using (StreamReader reader = new StreamReader(location.OpenCryptStream(FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Both files must read back unchanged through OpenCryptStream.
                    Assert.Equal("experiment", reader.ReadToEnd());
                }
            }
        }
    }
}
