/*
 * Models entries of a remote directory listing and turns raw listing lines into them.
 * FTPFileFactory picks a Unix or Windows parser from the server's system reply. On a Parse call
 * whose lines the current parser cannot read, it may switch to the other parser. It then passes
 * each non-blank line to that parser and drops "." and "..". Each parser matches a line with one
 * regular expression and builds an FTPFile from the groups, keeping the raw line and a format tag.
 * PortRange separately holds the local port bounds for active-mode data connections.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>A file or directory in a remote listing.</summary>
    public class FTPFile
    {
        /// <summary>Listing formats.</summary>
        public const int UNKNOWN = -1, WINDOWS = 0, UNIX = 1;

        /// <summary>
        /// Only the constructor taking a type and raw line changes this, so entries built from a
        /// name and size alone report UNKNOWN and have a null Raw.
        /// </summary>
        private int type = UNKNOWN;
        private string raw;
        private string name;
        private string path;
        private long size;
        private bool isDir;
        private bool isLink;
        private string linkedName;
        private DateTime lastModified;
        private string permissions;
        private string owner;
        private string group;
        /// <summary>
        /// Starts at 1 so entries not read from a Unix listing still report one link;
        /// UnixFileParser overwrites it with the listing's count.
        /// </summary>
        private int linkCount = 1;
        private FTPFile[] children;

        public FTPFile(string name, long size, bool isDir, DateTime lastModified)
        {
            this.name = name;
            this.size = size;
            this.isDir = isDir;
            this.lastModified = lastModified;
        }

        public FTPFile(string name, long size, bool isDir, DateTime lastModified, string path)
            : this(name, size, isDir, lastModified)
        {
            this.path = path;
        }

        /// <summary>
        /// The ref DateTime is only read here and handed to the chained constructor, which stores
        /// it in the field.
        /// </summary>
        public FTPFile(int type, string raw, string name, long size, bool isDir, ref DateTime lastModified)
            : this(name, size, isDir, lastModified)
        {
            this.type = type;
            this.raw = raw;
        }

        public int Type { get { return type; } }
        public string Raw { get { return raw; } }
        public string Name { get { return name; } set { name = value; } }
        public string Path { get { return path; } set { path = value; } }
        public long Size { get { return size; } set { size = value; } }
        public bool Dir { get { return isDir; } set { isDir = value; } }
        public bool Link { get { return isLink; } set { isLink = value; } }
        public string LinkedName { get { return linkedName; } set { linkedName = value; } }
        public DateTime LastModified { get { return lastModified; } set { lastModified = value; } }
        public string Permissions { get { return permissions; } set { permissions = value; } }
        public string Owner { get { return owner; } set { owner = value; } }
        public string Group { get { return group; } set { group = value; } }
        public int LinkCount { get { return linkCount; } set { linkCount = value; } }
        public FTPFile[] Children { get { return children; } set { children = value; } }

        /// <summary>The name the server knows the file by where it differs from Name; null if none.</summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Sets the modification time to one read from the server (GetLastWriteTime), which
        /// already includes the connection's time difference, as the listing's times do.
        /// </summary>
        public void SetLastWriteTime(DateTime lastWriteTime, TimeSpan timeDifference)
        {
            lastModified = lastWriteTime;
        }

        public override string ToString()
        {
            // Returns the listing line when there is one; otherwise it builds a short line of "d"
            // or "-", then size, time and name.
            return raw ?? string.Format("{0} {1} {2} {3}", isDir ? "d" : "-", size, lastModified, name);
        }
    }

    /// <summary>Parses one line of a directory listing.</summary>
    public abstract class FTPFileParser
    {
        /// <summary>
        /// The setter turns null into the invariant culture, so ParseDate always has a culture for
        /// month names.
        /// </summary>
        private CultureInfo parsingCulture = CultureInfo.InvariantCulture;

        /// <summary>Culture used for month names and dates.</summary>
        public CultureInfo ParsingCulture { get { return parsingCulture; } set { parsingCulture = value ?? CultureInfo.InvariantCulture; } }

        /// <summary>Whether this parser understands the lines.</summary>
        public abstract bool IsValidFormat(string[] listing);

        /// <summary>Parses a line; null for lines that describe no file (e.g. "total 4").</summary>
        public abstract FTPFile Parse(string raw);

        /// <summary>Whether the listing gives seconds in its times.</summary>
        public virtual bool TimeIncludesSeconds { get { return false; } }

        /// <summary>Whether any line of the listing has the parser's line format.</summary>
        protected static bool AnyLineMatches(Regex line, string[] listing)
        {
            // One matching line is enough, so header lines such as "total 4" do not rule a format
            // out; an empty listing never matches.
            foreach (string s in listing)
                if (line.IsMatch(s))
                    return true;
            return false;
        }
    }

    /// <summary>Unix "ls -l" listings.</summary>
    public class UnixFileParser : FTPFileParser
    {
        /// <summary>
        /// Groups: 1 is the type letter, 2 the rest of the permissions, 3 the link count, 4 and 5
        /// the optional owner and group, 6 the size, 7 to 9 the month, day and time-or-year, and 10
        /// the name with any link target.
        /// </summary>
        private static readonly Regex line = new Regex(
            @"^([-dlbcpsDLBCPS])(\S{9,})\s+(\d+)\s+(?:(\S+)\s+)?(?:(\S+)\s+)?(\d+)\s+(\w{3})\s+(\d{1,2})\s+(\d{1,2}:\d{2}(?::\d{2})?|\d{4})\s(.*)$");

        public override bool IsValidFormat(string[] listing)
        {
            return AnyLineMatches(line, listing);
        }

        public override FTPFile Parse(string raw)
        {
            Match m = line.Match(raw);
            if (!m.Success)
                return null;
            // Lower-casing lets the upper-case type letters the pattern allows count too, so "D"
            // is a directory and "L" a link.
            char t = char.ToLower(m.Groups[1].Value[0]);
            string name = m.Groups[10].Value;
            string linked = null;
            if (t == 'l')
            {
                // A symlink's name field reads "name -> target". The test is arrow > 0, so an
                // arrow at position 0 leaves the whole text as the name.
                int arrow = name.IndexOf(" -> ");
                if (arrow > 0)
                {
                    linked = name.Substring(arrow + 4);
                    name = name.Substring(0, arrow);
                }
            }
            DateTime modified = ParseDate(m.Groups[7].Value, m.Groups[8].Value, m.Groups[9].Value);
            FTPFile f = new FTPFile(FTPFile.UNIX, raw, name, long.Parse(m.Groups[6].Value), t == 'd', ref modified);
            // Joins groups 1 and 2, so the stored permissions keep the leading type letter.
            f.Permissions = m.Groups[1].Value + m.Groups[2].Value;
            f.LinkCount = int.Parse(m.Groups[3].Value);
            // When the listing omits owner or group, the unmatched group's Value is an empty
            // string, so these become "" rather than null.
            f.Owner = m.Groups[4].Value;
            f.Group = m.Groups[5].Value;
            f.Link = t == 'l';
            f.LinkedName = linked;
            return f;
        }

        private DateTime ParseDate(string month, string day, string timeOrYear)
        {
            // The month is read from its abbreviated name, which must be in ParsingCulture's month
            // names or ParseExact throws.
            int mon = DateTime.ParseExact(month, "MMM", ParsingCulture).Month;
            int d = int.Parse(day);
            // A four-digit year in place of a time means an older file; it gets that year at
            // midnight.
            if (timeOrYear.IndexOf(':') < 0)
                return new DateTime(int.Parse(timeOrYear), mon, d);
            string[] hm = timeOrYear.Split(':');
            DateTime now = DateTime.Now;
            // a listing gives no year for recent files: the latest date not in the future
            int year = now.Year;
            if (new DateTime(year, mon, Math.Min(d, DateTime.DaysInMonth(year, mon))) > now.AddDays(2))
                year--;
            // The day is capped at the month's length, so day 29 in February of a non-leap year
            // becomes 28 instead of throwing. A third time part, when present, becomes the
            // seconds.
            return new DateTime(year, mon, Math.Min(d, DateTime.DaysInMonth(year, mon)), int.Parse(hm[0]), int.Parse(hm[1]), hm.Length > 2 ? int.Parse(hm[2]) : 0);
        }
    }

    /// <summary>Windows (IIS, MS-DOS style) listings.</summary>
    public class WindowsFileParser : FTPFileParser
    {
        private static readonly Regex line = new Regex(
            @"^(\d{2}-\d{2}-\d{2,4})\s+(\d{1,2}:\d{2}(?:[AaPp][Mm])?)\s+(<DIR>|\d+)\s+(.+)$");

        public override bool IsValidFormat(string[] listing)
        {
            return AnyLineMatches(line, listing);
        }

        public override FTPFile Parse(string raw)
        {
            Match m = line.Match(raw);
            if (!m.Success)
                return null;
            // These formats cover two- or four-digit years with a 12-hour clock with AM/PM or a
            // 24-hour clock. For example, "09:05PM" fits the hh:mmtt forms, "9:05PM" the h:mmtt
            // forms and "21:05" the HH:mm forms.
            string[] formats = { "MM-dd-yy hh:mmtt", "MM-dd-yyyy hh:mmtt", "MM-dd-yy HH:mm", "MM-dd-yyyy HH:mm", "MM-dd-yy h:mmtt", "MM-dd-yyyy h:mmtt" };
            // The time is upper-cased so a lower-case "pm" still matches the AM/PM designator; the
            // invariant culture is used here rather than ParsingCulture.
            DateTime modified = DateTime.ParseExact(m.Groups[1].Value + " " + m.Groups[2].Value.ToUpperInvariant(),
                formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            // Directory lines carry "<DIR>" where the size would be, so directories get size 0.
            bool dir = m.Groups[3].Value == "<DIR>";
            return new FTPFile(FTPFile.WINDOWS, raw, m.Groups[4].Value, dir ? 0 : long.Parse(m.Groups[3].Value), dir, ref modified);
        }
    }

    /// <summary>Turns listing lines into FTPFile objects, picking the parser from the system type or the lines.</summary>
    public class FTPFileFactory
    {
        private FTPFileParser parser;
        private bool userParser;
        private string system;
        private CultureInfo parsingCulture = CultureInfo.InvariantCulture;

        /// <summary>A factory for the server's system type (the SYST reply).</summary>
        public FTPFileFactory(string system)
        {
            this.system = system;
            // A null or unrecognised system reply falls through to the Unix parser.
            string s = system == null ? "" : system.Trim().ToUpperInvariant();
            if (s.StartsWith("WINDOWS") || s.StartsWith("WIN32"))
                parser = new WindowsFileParser();
            else
                parser = new UnixFileParser();
        }

        /// <summary>A factory that always uses the given parser.</summary>
        public FTPFileFactory(FTPFileParser parser)
        {
            this.parser = parser;
            userParser = true;
        }

        /// <summary>The parser in use.</summary>
        public FTPFileParser FileParser { get { return parser; } }

        public string System { get { return system; } }

        public CultureInfo ParsingCulture
        {
            get { return parsingCulture; }
            // The value is pushed to the current parser. A parser chosen by the system constructor
            // keeps its invariant culture until this is set.
            set { parsingCulture = value ?? CultureInfo.InvariantCulture; parser.ParsingCulture = parsingCulture; }
        }

        /// <summary>Whether the parser gives seconds in times.</summary>
        public bool TimeIncludesSeconds { get { return parser.TimeIncludesSeconds; } }

        /// <summary>Parses the lines; "." and ".." and lines describing no file are left out.</summary>
        public FTPFile[] Parse(string[] lines)
        {
            // Detection runs only for factory-chosen parsers and non-empty input. It switches only
            // when the current parser matches no line and the other matches at least one; if
            // neither matches, the current parser stays and each line it cannot read yields null.
            if (!userParser && lines.Length > 0 && !parser.IsValidFormat(lines))
            {
                FTPFileParser other = parser is UnixFileParser ? (FTPFileParser)new WindowsFileParser() : new UnixFileParser();
                if (other.IsValidFormat(lines))
                {
                    other.ParsingCulture = parsingCulture;
                    // The switch persists, so later Parse calls start with the parser that worked.
                    parser = other;
                }
            }
            ArrayList files = new ArrayList();
            foreach (string l in lines)
            {
                // Null and blank lines are skipped before parsing so they never reach the regex.
                if (l == null || l.Trim().Length == 0)
                    continue;
                FTPFile f = parser.Parse(l);
                // Null results, meaning lines that describe no file, are dropped here along with
                // the "." and ".." entries.
                if (f != null && f.Name != "." && f.Name != "..")
                    files.Add(f);
            }
            return (FTPFile[])files.ToArray(typeof(FTPFile));
        }
    }

    /// <summary>Range of local ports used for active-mode data connections.</summary>
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class PortRange
    {
        /// <summary>
        /// These initial values match the DefaultValue attributes below, which the component model
        /// uses to tell whether a property differs from its default.
        /// </summary>
        private int lowPort = 1024;
        private int highPort = 5000;
        private bool useOSAssignment = true;

        [System.ComponentModel.DefaultValue(1024)]
        public int LowPort { get { return lowPort; } set { lowPort = value; } }

        [System.ComponentModel.DefaultValue(5000)]
        public int HighPort { get { return highPort; } set { highPort = value; } }

        /// <summary>If true the operating system chooses the port.</summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool UseOSAssignment { get { return useOSAssignment; } set { useOSAssignment = value; } }

        public override string ToString()
        {
            // In OS-assigned mode the bounds are not shown, e.g. "OS assigned"; otherwise the
            // result reads "1024-5000" with the defaults.
            return useOSAssignment ? "OS assigned" : lowPort + "-" + highPort;
        }
    }
}
