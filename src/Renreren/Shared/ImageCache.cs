/*
 * The disk cache of painted images (the panorama pixel files, gzip under Dir, named
 * <kind>_<id>_<tag>.bin), beside TextureDisk's cache of finished textures in Dir/tex. Tag names the
 * painting code that made a file; Prune deletes the files of any other tag, so images painted by
 * older code are painted again. Loaded and Painted count, for the stats line, how many images came
 * from disk and how many were painted this session. Short turns a long painter constant into the
 * 12-character tag that file and object names carry.
 */
using System;
using System.IO;

namespace Renreren.Shared
{
    internal static class ImageCache
    {
        /// <summary>Null until the paint cache is configured: then nothing is pruned.</summary>
        public static string Dir;
        public static string Tag;
        public static int Loaded, Painted;

        /// <summary>12 lowercase hex characters of a 64-bit FNV-1a hash of the whole string.</summary>
        public static string Short(string s)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in s) h = (h ^ c) * 1099511628211UL;
            return h.ToString("x16").Substring(0, 12);
        }

        /// <summary>Deletes every file in Dir (not its sub-folders) except the images of the current Tag; returns how many went.</summary>
        public static int Prune()
        {
            if (string.IsNullOrEmpty(Dir) || !Directory.Exists(Dir)) return 0;
            string keep = "_" + Tag + ".bin";
            int removed = 0;
            foreach (string f in Directory.GetFiles(Dir))
            {
                if (!string.IsNullOrEmpty(Tag) && f.EndsWith(keep, StringComparison.Ordinal)) continue;
                try { File.Delete(f); removed++; } catch (Exception) { }
            }
            return removed;
        }
    }
}
