// Stand-in for the HEIDENHAIN DNC COM library and the CNC control behind it, simulated in this process
// (state in SimulatedControl; drive TNC:\ with TNC:\table is the folder $TNC_DRIVE, else ./TNC): only the members called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using static HeidenhainDNCLib.SimulatedControl;

namespace HeidenhainDNCLib
{
    public enum DNC_INTERFACE_OBJECT { DNC_INTERFACE_JHAUTOMATIC = 0, DNC_INTERFACE_JHCONFIGURATION = 1, DNC_INTERFACE_JHERROR = 2, DNC_INTERFACE_JHPROCESSDATA = 3, DNC_INTERFACE_JHVERSION = 4, DNC_INTERFACE_JHFILESYSTEM = 5, DNC_INTERFACE_JHDATAACCESS = 9 }
    public enum DNC_STS_PROGRAM { DNC_PRG_STS_IDLE, DNC_PRG_STS_RUNNING, DNC_PRG_STS_STOPPED, DNC_PRG_STS_INTERRUPTED, DNC_PRG_STS_FINISHED, DNC_PRG_STS_ERROR, DNC_PRG_STS_NOT_SELECTED }
    public enum DNC_EXEC_MODE { DNC_EXEC_MANUAL, DNC_EXEC_MDI, DNC_EXEC_RPF, DNC_EXEC_SINGLESTEP, DNC_EXEC_AUTOMATIC, DNC_EXEC_OTHER }
    public enum DNC_AXISTYPE { DNC_AXISTYPE_MAIN_LINEAR, DNC_AXISTYPE_MAIN_ROTARY, DNC_AXISTYPE_AUX_LINEAR, DNC_AXISTYPE_AUX_ROTARY, DNC_AXISTYPE_SPINDLE }
    public enum DNC_SW_TYPE { DNC_SW_TYPE_MC = 0, DNC_SW_TYPE_PLC = 2 }
    public enum DNC_ERROR_GROUP { DNC_EG_NONE, DNC_EG_OPERATING, DNC_EG_PROGRAMING, DNC_EG_PLC, DNC_EG_GENERAL }
    public enum DNC_DATA_UNIT_SELECT { DNC_DATA_UNIT_SELECT_INCH, DNC_DATA_UNIT_SELECT_METRIC }
    public enum DNC_DATAENTRY_PROPKIND { DNC_DATAENTRY_PROPKIND_DATA }

    // Tests may set the state.
    public static class SimulatedControl
    {
        public static int feed = 100, speed = 100, rapid = 100;
        public static string selectedProgram = "";
        public static List<IJHProgramPosition> executionPoint = new List<IJHProgramPosition>();
        public static DNC_STS_PROGRAM programStatus = DNC_STS_PROGRAM.DNC_PRG_STS_NOT_SELECTED;
        public static DNC_EXEC_MODE executionMode = DNC_EXEC_MODE.DNC_EXEC_MANUAL;
        public static List<IJHAxisInfoList> channels = new List<IJHAxisInfoList> { "XYZ".Select((name, i) => new IJHAxisInfo { lAxisId = i, bstrAxisName = name + "" }).into(new IJHAxisInfoList()) };
        public static Dictionary<string, double> positions = new Dictionary<string, double>();
        public static List<KeyValuePair<int, string>> errors = new List<KeyValuePair<int, string>>();
        public static TimeSpan runningTime, spindleRunningTime;
        public static DateTime? started;
        public static Dictionary<string, string> plcMemory = new Dictionary<string, string>();
        public const string sik = "SIMULATED-SIK-0001", ncSoftware = "SIMULATED-NC-0001";

        internal static string map(string controlPath)
        {
            string folder = Environment.GetEnvironmentVariable("TNC_DRIVE") ?? Path.GetFullPath("TNC");
            Directory.CreateDirectory(Path.Combine(folder, "table"));
            string path = Regex.Replace(controlPath, @"^TNC:", "", RegexOptions.IgnoreCase).TrimStart('\\');
            return Path.Combine(folder, path.Replace('\\', Path.DirectorySeparatorChar));
        }

        internal static L into<L, T>(this IEnumerable<T> items, L list) where L : List<T>
        {
            list.AddRange(items);
            return list;
        }
    }

    public class JHMachineInProcess
    {
        /// <summary>
        /// Only checks that the registry entry exists and never contacts its Host or Port, unlike
        /// the DNC library, which opens a connection to the control.
        /// </summary>
        public void ConnectRequest(string connectionName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\HEIDENHAIN\\DNC\\Connections\\" + connectionName))
            {
                if (key == null)
                {
                    throw new COMException("No DNC connection named " + connectionName);
                }
            }
            started = started ?? DateTime.Now;
        }

        // DNC_INTERFACE_JHAUTOMATIC: JHAutomatic, ...
        public dynamic GetInterface(DNC_INTERFACE_OBJECT kind)
        {
            return Activator.CreateInstance(GetType().Assembly.GetType("HeidenhainDNCLib." + kind.ToString().Substring(14), true, true));
        }
    }

    public class IJHProgramPosition { public string programName; public int blockNumber; public string blockContent; }
    public class IJHCutterLocation { public string bstrCoordinateName; public double dPosition; }
    public class IJHChannelInfo { public int lChannelId; public IJHAxisInfoList pAxisInfoList; }
    public class IJHAxisInfo { public int lAxisId; public DNC_AXISTYPE axisType; public string bstrAxisName; }
    public class IJHSoftwareVersion { public DNC_SW_TYPE softwareType; public string bstrIdentNr; }
    public class IJHDirectoryEntry { public string name; public double size; }
    public class JHFileAttributes { }

    public class IJHProgramPositionList : List<IJHProgramPosition> { }
    public class IJHCutterLocationList : List<IJHCutterLocation> { }
    public class IJHChannelInfoList : List<IJHChannelInfo> { }
    public class IJHAxisInfoList : List<IJHAxisInfo> { }
    public class IJHSoftwareVersionList : List<IJHSoftwareVersion> { }
    public class IJHDirectoryEntryList : List<IJHDirectoryEntry> { }
    public class IJHDataEntry2List : List<IJHDataEntry2> { }

    public class JHAutomatic
    {
        public void GetOverrideInfo(ref object feed, ref object speed, ref object rapid)
        {
            feed = SimulatedControl.feed;
            speed = SimulatedControl.speed;
            rapid = SimulatedControl.rapid;
        }

        public void SetOverrideFeed(int value) { feed = value; }
        public void SetOverrideSpeed(int value) { speed = value; }
        public void SetOverrideRapid(int value) { rapid = value; }

        public IJHProgramPositionList GetExecutionPoint(ref object selectedProgram)
        {
            selectedProgram = SimulatedControl.selectedProgram;
            return executionPoint.into(new IJHProgramPositionList());
        }

        public DNC_STS_PROGRAM GetProgramStatus() { return programStatus; }
        public DNC_EXEC_MODE GetExecutionMode() { return executionMode; }

        public IJHCutterLocationList GetCutterLocation(int channel)
        {
            double position;
            return channels[channel].Select(axis => new IJHCutterLocation
            {
                bstrCoordinateName = axis.bstrAxisName,
                dPosition = positions.TryGetValue(axis.bstrAxisName, out position) ? position : 0
            }).into(new IJHCutterLocationList());
        }
    }

    public class JHConfiguration
    {
        public IJHChannelInfoList GetChannelInfo()
        {
            return channels.Select((axes, i) => new IJHChannelInfo { lChannelId = i, pAxisInfoList = axes }).into(new IJHChannelInfoList());
        }
    }

    public class JHError
    {
        private int next;

        public void GetFirstError(ref object group, ref object number, ref object errorClass, ref object text, ref object channel)
        {
            next = 0;
            GetNextError(ref group, ref number, ref errorClass, ref text, ref channel);
        }

        public void GetNextError(ref object group, ref object number, ref object errorClass, ref object text, ref object channel)
        {
            group = DNC_ERROR_GROUP.DNC_EG_NONE;
            if (next < errors.Count)
            {
                group = DNC_ERROR_GROUP.DNC_EG_OPERATING;
                number = errors[next].Key;
                text = errors[next++].Value;
                errorClass = channel = 0;
            }
        }
    }

    public class JHProcessData
    {
        public void GetMachineRunningTime(ref object hours, ref object minutes) { split(runningTime, ref hours, ref minutes); }
        public void GetMachineUpTime(ref object hours, ref object minutes) { split(DateTime.Now - started.Value, ref hours, ref minutes); }
        /// <summary>
        /// Answers the machine up time, whereas the library reports the NC up time as a separate
        /// counter.
        /// </summary>
        public void GetNcUpTime(ref object hours, ref object minutes) { GetMachineUpTime(ref hours, ref minutes); }

        /// <summary>
        /// timerId is ignored, so every timer answers spindleRunningTime; the library reads the
        /// timer that is named.
        /// </summary>
        public void GetSpindleRunningTime(int timerId, ref object hours, ref object minutes) { split(spindleRunningTime, ref hours, ref minutes); }

        private static void split(TimeSpan time, ref object hours, ref object minutes)
        {
            hours = (int)time.TotalHours;
            minutes = time.Minutes;
        }
    }

    public class JHVersion
    {
        public string GetSik() { return sik; }
        public string GetVersionComInterface() { return typeof(JHVersion).Assembly.GetName().Version.ToString(); }

        public IJHSoftwareVersionList GetVersionNcSoftware()
        {
            return new IJHSoftwareVersionList
            {
                new IJHSoftwareVersion { softwareType = DNC_SW_TYPE.DNC_SW_TYPE_PLC, bstrIdentNr = "SIMULATED-PLC-0001" },
                new IJHSoftwareVersion { softwareType = DNC_SW_TYPE.DNC_SW_TYPE_MC, bstrIdentNr = ncSoftware }
            };
        }
    }

    public class JHFileSystem
    {
        /// <summary>
        /// Always answers the drive root, since no current directory is tracked here.
        /// </summary>
        public string GetCurrentDirectory() { return "TNC:\\"; }

        public void GetDiskSpace(string path, ref object free, ref object total)
        {
            DriveInfo disk = new DriveInfo(map(path));
            free = disk.AvailableFreeSpace;
            total = disk.TotalSize;
        }

        public void MakeDirectory(string path) { Directory.CreateDirectory(map(path)); }
        public void DeleteDirectory(string path) { Directory.Delete(map(path)); }

        public void DeleteFile(string path)
        {
            string file = map(path);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("No file " + path);
            }
            File.Delete(file);
        }

        /// <summary>
        /// select and mask are ignored and every entry is listed, whereas the library filters the
        /// listing by these attributes.
        /// </summary>
        public IJHDirectoryEntryList ReadDirectory(string path, JHFileAttributes select, JHFileAttributes mask)
        {
            return new DirectoryInfo(map(path)).GetFileSystemInfos().Select(entry => new IJHDirectoryEntry
            {
                name = entry.Name,
                size = entry is FileInfo ? ((FileInfo)entry).Length : 0
            }).into(new IJHDirectoryEntryList());
        }

        public void ReceiveFile(string controlSource, string pcDestination) { File.Copy(map(controlSource), pcDestination, true); }
        public void TransmitFile(string pcSource, string controlDestination) { File.Copy(pcSource, map(controlDestination), true); }
    }

    public class JHDataAccess
    {
        // \PLC\memory\<operand>\<address>; \TABLE\TOOL or \TABLE\TOOL_P and the entries below them.
        public IJHDataEntry2 GetDataEntry2(string path, DNC_DATA_UNIT_SELECT unit, bool asString)
        {
            Match table = Regex.Match(path, @"^\\TABLE\\(TOOL(_P)?)(\\.+)?$");
            if (Regex.IsMatch(path, @"^\\PLC\\memory\\[MIOTCBWD]\\\d+$"))
            {
                return new IJHDataEntry2 { name = path.Split('\\')[4], plcAddress = path };
            }
            if (!table.Success)
            {
                throw new COMException("No data entry " + path);
            }
            string file = map(table.Groups[2].Success ? "table\\tool_p.tch" : "table\\tool.t");
            string[] lines = File.ReadAllLines(file);
            MatchCollection columns = Regex.Matches(lines[1], @"\S+");
            IJHDataEntry2 entry = new IJHDataEntry2 { name = table.Groups[1].Value, file = file, children = { new IJHDataEntry2 { name = columns[0].Value, file = file } } };
            for (int line = 2; line < lines.Length && !lines[line].StartsWith("[END]"); line++)
            {
                IJHDataEntry2 row = new IJHDataEntry2 { file = file };
                for (int k = 0; k < columns.Count; k++)
                {
                    row.children.Add(new IJHDataEntry2 { name = columns[k].Value, file = file, line = line, start = columns[k].Index, end = k + 1 < columns.Count ? columns[k + 1].Index : int.MaxValue });
                }
                row.name = IJHDataEntry2.cell(lines[line], row.children[0]);
                entry.children[0].children.Add(row);
            }
            foreach (string part in path.Split('\\').Skip(3))
            {
                entry = entry.children.First(child => child.name == part);
            }
            return entry;
        }
    }

    // A node with children, a cell of a table file (line, columns start to end) or a PLC address.
    public class IJHDataEntry2
    {
        internal string name, file, plcAddress;
        internal int line, start, end;
        internal IJHDataEntry2List children = new IJHDataEntry2List();
        private object value;
        private bool changed;

        public string bstrName { get { return name; } }
        public IJHDataEntry2List childList2 { get { return children; } }

        public object this[DNC_DATAENTRY_PROPKIND kind]
        {
            get { return value; }
            set { this.value = value; changed = true; }
        }

        public void ReadTreeValues(DNC_DATAENTRY_PROPKIND kind) { transfer(false); }
        public void WriteTreeValues(bool all) { transfer(true); }

        internal static string cell(string line, IJHDataEntry2 entry)
        {
            return line.Length <= entry.start ? null : line.Substring(entry.start, Math.Min(entry.end, line.Length) - entry.start).Trim();
        }

        private IEnumerable<IJHDataEntry2> leaves()
        {
            return children.Count == 0 ? new[] { this } : children.SelectMany(child => child.leaves());
        }

        // Reads the values below this entry from the control, or writes the changed ones to it.
        private void transfer(bool write)
        {
            lock (plcMemory)
            {
                string[] lines = file == null ? null : File.ReadAllLines(file);
                foreach (IJHDataEntry2 leaf in leaves())
                {
                    string stored;
                    if (!write)
                    {
                        leaf.value = leaf.file != null ? cell(lines[leaf.line], leaf) : plcMemory.TryGetValue(leaf.plcAddress, out stored) ? stored : "0";
                    }
                    else if (leaf.changed && leaf.file == null)
                    {
                        plcMemory[leaf.plcAddress] = leaf.value + "";
                    }
                    else if (leaf.changed)
                    {
                        string text = leaf.value + "";
                        int width = leaf.end < int.MaxValue ? leaf.end - leaf.start : Math.Max(text.Length, lines[leaf.line].Length - leaf.start);
                        lines[leaf.line] = lines[leaf.line].PadRight(leaf.start + width).Remove(leaf.start, width).Insert(leaf.start, text.PadRight(width));
                    }
                    leaf.changed = false;
                }
                if (write && file != null)
                {
                    File.WriteAllLines(file, lines);
                }
            }
        }
    }
}
