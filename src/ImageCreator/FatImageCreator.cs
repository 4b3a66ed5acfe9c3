/*
 * Builds a FAT12, FAT16 or FAT32 disk image from a folder tree, and lists or compares that tree's
 * files by size and MD5. scan reads the tree into Entry nodes, where a file's length is its bytes
 * and a folder's length is its directory-entry bytes. computeLayout tries each cluster size by
 * running allocate with no table, and querySize stops there. create then runs allocate again on
 * the chosen Layout to fill the FAT, and writes the boot sector, two FAT copies and every entry
 * through writeEntry. Both allocate passes walk the same tree in the same order, so the clusters
 * create assigns are the ones computeLayout counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ImageCreator
{
    /// <summary>
    /// Sets the FAT entry width, 12, 16 or 32 bits, and the cluster-count range that computeLayout
    /// must land in.
    /// </summary>
    public enum FatType
    {
        FAT12,
        FAT16,
        FAT32
    }

    /// <summary>
    /// Result of create and saveFilesInfo; ERR_OK is the only success value.
    /// </summary>
    public enum Err
    {
        ERR_OK,
        ERR_SRC_NOT_EXIST,
        ERR_TOO_LARGE_FOR_FAT_TYPE,
        ERR_OVER_MAX_SIZE
    }

    /// <summary>
    /// Writes a FAT volume with 512-byte sectors, boot sector at offset 0 and no partition table.
    /// Every file and folder is stored in contiguous clusters.
    /// </summary>
    public class FatImageCreator
    {
        /// <summary>
        /// With Decrypt set, every byte of every file is XORed with this key.
        /// </summary>
        public const byte DECRYPT_KEY = 0x5A;

        /// <summary>
        /// Every sector offset in the image is multiplied by this, and the boot sector records it
        /// at offset 11.
        /// </summary>
        private const int SECTOR_SIZE = 512;
        /// <summary>
        /// Goes inside regex character classes; the '-' is literal there because it comes last.
        /// </summary>
        private const String SHORT_NAME_CHARS = "A-Z0-9!#$%&'()@^_`{}~-";
        /// <summary>
        /// Matches names already in 8.3 capitals: 1 to 8 allowed characters, then optionally a dot
        /// and 1 to 3 more. Group 2 is empty when there is no extension. Lowercase letters, spaces
        /// or a second dot fail the match and send the name to makeShortName.
        /// </summary>
        private static readonly Regex PLAIN_NAME = new Regex("^([" + SHORT_NAME_CHARS + "]{1,8})(?:\\.([" + SHORT_NAME_CHARS + "]{1,3}))?$");

        //是否加密
        public bool Decrypt { get; set; }

        /// <summary>
        /// children is null for a file and a list for a folder, and allocate, writeEntry and
        /// listFiles branch on that. cluster stays 0 when no clusters are given.
        /// </summary>
        private class Entry
        {
            public FileSystemInfo info;
            public List<Entry> children;
            /// <summary>
            /// Always 11 characters, 8 of base and 3 of extension padded with spaces, with no dot.
            /// </summary>
            public String shortName;
            /// <summary>
            /// Null unless the name needs long-name entries.
            /// </summary>
            public String longName;
            public long length;
            public long cluster;
        }

        /// <summary>
        /// Geometry of one candidate image, counted in sectors unless a field says otherwise.
        /// </summary>
        private class Layout
        {
            public int bits;
            public int clusterSectors;
            public int reservedSectors;
            /// <summary>
            /// These are fixed root slots for FAT12/16, kept a multiple of 16 so they fill whole
            /// sectors. The value is 0 for FAT32, whose root lives in clusters.
            /// </summary>
            public int rootEntries;
            /// <summary>
            /// This is the size of one FAT copy; the image holds two.
            /// </summary>
            public long fatSectors;
            /// <summary>
            /// Count of data clusters, padded up to the type's minimum even when the files need
            /// fewer.
            /// </summary>
            public long clusters;
            /// <summary>
            /// First sector of cluster 2.
            /// </summary>
            public long dataSector;
            public long totalSectors;
            public long imageLength;
        }

        /// <summary>
        /// alignSize and maxSize are in KB, and 0 turns each of them off. Every check runs before
        /// the destination is opened, so a refused call leaves no file.
        /// </summary>
        public Err create(String srcPath, String destImgPath, FatType fatType, int alignSize, int maxSize)
        {
            if (!Directory.Exists(srcPath))
            {
                return Err.ERR_SRC_NOT_EXIST;
            }

            Entry root = scan(new DirectoryInfo(srcPath));
            Layout layout = computeLayout(root, fatType, alignSize);
            if (layout == null)
            {
                return Err.ERR_TOO_LARGE_FOR_FAT_TYPE;
            }
            // The limit is compared in bytes, so a maxSize of 1024 becomes 1048576.
            if (maxSize > 0 && layout.imageLength > maxSize * 1024L)
            {
                return Err.ERR_OVER_MAX_SIZE;
            }

            byte[] fat = new byte[layout.fatSectors * SECTOR_SIZE];
            // Entry 0 carries the media byte F8 in its low bits: end of chain minus 7 gives FF8,
            // FFF8 or FFFFFF8. Entry 1 is end of chain, and real clusters start at 2.
            setFat(fat, layout.bits, 0, endOfChain(layout.bits) - 7);
            setFat(fat, layout.bits, 1, endOfChain(layout.bits));
            long nextCluster = 2;
            // Same call shape as in computeLayout, so every cluster handed out here lies within
            // layout.clusters.
            allocate(root, layout.bits == 32, layout, fat, ref nextCluster);

            using (FileStream image = new FileStream(destImgPath, FileMode.Create))
            {
                // The final length is set first, so unused clusters and alignment padding belong
                // to the file.
                image.SetLength(layout.imageLength);
                byte[] boot = bootSector(layout);
                writeAt(image, 0, boot);
                if (layout.bits == 32)
                {
                    // This is the FAT32 information sector. It holds signatures at 0, 484 and 508,
                    // the free cluster count at 488 and the next free cluster at 492. Clusters run
                    // from 2 to clusters + 1, so 65525 clusters with nextCluster at 10 leave 65517
                    // free.
                    byte[] info = new byte[SECTOR_SIZE];
                    put(info, 0, 0x41615252, 4);
                    put(info, 484, 0x61417272, 4);
                    put(info, 488, layout.clusters + 2 - nextCluster, 4);
                    put(info, 492, nextCluster, 4);
                    put(info, 508, 0xAA550000, 4);
                    writeAt(image, SECTOR_SIZE, info);
                    // Backup copies of both sectors go at sectors 6 and 7, which matches the
                    // backup field bootSector writes at offset 50.
                    writeAt(image, 6 * SECTOR_SIZE, boot);
                    writeAt(image, 7 * SECTOR_SIZE, info);
                }
                writeAt(image, layout.reservedSectors * SECTOR_SIZE, fat);
                // The second FAT directly follows the first; boot byte 16 says there are 2.
                writeAt(image, (layout.reservedSectors + layout.fatSectors) * SECTOR_SIZE, fat);
                // -1 marks the root for writeEntry.
                writeEntry(image, root, -1, layout);
            }
            return Err.ERR_OK;
        }

        /// <summary>
        /// Size in KB of the image that create writes for srcPath, or -1 when it can't be made.
        /// </summary>
        public static long querySize(String srcPath, FatType fatType, int alignSize)
        {
            if (!Directory.Exists(srcPath))
            {
                return -1;
            }
            Layout layout = computeLayout(scan(new DirectoryInfo(srcPath)), fatType, alignSize);
            // Uses the same scan and layout as create. Integer division drops a trailing half KB
            // when alignSize is 0 and the sector count is odd.
            return layout == null ? -1 : layout.imageLength / 1024;
        }

        /// <summary>
        /// One line a file: relative path, size and MD5 of the content, separated by tabs.
        /// </summary>
        public Err saveFilesInfo(String srcPath, String filesInfoPath)
        {
            if (!Directory.Exists(srcPath))
            {
                return Err.ERR_SRC_NOT_EXIST;
            }
            File.WriteAllLines(filesInfoPath, listFiles(scan(new DirectoryInfo(srcPath)), "", new Dictionary<String, String>()).Values);
            return Err.ERR_OK;
        }

        /// <summary>
        /// Compares srcPath with the listing saved beside destImgPath, writes each added, removed
        /// or changed file to destImgPath + "_CmpLog.txt" and returns how many differ.
        /// </summary>
        public int compareFilesInfo(String srcPath, String destImgPath)
        {
            Dictionary<String, String> saved = new Dictionary<String, String>();
            // With no listing saved beside the image, every current file counts as added.
            String filesInfoPath = destImgPath + "_ImgLog.txt";
            if (File.Exists(filesInfoPath))
            {
                foreach (String line in File.ReadAllLines(filesInfoPath))
                {
                    // Key is the path before the first tab. The whole line is kept, so size and
                    // hash are compared together.
                    saved[line.Substring(0, line.IndexOf('\t'))] = line;
                }
            }

            Dictionary<String, String> current = listFiles(scan(new DirectoryInfo(srcPath)), "", new Dictionary<String, String>());
            List<String> changes = new List<String>();
            foreach (KeyValuePair<String, String> file in current)
            {
                if (!saved.ContainsKey(file.Key))
                {
                    changes.Add(String.Format("added: {0}", file.Value));
                }
                else if (saved[file.Key] != file.Value)
                {
                    // A same-size edit, such as hello becoming HELLO, still shows here because the
                    // MD5 differs.
                    changes.Add(String.Format("changed: {0} (was {1})", file.Value, saved[file.Key]));
                }
            }
            // This second pass finds paths that exist only in the saved listing.
            foreach (KeyValuePair<String, String> file in saved)
            {
                if (!current.ContainsKey(file.Key))
                {
                    changes.Add(String.Format("removed: {0}", file.Value));
                }
            }
            // Written even when empty, so an unchanged tree leaves an empty log.
            File.WriteAllLines(destImgPath + "_CmpLog.txt", changes);
            return changes.Count;
        }

        /// <summary>
        /// Adds the listing line of each file under dir to lines, keyed by its relative path.
        /// </summary>
        private static Dictionary<String, String> listFiles(Entry dir, String prefix, Dictionary<String, String> lines)
        {
            // Folders add no line of their own, and paths join with '/' at every depth, e.g. sub
            // folder/A Long File Name.data.
            foreach (Entry child in dir.children)
            {
                String path = prefix + child.info.Name;
                if (child.children != null)
                {
                    listFiles(child, path + "/", lines);
                    continue;
                }
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    // The hash is uppercase hex with BitConverter's dashes removed. It is taken
                    // over the bytes on disk, not the XORed ones.
                    String hash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(child.info.FullName))).Replace("-", "");
                    lines.Add(path, String.Format("{0}\t{1}\t{2}", path, child.length, hash));
                }
            }
            return lines;
        }

        /// <summary>
        /// Reads the folder tree. A folder's length is the bytes of its entries: "." and ".."
        /// (left out of the root when it is written), and for each child its long name entries and
        /// its short entry.
        /// </summary>
        private static Entry scan(DirectoryInfo dir)
        {
            Entry entry = new Entry();
            entry.info = dir;
            entry.children = new List<Entry>();
            // 64 bytes for the "." and ".." entries, 32 each.
            entry.length = 64;

            FileSystemInfo[] infos = dir.GetFileSystemInfos();
            // Every real name goes in first, so generated short names are checked against the
            // folder's existing names.
            HashSet<String> usedNames = new HashSet<String>();
            foreach (FileSystemInfo info in infos)
            {
                usedNames.Add(info.Name);
            }
            foreach (FileSystemInfo info in infos)
            {
                // A folder recurses first, which sets its children and length.
                Entry child = info is DirectoryInfo ? scan((DirectoryInfo)info) : new Entry();
                child.info = info;
                if (child.children == null)
                {
                    child.length = ((FileInfo)info).Length;
                }
                Match plain = PLAIN_NAME.Match(info.Name);
                if (plain.Success)
                {
                    // For example, README.TXT becomes "README  TXT", and a name with no extension
                    // gets three trailing spaces.
                    child.shortName = plain.Groups[1].Value.PadRight(8) + plain.Groups[2].Value.PadRight(3);
                }
                else
                {
                    child.shortName = makeShortName(info.Name, usedNames);
                    child.longName = info.Name;
                    // One 32-byte long-name entry is needed per 13 characters, rounded up. A Long
                    // File Name.data has 21 characters, so it takes 2 entries, 64 bytes.
                    entry.length += 32 * ((info.Name.Length + 12) / 13);
                }
                entry.length += 32;
                entry.children.Add(child);
            }
            return entry;
        }

        /// <summary>
        /// A basis such as "LONGFI~1TXT" for a name that is not 8.3 in capitals, one that no other
        /// name of the folder uses.
        /// </summary>
        private static String makeShortName(String name, HashSet<String> usedNames)
        {
            String upper = name.ToUpperInvariant();
            int dot = upper.LastIndexOf('.');
            // The name splits at its last dot; dot > 0 keeps a leading-dot name whole as the base.
            // Spaces and dots are dropped, then other characters outside SHORT_NAME_CHARS become
            // '_'.
            String baseName = Regex.Replace(dot > 0 ? upper.Substring(0, dot) : upper, "[ .]", "");
            String ext = dot > 0 ? Regex.Replace(upper.Substring(dot + 1), "[ .]", "") : "";
            baseName = Regex.Replace(baseName, "[^" + SHORT_NAME_CHARS + "]", "_");
            ext = Regex.Replace(ext, "[^" + SHORT_NAME_CHARS + "]", "_");
            ext = ext.Substring(0, Math.Min(ext.Length, 3));
            // Tails ~1, ~2 and so on are tried, with the base cut so base plus tail stays 8. A
            // Long File Name.data gives ALONGF~1 with DAT, stored as "ALONGF~1DAT"; from ~10 on,
            // the base keeps 5 characters.
            for (int n = 1; ; n++)
            {
                String tail = "~" + n;
                String candidate = baseName.Substring(0, Math.Min(baseName.Length, 8 - tail.Length)) + tail;
                // Add returns false for a name already taken, which moves on to the next number.
                // An accepted name stays in the set for later siblings.
                if (usedNames.Add(ext == "" ? candidate : candidate + "." + ext))
                {
                    return candidate.PadRight(8) + ext.PadRight(3);
                }
            }
        }

        /// <summary>
        /// Tries each cluster size from one sector to 64 and keeps the smallest image whose
        /// cluster count is one the type is read as. Null when no cluster size fits.
        /// </summary>
        private static Layout computeLayout(Entry root, FatType fatType, int alignSize)
        {
            Layout best = null;
            int bits = fatType == FatType.FAT12 ? 12 : (fatType == FatType.FAT16 ? 16 : 32);
            // Below 4085 clusters a volume is read as FAT12, and below 65525 as FAT16. Small trees
            // are padded up to the minimum, so FAT16 always gets at least 4085 clusters.
            long minClusters = fatType == FatType.FAT12 ? 1 : (fatType == FatType.FAT16 ? 4085 : 65525);
            long maxClusters = fatType == FatType.FAT12 ? 4084 : (fatType == FatType.FAT16 ? 65524 : 0xFFFFFF5);
            for (int clusterSectors = 1; clusterSectors <= 64; clusterSectors *= 2)
            {
                Layout layout = new Layout();
                layout.bits = bits;
                layout.clusterSectors = clusterSectors;
                layout.reservedSectors = bits == 32 ? 32 : 1;
                // Root slots are rounded up to 16, with at least 16. A root of three short-named
                // children has length 160, giving (96/32 + 15) / 16 * 16 = 16.
                layout.rootEntries = bits == 32 ? 0 : Math.Max(16, (int)((root.length - 64) / 32 + 15) / 16 * 16);

                long nextCluster = 2;
                // Counting pass: fat is null, so only nextCluster and the cluster fields change.
                allocate(root, bits == 32, layout, null, ref nextCluster);
                layout.clusters = Math.Max(minClusters, nextCluster - 2);
                if (layout.clusters > maxClusters)
                {
                    continue;
                }
                // Counts bytes for clusters + 2 entries, plus one byte for a FAT12 half-entry lost
                // to division, rounded up to sectors. For example, 4085 FAT16 clusters need 8175
                // bytes, which is 16 sectors.
                layout.fatSectors = ((layout.clusters + 2) * bits / 8 + 1 + SECTOR_SIZE - 1) / SECTOR_SIZE;
                layout.dataSector = layout.reservedSectors + 2 * layout.fatSectors + layout.rootEntries * 32 / SECTOR_SIZE;
                layout.totalSectors = layout.dataSector + layout.clusters * clusterSectors;
                long align = alignSize > 0 ? alignSize * 1024L : SECTOR_SIZE;
                // For example, 100 sectors are 51200 bytes, and 64 KB alignment makes that 65536.
                layout.imageLength = (layout.totalSectors * SECTOR_SIZE + align - 1) / align * align;
                // Strict < keeps the smaller cluster size on a tie.
                if (best == null || layout.imageLength < best.imageLength)
                {
                    best = layout;
                }
            }
            return best;
        }

        /// <summary>
        /// Gives the entry and everything under it contiguous clusters from nextCluster on and,
        /// when fat is given, chains them in it. The root of FAT12 and FAT16 has no clusters.
        /// </summary>
        private static void allocate(Entry entry, bool withClusters, Layout layout, byte[] fat, ref long nextCluster)
        {
            long clusterSize = layout.clusterSectors * SECTOR_SIZE;
            // Rounded up, so 600 bytes in 512-byte clusters take 2. A zero-length file keeps
            // cluster 0, and so does the FAT12/16 root, where withClusters is false.
            long count = withClusters ? (entry.length + clusterSize - 1) / clusterSize : 0;
            entry.cluster = count == 0 ? 0 : nextCluster;
            for (long i = 1; i <= count; i++, nextCluster++)
            {
                if (fat != null)
                {
                    // Each cluster points to the next one, and the last holds end of chain.
                    setFat(fat, layout.bits, nextCluster, i == count ? endOfChain(layout.bits) : nextCluster + 1);
                }
            }
            // A parent's clusters come before its children's, depth first. On FAT32 the root
            // therefore takes cluster 2, the root cluster bootSector records.
            if (entry.children != null)
            {
                foreach (Entry child in entry.children)
                {
                    allocate(child, true, layout, fat, ref nextCluster);
                }
            }
        }

        /// <summary>
        /// Writes a file's bytes, or a folder's entries and then its children. parentCluster is -1
        /// for the root, and 0 for a child of the root, as ".." wants it.
        /// </summary>
        private void writeEntry(FileStream image, Entry entry, long parentCluster, Layout layout)
        {
            // Byte offset of the entry's first cluster, counted from cluster 2 at dataSector.
            long offset = (layout.dataSector + (entry.cluster - 2) * layout.clusterSectors) * SECTOR_SIZE;
            if (entry.children == null)
            {
                if (entry.cluster == 0)
                {
                    return;
                }
                byte[] data = File.ReadAllBytes(entry.info.FullName);
                // The loop runs only when Decrypt is set, and it changes the in-memory copy only.
                for (int i = 0; Decrypt && i < data.Length; i++)
                {
                    data[i] ^= DECRYPT_KEY;
                }
                writeAt(image, offset, data);
                return;
            }

            // The root has no "." and "..", so its buffer is 64 bytes shorter and filling starts
            // at 0.
            int pos = parentCluster < 0 ? 0 : 64;
            byte[] dir = new byte[entry.length - 64 + pos];
            if (parentCluster < 0 && layout.bits != 32)
            {
                // The FAT12/16 root goes to the fixed region after both FATs.
                offset = (layout.reservedSectors + 2 * layout.fatSectors) * SECTOR_SIZE;
            }
            else if (parentCluster >= 0)
            {
                putShortEntry(dir, 0, ".          ", entry, entry.cluster);
                putShortEntry(dir, 32, "..         ", entry, parentCluster);
            }

            foreach (Entry child in entry.children)
            {
                if (child.longName != null)
                {
                    // The checksum of the 11-byte short name rotates right by one, then adds each
                    // byte. Every long-name entry carries it, which ties them to the short entry
                    // that follows.
                    int count = (child.longName.Length + 12) / 13;
                    int sum = 0;
                    foreach (byte c in System.Text.Encoding.ASCII.GetBytes(child.shortName))
                    {
                        sum = (((sum & 1) << 7) + (sum >> 1) + c) & 0xFF;
                    }
                    // Parts are written in reverse: the entry holding the last characters comes
                    // first and is flagged with 0x40. 0x0F at offset 11 marks a long-name entry.
                    for (int part = count; part >= 1; part--, pos += 32)
                    {
                        dir[pos] = (byte)(part == count ? part | 0x40 : part);
                        dir[pos + 11] = 0x0F;
                        dir[pos + 13] = (byte)sum;
                        for (int k = 0; k < 13; k++)
                        {
                            int c = (part - 1) * 13 + k;
                            // Past the name come one 0 terminator, then 0xFFFF filler. For 21
                            // characters, part 2 holds characters 13 to 20, a 0, then four 0xFFFF.
                            int unit = c < child.longName.Length ? child.longName[c] : (c == child.longName.Length ? 0 : 0xFFFF);
                            // The 13 UTF-16 units sit in three runs at bytes 1-10, 14-25 and
                            // 28-31, so k = 5 maps to 14 and k = 11 maps to 28.
                            put(dir, pos + (k < 5 ? 1 + k * 2 : (k < 11 ? 4 + k * 2 : 6 + k * 2)), unit, 2);
                        }
                    }
                }
                putShortEntry(dir, pos, child.shortName, child, child.cluster);
                pos += 32;
                // Children of the root get parent 0, while deeper children get this folder's
                // cluster.
                writeEntry(image, child, parentCluster < 0 ? 0 : entry.cluster, layout);
            }
            writeAt(image, offset, dir);
        }

        /// <summary>
        /// Creation, access and write stamps all come from LastWriteTime. The cluster is split into
        /// high and low halves at offsets 20 and 26, and a folder's size is 0.
        /// </summary>
        private static void putShortEntry(byte[] dir, int pos, String name, Entry entry, long cluster)
        {
            System.Text.Encoding.ASCII.GetBytes(name).CopyTo(dir, pos);
            dir[pos + 11] = (byte)(entry.children == null ? 0x20 : 0x10);
            DateTime time = entry.info.LastWriteTime;
            // Times have two-second resolution. 2020-05-06 07:08:10 gives time (7<<11)|(8<<5)|5 =
            // 14597 and date (40<<9)|(5<<5)|6 = 20646.
            int fatTime = (time.Hour << 11) | (time.Minute << 5) | (time.Second / 2);
            int fatDate = ((time.Year - 1980) << 9) | (time.Month << 5) | time.Day;
            put(dir, pos + 14, fatTime, 2);
            put(dir, pos + 16, fatDate, 2);
            put(dir, pos + 18, fatDate, 2);
            put(dir, pos + 20, cluster >> 16, 2);
            put(dir, pos + 22, fatTime, 2);
            put(dir, pos + 24, fatDate, 2);
            put(dir, pos + 26, cluster, 2);
            put(dir, pos + 28, entry.children == null ? entry.length : 0, 4);
        }

        private static byte[] bootSector(Layout layout)
        {
            byte[] boot = new byte[SECTOR_SIZE];
            bool fat32 = layout.bits == 32;
            // FAT12/16 below 65536 sectors use the 16-bit total at offset 19; otherwise the 32-bit
            // total at offset 32 is used, always so for FAT32.
            bool smallVolume = !fat32 && layout.totalSectors < 0x10000;
            boot[0] = 0xEB;
            // A short jump over the parameter block, which is longer for FAT32, followed by a NOP.
            boot[1] = (byte)(fat32 ? 0x58 : 0x3C);
            boot[2] = 0x90;
            System.Text.Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot, 3);
            put(boot, 11, SECTOR_SIZE, 2);
            boot[13] = (byte)layout.clusterSectors;
            put(boot, 14, layout.reservedSectors, 2);
            boot[16] = 2;
            put(boot, 17, layout.rootEntries, 2);
            put(boot, 19, smallVolume ? layout.totalSectors : 0, 2);
            boot[21] = 0xF8;
            put(boot, 22, fat32 ? 0 : layout.fatSectors, 2);
            put(boot, 24, 63, 2);
            put(boot, 26, 255, 2);
            put(boot, 32, smallVolume ? 0 : layout.totalSectors, 4);
            int ext = 36;
            if (fat32)
            {
                // The FAT32 fields are FAT size, root cluster 2, information sector 1 and backup
                // boot sector 6. The extended fields then start at 64 instead of 36.
                put(boot, 36, layout.fatSectors, 4);
                put(boot, 44, 2, 4);
                put(boot, 48, 1, 2);
                put(boot, 50, 6, 2);
                ext = 64;
            }
            // Writes the drive number and extended signature, then a serial from the low 4 bytes
            // of the clock ticks. After that come the 11-byte label and an 8-byte type such as
            // "FAT16   ".
            boot[ext] = 0x80;
            boot[ext + 2] = 0x29;
            put(boot, ext + 3, DateTime.Now.Ticks, 4);
            System.Text.Encoding.ASCII.GetBytes("NO NAME    FAT" + layout.bits + "   ").CopyTo(boot, ext + 7);
            put(boot, 510, 0xAA55, 2);
            return boot;
        }

        private static long endOfChain(int bits)
        {
            // Gives FFF, FFFF or FFFFFFF; FAT32 entries use 28 bits.
            return bits == 32 ? 0xFFFFFFF : (1L << bits) - 1;
        }

        private static void setFat(byte[] fat, int bits, long cluster, long value)
        {
            if (bits == 12)
            {
                // Two entries share three bytes: an odd cluster takes the high twelve bits of its pair.
                int pos = (int)(cluster * 3 / 2);
                int shift = (int)(cluster % 2) * 4;
                // Reads the 16 bits around the pair, clears this cluster's 12 bits and ORs in the
                // value. For example, cluster 3 has pos 4 and shift 4, so the low nibble of byte 4
                // stays with cluster 2.
                put(fat, pos, ((fat[pos] | (fat[pos + 1] << 8)) & ~(0xFFF << shift)) | ((int)value << shift), 2);
                return;
            }
            // FAT16 and FAT32 store 2 or 4 bytes at cluster times 2 or 4.
            put(fat, (int)(cluster * bits / 8), value, bits / 8);
        }

        /// <summary>
        /// Little-endian, the low bytes of value.
        /// </summary>
        private static void put(byte[] data, int pos, long value, int bytes)
        {
            for (int i = 0; i < bytes; i++)
            {
                // Bytes beyond the count are dropped, e.g. only 4 bytes of the tick count are
                // kept.
                data[pos + i] = (byte)(value >> (8 * i));
            }
        }

        private static void writeAt(FileStream image, long offset, byte[] data)
        {
            image.Seek(offset, SeekOrigin.Begin);
            image.Write(data, 0, data.Length);
        }
    }
}
