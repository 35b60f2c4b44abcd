/*
 * Runs as a Windows service that launches the programs listed in an XML file beside the
 * executable, restarts any marked for it when they exit, and stops them when the service ends. All
 * settings are read into static fields when the class is first used, in declaration order, so the
 * config path is resolved before the document is loaded, and the document is loaded before any
 * value is read from it. Main either carries out one command-line verb (install, uninstall, start,
 * stop) or starts a worker thread and hands control to the service runtime. The worker and Main
 * share the process array, and WriteLog serializes both threads' writes to one log file.
 */
using System ;
using System.IO ;
using System.Text ;
using System.Xml ;
using System.Reflection ;
using System.Threading ;
using System.Diagnostics ;
using System.ServiceProcess ;


namespace XYWinService
{

    internal static class XYWinService
    {

        private static string GetConfigFilePath()
        {
            Assembly oAssm = Assembly.GetAssembly(typeof(XYWinService));

            if (oAssm == null) {
                throw new Exception("Failed to get assembly");
            }

            string sFilePath = oAssm.CodeBase.ToLower();
            sFilePath = sFilePath.Replace("file:///", "");
            sFilePath = sFilePath.Replace(".exe", ".xml");
            return sFilePath;
        }


        /// <summary>
        /// Called from a static initializer, so a missing file makes the type initializer throw,
        /// and then no member of the class can be used, WriteLog included.
        /// </summary>
        private static XmlDocument GetConfigFile()
        {
            if (!File.Exists(m_sConfigFilePath)) {
                throw new Exception("Invalid config file path: " + m_sConfigFilePath);
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(m_sConfigFilePath);
            return doc;
        }


        /// <summary>
        /// Keys are full paths such as "Configuration/ServiceName". The ".//" prefix matches them
        /// anywhere below the document, and the first match's text wins even when it is empty. A
        /// bad XPath is printed to the console and the default is returned. This runs during static
        /// setup, after m_oConfigFile has been assigned.
        /// </summary>
        private static string GetConfigValue(string sKey, string sDefault)
        {
            try {
                // "Configuration" is the root section
                XmlNode node = m_oConfigFile.SelectSingleNode(".//" + sKey);
                if (node != null) {
                    return node.InnerText;
                }
            }
            catch (Exception exc) {
                Console.Out.WriteLine(exc.Message);
            }

            return sDefault;
        }


        /// <summary>
        /// Does the same lookup scoped to one Process element, where ".//" also matches a
        /// same-named element nested deeper inside it. A null parent yields the default.
        /// </summary>
        private static string GetConfigValue(XmlNode oParentNode, string sKey, string sDefault)
        {
            try {
                if (oParentNode != null) {
                    XmlNode node = oParentNode.SelectSingleNode(".//" + sKey);
                    if (node != null) {
                        return node.InnerText;
                    }
                }
            }
            catch (Exception exc) {
                Console.Out.WriteLine(exc.Message);
            }

            return sDefault;
        }


        /// <summary>
        /// Locks the type object so the worker thread and the main thread never interleave entries.
        /// </summary>
        public static void WriteLog(string sLogMsg)
        {
            if (sLogMsg == null) {
                return;
            }

            lock (typeof(XYWinService)) {

                try {

                    // file must be locked before creating and writing
                    if (m_oWriter == null) {
                        // The writer opens lazily in append mode and stays open. The header is
                        // written only when the file did not exist before opening, so an existing
                        // log is extended without a new header.
                        bool fLogExists = File.Exists(m_sLogFilePath);
                        m_oWriter = new StreamWriter(m_sLogFilePath, true, Encoding.UTF8);
                        // write configs if creating a new log file
                        if (!fLogExists) {
                            m_oWriter.Write(
                            "\r\n" +
                            "MachineName: " + Environment.MachineName + "\r\n" +
                            "ServiceName: " + m_sServiceName + "\r\n" +
                            "DisplayName: " + m_sServiceDisplay + "\r\n" +
                            "ServiceDesc: " + m_sServiceDesc + "\r\n" +
                            "RunAs: " + m_sRunAs + "\r\n" +
                            "CheckProcessSedonds: " + m_nCheckProcessSeconds + "\r\n" +
                            "\r\n"
                            );
                        }
                    }

                    // Each entry is a millisecond timestamp, the message and a blank line.
                    // Flushing after every write keeps the file current if the process is killed.
                    string sData = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss fff") + "\r\n"
                        + sLogMsg + "\r\n" + "\r\n";

                    m_oWriter.Write(sData);
                    m_oWriter.Flush();
                }
                catch (Exception) {
                    // trouble writing, maybe file is locked
                    try { m_oWriter.Close(); }
                    catch (Exception) { }
                    // Dropping the writer makes the next call reopen the file, so one failure
                    // loses only that entry.
                    m_oWriter = null;
                }
            }

        }


        /// <summary>
        /// Recurses into the inner exception first, so the chain is logged with the innermost cause
        /// first and the outermost exception last.
        /// </summary>
        public static void WriteLog(Exception oBug)
        {
            if (oBug == null) {
                return;
            }

            WriteLog(oBug.InnerException);

            string sLog = "Error: " + oBug.Message +
                "\r\nSource: " + oBug.Source +
                "\r\nStack: " + oBug.StackTrace;

            WriteLog(sLog);
        }


        private static void Worker()
        {
            // The path is relative to the document, so only Process elements directly under a root
            // element named Configuration are launched. With none, the thread ends at once and no
            // checking runs.
            XmlNodeList oProcNodes = m_oConfigFile.SelectNodes("Configuration/Process");
            if (oProcNodes == null || oProcNodes.Count == 0) {
                return;
            }

            m_pProcess = new Process[oProcNodes.Count];
            // These arrays are indexed like the Process nodes. An entry with an empty FilePath
            // keeps a null Process and is never checked or stopped.
            bool[] aIsRestart = new bool[oProcNodes.Count];
            // A failed start leaves its Process closed, with no program to check; such entries
            // are started again at the next check.
            bool[] aIsStarted = new bool[oProcNodes.Count];

            for (int i=0; i<m_pProcess.Length; i++) {
                m_pProcess[i] = null;
                aIsRestart[i] = false;

                string sFilePath = GetConfigValue(oProcNodes[i], "FilePath", "").Trim();
                string sArguments = GetConfigValue(oProcNodes[i], "Arguments", "").Trim();
                string sWorkingDir = GetConfigValue(oProcNodes[i], "WorkingDir", "").Trim();
                // Lower-cased so that Restart matches "yes", "y" or "true" in any case. Any other
                // value, including a missing element, disables restarting.
                string sRestart = GetConfigValue(oProcNodes[i], "Restart", "").Trim().ToLower();

                if (sFilePath != "") {
                    try {

                        // process start arguments
                        aIsRestart[i] = (sRestart == "yes" || sRestart == "y" || sRestart == "true");
                        // An empty WorkingDir falls back to the executable's folder.
                        if (sWorkingDir == "") {
                            sWorkingDir = AppDomain.CurrentDomain.BaseDirectory;
                        }
                        // A path without ":\" is taken as relative to the working directory. For
                        // example, FilePath "bin\app.exe" with WorkingDir "D:\Tools" starts
                        // "D:\Tools\bin\app.exe".
                        if (sFilePath.IndexOf(":\\") < 0) {
                            sFilePath = sWorkingDir + "\\" + sFilePath;
                        }

                        // start process
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = sFilePath;
                        if (sArguments != "") {
                            psi.Arguments = sArguments;
                        }
                        psi.WorkingDirectory = sWorkingDir;
                        psi.UseShellExecute = false;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        m_pProcess[i] = new Process();
                        m_pProcess[i].StartInfo = psi;
                        WriteLog("Starting program: " + sFilePath);
                        m_pProcess[i].Start();
                        // Set only after Start returns, so a start that throws leaves the entry
                        // unstarted for the check loop.
                        aIsStarted[i] = true;

                    }
                    catch (Exception exc) {
                        WriteLog(exc);
                        m_pProcess[i].Close();

                    }
                    finally {
                        // The pause runs after every attempt, whether it succeeded or not, and
                        // lasts at least 100 ms: PauseStart 50 gives 100, and the default 1000
                        // gives 1000.
                        int nPause = (m_nPauseStart < 100 ? 100 : m_nPauseStart);
                        Thread.Sleep(nPause);
                    }
                }
            }

            for (; ; ) {

                // A CheckProcessSeconds of zero or less turns off monitoring. Clearing m_oWorker
                // tells Main's cleanup there is no thread to abort, while the started programs
                // stay in m_pProcess to be stopped later.
                if (m_nCheckProcessSeconds <= 0) {
                    m_oWorker = null;
                    return;
                }

                // The interval is in seconds, so the default 60 sleeps 60000 ms between passes.
                Thread.Sleep(m_nCheckProcessSeconds * 1000);
                if (m_pProcess != null) {
                    if (m_pProcess.Length > 0) {
                        for (int i = 0; i < m_pProcess.Length; i++) {
                            if (aIsRestart[i] && m_pProcess[i] != null) {
                                // if auto start, check if process has exited 
                                // and restart it
                                try {
                                    // Start reuses the StartInfo kept on the Process, so a restart
                                    // repeats the original path, arguments and working directory.
                                    if (!aIsStarted[i] || m_pProcess[i].HasExited) {
                                        WriteLog("Restarting program: " + m_pProcess[i].StartInfo.FileName);
                                        m_pProcess[i].Start();
                                        aIsStarted[i] = true;
                                    }
                                }
                                catch (Exception exc) {
                                    WriteLog(exc);
                                    m_pProcess[i].Close();
                                    // Marking the entry unstarted makes the next pass try Start
                                    // again instead of querying HasExited.
                                    aIsStarted[i] = false;
                                }
                            }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// With an argument, Main carries out one command and returns; without one, it runs as the
        /// service.
        /// </summary>
        static void Main(string[] pArgs)
        {
            try {

                if (pArgs != null && pArgs.Length > 0) {

                    // The controller is built for every verb but used only by the start and stop
                    // cases, which act on the service registered under the configured name.
                    ServiceController sc = new ServiceController(m_sServiceName);

                    switch (pArgs[0].Trim().ToLower()) {

                    // install
                    case "-i":
                    case "/i":
                        WriteLog("Installing " + m_sServiceName);
                        ProcessStartInfo psiInst = new ProcessStartInfo();
                        psiInst.FileName = Environment.GetEnvironmentVariable("SystemRoot")
                            + "\\Microsoft.NET\\Framework\\v2.0.50727\\InstallUtil.exe";
                        // InstallUtil is launched on the executable path recovered from the config
                        // path and is not waited for, so Main returns before installation ends.
                        psiInst.Arguments = "\"" + m_sConfigFilePath.Replace(".xml", ".exe") + "\"";
                        psiInst.CreateNoWindow = true;
                        psiInst.UseShellExecute = false;
                        Process.Start(psiInst);
                        break;

                    // uninstall
                    case "-u":
                    case "/u":
                        WriteLog("Uninstalling " + m_sServiceName);
                        ProcessStartInfo psiUnin = new ProcessStartInfo();
                        psiUnin.FileName = Environment.GetEnvironmentVariable("SystemRoot")
                            + "\\Microsoft.NET\\Framework\\v2.0.50727\\InstallUtil.exe";
                        psiUnin.Arguments = "/u \"" + m_sConfigFilePath.Replace(".xml", ".exe") + "\"";
                        psiUnin.CreateNoWindow = true;
                        psiUnin.UseShellExecute = false;
                        Process.Start(psiUnin);
                        break;

                    // start
                    case "-r":
                    case "/r":
                        sc.Start();
                        break;

                    // stop
                    case "-k":
                    case "/k":
                        sc.Stop();
                        break;

                    default:
                        // An unknown verb reaches the outer catch and is only logged.
                        throw new Exception("Invalid argument: " + pArgs[0]);

                    }

                    return;
                }


                WriteLog("Starting " + m_sServiceName);

                // service worker
                m_oWorker = new Thread(Worker);
                // The worker starts before the service runtime takes over, so the programs launch
                // as soon as the process runs rather than from a start handler.
                m_oWorker.Start();

                // service execution
                // This call does not return until the service is stopped
                ServiceBase[] ServicesToRun;
                // A plain ServiceBase is enough because all work runs on the worker thread. The
                // name must match the one the installer registered.
                ServicesToRun = new ServiceBase[] { 
                    new ServiceBase() 
                };
                ServicesToRun[0].ServiceName = m_sServiceName;
                ServicesToRun[0].AutoLog = false;
                ServiceBase.Run(ServicesToRun);

                WriteLog("Ending " + m_sServiceName);
            }
            catch (Exception exc) {
                WriteLog(exc);
            }
            finally {

                try {
                    if (m_oWorker != null) {
                        // Runs on every exit path, including after a command verb, where m_oWorker
                        // is still null.
                        m_oWorker.Abort();
                        m_oWorker = null;
                    }
                }
                catch (Exception) {
                }

                try {
                    if (m_pProcess != null && m_pProcess.Length > 0) {
                        // Programs are stopped in reverse start order. Each gets CloseMainWindow,
                        // then a pause of at least 100 ms taken from PauseEnd, and is killed only
                        // if it is still running. A failure on one entry is logged and the loop
                        // goes on.
                        for (int i = m_pProcess.Length-1; i >= 0; i--) {
                            try {
                                if (m_pProcess[i] != null && !m_pProcess[i].HasExited) {

                                    WriteLog("Stopping program: " + m_pProcess[i].StartInfo.FileName);

                                    m_pProcess[i].CloseMainWindow();

                                    int nPause = (m_nPauseEnd < 100 ? 100 : m_nPauseEnd);
                                    Thread.Sleep(nPause);

                                    if (!m_pProcess[i].HasExited) {
                                        m_pProcess[i].Kill();
                                    }

                                    m_pProcess[i].Close();
                                }
                            }
                            catch (Exception exc) {
                                WriteLog(exc);
                            }
                        }
                    }
                }
                catch (Exception) {
                }

            }

        }


        /// <summary>
        /// Opened by the first WriteLog call and kept open for the life of the process, guarded by
        /// the type lock.
        /// </summary>
        private static StreamWriter m_oWriter = null;
        private static Thread m_oWorker = null;
        /// <summary>
        /// These initializers run top to bottom, so each one may use only fields declared above it.
        /// </summary>
        private static readonly string m_sConfigFilePath = GetConfigFilePath();
        private static XmlDocument m_oConfigFile = GetConfigFile();

        /// <summary>
        /// An empty or missing LogFilePath puts the log next to the config, for example
        /// "c:/svc/xywinservice.log"; otherwise the configured value is used as given.
        /// </summary>
        private static readonly string m_sLogFilePath =
            (GetConfigValue("Configuration/LogFilePath", "") == "") ? m_sConfigFilePath.Replace(".xml", ".log")
            : GetConfigValue("Configuration/LogFilePath", "XYWinService.log");
        /// <summary>
        /// Public because the installer reads the name, display name, description and account from
        /// these fields.
        /// </summary>
        public static readonly string m_sServiceName = GetConfigValue("Configuration/ServiceName", "XYWinService");
        public static readonly string m_sServiceDisplay = GetConfigValue("Configuration/ServiceDisplay", m_sServiceName);
        public static readonly string m_sServiceDesc = GetConfigValue("Configuration/ServiceDescription", m_sServiceName);
        public static readonly string m_sRunAs = GetConfigValue("Configuration/RunAs", "User");
        /// <summary>
        /// Convert.ToInt32 throws on non-numeric text, which fails the type initializer just as a
        /// missing config file does.
        /// </summary>
        private static readonly int m_nCheckProcessSeconds = Convert.ToInt32(GetConfigValue("Configuration/CheckProcessSeconds", "60"));
        private static readonly int m_nPauseStart = Convert.ToInt32(GetConfigValue("Configuration/PauseStart", "1000"));
        private static readonly int m_nPauseEnd = Convert.ToInt32(GetConfigValue("Configuration/PauseEnd", "1000"));
        /// <summary>
        /// Filled by the worker thread and read by Main's cleanup on the main thread.
        /// </summary>
        private static Process[] m_pProcess = null;

    }

}
