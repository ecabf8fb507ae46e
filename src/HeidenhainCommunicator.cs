/*
 * Runs a loopback TCP bridge between local clients and a CNC reached through the DNC COM
 * interfaces. Main checks the arguments, registers the connection and listens on 127.0.0.1. Each
 * accepted socket gets its own acceptClient thread, which opens a private machine connection,
 * reads '$'-separated requests, dispatches them through manageClientRequest and answers with the
 * result followed by "$$$\r\n". A background updateTables thread keeps a second connection and
 * periodically rebuilds two cached tool tables with ReadToolTable. The request threads share those
 * static caches and only read or replace them under thislock, while hadThreadErrors tells Main to
 * restart the updater after it fails.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using HeidenhainDNCLib;
using Heidenhain;
using System.Threading;
using RegistryKeyManager;

namespace HeidenhainCommunicator
{
    class HeidenhainCommunicator
    {

        /// <summary>
        /// Cached rows of the \TABLE\TOOL_P table, keyed by each row's first column value; null
        /// until the first successful read.
        /// </summary>
        private static Dictionary<string, List<string>> magazineToolTable = null;
        /// <summary>
        /// Cached rows of the \TABLE\TOOL table, keyed and filled the same way as
        /// magazineToolTable.
        /// </summary>
        private static Dictionary<string, List<string>> catalogueToolTable = null;
        /// <summary>
        /// Guards both caches, so a reader never sees the catalogue from one refresh paired with
        /// the magazine from another.
        /// </summary>
        private static System.Object thislock = new System.Object();
        /// <summary>
        /// Starts true so that the first pass of Main's loop launches the updater; the updater sets
        /// it back to true when it exits on an exception.
        /// </summary>
        private static bool hadThreadErrors = true;
        static void Main(string[] args)
        {
            // With fewer than six arguments the program prints usage, pauses five seconds and
            // exits; a non-numeric port or delay instead makes Int32.Parse throw and ends the
            // program.
            if(args == null || args.Length < 6)
            {
                printUsage();
                Thread.Sleep(5000);
                return;
            }
            String connectionName = args[0];
            String machineType = args[1];
            String machineIP = args[2];
            int machinePort = Int32.Parse(args[3]);
            int toolsDataUpdateDelayMillis = Int32.Parse(args[4]);
            // Enforces a minimum refresh interval of ten seconds: a value of 5000 becomes 10000,
            // while 30000 stays as given.
            if(toolsDataUpdateDelayMillis < 10*1000)
            {
                toolsDataUpdateDelayMillis = 10 * 1000;
            }
            int serverPort = Int32.Parse(args[5]);
            // Runs before any thread connects through connectionName.
            RegistryKeyManager.RegistryKeyManager.createOrReplaceRegistryKey(connectionName, machineType, machineIP, machinePort);

            Console.WriteLine("************************************");
            Console.WriteLine("****** HEIDENHAIN COMMUNICATOR *****");
            Console.WriteLine("************************************");
            Console.WriteLine("************************************");
            Console.WriteLine("*** Written by  Welmera Valnetra ***");
            Console.WriteLine("************************************");
            // Binds to loopback only, so only processes on the same host can connect.
            TcpListener serverSocket = new TcpListener(IPAddress.Parse("127.0.0.1"), serverPort);
            
            serverSocket.Start();
            TcpClient clientSocket = null;
            Console.WriteLine();
            Console.WriteLine("Heidenain connection name:" + connectionName);
            Console.WriteLine("Heidenain cnc type:" + machineType);
            Console.WriteLine("Heidenain address:" + machineIP + ":" + machinePort);
            Console.WriteLine("Server started and listening on port " + serverPort + "...");
            // Never exits; an exception from accept is logged and the loop goes on.
            while(true)
            {
                try
                {
                    //Tento di riaggiornare la tabella dei tool se non sono riuscito in precedenza
                    if(hadThreadErrors)
                    {
                        Thread t = new Thread(() => updateTables(connectionName, toolsDataUpdateDelayMillis));
                        // Cleared before Start so the next iteration does not spawn a second
                        // updater while this one is still connecting.
                        hadThreadErrors = false;
                        t.Start();
                    }
                    clientSocket = serverSocket.AcceptTcpClient();
                    Console.WriteLine("Accetto client");
                    // Copies into a fresh local so each lambda captures its own socket rather than
                    // clientSocket, which the next iteration overwrites.
                    TcpClient acceptedSocket = clientSocket;
                    Thread thread = new Thread(() => acceptClient(connectionName, acceptedSocket));
                    thread.Start();
                }catch (Exception exc)
                {
                    Console.WriteLine(exc);
                }
            }
        }

        /// <summary>
        /// Walks the table tree (table, then its first root element, then rows, then attributes)
        /// and returns each row as a list of attribute values in order, keyed by its first value.
        /// On any failure it logs the cause, throws a bare Exception and releases every COM object
        /// it holds.
        /// </summary>
        public static Dictionary<string, List<string>> ReadToolTable(JHDataAccess jhinterface, string tablePath)
        {
            Dictionary<string, List<string>> toReturn = new Dictionary<string, List<string>>();
            IJHDataEntry2 iJHDataEntry2Table = null;
            IJHDataEntry2List iJHDataEntry2ListRoot = null;
            IJHDataEntry2 iJHDataEntry2RootMODULE = null;
            IJHDataEntry2List iJHDataEntry2ListRootModule = null;
            //active/selected element of childs
            IJHDataEntry2 iJHDataEntry2RootMODULEelem = null;
            IJHDataEntry2List iJHDataEntry2ListRootModuleElem = null;
            //single attribute
            IJHDataEntry2 attr = null;

            object obj = null;
            String objData = null;
            try
            {
                // Requests metric units, and ReadTreeValues loads the data values of the whole
                // tree before the children are walked.
                iJHDataEntry2Table = jhinterface.GetDataEntry2(tablePath, DNC_DATA_UNIT_SELECT.DNC_DATA_UNIT_SELECT_METRIC, true);
                iJHDataEntry2Table.ReadTreeValues(DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA);
                //Contains root element
                iJHDataEntry2ListRoot = iJHDataEntry2Table.childList2;
                //get the root element
                iJHDataEntry2RootMODULE = iJHDataEntry2ListRoot[0];
                //Contains childs
                iJHDataEntry2ListRootModule = iJHDataEntry2RootMODULE.childList2;
                int elemCount = iJHDataEntry2ListRootModule.Count;
                for (int i = 0; i < elemCount; i++)
                {
                    // Releases the previous row's objects before they are reassigned; the last
                    // row's objects are released in finally.
                    HeidenhainFunctions.releaseObject(iJHDataEntry2ListRootModuleElem);
                    HeidenhainFunctions.releaseObject(iJHDataEntry2RootMODULEelem);
                    iJHDataEntry2RootMODULEelem = iJHDataEntry2ListRootModule[i];
                    iJHDataEntry2ListRootModuleElem = iJHDataEntry2RootMODULEelem.childList2;
                    List<String> line = new List<String>();
                    int attrCount = iJHDataEntry2ListRootModuleElem.Count;
                    for (int k = 0; k < attrCount; k++)
                    {
                        HeidenhainFunctions.releaseObject(attr);
                        attr = iJHDataEntry2ListRootModuleElem[k];
                        // A null data value is still added as a null entry, which keeps each
                        // column at the same index as its attribute.
                        obj = attr[DNC_DATAENTRY_PROPKIND.DNC_DATAENTRY_PROPKIND_DATA];
                        objData = null;
                        if (obj != null)
                        {
                            objData = obj.ToString();
                            //Converto la virgola se necessario in punto
                            if (attr.bstrName.Equals("P"))
                            {
                                objData = objData.Replace(",", ".");
                            }
                        }
                        line.Add(objData);
                    }Console.WriteLine("T=" + line[0]);
                    // A row with no attributes, or a first value that repeats an earlier key,
                    // throws here; the catch below then turns this into a failure of the whole
                    // read.
                    toReturn.Add(line[0], line);
                }
                return toReturn;
            }
            catch(Exception exc)
            {
                // Callers see only that the read failed. In updateTables this ends the refresh
                // thread, and in WRITE_CATALOGUE_DATA it ends that client's session.
                Console.Write(exc);
                throw new Exception();
            }
            finally
            {
                HeidenhainFunctions.releaseObject(attr);
                HeidenhainFunctions.releaseObject(iJHDataEntry2ListRootModuleElem);
                HeidenhainFunctions.releaseObject(iJHDataEntry2RootMODULEelem);
                HeidenhainFunctions.releaseObject(iJHDataEntry2ListRootModule);
                HeidenhainFunctions.releaseObject(iJHDataEntry2RootMODULE);
                HeidenhainFunctions.releaseObject(iJHDataEntry2ListRoot);
                HeidenhainFunctions.releaseObject(iJHDataEntry2Table);
            }
        }

        /// <summary>
        /// Holds its own connection and refreshes both caches every millisDelay until any exception
        /// occurs. It then logs the exception, sets hadThreadErrors so Main can start a new
        /// updater, and releases its interfaces.
        /// </summary>
        private static void updateTables(String connectionName, int millisDelay)
        {
            JHMachineInProcess machine = null;
            JHDataAccess machineDataAccess = null;
            try
            {
                machine = new JHMachineInProcess();
                machine.ConnectRequest(connectionName);
                machineDataAccess = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHDATAACCESS);
                while (true)
                {
                    lock (thislock)
                    {
                        // Both reads run inside the lock. If the second read throws, the catalogue
                        // is already replaced while the magazine keeps its previous contents.
                        catalogueToolTable = ReadToolTable(machineDataAccess, "\\TABLE\\TOOL");
                        magazineToolTable = ReadToolTable(machineDataAccess, "\\TABLE\\TOOL_P");
                        hadThreadErrors = false;
                    }
                    // Sleeps outside the lock, so requests are not blocked during the wait.
                    Thread.Sleep(millisDelay);
                }
            }catch(Exception exc)
            {
                Console.WriteLine(exc);
                hadThreadErrors = true;
            }
            finally
            {
                HeidenhainFunctions.releaseObject(machineDataAccess);
                HeidenhainFunctions.releaseObject(machine);
            }

        }

        /// <summary>
        /// Serves one client for the lifetime of its socket, using a machine connection and
        /// interface set opened only for that client and released when the session ends.
        /// </summary>
        private static void acceptClient(string connectionName, TcpClient clientSocket)
        {
            string s = null;
            byte[] bytesToSend = null;
            string stringToSend = null;
            JHMachineInProcess machine = null;
            JHAutomatic machineAutomatic = null;
            JHDataAccess machineDataAccess = null;
            JHConfiguration machineConfiguration = null;
            JHFileSystem machineFileSystem = null;
            JHProcessData machineProcessData = null;
            JHError machineError = null;
            JHVersion machineVersion = null;
            try
            {
                machine = new JHMachineInProcess();
                machine.ConnectRequest(connectionName);
                machineAutomatic = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHAUTOMATIC);
                machineDataAccess = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHDATAACCESS);
                machineConfiguration = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHCONFIGURATION);
                machineFileSystem = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHFILESYSTEM);
                machineProcessData = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHPROCESSDATA);
                machineError = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHERROR);
                machineVersion = machine.GetInterface(DNC_INTERFACE_OBJECT.DNC_INTERFACE_JHVERSION);
                while (true)
                {
                    byte[] bytesFrom = new byte[65536];
                    NetworkStream stream = clientSocket.GetStream();
                    // Each Read is treated as one whole request of at most 65536 bytes; the code
                    // does not reassemble a request that arrives in pieces.
                    int requestLen = stream.Read(bytesFrom, 0, bytesFrom.Length);
                    s = System.Text.Encoding.UTF8.GetString(bytesFrom);
                    s = s.Substring(0, requestLen);
                    // Zero bytes means the peer closed the connection, and a request of exactly
                    // "$$$" is an explicit quit; either one ends the session.
                    if (requestLen == 0 || s.Equals("$$$"))
                    {
                        clientSocket.GetStream().Close();
                        clientSocket.Close();
                        break;
                    }
                    // Drops the terminator and anything after it: "GET_FEED_RATE$$$" becomes
                    // "GET_FEED_RATE".
                    if(s.Contains("$$$"))
                    {
                        s = s.Substring(0, s.IndexOf("$$$"));
                    }
                    stringToSend = manageClientRequest(s, machineAutomatic, machineDataAccess, machineConfiguration, machineFileSystem, machineProcessData, machineError, machineVersion);
                    // Every reply, including "ERROR", is framed with "$$$\r\n" so the client can
                    // find where it ends.
                    bytesToSend = System.Text.Encoding.UTF8.GetBytes(stringToSend + "$$$" + "\r\n");
                    stream.Write(bytesToSend, 0, bytesToSend.Length);
                    stream.Flush();
                }
            }catch(Exception exc){
                Console.WriteLine(exc);
                try
                {
                    clientSocket.GetStream().Close();
                    clientSocket.Close();
                }catch(Exception exc2)
                {
                    Console.WriteLine(exc2);
                }
            }
            finally
            {
                // Releases the interfaces in reverse order of acquisition, with the machine last.
                HeidenhainFunctions.releaseObject(machineVersion);
                HeidenhainFunctions.releaseObject(machineError);
                HeidenhainFunctions.releaseObject(machineProcessData);
                HeidenhainFunctions.releaseObject(machineFileSystem);
                HeidenhainFunctions.releaseObject(machineConfiguration);
                HeidenhainFunctions.releaseObject(machineDataAccess);
                HeidenhainFunctions.releaseObject(machineAutomatic);
                HeidenhainFunctions.releaseObject(machine);
            }
        }

        /// <summary>
        /// Splits the request on '$'. The first token selects the command and up to three following
        /// tokens become p1 to p3; for example "GET_AXIS_NAME$0$2" gives p1 "0" and p2 "2". An
        /// unknown command returns "ERROR", and a missing parameter stays null, so Int32.Parse
        /// throws and the session ends.
        /// </summary>
        public static string manageClientRequest(String request, JHAutomatic automatic, JHDataAccess access, JHConfiguration configuration, JHFileSystem fileSystem, JHProcessData processData, JHError error, JHVersion version)
        {
            String resp = "ERROR";
            string[] param = request.Split(new char[] { '$' });
            String p1 = null, p2 = null, p3 = null;
            if(param.Length > 1)
            {
                p1 = param[1];
            }
            if(param.Length > 2)
            {
                p2 = param[2];
            }
            if (param.Length > 3)
            {
                p3 = param[3];
            }
            bool resBool = false;
            switch(param[0])
            {
                case ("GET_FEED_RATE"):
                    resp = HeidenhainFunctions.getFeedRate(automatic); break;
                case ("GET_SPEED_OVERRIDE"):
                    resp = HeidenhainFunctions.getOverrideSpeed(automatic); break;
                case ("GET_RAPID_OVERRIDE"):
                    resp = HeidenhainFunctions.getRapidOverride(automatic); break;
                case ("SET_FEED_RATE"):
                    resBool = HeidenhainFunctions.setFeedRate(automatic, Int32.Parse(p1));
                    // Boolean results reach the client as the bool's text form, "True" or "False".
                    resp = resBool + "";
                    break;
                case ("SET_SPEED_OVERRIDE"):
                    resBool = HeidenhainFunctions.setSpeedOverride(automatic, Int32.Parse(p1));
                    resp = resBool + "";
                    break;
                case ("SET_RAPID_OVERRIDE"):
                    resBool = HeidenhainFunctions.setRapidOverride(automatic, Int32.Parse(p1));
                    resp = resBool + "";
                    break;
                case ("GET_PROGRAM_NAME"):
                    resp = HeidenhainFunctions.getProgramName(automatic); break;
                case ("GET_PROGRAM_BLOCK_CONTENT"):
                    resp = HeidenhainFunctions.getProgramBlockContent(automatic); break;
                case ("GET_PROGRAM_STATUS"):
                    resp = HeidenhainFunctions.getProgramStatus(automatic); break;
                case ("GET_EXECUTION_MODE"):
                    resp = HeidenhainFunctions.getExecutionMode(automatic); break;
                case ("GET_AXIS_NAME"):
                    resp = HeidenhainFunctions.getAxisName(automatic, Int32.Parse(p1), Int32.Parse(p2));
                    break;
                case ("GET_AXIS_POSITION"):
                    resp = HeidenhainFunctions.getAxisPosition(automatic, Int32.Parse(p1), Int32.Parse(p2)) + "";
                    break;
                case ("GET_CHANNELS_NUM"):
                    resp = HeidenhainFunctions.getChannelsNum(configuration) + "";
                    break;
                case ("GET_AXIS_TYPE"):
                    resp = HeidenhainFunctions.getAxisType(configuration, Int32.Parse(p1), Int32.Parse(p2)); break;
                case ("GET_CURRENT_DIRECTORY"):
                    resp = HeidenhainFunctions.getCurrentDirectory(fileSystem); break;
                case ("GET_TOTAL_SPACE"):
                    resp = HeidenhainFunctions.getTotalSpace(fileSystem); break;
                case ("GET_FREE_SPACE"):
                    resp = HeidenhainFunctions.getFreeSpace(fileSystem); break;
                case ("GET_SIK"):
                    resp = HeidenhainFunctions.getSIK(version); break;
                case ("GET_VERSION_COM_INTERFACE"):
                    resp = HeidenhainFunctions.getVersionComInterface(version); break;
                case ("GET_VERSION_NC_SOFTWARE"):
                    resp = HeidenhainFunctions.getVersionNCSoftware(version); break;
                case ("GET_RUNNING_TIME"):
                    resp = HeidenhainFunctions.getRunningTime(processData); break;
                case ("GET_MACHINE_UP_TIME"):
                    resp = HeidenhainFunctions.getMachineUpTime(processData); break;
                case ("GET_NC_UP_TIME"):
                    resp = HeidenhainFunctions.getNcUpTime(processData); break;
                case ("GET_SPINDLE_RUNNING_TIME"):
                    resp = HeidenhainFunctions.getSpindleRunningTime(processData); break;
                case ("GET_ACTIVE_ERROR"):
                    resp = HeidenhainFunctions.getActiveErrorWithIndex(error, Int32.Parse(p1)); break;
                case ("READ_PLC_DATA"):
                    resp = HeidenhainFunctions.readPLCData(access, p1, p2); break;
                case ("WRITE_PLC_DATA"):
                    resBool = HeidenhainFunctions.writePLCData(access, p1, p2, p3);
                    resp = resBool + "";
                    break;
                case ("READ_CATALOGUE_DATA"):
                    // Cache reads take the lock, so they never overlap a refresh that is replacing
                    // the dictionaries.
                    lock (thislock)
                    {
                        resp = HeidenhainFunctions.readCatalogueData(catalogueToolTable, Int32.Parse(p1), Int32.Parse(p2));
                    }break;
                case ("READ_MAGAZINE_DATA"):
                    lock (thislock)
                    {
                        resp = HeidenhainFunctions.readMagazineData(magazineToolTable, p1, Int32.Parse(p2));
                    }break;
                case ("WRITE_CATALOGUE_DATA"):
                    lock (thislock)
                    {
                        // After the write, both tables are read again through this client's
                        // interface so the cache shows the change without waiting for the updater.
                        // The lock is held throughout, so the updater and other readers wait.
                        resBool = HeidenhainFunctions.writeCatalogueData(access, Int32.Parse(p1), Int32.Parse(p2), p3);
                        resp = resBool + "";
                        catalogueToolTable = ReadToolTable(access, "\\TABLE\\TOOL");
                        magazineToolTable = ReadToolTable(access, "\\TABLE\\TOOL_P");
                    }break;
                case ("MAKE_NEW_DIRECTORY"):
                    resBool = HeidenhainFunctions.makeNewDirectory(fileSystem, p1);
                    resp = resBool + "";
                    break;
                case ("DELETE_DIRECTORY"):
                    resBool = HeidenhainFunctions.deleteDirectory(fileSystem, p1);
                    resp = resBool + "";
                    break;
                case ("DELETE_FILE"):
                    resBool = HeidenhainFunctions.deleteFile(fileSystem, p1);
                    resp = resBool + "";
                    break;
                case ("LIST_DIRECTORY"):
                    // Each entry is followed by "\n", so an empty listing gives an empty string,
                    // while a null result leaves "ERROR".
                    List<String> list = HeidenhainFunctions.listFolder(fileSystem, p1);
                    if(list != null)
                    {
                        resp = "";
                        for(int i = 0; i < list.Count; i++)
                        {
                            resp+=list[i] + "\n";
                        }
                    }break;
                case ("RECEIVE_FILE"):
                    resBool = HeidenhainFunctions.receiveFile(fileSystem, p1, p2);
                    resp = resBool + "";
                    break;
                case ("UPLOAD_FILE"):
                    resBool = HeidenhainFunctions.sendFile(fileSystem, p1, p2);
                    resp = resBool + "";
                    break;
            }
            return resp;
        }

        /// <summary>
        /// Prints the argument order that Main expects, with a description of each argument.
        /// </summary>
        public static void printUsage()
        {
            Console.WriteLine("Usage: HeidenhainCommunicator.exe CONNECTION_NAME MACHINE_TYPE MACHINE_ADDR MACHINE_PORT TOOL_UPDATE_DELAY SERVER_SOCK");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("CONNECTION_NAME:     connection name of Hedenhain CNC. If you have used external tool, this is the name you have already registered with CreateConnections.exe");
            Console.WriteLine("MACHINE_TYPE:        type of heidenhain CNC");
            Console.WriteLine("MACHINE_ADDR:        ip address of heidenhain CNC");
            Console.WriteLine("MACHINE_PORT:        port of heidenhain CNC");
            Console.WriteLine("TOOL_UPDATE_DELAY:   millis delay between tool table update");
            Console.WriteLine("SERVER_SOCK:         port where the HeidenhainCommunicator server remain listening for requests");
            Console.WriteLine("Starts a HeidenhainCommunicator server listening on socket port SERVER_SOCK and trying to route");
            Console.WriteLine("requests to the Heidenhain CNC");
        }
    }
}
