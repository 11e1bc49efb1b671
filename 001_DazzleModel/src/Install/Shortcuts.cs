/*
 * Parses and writes .lnk files directly with BinaryReader and BinaryWriter. GetShortcuts lists a
 * directory's .lnk files and maps each one through Read. Read checks the header, skips the ID
 * list, takes the target path from the link info through ReadLinkInfo, and reads the string fields
 * in their fixed order; it returns null for a file it cannot parse. Create writes the matching
 * layout, so a file it writes reads back through Read with the same target, arguments and icon
 * location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dazzle.DB;

namespace Dazzle.Install
{
    public interface IShortcut
    {
        /// <summary>The .lnk file itself.</summary>
        string Location { get; }
        string TargetPath { get; }
        string Arguments { get; }
        string IconLocation { get; }
    }

    /// <summary>
    /// Reads and writes shortcut (.lnk) files in the Shell Link binary format: the header, the link
    /// info that holds the target's local path, and the string data (name, relative path, working
    /// directory, arguments, icon location).
    /// </summary>
    public static class Shortcuts
    {
        /// <summary>
        /// The header is 76 bytes, and the header fields Create writes add up to it:
        /// 4+16+4+4+24+4+4+4+12.
        /// </summary>
        const int HeaderSize = 0x4C;
        const int LinkInfoHeaderSize = 0x1C;
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        [Flags]
        enum LinkFlags
        {
            HasLinkTargetIDList = 0x1,
            HasLinkInfo = 0x2,
            HasName = 0x4,
            HasRelativePath = 0x8,
            HasWorkingDir = 0x10,
            HasArguments = 0x20,
            HasIconLocation = 0x40,
            IsUnicode = 0x80
        }

        sealed class Shortcut : IShortcut
        {
            public string Location { get; set; }
            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string IconLocation { get; set; }
        }

        /// <summary>
        /// The shortcuts in directory, or none when it does not exist; a file that is not a
        /// shortcut is skipped.
        /// </summary>
        public static IEnumerable<IShortcut> GetShortcuts(string directory, SearchOption option)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return Enumerable.Empty<IShortcut>();
            // GetFiles lists the files at once, but Select is deferred, so each file is opened
            // only as the result is enumerated, and again on every enumeration.
            return Directory.GetFiles(directory, "*.lnk", option).Select(Read).Where(s => s != null);
        }

        public static IShortcut Read(string location)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(location)))
                {
                    // The first int must equal the header size and the next 16 bytes must equal
                    // the link class id; otherwise the file is rejected as not a shell link.
                    if (reader.ReadInt32() != HeaderSize || new Guid(reader.ReadBytes(16)) != LinkClsid)
                        throw new InvalidDataException("not a shell link");
                    var flags = (LinkFlags)reader.ReadInt32();
                    // 24 header bytes have been read so far (size, class id, flags), so the
                    // remaining 52 are skipped.
                    reader.ReadBytes(HeaderSize - 24);
                    var shortcut = new Shortcut { Location = location };
                    if (flags.HasFlag(LinkFlags.HasLinkTargetIDList))
                        reader.ReadBytes(reader.ReadUInt16());
                    if (flags.HasFlag(LinkFlags.HasLinkInfo))
                        shortcut.TargetPath = ReadLinkInfo(reader);
                    bool unicode = flags.HasFlag(LinkFlags.IsUnicode);
                    // These fields come before arguments in the file and must be read to reach
                    // them, even though their values are dropped.
                    foreach (var skipped in new[] { LinkFlags.HasName, LinkFlags.HasRelativePath, LinkFlags.HasWorkingDir })
                        if (flags.HasFlag(skipped))
                            ReadString(reader, unicode);
                    // A shortcut without arguments gives an empty string; one without an icon
                    // location gives null.
                    shortcut.Arguments = flags.HasFlag(LinkFlags.HasArguments) ? ReadString(reader, unicode) : "";
                    shortcut.IconLocation = flags.HasFlag(LinkFlags.HasIconLocation) ? ReadString(reader, unicode) : null;
                    return shortcut;
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                // A truncated file ends in EndOfStreamException, which is an IOException, so it is
                // traced and skipped like a bad header; other exceptions propagate.
                Tracer.Install.Error(e, "Not a readable shortcut: {0}", location);
                return null;
            }
        }

        /// <summary>
        /// The local base path joined with the common path suffix.
        /// </summary>
        static string ReadLinkInfo(BinaryReader reader)
        {
            // The size field counts itself, so it is written back into the buffer's first four
            // bytes and the rest is read after it; this keeps the structure's offsets valid as
            // indexes into info.
            byte[] info = new byte[reader.ReadInt32()];
            BitConverter.GetBytes(info.Length).CopyTo(info, 0);
            reader.Read(info, 4, info.Length - 4);
            int localBasePath = BitConverter.ToInt32(info, 16);
            int commonPathSuffix = BitConverter.ToInt32(info, 24);
            // A link info with no local base path, offset 0, gives a null target; otherwise the
            // base path and the suffix are each read up to their zero byte.
            return localBasePath == 0 ? null : AnsiString(info, localBasePath) + AnsiString(info, commonPathSuffix);
        }

        static string AnsiString(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            // Reads up to the next zero byte, or to the end of the data when there is none.
            return Encoding.Default.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
        }

        static string ReadString(BinaryReader reader, bool unicode)
        {
            // The count is in characters, so Unicode strings take two bytes each.
            int count = reader.ReadUInt16();
            return unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
        }

        /// <summary>
        /// Writes a shortcut at location to the local file target.
        /// </summary>
        public static void Create(string location, string target, string arguments, string workingDirectory,
            string iconLocation, string description)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(location));
            // The target always goes into the link info as a local path; no ID list or relative
            // path is written.
            var flags = LinkFlags.HasLinkInfo | LinkFlags.IsUnicode;
            // Empty strings are left out along with their flags. The rest keep the format's order
            // (name, working directory, arguments, icon location), which Read depends on.
            var strings = new[]
            {
                (LinkFlags.HasName, description),
                (LinkFlags.HasWorkingDir, workingDirectory),
                (LinkFlags.HasArguments, arguments),
                (LinkFlags.HasIconLocation, iconLocation)
            }.Where(s => !string.IsNullOrEmpty(s.Item2)).ToArray();
            foreach (var s in strings)
                flags |= s.Item1;

            using (var writer = new BinaryWriter(File.Create(location)))
            {
                writer.Write(HeaderSize);
                writer.Write(LinkClsid.ToByteArray());
                writer.Write((int)flags);
                writer.Write(0);                // file attributes
                writer.Write(new byte[24]);     // creation, access and write times
                writer.Write(0);                // file size
                writer.Write(0);                // icon index
                writer.Write(1);                // show normal
                writer.Write(new byte[12]);     // hot key and reserved

                byte[] path = Encoding.Default.GetBytes(target + "\0");
                byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 }; // a fixed disk, no label
                int volumeOffset = LinkInfoHeaderSize;
                int pathOffset = volumeOffset + volume.Length;
                int suffixOffset = pathOffset + path.Length;
                // The link info size covers the zero byte after the path. With target C:\a.exe,
                // the path starts at 28+17=45, its 9 bytes put the suffix at 54, and the size is
                // 55.
                writer.Write(suffixOffset + 1);
                writer.Write(LinkInfoHeaderSize);
                writer.Write(1);                // volume id and local base path
                writer.Write(volumeOffset);
                writer.Write(pathOffset);
                writer.Write(0);                // no network path
                writer.Write(suffixOffset);
                writer.Write(volume);
                writer.Write(path);
                writer.Write((byte)0);          // empty common path suffix

                foreach (var s in strings)
                {
                    // The length is written in characters to match the UTF-16 bytes that follow,
                    // as IsUnicode is set.
                    writer.Write((ushort)s.Item2.Length);
                    writer.Write(Encoding.Unicode.GetBytes(s.Item2));
                }
                writer.Write(0);                // no extra data
            }
        }
    }
}
