// Stand-in for the ZipStorer library: the members the installer calls, handed to the framework's
// ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        public class ZipFileEntry
        {
            public string FilenameInZip;
            internal ZipArchiveEntry Entry;
        }

        private ZipArchive mArchive;

        public static ZipStorer Open(string filename, FileAccess access)
        {
            ZipStorer zip = new ZipStorer();
            zip.mArchive = ZipFile.Open(filename, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update);
            return zip;
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in mArchive.Entries)
            {
                ZipFileEntry ent = new ZipFileEntry();
                ent.FilenameInZip = entry.FullName;
                ent.Entry = entry;
                entries.Add(ent);
            }
            return entries;
        }

        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            entry.Entry.ExtractToFile(filename, true);
            // This stub always returns true and lets ZipArchive throw on a bad entry, whereas
            // ZipStorer can also report some failures by returning false.
            return true;
        }

        public void Close()
        {
            mArchive.Dispose();
        }
    }
}
