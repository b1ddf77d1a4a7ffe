/*
 * Talks to a generator over a serial port using checksummed frames that begin with "~U", and keeps
 * the generator's last reported settings in fields that callers read through properties. Outgoing
 * commands are placed in workStationCmd and sent by SendWorkStationCmd, which polls for the flag
 * that comPort_DataReceived sets when a reply tagged W arrives. On the receive path,
 * comPort_DataReceived validates each frame and ParseRxPacket passes every '&'-separated field to
 * ProcessAction, ProcessConfig, ProcessUser or ProcessError. Setters only stage values in *Work
 * fields until an Update method sends them, while getters return what the generator last reported.
 * A one-second timer runs ComCheck as a watchdog, and the workStationWaiting and dllWaiting flags
 * stop it and a caller command from waiting on the same reply at once. Changes are signalled by
 * setting public int flags to 1 rather than by .NET events.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Ports;
namespace summit
{
    public class Generator
    {
        /// <summary>
        /// Capacity of the debug send and receive logs; it matches the 20 empty entries each log
        /// array starts with.
        /// </summary>
        private const int maxMsgQ = 20;
        /// <summary>
        /// Polling step in milliseconds for every wait loop, so WaitForAck(250) checks the reply
        /// flag up to 25 times.
        /// </summary>
        private const int waitTimeAfterRx = 10;
        /// <summary>
        /// Index of the first command field after a frame is split on '&amp;': field 0 is "~U",
        /// field 1 the checksum, field 2 the length and field 3 the source tag such as "W".
        /// </summary>
        private const int CommandStart = 4;
        /// <summary>
        /// Last line read from the port and its '&amp;'-separated pieces; each DataReceived call
        /// overwrites both, and ParseRxPacket reads PacketFields directly.
        /// </summary>
        String RxString;
        private string[] PacketFields;

        /// <summary>
        /// Public change flags. This class only ever sets them to 1, once per processed packet or
        /// on a watchdog change, and nothing here sets them back to 0.
        /// </summary>
        public int GenActionEvent = 0;
        public int GenErrorEvent = 0;
        public int GenUserEvent = 0;
        public int GenConfEvent = 0;
        public int GenComReestablishedEvent = 0;
        public int GenComLostEvent = 0;
        /// <summary>
        /// Each receives the previous value of its public flag when ParseRxPacket sets that flag
        /// again, so 1 here means the flag was still 1 from an earlier packet.
        /// </summary>
        public int MisGenActionEvent = 0;
        public int MisGenErrorEvent = 0;
        public int MisGenUserEvent = 0;
        public int MisGenConfEvent = 0;

        /// <summary>
        /// Cached generator configuration and state as last reported; "#" is the starting value of
        /// the strings before any report arrives.
        /// </summary>
        private String genSwVersion = "#";
        private String conSwVersion = "#";
        private String model = "#";
        private int maxKw = 0;
        private int minkVp = 0;
        private int maxkVp = 0;
        private String spare = "#";
        /// <summary>
        /// Chart arrays hold at most 200 stations; ProcessConfig fills the leading entries and
        /// stores how many in the matching max*Stations field.
        /// </summary>
        private int[] maSmallChart = new int[200];
        private int[] maLargeChart = new int[200];
        private int tableReceptor = 0;
        private int wallReceptor = 0;
        private int tableAECAvail = 0;
        private int wallAECAvail = 0;
        private int totExposures = 0;
        private float[] mAsLargeChart = new float[200];
        private float[] mAsSmallChart = new float[200];
        private int powerOn = 0;
        private int kVp = 0;
        private String focalSpot = "#";
        private float mAs = 0.0f;
        private int mA = 0;
        private String receptorInuse = "#";
        private int aecLeft = 0;
        private int aecCenter = 0;
        private int aecRight = 0;
        private int aecDensity = 0;
        private int prepStat = 0;
        private int exposeStat = 0;
        private float postmAs = 0.0f;
        private int resetStat = 0;
        private String genErrMsg = "";
        private int errMsgType = 0;  //0 = no err; 1 = Error, 2 = Warning, 3 = Message
        /// <summary>
        /// Staged values written by the public setters and sent by the Update methods; ProcessUser
        /// overwrites each one whenever the generator reports the matching value.
        /// </summary>
        private int kVpWork = 0;
        private string focalSpotWork = "";
        private float mAsWork = 0.0f;
        private int mAWork = 0;
        private string receptorInuseWork = "#";
        private int aecLeftWork = 0;
        private int aecCenterWork = 0;
        private int aecRightWork = 0;
        private int aecDensityWork = 0;
      
        /// <summary>
        /// Fixed-size debug logs, filled only when DebugTxRxWindows is true; each send or receive
        /// takes the first empty slot, and nothing in this class empties a slot, so once all 20 are
        /// used further traffic is not recorded.
        /// </summary>
        private string[] genTxMessage = {"", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""};
        private string[] genRxMessage = { "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        /// <summary>
        /// Set to 1 after an entry is added to the matching debug log.
        /// </summary>
        public int GenTxMsgEvent = 0;
        public int GenRxMsgEvent = 0;

        /// <summary>
        /// Number of chart entries filled by the last C08, C09, C15 and C16 reports; a query for a
        /// chart whose count is zero is answered with "#".
        /// </summary>
        private int maxSmallMaStations = 0;
        private int maxLargeMaStations = 0;
        private int maxSmallmAsStations = 0;
        private int maxLargemAsStations = 0;
        /// <summary>
        /// PostmAsRx is set to 1 when an A03 post-mAs value arrives; PostmAsErr is set to 1 when an
        /// E02 warning arrives while tmrmAsErr is still running.
        /// </summary>
        private int postmAsRx;
        private int postmAsErr;

        /// <summary>
        /// Per-packet flags set while fields are processed and copied into the public flags at the
        /// end of ParseRxPacket.
        /// </summary>
        private int genActionEvent = 0;
        private int genErrorEvent = 0;
        private int genUserEvent = 0;
        private int genConfEvent = 0;

        /// <summary>
        /// Number of extra send attempts in SendWorkStationCmd; RetryCount keeps it between 0 and
        /// 4.
        /// </summary>
        int retryCount = 0;
        /// <summary>
        /// When true, every frame sent and every line received is added to the debug logs.
        /// </summary>
        bool DebugTxRxWindows = false;

        /// <summary>
        /// Characters a command field may contain: letters, digits, '.', ',', '=', '-', '/', space
        /// and '?'. A field with any other character, such as '~' or a control character, is echoed
        /// back and suppresses the "&amp;G" acknowledgement.
        /// </summary>
        private Regex IsValid = new Regex(@"^[a-zA-Z0-9.,=\-/ ?]*$");

        /// <summary>
        /// The single port shared by the caller commands, the watchdog and the DataReceived
        /// handler.
        /// </summary>
        private SerialPort comPort = new SerialPort();

        // the workStationWaiting indicates that the dll is waiting to complete a command
        // the Watchdog puts a lock so that no command from the watchdog routine ComCheck
        // can be sent when workStationWaiting is true.

        private System.Timers.Timer tmrLostCom;  //timer to check com for a timeout or lost communication with the generator
        /// <summary>
        /// One-shot 500 ms window opened by an A03 report; mAsErrCheck closes it, and ProcessError
        /// checks whether it is still open.
        /// </summary>
        private System.Timers.Timer tmrmAsErr;
        /// <summary>
        /// Set to 1 while a caller command waits for its reply, so ComCheck skips its tick.
        /// </summary>
        private int workStationWaiting = 0;
        /// <summary>
        /// Set to 1 while ComCheck waits for its own reply. SendWorkStationCmd spins until it is 0
        /// again, and ProcessUser skips clearing the parameters on a power-off report while it is
        /// set.
        /// </summary>
        private int dllWaiting = 0;
        /// <summary>
        /// Consecutive watchdog ticks without a reply; any answered tick resets it to 0.
        /// </summary>
        private int watchDogErrCnt = 0;
        /// <summary>
        /// Becomes 1 after two missed ticks and stays 1 until a tick is answered again.
        /// </summary>
        private int lostCom = 0;
        /// <summary>
        /// Frame body for the next send, starting with "&amp;W"; each command method sets it just
        /// before SendWorkStationCmd reads it.
        /// </summary>
        private string workStationCmd = "";
        /// <summary>
        /// Set by ParseRxPacket when any field of the last frame was too short, contained '#', or
        /// failed to parse as a number; SendWorkStationCmd resends when it sees this after an
        /// acknowledgement.
        /// </summary>
        private bool GenInvalidData = false;

        /// <summary>
        /// Hooks up the receive handler and starts the one-second watchdog timer at once; ComCheck
        /// returns immediately until a port is opened, and the post-mAs timer stays off until an
        /// A03 report arrives.
        /// </summary>
        public Generator()
        {
            // Initialize port for data received event handling
            comPort.DataReceived += new SerialDataReceivedEventHandler(comPort_DataReceived);
            // Get the version of the library
            dllVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            //get partno and description
            dllDescription = "Summit HF DLL";
            dllPartNo = "06788";
            //Set up the timer to update the X-ray Generator Conn status
            tmrLostCom = new System.Timers.Timer(1000);
            tmrLostCom.Elapsed += new System.Timers.ElapsedEventHandler(ComCheck);
            tmrLostCom.Enabled = true;
            tmrmAsErr = new System.Timers.Timer(500);
            tmrmAsErr.Elapsed += new System.Timers.ElapsedEventHandler(mAsErrCheck);
            tmrmAsErr.Enabled = false;
        }

        /// <summary>
        /// Assembly version of this library, read once in the constructor.
        /// </summary>
        String dllVersion;
        public string DllVersion
        {
            get { return dllVersion; }
        }

        String dllPartNo;
        public string DllPartno
        {
            get { return dllPartNo; }
        }

        String dllDescription;
        public string DllDescription
        {
            get { return dllDescription; }
        }

        public int RetryCount
        {
            get { return retryCount; }
            // Out-of-range values are set to 4, not to the nearest bound, so -1 becomes 4 just as
            // 9 does.
            set { if (value > 4 || value < 0) retryCount = 4; else retryCount = value; }
        }

        public int MaxMsgQ
        {
            get { return maxMsgQ; }
        }

        /// <summary>
        /// Returns the live array, so a caller can read and empty log slots directly while this
        /// class keeps filling the first empty one.
        /// </summary>
        public string[] GenTxMessage
        {
            get { return genTxMessage; }
        }

        public string[] GenRxMessage
        {
            get { return genRxMessage; }
        }

        public String GenSwVersion
        {
            get { return genSwVersion; }
        }

        public String ConSwVersion
        {
            get { return conSwVersion; }
        }

        public String Model
        {
            get { return model; }
        }

        public int MaxKw
        {
            get { return maxKw; }
        }

        public int MinkVp
        {
            get { return minkVp; }
        }

        public int MaxkVp
        {
            get { return maxkVp; }
        }

        public String Spare
        {
            get { return spare; }
        }

        public int[] MaSmallChart
        {
            get { return maSmallChart; }
        }

        public int[] MaLargeChart
        {
            get { return maLargeChart; }
        }

        public int TableReceptor
        {
            get { return tableReceptor; }
        }

        public int WallReceptor
        {
            get { return wallReceptor; }
        }

        public int TableAECAvail
        {
            get { return tableAECAvail; }
        }

        public int WallAECAvail
        {
            get { return wallAECAvail; }
        }

        public int TotExposures
        {
            get { return totExposures; }
        }

        public float[] MAsLargeChart
        {
            get { return mAsLargeChart; }
        }

        public float[] MAsSmallChart
        {
            get { return mAsSmallChart; }
        }

        public int PowerOnStatus
        {
            get { return powerOn; }
        }

        /// <summary>
        /// The setter stages the value in kVpWork only, and the getter keeps returning the last
        /// reported kVp until a U02 report arrives. The same staging applies to FocalSpot, MAs and
        /// MA (sent by UpdateGenTechniques), ReceptorInuse (UpdateGenReceptor), the three AEC
        /// positions (UpdateGenAecPosition) and AecDensity (UpdateGenDensity).
        /// </summary>
        public int KVp
        {
            get { return kVp; }
            set { kVpWork = value; }
        }

        public String FocalSpot
        {
            get { return focalSpot; }
            set { focalSpotWork = value; }
        }

        public float MAs
        {
            get { return mAs; }
            set { mAsWork = value; }
        }

        public int MA
        {
            get { return mA; }
            set { mAWork = value; }
        }

        public String ReceptorInuse
        {
            get { return receptorInuse; }
            set { receptorInuseWork = value; }
        }

        public int AecLeft
        {
            get { return aecLeft; }
            set { aecLeftWork = value; }
        }

        public int AecCenter
        {
            get { return aecCenter; }
            set { aecCenterWork = value; }
        }

        public int AecRight
        {
            get { return aecRight; }
            set { aecRightWork = value; }
        }

        public int AecDensity
        {
            get { return aecDensity; }
            set { aecDensityWork = value; }
        }

        public int PrepStat
        {
            get { return prepStat; }
        }

        public int ExposeStat
        {
            get { return exposeStat; }
        }

        /// <summary>
        /// ProcessAction sets this to 1; the setter is the only way it goes back to 0.
        /// </summary>
        public int PostmAsRx
        {
            get { return postmAsRx; }
            set { postmAsRx = value; }
        }

        public int PostmAsErr
        {
            get { return postmAsErr; }
            set { postmAsErr = value; }
        }

        public float PostmAs
        {
            get { return postmAs; }
        }

        /// <summary>
        /// Becomes nonzero on an A04 report. SendTurnOnGenCom sets it to 0 before TurnOn waits on
        /// it with WaitForReset, and a U01 report with a nonzero power state also sets it to 0.
        /// </summary>
        public int ResetStat
        {
            get { return resetStat; }
            set { resetStat = value; }
        }

        public String GenErrMsg
        {
            get { return genErrMsg; }
        }

        public int ErrMsgType
        {
            get { return errMsgType; }
        }

        public int MaxSmallMaStations
        {
            get { return maxSmallMaStations; }
        }

        public int MaxLargeMaStations
        {
            get { return maxLargeMaStations; }
        }

        public int MaxSmallmAsStations
        {
            get { return maxSmallmAsStations; }
        }

        public int MaxLargemAsStations
        {
            get { return maxLargemAsStations; }
        }

        /// <summary>
        /// The numeric value of each member is sent as the U01 value: Off = 0, OnNormal = 1,
        /// OnCalibrate = 2.
        /// </summary>
        public enum PowerOnOffType
        {
            Off,
            OnNormal,
            OnCalibrate
        }
        
        /// <summary>
        /// Resets the cached generator state after it reports power state 0, and sets the public
        /// error, user and configuration flags directly so callers read everything again. The chart
        /// arrays are replaced with new ones, so an array a caller got earlier keeps the old
        /// values; the station counts and powerOn keep their values.
        /// </summary>
        private void ClrGenParameters()
        {

            genSwVersion = "";
            conSwVersion = "";
            model = "";
            maxKw = 0;
            minkVp = 0;
            maxkVp = 0;
            spare = "#";
            maSmallChart = new int[200];
            maLargeChart = new int[200];
            tableReceptor = 0;
            wallReceptor = 0;
            tableAECAvail = 0;
            wallAECAvail = 0;
            totExposures = 0;
            mAsLargeChart = new float[200];
            mAsSmallChart = new float[200];
            kVp = 0;
            focalSpot = "";
            mAs = 0.0f;
            mA = 0;
            receptorInuse = "";
            aecLeft = 0;
            aecCenter = 0;
            aecRight = 0;
            aecDensity = 0;
            prepStat = 0;
            exposeStat = 0;
            postmAs = 0.0f;
            resetStat = 0;
            genErrMsg = "";
            errMsgType = 0;

            GenErrorEvent = 1;
            GenUserEvent = 1;
            GenConfEvent = 1;

        }

        /// <summary>
        /// Returns false instead of throwing when the port cannot be configured or opened, for
        /// example for a name that does not exist; a port that is already open is closed first.
        /// </summary>
        private Boolean TryOpenPort(String portName)
        {
            // Try to open the port

            // Close any currently opened ports
            if (comPort.IsOpen)
                comPort.Close();

            // New com port configurations in quick succession may not stick (especially
            // in the case of USB port converters) so set all the begin parameters
            // before opening the port
            comPort.PortName = portName;


            // Make sure the port is closed before going further
            if (comPort.IsOpen)
                comPort.Close();

            try
            {
                // Fixed link settings; the 500 ms read timeout limits how long ReadLine in
                // comPort_DataReceived can block before it returns on TimeoutException.
                comPort.BaudRate = 38400;
                comPort.ReadTimeout = 500;

                comPort.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 10 ms for GenSentWorkStationReply, which comPort_DataReceived sets when a
        /// W-tagged frame passes its checks. With msec = 500 the count is 50, so it gives up after
        /// about 500 ms. On success it waits one more step and clears the flag, so the next wait
        /// needs a new reply.
        /// </summary>
        private Boolean WaitForAck(int msec)
        {
            int count = msec / waitTimeAfterRx;

            int timeout = 0;
            do
            {
                Thread.Sleep(waitTimeAfterRx);
                timeout++;
                if (timeout == count) 
                    return false;
            } while (GenSentWorkStationReply == false);
            Thread.Sleep(waitTimeAfterRx);
            GenSentWorkStationReply = false;
            return true;
        }

        /// <summary>
        /// Same polling as WaitForAck but on resetStat, which only an A04 report in ProcessAction
        /// makes nonzero; unlike WaitForAck, it leaves the value set afterwards.
        /// </summary>
        private Boolean WaitForReset(int msec)
        {
            int count = msec / waitTimeAfterRx;

            int timeout = 0;
            do
            {
                Thread.Sleep(waitTimeAfterRx);
                timeout++;
                if (timeout == count) 
                    return false;
            } while (resetStat == 0);
            Thread.Sleep(waitTimeAfterRx);
            return true;
        }

        /// <summary>
        /// Watchdog that runs every second on a timer thread. It queries the power state with U01
        /// and counts missed replies, and because the reply goes through ParseRxPacket like any
        /// other, each tick also refreshes powerOn. Example: two misses in a row bring
        /// watchDogErrCnt to 2, so lostCom and GenComLostEvent become 1; a third miss makes it 3
        /// and raises nothing new; the next answered tick sends E00 and sets
        /// GenComReestablishedEvent.
        /// </summary>
        private void ComCheck(Object sender, System.Timers.ElapsedEventArgs e)
        {
            if (comPort.IsOpen == false) return;

            if (workStationWaiting == 1) return;   //wait for short time if busy and the display will be updated next time

            // put a lock in the wait for response
            Interlocked.Exchange(ref dllWaiting, 1);

            // This is the same U01 query as GetGenOnStatus, but it is sent once with no retries.
            workStationCmd = "&W&U01=?";
            sendDataToConsole(workStationCmd);
            if (WaitForAck(500) == true)
            {
                watchDogErrCnt = 0;
                if (lostCom == 1)
                {
                    workStationCmd = "&W&E00=0";  // prime the exposure station with clear error command
                    sendDataToConsole(workStationCmd);
                    WaitForAck(550);  // wait just a touch longer to make sure command is received.
                    GenComReestablishedEvent = 1;
                }
                lostCom = 0;
            }
            else
            {
                // Because of the pre-increment compared with ==, the lost event fires only on the
                // second consecutive miss and not on every miss after it.
                if (++watchDogErrCnt == 2)
                {
                    lostCom = 1;
                    GenComLostEvent = 1;
                }
            }
            Thread.Sleep(waitTimeAfterRx);
            Interlocked.Exchange(ref dllWaiting, 0);
        }

        /// <summary>
        /// Sends workStationCmd and waits up to WaitforRepTime ms for a W-tagged reply, trying
        /// retryCount + 1 times in all. If a reply arrives but ParseRxPacket flagged invalid data,
        /// it resends up to 50 more times and returns true only once a reply parses cleanly.
        /// workStationWaiting is cleared on every return after it was set, so ComCheck can run
        /// again. Example: retryCount 2 and no replies gives three sends and about 3 × 250 ms
        /// before false.
        /// </summary>
        private bool SendWorkStationCmd(int WaitforRepTime)
        {
            if (comPort.IsOpen == false) return false;

            while (dllWaiting == 1)   //if the dll is waiting on the genstation - let it finish
            {   //otherwise do your thing
                Thread.Sleep(waitTimeAfterRx);
            }

            // put a lock in the wait for response
            Interlocked.Exchange(ref workStationWaiting, 1);

            for (int retry = 0; retry < (retryCount + 1); retry++)
            {
                sendDataToConsole(workStationCmd);
                if (WaitForAck(WaitforRepTime))
                {
                    if (GenInvalidData)
                    {
                        // This inner loop does not count toward retryCount; with a 250 ms wait it
                        // can take up to 50 × (100 + 250) ms, about 17.5 s.
                        for (int i = 0; i < 50; i++)
                        {
                            Thread.Sleep(100);
                            sendDataToConsole(workStationCmd);
                            if (WaitForAck(WaitforRepTime))
                            {
                                if (GenInvalidData == false)
                                {
                                    Interlocked.Exchange(ref workStationWaiting, 0);
                                    return true;
                                }
                            }
                        }
                        Interlocked.Exchange(ref workStationWaiting, 0);
                        return false;
                    }
                    Interlocked.Exchange(ref workStationWaiting, 0);
                    return true;
                }
            }
            Interlocked.Exchange(ref workStationWaiting, 0);
            return false;
        }

        /// <summary>
        /// Fires once, 500 ms after an A03 report, and only closes the window in which ProcessError
        /// turns an E02 warning into PostmAsErr.
        /// </summary>
        private void mAsErrCheck(Object sender, System.Timers.ElapsedEventArgs e)
        {
            tmrmAsErr.Enabled = false;  //stop the timer
        }

        /// <summary>
        /// Opens the port with debug logging off; the overload below sets logging on or off
        /// explicitly.
        /// </summary>
        public Boolean OpenGeneratorComPort(String PortName)
        {
            DebugTxRxWindows = false;
            return TryOpenPort(PortName);
        }

        public Boolean OpenGeneratorComPort(String PortName, bool debug)
        {
            DebugTxRxWindows = debug;
            return TryOpenPort(PortName);
        }

        /// <summary>
        /// Returns false when the port was not open and true after closing it.
        /// </summary>
        public Boolean CloseGeneratorComPort()
        {
            if (comPort.IsOpen)
            {
                comPort.Close();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Queries all ten user values U01 to U10 in one frame; when the reply is parsed,
        /// ProcessUser updates the cached fields and their staged copies.
        /// </summary>
        private Boolean GetGeneratorUser()
        {
            workStationCmd = "&W&U01=?&U02=?&U03=?&U04=?&U05=?&U06=?&U07=?&U08=?&U09=?&U10=?";
            return SendWorkStationCmd(2000);
        }

        /// <summary>
        /// Queries configuration values C01 to C16 except C07 and allows 5 s for the reply, the
        /// longest wait used by any command here.
        /// </summary>
        private Boolean GetGeneratorConfig()
        {
            workStationCmd = "&W&C01=?&C02=?&C03=?&C04=?&C05=?&C06=?&C08=?&C09=?&C10=?&C11=?&C12=?&C13=?&C14=?&C15=?&C16=?";
            return SendWorkStationCmd(5000);
        }

        private Boolean GetGenOnStatus()
        {
           workStationCmd = "&W&U01=?";
           return SendWorkStationCmd(250);
        }

        /// <summary>
        /// Sends U01 with the numeric value of the enum, so OnCalibrate gives "&amp;W&amp;U01=2".
        /// It sets resetStat to 0 first so WaitForReset only sees a reset reported after this
        /// command.
        /// </summary>
        private Boolean SendTurnOnGenCom(PowerOnOffType OnType)
        {
            workStationCmd = "&W&U01=" + ((int)OnType).ToString("G");
            resetStat = 0;
            return SendWorkStationCmd(250);
        }
        
        /// <summary>
        /// Returns false for Off or a closed port. It first reads the power state. If the generator
        /// reports 0, it sends the power-on command and waits up to 5 s for an A04 reset report;
        /// otherwise it loads the configuration and then the user values. The clear-error frame is
        /// sent without waiting for an acknowledgement, and clearing the reply flag after 300 ms
        /// keeps an acknowledgement of that frame from counting as the reply to the next command.
        /// </summary>
        public bool TurnOn(PowerOnOffType GenOnType)
        {
            if (comPort.IsOpen == false) return false;

            if ((GenOnType == PowerOnOffType.OnNormal) || (GenOnType == PowerOnOffType.OnCalibrate))
            {
                
                // first determine the power on state of the generator
                if (GetGenOnStatus() == false)
                    return false;

                // then force generator to listen for star command and get its configuration/user
                workStationCmd = "&W&E00=0"; 
                sendDataToConsole(workStationCmd);
                System.Threading.Thread.Sleep(300);
                GenSentWorkStationReply = false;
                if (powerOn == 0)   //low power mode so do a complete startup
                {
                    if (SendTurnOnGenCom(GenOnType))   //fire it up
                    {
                        // put a lock in place for message reply timeout timing
                        Interlocked.Exchange(ref workStationWaiting, 1);

                        // workStationWaiting stays set for the whole reset wait, so ComCheck skips
                        // its ticks until the generator reports A04 or the 5 s run out.
                        if (WaitForReset(5000) == true)  // send the cmd, then wait up to 5 sec for the reset notice
                        {
                            Interlocked.Exchange(ref workStationWaiting, 0);
                            return true;
                        }
                        else
                        {
                            Interlocked.Exchange(ref workStationWaiting, 0);
                            return false;
                        }
                    }
                    else
                        return false;
                }
                else //already in power on mode so just load up the specifics
                {
                    if (GetGeneratorConfig() == false)  //load up the generator configuration
                        return false;

                    if (GetGeneratorUser() == true)  //load up the generator user information
                         return true;
                    else
                         return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Sends power state 0, the value of PowerOnOffType.Off, without checking the current state
        /// first.
        /// </summary>
        public bool TurnOff()
        {
            workStationCmd = "&W&U01=0"; 
            return SendWorkStationCmd(250);
        }

        /// <summary>
        /// Sends the staged kVp, focal spot, mAs and mA in one frame; for example kVpWork 70,
        /// focalSpotWork "S", mAsWork 2.5 and mAWork 200 give
        /// "&amp;W&amp;U02=70&amp;U03=S&amp;U04=2.5&amp;U05=200". The float is formatted with the
        /// current culture, so its decimal separator follows system settings.
        /// </summary>
        public bool UpdateGenTechniques()
        {
            workStationCmd = "&W&U02=" + kVpWork.ToString("G") + "&U03=" + focalSpotWork + "&U04=" + mAsWork.ToString("G") + "&U05=" + mAWork.ToString("G");
            return SendWorkStationCmd(250);
        }

        public bool UpdateGenDensity()
        {
            workStationCmd = "&W&U10=" + aecDensityWork.ToString("G");
            return SendWorkStationCmd(250);
        }

        /// <summary>
        /// Sends the three staged AEC positions as U07, U08 and U09, in that order.
        /// </summary>
        public bool UpdateGenAecPosition()
        {
            workStationCmd = "&W&U07=" + aecLeftWork.ToString("G") + "&U08=" + aecCenterWork.ToString("G") + "&U09=" + aecRightWork.ToString("G");
            return SendWorkStationCmd(250);
        }

        public bool UpdateGenReceptor()
        {
            workStationCmd = "&W&U06=" + receptorInuseWork;
            return SendWorkStationCmd(250);
        }

        /// <summary>
        /// Sends the same E00=0 frame that TurnOn and ComCheck use, with a 550 ms wait.
        /// </summary>
        public bool AckGenErrorMessage()
        {
            workStationCmd = "&W&E00=0";
            return SendWorkStationCmd(550);
        }

        /// <summary>
        /// Loads the configuration first and stops if that fails, so user values are requested only
        /// after a configuration reply has arrived.
        /// </summary>
        public bool RequestGenParameters()
        {
            if (GetGeneratorConfig() == false)
                return false;
            else if (GetGeneratorUser() == true)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reports a workstation error code as E04; for example Error 12 sends "&amp;W&amp;E04=12".
        /// </summary>
        public bool WorkStationError(int Error)
        {
            workStationCmd = "&W&E04=" + Error.ToString("G");
            return SendWorkStationCmd(550);
        }

  
        /// <summary>
        /// Turns a query field into an answer by dropping its last character, the '?': "C05=?" with
        /// data "40" appends "&amp;C05=40" to ResponseMessage.
        /// </summary>
        private void AppendToGenMessageRemoveQM(string Command, string Data)
        {
            Command = Command.Substring(0, Command.Length - 1);
            ResponseMessage = ResponseMessage + "&" + Command + Data;
        }
        
        /// <summary>
        /// Echoes a field unchanged; this is how set commands are acknowledged in the "&amp;G"
        /// reply.
        /// </summary>
        private void AppendToGenMessage(string Command)
        {
            ResponseMessage = ResponseMessage + "&" + Command;
        }

        /// <summary>
        /// Handles one C field. A field whose value starts with '?' is answered from the cached
        /// value, and any other field stores its value. Fields have the form "C" + two digits + '='
        /// + value, so Substring(1, 2) is the code and Substring(4) the value. A parse failure
        /// throws FormatException or OverflowException, which ParseRxPacket turns into
        /// GenInvalidData, but by then the field has already been echoed.
        /// </summary>
        private void ProcessConfig(string Command)
        {
            Boolean RemoveQM = false;
            if (Command.Substring(4, 1) == "?")  //if the questionmark exists then remove it.
                RemoveQM = true;
            else
            {
                AppendToGenMessage(Command);  //otherwise stick it in they return string
            }

            switch (Command.Substring(1, 2))
            {
                case "01":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, genSwVersion);
                    else
                        genSwVersion = Command.Substring(4);
                    break;

                case "02":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, conSwVersion);
                    else
                        conSwVersion = Command.Substring(4);
                    break;

                case "03":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, model);
                    else
                        model = Command.Substring(4);
                    break;

                case "04":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, maxKw.ToString("g"));
                    else
                        maxKw = Int32.Parse(Command.Substring(4));
                    break;

                case "05":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, minkVp.ToString("g"));
                    else
                        minkVp = Int32.Parse(Command.Substring(4));
                    break;

                case "06":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, maxkVp.ToString("g"));
                    else
                        maxkVp = Int32.Parse(Command.Substring(4));
                    break;

                case "07":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, spare);
                    else
                        spare = Command.Substring(4);
                    break;

                // Charts are comma lists: "C08=10,20,30" fills maSmallChart[0..2] and sets
                // maxSmallMaStations to 3, and more than 200 values are cut at 200. If a value
                // fails to parse, the earlier entries are already overwritten but the count keeps
                // its old value. A query rebuilds the comma list from the first count entries.
                case "08":
                    int i;
                    string maSmallList = "";
                    string[] maSmallValues;
                    if (RemoveQM == true)
                    {
                        if (maxSmallMaStations > 0)
                        {
                            for (i = 0; i < maxSmallMaStations; i++)
                                maSmallList = maSmallList + (i > 0 ? "," : "") + maSmallChart[i].ToString("g");
                        }
                        else
                            maSmallList = "#";
                        AppendToGenMessageRemoveQM(Command, maSmallList);
                    }
                    else
                    {
                        Command = Command.Substring(4);
                        maSmallValues = Command.Split(new Char[] { ',' });
                        for (i = 0; i < maSmallValues.Length && i < maSmallChart.Length; i++)
                        {
                            maSmallChart[i] = Int32.Parse(maSmallValues[i]);
                        }
                        maxSmallMaStations = i;
                    }
                    break;

                // Same as C08, for the large mA chart.
                case "09":
                    int j;
                    string maLargeList = "";
                    string[] maLargeValues;
                    if (RemoveQM == true)
                    {
                        if (maxLargeMaStations > 0)
                        {
                            for (j = 0; j < maxLargeMaStations; j++)
                                maLargeList = maLargeList + (j > 0 ? "," : "") + maLargeChart[j].ToString("g");
                        }
                        else
                            maLargeList = "#";
                        AppendToGenMessageRemoveQM(Command, maLargeList);
                    }
                    else
                    {
                        Command = Command.Substring(4);
                        maLargeValues = Command.Split(new Char[] { ',' });
                        for (j = 0; j < maLargeValues.Length && j < maLargeChart.Length; j++)
                        {
                            maLargeChart[j] = Int32.Parse(maLargeValues[j]);
                        }
                        maxLargeMaStations = j;
                    }
                    break;

                case "10":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, tableReceptor.ToString("g"));
                    else
                        tableReceptor = Int32.Parse(Command.Substring(4));
                    break;

                case "11":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, wallReceptor.ToString("g"));
                    else
                        wallReceptor = Int32.Parse(Command.Substring(4));
                    break;

                case "12":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, tableAECAvail.ToString("g"));
                    else
                        tableAECAvail = Int32.Parse(Command.Substring(4));
                    break;

                case "13":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, wallAECAvail.ToString("g"));
                    else
                        wallAECAvail = Int32.Parse(Command.Substring(4));
                    break;

                case "14":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, totExposures.ToString("g"));
                    else
                        totExposures = Int32.Parse(Command.Substring(4));
                    break;

                // Same as C08, but the values are floats parsed with the current culture.
                case "15":
                    int k;
                    string mAsSmallList = "";
                    string[] mAsSmallValues;
                    if (RemoveQM == true)
                    {
                        if (maxSmallmAsStations > 0)
                        {
                            for (k = 0; k < maxSmallmAsStations; k++)
                            mAsSmallList = mAsSmallList + (k > 0 ? "," : "") + mAsSmallChart[k].ToString("g");
                        }
                        else
                            mAsSmallList = "#";
                        AppendToGenMessageRemoveQM(Command, mAsSmallList);
                    }
                    else
                    {
                        Command = Command.Substring(4);
                        mAsSmallValues = Command.Split(new Char[] { ',' });
                        for (k = 0; k < mAsSmallValues.Length && k < mAsSmallChart.Length; k++)
                        {
                            mAsSmallChart[k] = float.Parse(mAsSmallValues[k]);
                        }
                        maxSmallmAsStations = k;
                    }
                    break;

                // Same as C15, for the large mAs chart.
                case "16":
                    int l;
                    string mAsLargeList = "";
                    string[] mAsLargeValues;
                    if (RemoveQM == true)
                    {
                        if (maxLargemAsStations > 0)
                        {
                            for (l = 0; l < maxLargemAsStations; l++)
                                mAsLargeList = mAsLargeList + (l > 0 ? "," : "") + mAsLargeChart[l].ToString("g");
                        }
                        else
                            mAsLargeList = "#";
                        AppendToGenMessageRemoveQM(Command, mAsLargeList);
                    }
                    else
                    {
                        Command = Command.Substring(4);
                        mAsLargeValues = Command.Split(new Char[] { ',' });
                        for (l = 0; l < mAsLargeValues.Length && l < mAsLargeChart.Length; l++)
                        {
                            mAsLargeChart[l] = float.Parse(mAsLargeValues[l]);
                        }
                        maxLargemAsStations = l;
                    }
                    break;
            }
            if (RemoveQM == false) genConfEvent = 1;  //means that this was a reply to a command so
                                                                  //signal that something happened.
        }

        /// <summary>
        /// Handles A fields: A01 prep status, A02 expose status, A03 post-exposure mAs and A04
        /// reset status. Fields that are not queries set the action flag.
        /// </summary>
        private void ProcessAction(string Command)
        {
            Boolean RemoveQM = false;
            if (Command.Substring(4, 1) == "?")  //if the questionmark exists then remove it.
                RemoveQM = true;
            else
            {
                AppendToGenMessage(Command);  //otherwise stick it in they return string
            }
            switch (Command.Substring(1, 2))
            {
                case "01":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, prepStat.ToString("G"));
                    else
                        prepStat = Int32.Parse(Command.Substring(4));
                    break;

                case "02":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, exposeStat.ToString("G"));
                    else
                        exposeStat = Int32.Parse(Command.Substring(4));
                    break;

                case "03":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, postmAs.ToString("G"));
                    else
                    {
                        // A03 opens the 500 ms post-mAs window and sets PostmAsRx; an E02 warning
                        // that arrives inside the window sets PostmAsErr.
                        postmAs = float.Parse(Command.Substring(4));
                        tmrmAsErr.Enabled = true;
                        PostmAsRx = 1; //signals that we got a postmas and to start the timer to check for errors.
                    }
                    break;

                case "04":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, resetStat.ToString("G"));
                    else
                        resetStat = Int32.Parse(Command.Substring(4));
                    break;
            }
            if (Command.Substring(4, 1) != "?") genActionEvent = 1; //means that this was a reply to a command so
                                                                   //signal that something happened.
        }

        /// <summary>
        /// Handles U fields. Each reported value from U02 to U10 updates both the confirmed field
        /// and its staged *Work copy and sets the user flag. U01 tracks the power state instead,
        /// and a nonzero U01 sets no flag.
        /// </summary>
        private void ProcessUser(string Command)
        {
            Boolean RemoveQM = false;
            if (Command.Substring(4, 1) == "?")  //if the questionmark exists then remove it.
                RemoveQM = true;
            else
            {
                AppendToGenMessage(Command);  //otherwise stick it in they return string
            }
            switch (Command.Substring(1, 2))
            {
                case "01":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, powerOn.ToString("G"));
                    else
                    {
                        powerOn = Int32.Parse(Command.Substring(4));
                        // Power state 0 clears all cached parameters, but only when the watchdog
                        // is not in the middle of a query; a 0 seen during ComCheck is stored in
                        // powerOn without the clear.
                        if (powerOn == 0)  //generator is free running
                        {
                            if (dllWaiting == 0) //if not waiting on generator reply/response
                            {
                                ClrGenParameters();
                                genUserEvent = 1;
                                genActionEvent = 1;  //on here only - let user know that that generator has changed
                            }
                        }
                        else
                        {
                            resetStat = 0;  //if Genstation is listening, ignore the power up reset request
                        }
                    }
                    break;

                case "02":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, kVp.ToString("g"));
                    else
                    {
                        kVp = Int32.Parse(Command.Substring(4));
                        kVpWork = kVp;
                        genUserEvent = 1;
                    }
                    break;

                case "03":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, focalSpot);
                    else
                    { 
                        focalSpot = Command.Substring(4);
                        focalSpotWork = focalSpot;
                        genUserEvent = 1;
                    }
                    break;

                case "04":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, mAs.ToString("g"));
                    else
                    { 
                        mAs = float.Parse(Command.Substring(4));
                        mAsWork = mAs;
                        genUserEvent = 1;
                    }
                    break;

                case "05":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, mA.ToString("g"));
                    else
                    {
                        mA = Int32.Parse(Command.Substring(4));
                        mAWork = mA;
                        genUserEvent = 1;
                    }
                    break;

                case "06":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, receptorInuse);
                    else
                    {
                        receptorInuse = Command.Substring(4);
                        receptorInuseWork = receptorInuse;
                        genUserEvent = 1;
                    }
                    break;

                case "07":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, aecLeft.ToString("g"));
                    else
                    {
                        aecLeft = Int32.Parse(Command.Substring(4));
                        aecLeftWork = aecLeft;
                        genUserEvent = 1;
                    }
                    break;

                case "08":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, aecCenter.ToString("g"));
                    else
                    {
                        aecCenter = Int32.Parse(Command.Substring(4));
                        aecCenterWork = aecCenter;
                        genUserEvent = 1;
                    }
                    break;

                case "09":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, aecRight.ToString("g"));
                    else
                    {
                        aecRight = Int32.Parse(Command.Substring(4));
                        aecRightWork = aecRight;
                        genUserEvent = 1;
                    }
                    break;

                case "10":
                    if (RemoveQM == true)
                        AppendToGenMessageRemoveQM(Command, aecDensity.ToString("g"));
                    else
                    {
                        aecDensity = Int32.Parse(Command.Substring(4));
                        aecDensityWork = aecDensity;
                        genUserEvent = 1;
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles E fields: E01 error, E02 warning, E03 message and E00 clear. The text after '='
        /// becomes genErrMsg, and E00 then empties it. The switch also runs for queries, so a query
        /// for E01 to E03 still sets errMsgType.
        /// </summary>
        private void ProcessError(string Command)
        {
            if (Command.Substring(4, 1) == "?")  //if the questionmark exists then remove it.
                AppendToGenMessageRemoveQM(Command, GenErrMsg);
            else
            {
                AppendToGenMessage(Command);  //otherwise stick it in they return string
                genErrMsg = Command.Substring(4);
            }

            switch (Command.Substring(1, 2))
            {
                case "00": //no message to clear the error or warning message
                    genErrMsg = "";
                    errMsgType = 0;
                    break;
                case "01": //Error Message
                    errMsgType = 1;
                    break;
                case "02": //Warning Message
                    errMsgType = 2;
                    if (tmrmAsErr.Enabled == true) //Warning was caught while waiting for the postmas reply
                        PostmAsErr = 1;  //signal the error checking routine.
                    break;
                case "03": // Message for user that might be of interest
                    errMsgType = 3;
                    break;
            }
            if (Command.Substring(4, 1) != "?") genErrorEvent = 1; //means that this was a reply to a command so
                                                                   //signal that something happened.
        }

       

        /// <summary>
        /// Processes every field from index 4 of the last frame and builds ResponseMessage from
        /// echoes and query answers. It sends the result back prefixed with "&amp;G" unless the
        /// frame was a W reply or a field failed the character check, then publishes the per-packet
        /// flags. Example: fields "U02=70" and "C05=?" with minkVp 40 send
        /// "&amp;G&amp;U02=70&amp;C05=40".
        /// </summary>
        private void ParseRxPacket()
        {
            string CommandType;
            Boolean withholdAck = false;
            // Cleared for every frame, so SendWorkStationCmd sees the result of the most recently
            // parsed frame, whatever its tag.
            GenInvalidData = false;
            ResponseMessage = "";

            int i = CommandStart;  //start parsing at the beginning of the message, first command
            while (i < PacketFields.Length)  //for each of the commands, execute
            {
                if (PacketFields[i].Length < 5)  //too short to hold a type, a number, '=' and a value
                {
                    // Short fields and fields with '#' are dropped without an echo; they only mark
                    // the frame invalid for SendWorkStationCmd.
                    GenInvalidData = true;
                }
                else if (PacketFields[i].IndexOf("#") > -1)  //if there is a "#", then the generator sent an improper command
                {
                    GenInvalidData = true;
                }
                else if (IsValid.IsMatch(PacketFields[i]))  //make sure the char set is workable
                {
                    // A field whose type letter is not A, C, U or E passes the checks but is
                    // ignored without an echo.
                    CommandType = PacketFields[i].Substring(0, 1);  //pull out the type of message
                    try
                    {
                        switch (CommandType)
                        {
                            case "A": // it is an action command
                                ProcessAction(PacketFields[i]);
                                break;
                            case "C": // it is a Configuration command
                                ProcessConfig(PacketFields[i]);
                                break;
                            case "U": // it is a User Command
                                ProcessUser(PacketFields[i]);
                                break;
                            case "E": // it is an Error message
                                ProcessError(PacketFields[i]);
                                break;
                        }
                    }
                    catch (FormatException) { GenInvalidData = true; }
                    catch (OverflowException) { GenInvalidData = true; }
                }
                else // the character set was not of ascii alphanumeric values excluding "&" and "~"
                {
                    // A field with characters outside the allowed set is echoed back, and the flag
                    // it sets stops the "&G" reply for this whole packet.
                    AppendToGenMessage(PacketFields[i]);  //append the invalid message to the outgoing return string
                    withholdAck = true;  //don't send back an acknowledgement
                }
                i++;
            }

            // W-tagged frames are replies to this side's own commands, so they are never answered
            // with "&G".
            if (!GenSentWorkStationReply)
            {
                if ((ResponseMessage.Length > 0) && (!withholdAck))  //this means that a configUser command was issued but not with the question mark
                {
                    ResponseMessage = "&G" + ResponseMessage;
                    sendDataToConsole(ResponseMessage);
                }
            }
            //signal which type of event occured by 1) local event 2) the broadcast event 3) the misc event
            if (genActionEvent == 1)
            {
                // Each local flag is cleared before publishing so the next frame starts from 0,
                // and the previous public value goes into the matching Mis flag.
                genActionEvent = 0;
                MisGenActionEvent = Interlocked.Exchange(ref GenActionEvent, 1);
            }
            if (genErrorEvent == 1)
            {
                genErrorEvent = 0;
                MisGenErrorEvent = Interlocked.Exchange(ref GenErrorEvent, 1);
            }
            if (genConfEvent == 1)
            {
                genConfEvent = 0;
                MisGenConfEvent = Interlocked.Exchange(ref GenConfEvent, 1);
            }
            if (genUserEvent == 1)
            {
                genUserEvent = 0;
                MisGenUserEvent = Interlocked.Exchange(ref GenUserEvent, 1);
            }
        }

        /// <summary>
        /// Set by comPort_DataReceived for a valid W-tagged frame and cleared by WaitForAck once
        /// seen; TurnOn and any valid frame with another tag also clear it.
        /// </summary>
        Boolean GenSentWorkStationReply = false;
        /// <summary>
        /// Reply body built by ParseRxPacket for the current frame; it is reset to "" when parsing
        /// starts.
        /// </summary>
        String ResponseMessage; 

        /// <summary>
        /// Frames TxData as "~U&amp;" + 8 hex digits of the sum of its character codes + "&amp;" +
        /// 4 hex digits of its length + TxData + newline. Example: "&amp;W&amp;U01=?" sums to 469
        /// and has length 8, giving "~U&amp;000001D5&amp;0008&amp;W&amp;U01=?\n".
        /// comPort_DataReceived checks incoming frames against the same layout.
        /// </summary>
        public void sendDataToConsole(String TxData)
        {

            UInt32 checkSum = 0;
            // The watchdog timer is paused while writing and enabled again afterwards, including
            // after an IOException.
            tmrLostCom.Enabled = false;
            for (int i = 0; i < TxData.Length; i++)
            {
                checkSum = checkSum + Convert.ToByte(TxData[i]);
            }
            String sendMe = "~U" + '&' + checkSum.ToString("X").PadLeft(8, '0');
            sendMe = (sendMe + '&' + TxData.Length.ToString("X").PadLeft(4, '0') + TxData + '\n');

            try
            {
                comPort.Write(sendMe);
            }
            catch (System.IO.IOException) { tmrLostCom.Enabled = true; return; }

            if (DebugTxRxWindows == true)
            {
                for (int i = 0; i < maxMsgQ; i++)
                {
                    if (genTxMessage[i] == "")
                    {
	                    // Each entry is the seconds and milliseconds of the current time, "**",
	                    // then the frame.
	                    genTxMessage[i] = DateTime.Now.ToString("ss.fff") + "**" + sendMe + '\n';
                            break;
                    }
                }
                GenTxMsgEvent = 1;
            }
            tmrLostCom.Enabled = true;
        }

        /// <summary>
        /// Runs for each DataReceived event and reads one newline-terminated line; a line that does
        /// not arrive within the 500 ms read timeout is dropped. The frame is accepted only if it
        /// starts with "~U", has at least four fields, both header fields parse as hex, and the
        /// checksum and length computed from character 16 on match them. Otherwise it is discarded
        /// with no reply.
        /// </summary>
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            uint rxCheckSum = 0;
            int rxAmt = 0;
            uint checkSumCalc = 0;
            //Buffer these returned strings to obtain good readable data one packet at a time
            try
            {
                RxString = comPort.ReadLine();
            }
            catch (System.TimeoutException) { return; }  //who cares about blogging as everything is took care of by either message
                                                 // from datareceived or watchstaion cmderr

            if (DebugTxRxWindows == true)
            {   //build the received message for viewing in GUI_Dev
                // Lines are logged before any validation, so frames that are later rejected appear
                // in the log too.
                for (int i = 0; i < maxMsgQ; i++)
                {
                    if (genRxMessage[i] == "")
                    {
	                    genRxMessage[i] =  DateTime.Now.ToString("ss.fff") + "**" + RxString + '\n';
                            break;
                    }
                }
                GenRxMsgEvent = 1;
            }
                
            if (RxString == null) return;
            //Split the entire string into multiple strings - one for each command
            PacketFields = RxString.Split(new Char[] { '&' });

            if (PacketFields[0].Equals("~U") && PacketFields.Length  > 3)
            {
                // The alphanumeric check rejects the leading and trailing spaces that HexNumber
                // parsing would accept; letters that are not hex digits still fail TryParse.
                if (System.Text.RegularExpressions.Regex.IsMatch(PacketFields[1], "^[a-zA-Z0-9]*$"))
                {
                    if (!UInt32.TryParse(PacketFields[1], System.Globalization.NumberStyles.HexNumber, null, out rxCheckSum))
                        return;
                }
                else
                    return;

                if (System.Text.RegularExpressions.Regex.IsMatch(PacketFields[2], "^[a-zA-Z0-9]*$"))
                {
                    if (!Int32.TryParse(PacketFields[2], System.Globalization.NumberStyles.HexNumber, null, out rxAmt))
                        return;
                }
                else
                    return;

                // Offset 16 skips "~U&" (3 characters), the 8-digit checksum, '&' and the 4-digit
                // length, so the sum covers only the payload when the header has exactly the
                // widths sendDataToConsole writes.
                for (int i = 16; i < RxString.Length; i++)
                {
                    checkSumCalc = checkSumCalc + Convert.ToByte(RxString[i]);
                }

                // Example: "~U&000001D5&0008&W&U01=?" has 24 characters, so the length field must
                // be 8 and the sum of "&W&U01=?" must equal 0x1D5.
                if (rxCheckSum.Equals(checkSumCalc) && rxAmt.Equals(RxString.Length - 16))
                {
                    //the generator parses AND returns a full message for GUI_SVR
                    //the GUI only gets back the acknolegements
                    //the GUI responds back to GUI_SVR with the &~U message and in that case we DO NOT
                    //UPDATE the dll till we get a response back from the generator

                    if (PacketFields[3].Equals("W"))   //stop updating the general responses if this is a response to the Workstation, please!!!
                    {
                        // This is the flag WaitForAck polls; it also stops ParseRxPacket from
                        // sending an "&G" answer to this frame.
                        GenSentWorkStationReply = true;
                    }
                    else
                    {
                        GenSentWorkStationReply = false;
                    }
                    // Parsing runs only for frames that pass every header check above.
                    ParseRxPacket();
                }
            }
        }
    }
}
