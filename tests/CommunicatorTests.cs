/*
 * Runs xUnit tests that send "$"-separated requests through
 * HeidenhainCommunicator.manageClientRequest and compare its string answers. The control state is
 * held in the static SimulatedControl fields, which the tests set directly. The static constructor
 * points the TNC drive at a fresh temp folder, registers the "TESTS" connection and connects once
 * for all tests. Because those fields are static, every test shares the same state. One test
 * instead starts HeidenhainCommunicator.exe under mono and talks to it over TCP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HeidenhainDNCLib;
using Xunit;
using static HeidenhainDNCLib.DNC_INTERFACE_OBJECT;
using static HeidenhainDNCLib.SimulatedControl;

namespace HeidenhainCommunicator.Tests
{
    public class CommunicatorTests
    {
        private static readonly string drive = Path.Combine(Path.GetTempPath(), "tnc-" + Guid.NewGuid());
        private static readonly JHMachineInProcess machine = new JHMachineInProcess();

        /// <summary>
        /// Order matters: TNC_DRIVE must be set before any path is mapped, and the registry entry
        /// must exist before ConnectRequest, which throws COMException without it.
        /// </summary>
        static CommunicatorTests()
        {
            Environment.SetEnvironmentVariable("TNC_DRIVE", drive);
            RegistryKeyManager.RegistryKeyManager.createOrReplaceRegistryKey("TESTS", "TNC640", "127.0.0.1", 19000);
            machine.ConnectRequest("TESTS");
        }

        private static string ask(string request)
        {
            // Every request gets fresh interface objects, so per-object state such as JHError's
            // position in the error list starts over each time.
            Func<DNC_INTERFACE_OBJECT, dynamic> get = machine.GetInterface;
            return HeidenhainCommunicator.manageClientRequest(request, get(DNC_INTERFACE_JHAUTOMATIC), get(DNC_INTERFACE_JHDATAACCESS), get(DNC_INTERFACE_JHCONFIGURATION),
                get(DNC_INTERFACE_JHFILESYSTEM), get(DNC_INTERFACE_JHPROCESSDATA), get(DNC_INTERFACE_JHERROR), get(DNC_INTERFACE_JHVERSION));
        }

        private static string send(NetworkStream stream, string request)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            // A single Read of up to 4096 bytes is taken as the whole reply; a result of 0 bytes
            // means the server closed the connection.
            int length = stream.Read(bytes = new byte[4096], 0, bytes.Length);
            return Encoding.ASCII.GetString(bytes, 0, length);
        }

        [Fact]
        public void ServerAnswersASessionOverTcp()
        {
            // Binding to port 0 lets the system choose a free port, which is then released for the
            // server to use.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Process server = Process.Start(new ProcessStartInfo("mono", "HeidenhainCommunicator.exe TCP TNC640 127.0.0.1 19000 10000 " + port)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            try
            {
                // Waits until the server prints that it listens on this port before connecting.
                while (!server.StandardOutput.ReadLine().Contains("listening on port " + port)) { }
                NetworkStream stream = new TcpClient("127.0.0.1", port).GetStream();
                // Answers end in "$$$\r\n", and an unknown command answers ERROR; the lone "$$$"
                // request gets no data back, because the connection is closed.
                Assert.Equal("100$$$\r\n", send(stream, "GET_SPEED_OVERRIDE"));
                Assert.Equal("ERROR$$$\r\n", send(stream, "NO_SUCH_COMMAND$1"));
                Assert.Equal("", send(stream, "$$$"));
                // A second client that half-closes its sending side receives 0 bytes, so the
                // server also closes a connection whose client stops sending.
                Socket halfClosed = new TcpClient("127.0.0.1", port).Client;
                halfClosed.Shutdown(SocketShutdown.Send);
                Assert.Equal(0, halfClosed.Receive(new byte[1]));
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void OverridesAreSetThenReadBack()
        {
            // A set command answers the bool result as "True".
            Assert.Equal("True True True", ask("SET_FEED_RATE$80") + " " + ask("SET_SPEED_OVERRIDE$90") + " " + ask("SET_RAPID_OVERRIDE$70"));
            Assert.Equal("80 90 70", ask("GET_FEED_RATE") + " " + ask("GET_SPEED_OVERRIDE") + " " + ask("GET_RAPID_OVERRIDE"));
        }

        [Fact]
        public void ProgramStateIsRead()
        {
            // Asked before any execution point is added, so the empty list answers "".
            Assert.Equal("", ask("GET_PROGRAM_BLOCK_CONTENT"));
            selectedProgram = "main.h";
            executionPoint.Add(new IJHProgramPosition { blockContent = "7 CALL PGM sub.h" });
            executionPoint.Add(new IJHProgramPosition { blockContent = "3 L X+10" });
            programStatus = DNC_STS_PROGRAM.DNC_PRG_STS_RUNNING;
            executionMode = DNC_EXEC_MODE.DNC_EXEC_AUTOMATIC;
            Assert.Equal("main.h|3 L X+10|DNC_PRG_STS_RUNNING|DNC_EXEC_AUTOMATIC",
                ask("GET_PROGRAM_NAME") + "|" + ask("GET_PROGRAM_BLOCK_CONTENT") + "|" + ask("GET_PROGRAM_STATUS") + "|" + ask("GET_EXECUTION_MODE"));
        }

        [Fact]
        public void AxesAreRead()
        {
            positions["Z"] = 12.5;
            channels[0][2].axisType = DNC_AXISTYPE.DNC_AXISTYPE_AUX_LINEAR;
            // One channel exists, the default X, Y, Z one; axis 1 is Y and axis 2 is Z, whose
            // position was just set to 12.5.
            Assert.Equal("1 Y 12.5 DNC_AXISTYPE_AUX_LINEAR", ask("GET_CHANNELS_NUM") + " " + ask("GET_AXIS_NAME$0$1") + " " + ask("GET_AXIS_POSITION$0$2") + " " + ask("GET_AXIS_TYPE$0$2"));
            // Axis 3 and channel 1 lie outside the default axis and channel lists, so each request
            // gives its failure value.
            Assert.Equal("ERROR NaN ERROR", ask("GET_AXIS_NAME$0$3") + " " + ask("GET_AXIS_POSITION$1$0") + " " + ask("GET_AXIS_TYPE$1$0"));
        }

        [Fact]
        public void VersionsTimesAndErrorsAreRead()
        {
            runningTime = new TimeSpan(12, 5, 0);
            spindleRunningTime = new TimeSpan(1, 30, 0);
            errors.Add(new KeyValuePair<int, string>(101, "Stop"));
            errors.Add(new KeyValuePair<int, string>(202, "Door"));
            Assert.Equal(sik + " " + ncSoftware, ask("GET_SIK") + " " + ask("GET_VERSION_NC_SOFTWARE"));
            // Up times depend on when the connection was made, so only their shape is checked.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+ \d+:\d\d \d+:\d\d$", ask("GET_VERSION_COM_INTERFACE") + " " + ask("GET_MACHINE_UP_TIME") + " " + ask("GET_NC_UP_TIME"));
            Assert.Equal("12:05 1:30", ask("GET_RUNNING_TIME") + " " + ask("GET_SPINDLE_RUNNING_TIME"));
            // Index 2 lies past the two errors and answers "".
            Assert.Equal("101;Stop|202;Door|", ask("GET_ACTIVE_ERROR$0") + "|" + ask("GET_ACTIVE_ERROR$1") + "|" + ask("GET_ACTIVE_ERROR$2"));
        }

        [Fact]
        public void FilesMakeARoundTrip()
        {
            string pcFile = Path.GetTempFileName();
            File.WriteAllText(pcFile, "0 BEGIN PGM part MM\n");
            Assert.Equal("True True", ask("MAKE_NEW_DIRECTORY$TNC:\\nc") + " " + ask("UPLOAD_FILE$" + pcFile + "$TNC:\\nc\\part.h"));
            Assert.Equal("part.h\n", ask("LIST_DIRECTORY$TNC:\\nc"));
            Assert.Equal("True", ask("RECEIVE_FILE$tnc:\\nc\\part.h$" + pcFile + ".back"));
            Assert.Equal(File.ReadAllText(pcFile), File.ReadAllText(pcFile + ".back"));
            // "nc\part.h" reaches the same file as "TNC:\nc\part.h", since the mapping strips an
            // optional TNC: and leading backslashes. The second delete finds the file gone, and
            // the directory is then empty and can be removed.
            Assert.Equal("True False True", ask("DELETE_FILE$nc\\part.h") + " " + ask("DELETE_FILE$TNC:\\nc\\part.h") + " " + ask("DELETE_DIRECTORY$TNC:\\nc"));
            Assert.Equal(new DriveInfo(drive).TotalSize + "", ask("GET_TOTAL_SPACE"));
        }

        [Fact]
        public void PlcDataIsWrittenAndRead()
        {
            Assert.Equal("0 True 42", ask("READ_PLC_DATA$W$262") + " " + ask("WRITE_PLC_DATA$W$262$42") + " " + ask("READ_PLC_DATA$W$262"));
            Assert.Equal("ERROR False", ask("READ_PLC_DATA$X$262") + " " + ask("WRITE_PLC_DATA$X$262$1"));
        }

        [Fact]
        public void ToolTablesAreWrittenAndRead()
        {
            string tools = Path.Combine(Directory.CreateDirectory(Path.Combine(drive, "table")).FullName, "tool");
            // Cells start where their column headings start: L runs from index 11 to DOC at 17, so
            // it is 6 wide, and "60.25" is stored as "60.25 ", leaving "rough" in place.
            File.WriteAllText(tools + ".t", "BEGIN TOOL.T MM\nT  NAME    L     DOC\n0  NULL    0\n1  MILL    50.5  rough\n[END]\n");
            File.WriteAllText(tools + "_p.tch", "BEGIN TOOL_P.TCH\nP    T  TNAME\n1.1  1  MILL\n[END]\n");
            Assert.Equal("True", ask("WRITE_CATALOGUE_DATA$1$2$60.25"));
            Assert.Contains("\n1  MILL    60.25 rough\n", File.ReadAllText(tools + ".t"));
            // Tool 0's line ends before the DOC column, so that cell reads empty and the joined
            // answer ends in a space; pocket 1.1 column 2 is TNAME.
            Assert.Equal("60.25 rough MILL ", ask("READ_CATALOGUE_DATA$1$2") + " " + ask("READ_CATALOGUE_DATA$1$3") + " " + ask("READ_MAGAZINE_DATA$1.1$2") + " " + ask("READ_CATALOGUE_DATA$0$3"));
            // Tool 9 is absent, and column 4 lies past the four columns.
            Assert.Equal("ERROR ERROR False", ask("READ_CATALOGUE_DATA$9$2") + " " + ask("READ_CATALOGUE_DATA$1$4") + " " + ask("WRITE_CATALOGUE_DATA$9$2$1"));
        }
    }
}
