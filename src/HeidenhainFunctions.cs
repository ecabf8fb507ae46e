/*
 * Wraps calls on the DNC interface objects so that none of them throws. Each public method runs
 * its work inside call, which catches any exception, prints it to the console and answers a
 * failure value such as "ERROR", false, -1, NaN or null. COM objects obtained during the work are
 * registered with keep and released in call's finally block after the body has returned. Any value
 * a method needs must therefore be copied out of those objects before the lambda returns. Reads of
 * tool and magazine data look up a dictionary of rows the caller passes in, while writes go
 * through JHDataAccess.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HeidenhainDNCLib;

namespace Heidenhain
{
    public class HeidenhainFunctions
    {
        /// <summary>
        /// Matches the hours and minutes getters of JHProcessData, so getTime can take any of them
        /// as a method group or through an adapting lambda.
        /// </summary>
        private delegate void TimeReader(ref object hours, ref object minutes);

        /// <summary>
        /// Releases only COM wrappers: null and plain .NET objects are skipped, because
        /// Marshal.ReleaseComObject throws ArgumentException for an object that is not a COM
        /// object.
        /// </summary>
        public static void releaseObject(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                Marshal.ReleaseComObject(obj);
            }
        }

        // Answers failure on an exception; releases what the call obtained, the last first.
        private static T call<T>(T failure, Func<List<object>, T> body)
        {
            // Filled by keep while body runs; these objects are released as soon as body returns,
            // so its result must not still depend on them.
            List<object> obtained = new List<object>();
            try
            {
                return body(obtained);
            }
            catch (Exception exc)
            {
                // The exception only reaches the console; callers see just the failure value and
                // cannot tell one cause from another.
                Console.WriteLine(exc);
                return failure;
            }
            finally
            {
                // Runs after success and failure alike, so objects kept before a throw are still
                // released.
                obtained.ForEach(releaseObject);
            }
        }

        /// <summary>
        /// Inserting at the front makes the finally block release the newest object first, so for
        /// list[axis] the element goes before the list it came from. Returning obj lets a call wrap
        /// an expression inline.
        /// </summary>
        private static T keep<T>(List<object> obtained, T obj)
        {
            obtained.Insert(0, obj);
            return obj;
        }

        private static string callForString(Func<object> body)
        {
            // Appending "" turns a null result into an empty string and any other result into its
            // ToString, so an enum answer becomes its member name.
            return call("ERROR", obtained => body() + "");
        }

        private static bool callForBool(Action body)
        {
            // True means only that the action ran without throwing.
            return call(false, obtained =>
            {
                body();
                return true;
            });
        }

        private static string getOverride(JHAutomatic automatic, int index)
        {
            return callForString(() =>
            {
                // GetOverrideInfo fills feed, speed and rapid in that order, and index 0, 1 or 2
                // picks one of them; the three public getters below differ only in that index.
                object[] overrides = new object[3];
                automatic.GetOverrideInfo(ref overrides[0], ref overrides[1], ref overrides[2]);
                return overrides[index];
            });
        }

        public static string getFeedRate(JHAutomatic automatic)
        {
            return getOverride(automatic, 0);
        }

        public static string getOverrideSpeed(JHAutomatic automatic)
        {
            return getOverride(automatic, 1);
        }

        public static string getRapidOverride(JHAutomatic automatic)
        {
            return getOverride(automatic, 2);
        }

        public static bool setFeedRate(JHAutomatic automatic, int value)
        {
            return callForBool(() => automatic.SetOverrideFeed(value));
        }

        public static bool setSpeedOverride(JHAutomatic automatic, int value)
        {
            return callForBool(() => automatic.SetOverrideSpeed(value));
        }

        public static bool setRapidOverride(JHAutomatic automatic, int value)
        {
            return callForBool(() => automatic.SetOverrideRapid(value));
        }

        public static string getProgramName(JHAutomatic automatic)
        {
            return call("ERROR", obtained =>
            {
                object selectedProgram = null;
                // The name comes back through the ref argument; the returned position list is kept
                // only so that it gets released.
                keep(obtained, automatic.GetExecutionPoint(ref selectedProgram));
                return selectedProgram + "";
            });
        }

        public static string getProgramBlockContent(JHAutomatic automatic)
        {
            return call("ERROR", obtained =>
            {
                object selectedProgram = null;
                IJHProgramPositionList positions = keep(obtained, automatic.GetExecutionPoint(ref selectedProgram));
                // The last position in the list is taken as the current block, and an empty list
                // answers "" rather than an error.
                return positions.Count == 0 ? "" : keep(obtained, positions[positions.Count - 1]).blockContent;
            });
        }

        public static string getProgramStatus(JHAutomatic automatic)
        {
            return callForString(() => automatic.GetProgramStatus());
        }

        public static string getExecutionMode(JHAutomatic automatic)
        {
            return callForString(() => automatic.GetExecutionMode());
        }

        public static string getAxisName(JHAutomatic automatic, int channel, int axis)
        {
            // Both the location list and the chosen element are kept; a channel or axis index that
            // makes either call throw ends in "ERROR".
            return call("ERROR", obtained => keep(obtained, keep(obtained, automatic.GetCutterLocation(channel))[axis]).bstrCoordinateName);
        }

        public static double getAxisPosition(JHAutomatic automatic, int channel, int axis)
        {
            // NaN marks failure because 0, like any other number, can be a real position.
            return call(Double.NaN, obtained => keep(obtained, keep(obtained, automatic.GetCutterLocation(channel))[axis]).dPosition);
        }

        public static int getChannelsNum(JHConfiguration configuration)
        {
            // -1 marks failure, so it cannot be confused with a real count of 0.
            return call(-1, obtained => keep(obtained, configuration.GetChannelInfo()).Count);
        }

        public static string getAxisType(JHConfiguration configuration, int channel, int axis)
        {
            return call("ERROR", obtained =>
            {
                // The channel index picks an entry of the channel list, then the axis index picks
                // an entry of that channel's axis list; all four objects are kept.
                IJHChannelInfo channelInfo = keep(obtained, keep(obtained, configuration.GetChannelInfo())[channel]);
                return keep(obtained, keep(obtained, channelInfo.pAxisInfoList)[axis]).axisType.ToString();
            });
        }

        public static string getCurrentDirectory(JHFileSystem fileSystem)
        {
            return callForString(() => fileSystem.GetCurrentDirectory());
        }

        private static string getDiskSpace(JHFileSystem fileSystem, bool total)
        {
            return callForString(() =>
            {
                object free = null, size = null;
                // Always asks about the TNC:\ drive, whatever the current directory is. Free and
                // total size both come back through the ref arguments, and the total flag picks
                // which one is returned.
                fileSystem.GetDiskSpace("TNC:\\", ref free, ref size);
                return total ? size : free;
            });
        }

        public static string getTotalSpace(JHFileSystem fileSystem)
        {
            return getDiskSpace(fileSystem, true);
        }

        public static string getFreeSpace(JHFileSystem fileSystem)
        {
            return getDiskSpace(fileSystem, false);
        }

        public static bool makeNewDirectory(JHFileSystem fileSystem, string path)
        {
            return callForBool(() => fileSystem.MakeDirectory(path));
        }

        public static bool deleteDirectory(JHFileSystem fileSystem, string path)
        {
            return callForBool(() => fileSystem.DeleteDirectory(path));
        }

        public static bool deleteFile(JHFileSystem fileSystem, string path)
        {
            return callForBool(() => fileSystem.DeleteFile(path));
        }

        public static List<String> listFolder(JHFileSystem fileSystem, string path)
        {
            return call(null, obtained =>
            {
                // Only entry names are returned, in the order the list gives them; null answers a
                // failure, so an empty folder stays distinct from an error.
                IJHDirectoryEntryList entries = keep(obtained, fileSystem.ReadDirectory(path, new JHFileAttributes(), new JHFileAttributes()));
                List<String> names = new List<String>();
                for (int i = 0; i < entries.Count; i++)
                {
                    names.Add(keep(obtained, entries[i]).name);
                }
                return names;
            });
        }

        public static bool receiveFile(JHFileSystem fileSystem, string controlPath, string pcPath)
        {
            // Copies from the control to the PC; sendFile takes its two paths in the opposite
            // order.
            return callForBool(() => fileSystem.ReceiveFile(controlPath, pcPath));
        }

        public static bool sendFile(JHFileSystem fileSystem, string pcPath, string controlPath)
        {
            return callForBool(() => fileSystem.TransmitFile(pcPath, controlPath));
        }

        public static string getSIK(JHVersion version)
        {
            return callForString(() => version.GetSik());
        }

        public static string getVersionComInterface(JHVersion version)
        {
            return callForString(() => version.GetVersionComInterface());
        }

        public static string getVersionNCSoftware(JHVersion version)
        {
            return call("ERROR", obtained =>
            {
                IJHSoftwareVersionList versions = keep(obtained, version.GetVersionNcSoftware());
                for (int i = 0; i < versions.Count; i++)
                {
                    IJHSoftwareVersion softwareVersion = keep(obtained, versions[i]);
                    // Returns the ident number of the first entry of type DNC_SW_TYPE_MC; a list
                    // without one answers "ERROR", the same as a failure.
                    if (softwareVersion.softwareType == DNC_SW_TYPE.DNC_SW_TYPE_MC)
                    {
                        return softwareVersion.bstrIdentNr;
                    }
                }
                return "ERROR";
            });
        }

        private static string getTime(TimeReader read)
        {
            return callForString(() =>
            {
                object hours = null, minutes = null;
                read(ref hours, ref minutes);
                // Minutes are padded to two digits and hours are not: 12 h 5 min gives "12:05" and
                // 1 h 30 min gives "1:30". The 00 format applies only when minutes arrives as a
                // number.
                return String.Format("{0}:{1:00}", hours, minutes);
            });
        }

        public static string getRunningTime(JHProcessData processData)
        {
            return getTime(processData.GetMachineRunningTime);
        }

        public static string getMachineUpTime(JHProcessData processData)
        {
            return getTime(processData.GetMachineUpTime);
        }

        public static string getNcUpTime(JHProcessData processData)
        {
            return getTime(processData.GetNcUpTime);
        }

        // PLC timer 2 is spindle 1 in the PLC basic program.
        public static string getSpindleRunningTime(JHProcessData processData)
        {
            // Adapts the three-argument getter to TimeReader by fixing its first argument.
            return getTime((ref object hours, ref object minutes) => processData.GetSpindleRunningTime(2, ref hours, ref minutes));
        }

        public static string getActiveErrorWithIndex(JHError error, int index)
        {
            return callForString(() =>
            {
                object group = null, number = null, errorClass = null, text = null, channel = null;
                // Index 0 is the first error, and each further step calls GetNextError. With two
                // errors, index 1 gives the second and index 2 gives "", as does any index when
                // there are no errors. A negative index gives the first error.
                error.GetFirstError(ref group, ref number, ref errorClass, ref text, ref channel);
                // Convert.ToInt32 lets the group compare correctly whether it arrives boxed as the
                // enum or as an integer; the loop stops early once no error is left.
                for (int i = 0; i < index && Convert.ToInt32(group) != (int)DNC_ERROR_GROUP.DNC_EG_NONE; i++)
                {
                    error.GetNextError(ref group, ref number, ref errorClass, ref text, ref channel);
                }
                return Convert.ToInt32(group) == (int)DNC_ERROR_GROUP.DNC_EG_NONE ? "" : number + ";" + text;
            });
        }

        public static string readPLCData(JHDataAccess access, string operand, string address)
        {
            return call("ERROR", obtained =>
            {
                // Operand and address go into the data path as given, so W and 262 become
                // \PLC\memory\W\262; a path the control rejects throws and answers "ERROR".
                IJHDataEntry2 entry = keep(obtained, access.GetDataEntry2("\\PLC\\memory\\" + operand + "\\" + address, DNC_DATA_UNIT_SELECT.DNC_DATA_UNIT_SELECT_METRIC, true));
                // The value must be fetched into the entry before the indexer is read.
                entry.ReadTreeValues(DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA);
                return entry[DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA] + "";
            });
        }

        public static bool writePLCData(JHDataAccess access, string operand, string address, string value)
        {
            return call(false, obtained =>
            {
                IJHDataEntry2 entry = keep(obtained, access.GetDataEntry2("\\PLC\\memory\\" + operand + "\\" + address, DNC_DATA_UNIT_SELECT.DNC_DATA_UNIT_SELECT_METRIC, true));
                // The value is only staged on the entry and WriteTreeValues then sends it, so
                // these two steps must stay in this order.
                entry[DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA] = value;
                entry.WriteTreeValues(true);
                return true;
            });
        }

        public static string readCatalogueData(Dictionary<string, List<string>> table, int toolNumber, int column)
        {
            // The tool number becomes the dictionary key, so tool 1 is looked up as "1", the same
            // way as a magazine pocket.
            return readMagazineData(table, toolNumber + "", column);
        }

        public static string readMagazineData(Dictionary<string, List<string>> table, string pocket, int column)
        {
            List<string> row = null;
            // Short-circuiting keeps row.Count from being read when the key is missing. A null
            // table, an unknown key and a column outside the row all answer "ERROR".
            if (table == null || !table.TryGetValue(pocket, out row) || column < 0 || column >= row.Count)
            {
                return "ERROR";
            }
            return row[column];
        }

        public static bool writeCatalogueData(JHDataAccess access, int toolNumber, int column, string value)
        {
            return call(false, obtained =>
            {
                IJHDataEntry2 row = keep(obtained, access.GetDataEntry2("\\TABLE\\TOOL\\T\\" + toolNumber, DNC_DATA_UNIT_SELECT.DNC_DATA_UNIT_SELECT_METRIC, true));
                // The row's values are loaded before one of its cells is set and the row is
                // written back.
                row.ReadTreeValues(DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA);
                // column counts the row's child entries from 0; an unknown tool number or a column
                // outside the row throws, which answers false.
                keep(obtained, keep(obtained, row.childList2)[column])[DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA] = value;
                row.WriteTreeValues(true);
                return true;
            });
        }
    }
}
