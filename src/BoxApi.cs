/*
 * Drives a serial-connected instrument through a one-character text command protocol. A query is
 * the prefix, a command code and '?'; a setting is the prefix, a code, '=' and a value; replies
 * are read up to a newline. Each query first resynchronizes by sending the bare prefix until an
 * ACK returns, while a setting goes straight out and is judged only by its reply's first
 * character. Properties wrap these exchanges for device state, LEDs, pump, valve and calibration
 * fields, and the firmware revision parsed from the version string gates which commands may be
 * used. Calibration reads go field by field with progress callbacks, and writes send a prebuilt
 * command list that clears the validity flag first and sets it last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Timers;
using System.Linq;
using System.Diagnostics;
using System.IO.Ports;
using ZENTATOR.Common;
using System.Collections.Concurrent;
using U32 = System.UInt32;
using U16 = System.UInt16;
using Flow = System.Double;

namespace ZENTATOR
{
    /// <summary>
    /// Per-instance caches (_svnRev and _numLeds) are filled on first use and are not reset by
    /// Disconnect or Open.
    /// </summary>
    public class Box
    {
        /// <summary>
        /// Single-character reply markers; only the first character of a reply is tested against
        /// them, in _sync and _verifyAck.
        /// </summary>
        public const char ACK = (char)0x06;
        public const char NAK = (char)0x15;


        /// <summary>
        /// Timeouts in seconds passed to the port reads; TIMEOUT_LONG also serves as the number of
        /// attempts in _sync.
        /// </summary>
        private const int TIMEOUT_STD = 1; 
        private const int TIMEOUT_LONG = 5; 

        /// <summary>
        /// Every command string starts with this prefix; sent alone, it is the probe that _sync
        /// uses.
        /// </summary>
        public const char CMD_PREFIX = '`';
        public const char CMD_ASK_SUFFIX = '?';
		private const char CMD_SET_SUFFIX = '=';

		/// <summary>
		/// Booleans travel as the characters '1' and '0', produced by _boolstr.
		/// </summary>
		private const char CMD_BOOL_TRUE = '1';
		private const char CMD_BOOL_FALSE = '0';

		/// <summary>
		/// Extended form of a command: _exCmd puts '+' between the prefix and the command code, and
		/// the dual-LED replies use this form.
		/// </summary>
		private const char CMD_EX_PREFIX = '+';

        private const char CMD_GETID = '#';
        private const char CMD_SPECENGADC = 'a';
        private const char CMD_BATTERYVOLTAGE = 'b';
        private const char CMD_SPECUVLEDBURNSECONDS = 'B';
        private const char CMD_BATTERYCHARGING = 'c';
        private const char CMD_CALIBRATION = 'C';
        private const char CMD_DEBUGMODE = 'd';
        private const char CMD_SPECENGFAN = 'f';
        private const char CMD_WIFI_SSID = 'i';
        private const char CMD_WIFI_PASSWD = 'j';

        private const char CMD_LED = 'l';
        private const char CMD_POST = 'o';
        private const char CMD_OPTIONFLAGS = 'O';
        private const char CMD_PUMPSTATE = 'p';
        private const char CMD_SVNREVHACK = 'Q';
        private const char CMD_REMAINININGTESTS = 'r';
        private const char CMD_MOISTURECORR = 'M';
        private const char CMD_NUMTESTSONCAL = 'n';
        private const char CMD_SERIALNUMBER = 's';
        private const char CMD_SD = 'S';
        private const char CMD_RTCTIME = 't';
        private const char CMD_SPECENGUVLED = 'u';
        private const char CMD_UIMODE = 'U';
        private const char CMD_FWVER = 'v';
        private const char CMD_VALVEPOS = 'V';
        private const char CMD_FLOW = 'w';
        private const char CMD_WIPE = 'W';
        private const char CMD_GETANALYTEINDEXES = 'x';
        private const char CMD_RTCTZOFFSET = 'z';

        public const char CMD_SCREENSHOT = '^';

        private const char SUBCMD_VALVEPOS_VOLTAGE = 'v';
        private const char SUBCMD_VALVEPOS_POS = 'p';
        private const char SUBCMD_VALVEPOS_CAL = 'c';

		/// <summary>
		/// Calibration subcommands follow CMD_CALIBRATION. For example, the serial number query
		/// goes out as "`C#?", and a pseudoinverse row appends its row number, as in "`Cp3?".
		/// </summary>
		private const char CAL_SERIALNUM = '#';

		private const char CAL_PSEUDOINVERSE = 'p';
		private const char CAL_CHROMATOGRAM = 'c';
		private const char CAL_SCALINGFACTORS = 'f';
		private const char CAL_ADCGAIN = 'g';
		private const char CAL_CONCENTRATIONS = 'n';
		private const char CAL_FULLRANGEVALUEHI = 'h';
        private const char CAL_FULLRANGEVALUELO = 'l';

        private const char CAL_PSEUDOINVERSEFIRST = 'i';
        private const char CAL_PSEUDOINVERSELAST = 'I';
        private const char CAL_BASELINEZEROSTART = 'z';
        private const char CAL_BASELINEZEROEND = 'Z';
        private const char CAL_BASELINESAMPLESTART = 's';
        private const char CAL_BASELINESAMPLEEND = 'S';
        private const char CAL_FLOWTARGET = 't';
        private const char CAL_THRESHOLDLO = 'q';
		private const char CAL_THRESHOLDHI = 'Q';
		private const char CAL_FLOWRANGE = 'r';
		private const char CAL_FLOWSLOPE = 'm';
		private const char CAL_OVERRANGEVALUE = 'o';
		private const char CAL_DARKBASELINE230 = 'd';
        private const char CAL_DARKBASELINE275 = 'D';
        private const char CAL_VALID = 'v';
		private const char CAL_HEMPFITVALUES = 'F';
        private const char CAL_THRESHOLDHEMP = 'P';
        private const char CAL_FULLRANGEVALUEHEMP = 'e';

        /// <summary>
        /// Sent instead of a CSV for an all-zero row to shorten the write; only the row-indexed
        /// writers use it.
        /// </summary>
        private const string CAL_ANSET_ZERO = "z";
        private const char CAL_ANSET_ALL = '*';

        /// <summary>
        /// These LED ids also serve as the Leds enum values and follow CMD_LED in LED commands.
        /// </summary>
        private const char LED_PWR = 'p';
        private const char LED_RUN = 'r';
        private const char LED_LOAD = 'l';
        private const char LED_CART = 'c';
        private const char LED_SAMP = 's';

        /// <summary>
        /// The pump getter maps any reply other than exactly these forward or reverse letters to
        /// Stop.
        /// </summary>
        private const string PUMPCHAR_STOP = "s";
        private const string PUMPCHAR_FWD = "f";
        private const string PUMPCHAR_REV = "r";

        /// <summary>
        /// Marks the end of the SD file dumps read by downloadSdFile, in place of the newline that
        /// ends other replies.
        /// </summary>
        private const char ETB_CHAR = (char)0x17;

        /// <summary>
        /// _portname is kept for Reopen. _bp is the open port, null while disconnected, and it is
        /// also the lock object that serializes exchanges in _txRx and downloadSdFile.
        /// </summary>
        private string _portname;
        private BoxPort _bp = null;

        public enum AUTHSTATES { NONE, WAITING, VALID, FAIL, NOSYNC };
        /// <summary>
        /// Result of the last Authenticate call, updated at each step of it.
        /// </summary>
        private volatile AUTHSTATES _authstate;

#region SupportedFeatures
        /// <summary>
        /// Each value is the lowest firmware revision that offers the feature, because
        /// VerSupportsFeature tests svnrev &gt;= value. Zero passes every check and also marks
        /// "nothing forced".
        /// </summary>
        public enum Feature
        {
            Zero = 0,
            Wipe = 2245,
            DiagDnld = 2253,
            DualLed = 2286,
            Shift60 = 2288,
            SamplesOnCurrentCal = 2302,
            CalThresholds = 2412,
            Options = 2419,
            Hemp = 2421,
            CalDarkBaseline275 = 3028,
            Screenshots = 3118,
            NegativeDarkBaselines = 3066,
            MoistureCorrection = 3120,
			ValvePosition = 3125,
            SvnRevHack = 3150
        }
        /// <summary>
        /// When above Zero, this replaces the box's revision for exactly one SupportsFeature call
        /// and is then cleared.
        /// </summary>
        private Feature _forcedSupportedFeatureVersion = Feature.Zero;
        public static bool VerSupportsFeature(int svnrev, Feature f) { return svnrev >= (int)f; }
        /// <summary>
        /// Uses the forced revision if one is set, otherwise the cached svnRevision, and clears the
        /// force either way. A ForceSupportedFeatureVersion call therefore affects only the next
        /// check, even one made inside another member such as ShiftWidth or DualLed. Example:
        /// forcing Hemp (2421) on a box at 2300 makes the next Hemp check pass and the one after it
        /// fail.
        /// </summary>
        public bool SupportsFeature(Feature f) {
            int rev = _forcedSupportedFeatureVersion > 0 ? (int) _forcedSupportedFeatureVersion : svnRevision;
            bool ret = VerSupportsFeature(rev, f);
            _clearForceSupportedFeatureVersion();
            return ret;
        }
        public void ForceSupportedFeatureVersion(Feature f) { _forcedSupportedFeatureVersion = f; }
        private void _clearForceSupportedFeatureVersion() { ForceSupportedFeatureVersion(Feature.Zero); }
        /// <summary>
        /// Throws when the feature is unavailable, naming the calling member from stack frame 1 and
        /// the revision the feature needs. Guarded members call this first, so nothing is sent to a
        /// box that lacks the command.
        /// </summary>
        private void _requireFeature(Feature f) 
        {
            if (!SupportsFeature(f))
            { 
                StackTrace st = new StackTrace();
                StackFrame sf = st.GetFrame(1);
                string methname = sf.GetMethod().Name;
                throw new Exception(methname + " not supported on box revision < " + (int)f); 
            }
        }
#endregion

        // Hardware "flags" are meant to be OR'd... each power of 2.
        // These aren't for use with app logic; hardware may choose default behavior, app can only ask/set, not a/b "flip"
        [FlagsAttribute]
        public enum OptionFlags
        {
            None = 0,
            Hemp = 1
        };

        /// <summary>
        /// The pump states map to the PUMPCHAR letters in pumpState.
        /// </summary>
        public enum PumpStates : int { Stop, Forward, Reverse };

        // SPEC_ENG tests
        private int _numLeds = 0;
        /// <summary>
        /// Each enum value is the command character itself, so a value cast to char is the id to
        /// send; UiModes and ValvePos follow the same pattern.
        /// </summary>
        public enum Leds : int { Pwr=(int)LED_PWR, Run=(int)LED_RUN, Load=(int)LED_LOAD, Cart=(int)LED_CART, Samp=(int)LED_SAMP };
        public enum UiModes : int { Standard=(int)'s',PowerUser=(int)'p',Demo=(int)'d',Factory=(int)'f'};
        /// <summary>
        /// ValvePosition compares the first character of the reply with these values; the getter
        /// also returns Unknown when no value matches.
        /// </summary>
        public enum ValvePos : int { Unknown = (int)'?', NotAvailable = (int)'x', Low=(int)'w',Load=(int)'l',Middle=(int)'m',Run=(int)'r',High=(int)'h'};

        /// <summary>
        /// A named fixed offset. The constructor takes whole hours and stores minutes, so -5
        /// becomes -300, which is the unit rtcTzOffsetMinutes uses.
        /// </summary>
        public class TzItem
        {
            public string Name { get; private set; }
            public Int16 OffsetMinutes { get; private set; }
            public TzItem(string name, Int16 offsetHrs) { Name = name; OffsetMinutes = (Int16)(offsetHrs * 60); }
            public override string ToString() { return Name;}
        };
        /// <summary>
        /// Builds a new array on each call; the offsets are fixed and do not depend on the date.
        /// </summary>
        public static TzItem[] GetTzItems()
        {
            List<TzItem> l = new List<TzItem>();
            l.Add(new TzItem("US Eastern", -5));
            l.Add(new TzItem("US Central", -6));
            l.Add(new TzItem("US Mountain", -7));
            l.Add(new TzItem("US Pacific", -8));
            l.Add(new TzItem("US Alaska", -9));
            l.Add(new TzItem("US Hawaii", -10));
            return l.ToArray();
        }
       
        // Just because .NET doesn't play nice with generics and type erasure.
        public delegate void MessageDelegate(string msg);
        /// <summary>
        /// Optional sink for non-fatal errors. _showMsg does nothing while it is null, so failures
        /// reported only this way pass unnoticed unless a handler is set.
        /// </summary>
        public MessageDelegate ShowMessage { get; set; }

        private void _showMsg(string msg) {if (ShowMessage != null) ShowMessage(msg);}

        /// <summary>
        /// Set by Authenticate to the identity reply when the check passes; null until then.
        /// </summary>
        public string VerStr { get; private set; }

        /// <summary>
        /// An empty string while no port is open.
        /// </summary>
        public string Port { get { return _bp == null ? "" : _bp.Port; } }
        /// <summary>
        /// Strips "COM" and parses the rest, so "COM7" gives 7.
        /// </summary>
        public int PortNumber { get { return Port.Replace("COM","").toI32(); } }
        /// <summary>
        /// Gives 60 from the Shift60 revision on and 30 below it; reading this consumes any forced
        /// feature version.
        /// </summary>
        public int ShiftWidth { get { return SupportsFeature(Feature.Shift60) ? 60 : 30; } }
        /// <summary>
        /// True whenever a port object exists; this does not test the link or authentication.
        /// </summary>
        public bool IsOpen { get { return _bp != null; } }
        /// <summary>
        /// Set by _sync when a reply contains "POWER CYCLE", and cleared at the start of every
        /// sync.
        /// </summary>
        public bool PowerCycleRequired { get; private set; }

        public Box() { }

        /// <summary>
        /// Assigns the port and its name only on success. A false return from BoxPort.Open, or an
        /// exception (shown through ShowMessage, then false), leaves the previous _bp and _portname
        /// unchanged.
        /// </summary>
        public bool Open(string portname)
        {
            try
            {
                BoxPort bp = new BoxPort();
                if (!bp.Open(portname)) return false;
                _bp = bp;
                _portname = portname;
                return true;
            }
            catch( Exception ex )
            {
                _showMsg(ex.Message);
            }

            return false;   
        }

        /// <summary>
        /// Reopens the name from the last successful Open; if there was none, it passes null to
        /// Open.
        /// </summary>
        public bool Reopen()
        {
            return Open(_portname);
        }

        /// <summary>
        /// After this, IsOpen is false, and any exchange fails in its lock statement because lock
        /// throws on a null object.
        /// </summary>
        public void Disconnect()
        {
            if (IsOpen)
            {
                _bp.Close();
                _bp = null;
            }
        }

        /// <summary>
        /// One request/response exchange: sends tx through Sendln, waits up to tmoSecs for a
        /// newline, and strips trailing newlines. The lock keeps concurrent callers from
        /// interleaving their sends and reads. Unlike _ask, it does not sync first.
        /// </summary>
        private string _txRx(string tx, int tmoSecs)
        {
            lock (_bp)
            {
                _bp.Sendln(tx);
                string ret = _bp.rxUntil('\n', tmoSecs).TrimEnd(new char[] { '\n' });
                return ret;
            }
        }

        private string _txRx(string tx)
        {
            return _txRx(tx, TIMEOUT_STD);
        }

        /// <summary>
        /// Probes with the bare prefix up to TIMEOUT_LONG (5) times, each with a 5-second wait, and
        /// succeeds on the first reply whose first character is ACK. The receive queue is cleared
        /// before probing and again after success, so a stale or late reply is not taken as the
        /// answer to the next command. Empty replies are retried, and each non-empty reply without
        /// ACK rewrites PowerCycleRequired. The worst case is about 25 seconds of waits before it
        /// returns false.
        /// </summary>
        private bool _sync()
        {
            _bp._clearRxQueue();
            PowerCycleRequired = false;

            for (int tries = 0; tries < TIMEOUT_LONG; tries++)
            {
                char cmd = CMD_PREFIX;
                string rx = _txRx(cmd.ToString(), TIMEOUT_LONG);
                if (!rx.IsNullOrEmpty()) 
                {
                    if (rx[0] == ACK)
                    {
                        _bp._clearRxQueue();
                        return true;
                    }

                    PowerCycleRequired = rx.Contains("POWER CYCLE");
                }
            }

            return false;
        }

        /// <summary>
        /// Syncs first, then sends the identity query "`#?", whose reply must start with the
        /// expected identifying prefix. The returned state shows how far it got: NOSYNC if the sync
        /// fails, WAITING only while the query is in flight, FAIL on a wrong reply, and VALID
        /// otherwise, with VerStr set to the reply.
        /// </summary>
        public AUTHSTATES Authenticate()
        {
            _authstate = AUTHSTATES.NOSYNC;

            if (_sync())
            {
                _authstate = AUTHSTATES.WAITING;
                // Keeping "LightLab" as beginning of string though, since that's what's used elsewhere as ID.
                string val = _txRx(_join(CMD_PREFIX, CMD_GETID, CMD_ASK_SUFFIX ), TIMEOUT_LONG);
                _authstate = AUTHSTATES.FAIL;

                if (val.StartsWith("LightLab"))
                {
                    _authstate = AUTHSTATES.VALID;
                    VerStr = val;
                }
            }

            return _authstate;
        }

        /// <summary>
        /// Checks that the box numbers analytes the same way as the Analyte enum. The reply is a
        /// comma list of name=index pairs. Their count must equal Analytes.Count, and each index
        /// must equal the enum value of the parsed name; otherwise it throws with both numbers.
        /// </summary>
        public void ValidateAnalyteIndexes()
        {
            string ln = _ask(CMD_GETANALYTEINDEXES);
            string[] flds = ln.Split(new char[] { ',' });

            _expect(flds, Analytes.Count, "BoxAnalytes");
            foreach (string fld in flds) 
            {
                string[] subflds = fld.Split(new char[]{'='});
                _expect(subflds, 2, "AnalyteFields");
                Analyte a = subflds[0].toAnalyte();
                int i = subflds[1].toI16();
                if (!(i == (int)a)) throw new Exception("Box says " + a.ToString() + " is " + i + ", this app thinks it's " + (int)a);
            }
        }

        /// <summary>
        /// Queries the power-on self test with the long timeout. Below revision 2248 the result
        /// spans more lines, so further lines are read and appended, with no separator, until an
        /// empty line or a read timeout. Reading this also resolves svnRevision, which may send its
        /// own version query.
        /// </summary>
        public PostInfo Post
        {
            get
            {
                int rev = svnRevision;
                string val = "";

                val = _ask(CMD_POST, TIMEOUT_LONG);
                if (rev < 2248)
                {
                    string ln = "";
                    while (!(ln = _bp.rxUntil('\n', TIMEOUT_STD).TrimEnd(new char[] { '\n' })).IsNullOrEmpty())
                    {
                        val += ln;
                    }
                }

                return new PostInfo(val);
            }
        }

        public OptionFlags Options
        {
            // Both accessors require the Options feature; the flags travel as an unsigned decimal
            // number.
            get { _requireFeature(Feature.Options); return (OptionFlags)_getU32(CMD_OPTIONFLAGS); }
            set { _requireFeature(Feature.Options); _setU32(CMD_OPTIONFLAGS, (U32)value); }
        }

        public bool debugMode { get { return _getBool(CMD_DEBUGMODE); } set { _setBool(CMD_DEBUGMODE, value); } }

        /// <summary>
        /// A parsed self-test result with one status per subsystem. Any status not named in the
        /// reply stays Unknown, the enum's zero value.
        /// </summary>
        public class PostInfo
        {
            public enum PostStatus { Unknown, NotInitialized, NotTested, Ok, Fail, DepFail }

            public PostStatus Lcd { get; private set; }
            public PostStatus Power { get; private set; }
            public PostStatus SysEeprom { get; private set; }
            public PostStatus Leds { get; private set; }
            public PostStatus Rtc { get; private set; }
            public PostStatus Pump { get; private set; }
            public PostStatus SysSd { get; private set; }
            public PostStatus SeEeprom { get; private set; }
            public PostStatus SeExpander { get; private set; }
            public PostStatus Adc { get; private set; }
            public PostStatus Flowmeter { get; private set; }
            public PostStatus Cal { get; private set; }
            public PostStatus UserSd { get; private set; }
            public PostStatus Ble { get; private set; }
            public PostStatus Wifi { get; private set; }

            // We could just use a dictionary, but goofing around with reflection is fun
            public class ItemStatus { public string Item; public PostStatus Status; }
            /// <summary>
            /// Collects every public property of type PostStatus by reflection, so a new status
            /// property is listed and printed with no other change. The order is whatever
            /// GetProperties returns.
            /// </summary>
            public IEnumerable<ItemStatus> ItemStatuses
            {
                get
                {
                    List<ItemStatus> ret = new List<ItemStatus>();
                    foreach (var pi in typeof(PostInfo).GetProperties())
                    {
                        if (pi.PropertyType == typeof(PostStatus))
                        {
                            string item = pi.Name;
                            PostStatus status = (PostStatus)pi.GetValue(this, null);
                            ret.Add(new ItemStatus() { Item = item, Status = status });
                        }
                    }
                    return ret;
                }
            }

            public PostInfo() { }
            
            /// <summary>
            /// Parses comma-separated name:value pairs; for example, "lcd:3,pump:4" sets Lcd to Ok
            /// and Pump to Fail. Names are matched in lower case, and several have a long and a
            /// short spelling. Pairs without exactly one colon, and unknown names, are skipped. The
            /// number is cast to PostStatus without a range check.
            /// </summary>
            public PostInfo(string s) : this()
            {
                string[] csvparse = s.Split(new char[] { ',' });
                foreach (string onesv in csvparse)
                {
                    string[] namevalflds = onesv.Split(new char[] { ':' });
                    if (2 == namevalflds.Length)
                    {
                        PostStatus val = (PostStatus) namevalflds[1].toI16();

                        switch (namevalflds[0].ToLower())
                        {
                            case "lcd": Lcd = val; break;
                            case "pwr":
                            case "power": Power = val; break;
                            case "syssd":
                            case "sys sd": SysSd = val; break;
                            case "seee":
                            case "spec ee": SeEeprom = val; break;
                            case "exp":
                            case "emitter": SeExpander = val; break;
                            case "sysee":
                            case "sys ee": SysEeprom = val; break;
                            case "leds": this.Leds = val; break;
                            case "rtc": Rtc = val; break;
                            case "pump": Pump = val; break;
                            case "adc": Adc = val; break;
                            case "flow":
                            case "flowmeter": Flowmeter = val; break;
                            case "cal":
                            case "calibration": Cal = val; break;
                            case "usersd":
                            case "user sd": UserSd = val; break;
                            case "ble":
                            case "bluetooth": Ble = val; break;
                            case "wifi": Wifi = val; break;
                        }
                    }
                }
            }

            /// <summary>
            /// Writes "Item:STATUS " for each entry, with a trailing space, such as "Lcd:OK
            /// Power:UNKNOWN ".
            /// </summary>
            public override string ToString()
            {
                string s = "";
                foreach( var ii in this.ItemStatuses )
                {
                    s += ii.Item + ":" + ii.Status.ToString().ToUpper() + " ";
                }
                return s;
            }
        }

        /// <summary>
        /// Makes a two-character command, such as the LED command followed by an LED id.
        /// </summary>
        private string _combine(char a, char b)
        {
            return a.ToString() + b.ToString();
        }

#region Compound100PctData
        #region Simple_Commands

        ///////////////////////////////////////////////////////////////
        //  Commands
        ///////////////////////////////////////////////////////////////
        private bool _getBool(char cmd)
        {
            // Goes through _ask, so each boolean read resyncs first.
            string val = _ask(cmd);
            return val.toBool(false);
        }
        /// <summary>
        /// Sub-command form; for example, reading the run LED sends "`lr?".
        /// </summary>
        private bool _getBool(char cmd, char subcmd)
        {
            string val = _ask(_combine(cmd,subcmd));
            return val.toBool(false);
        }
        private void _setBool(char cmd, bool b) { _set(cmd, _boolstr(b)); }

		private static string _boolstr(bool b) { return (b?CMD_BOOL_TRUE:CMD_BOOL_FALSE).ToString(); }

        // Public to support error query after-the-fact.
        public string _ask(string cmd, int tmoSecs)
        {
            // Every query resyncs first and throws if that fails, so one query can cost the full
            // sync time. The request is the prefix, cmd and '?', such as "`v?" for the firmware
            // version.
            if (!_sync()) throw new Exception("Failed to sync");
            return _txRx(CMD_PREFIX + cmd + CMD_ASK_SUFFIX, tmoSecs);
        }
        private string _ask(char cmd, int tmoSecs)
        {
            return _ask(cmd.ToString(), tmoSecs);
        }
        /// <summary>
        /// Uses the standard one-second reply timeout.
        /// </summary>
        public string _ask(string cmd) { return _ask(cmd, TIMEOUT_STD); }
        private string _ask(char cmd) {return _ask(cmd.ToString()); }

        /// <summary>
        /// Extended query with '+' after the prefix; for example, the dual-LED state is asked as
        /// "`+u?".
        /// </summary>
        private string _askEx(char cmd) { return _ask(_exCmd(cmd)); }
        private string _exCmd(char cmd) { return _combine(CMD_EX_PREFIX, cmd); }

        /// <summary>
        /// Sends the prefix, cmd, '=' and val without syncing first, then checks the reply with
        /// _verifyAck. The result of that check is not used here: a NAK, empty or unexpected reply
        /// is only reported through ShowMessage, and the caller continues. Example: _set('s',
        /// "ABC") sends "`s=ABC".
        /// </summary>
        private void _set(string cmd, string val)
        {
            string rx = _txRx(CMD_PREFIX + cmd + CMD_SET_SUFFIX + val);
            _verifyAck(rx);
        }

        private void _set(char cmd, string val)
        {
            _set(cmd.ToString(), val);
        }
        /// <summary>
        /// Joins the command and subcommand, so setting LED 'p' on sends "`lp=1".
        /// </summary>
        private void _set(char cmd, char subcmd, string val)
        {
            _set(_combine(cmd, subcmd), val);
        }
        private void _setEx(char cmd, string val) { _set(_exCmd(cmd), val); }

        private double _getDouble(char cmd)
        {
            string val = _ask(cmd);
            return val.toDouble();
        }
        private double _getDouble(string cmd)
        {
            string val = _ask(cmd);
            return val.toDouble();
        }


        private void _setDouble(char cmd, double d)
        {
            _set(cmd,d.ToString());
        }

        private U32 _getU32(char cmd)
        {
            string val = _ask(cmd);
            return val.toU32();
        }
        private void _setU32(char cmd, U32 val)
        {
            _set(cmd,val.ToString());
        }

        private Int16 _getI16(char cmd)
        {
            string val = _ask(cmd);
            return val.toI16();
        }
        private void _setI16(char cmd, Int16 val)
        {
            _set(cmd, val.ToString());
        }

        /// <summary>
        /// Returns true only when the reply's first character is ACK. An empty reply, a NAK or
        /// anything else produces a ShowMessage notice and false, never an exception.
        /// </summary>
        private bool _verifyAck(string s)
        {
            if (s.IsNullOrEmpty())
            {
                _showMsg("No Response");
            }
            else
            {
                // Meh. Throwing exceptions is no fun.
                switch (s[0])
                {
                    case NAK: _showMsg("NAK"); break;
                    case ACK: return true;
                    default: _showMsg("Unexpected Response: " + s); break;
                }
            }
            return false;
        }

        public string Serialnum
        {
            get
            {
                return _ask(CMD_SERIALNUMBER);
            }
            set
            {
                _set(CMD_SERIALNUMBER, value);
            }
        }

        public string wifiSsid
        {
            get
            {
                return _ask(CMD_WIFI_SSID);
            }
            set
            {
                _set(CMD_WIFI_SSID, value);
            }
        }

        public string wifiPasswd
        {
            get
            {
                return _ask(CMD_WIFI_PASSWD);
            }
            set
            {
                _set(CMD_WIFI_PASSWD, value);
            }
        }

        public bool isCharging { get { return _getBool(CMD_BATTERYCHARGING); } }
        /// <summary>
        /// Parsed as a double and narrowed to float.
        /// </summary>
        public float batteryVoltage { get { return (float)_getDouble(CMD_BATTERYVOLTAGE); } }

        public U32 rtcTime
        {
            get { return _getU32( CMD_RTCTIME); }
            set { _setU32( CMD_RTCTIME, value); }
        }
        /// <summary>
        /// A signed offset in minutes, the same unit as TzItem.OffsetMinutes.
        /// </summary>
        public Int16 rtcTzOffsetMinutes
        {
            get { return _getI16(CMD_RTCTZOFFSET); }
            set { _setI16(CMD_RTCTZOFFSET, value); }
        }

        /// <summary>
        /// Each LED property is one query or set on the 'l' command with that LED's id; for
        /// example, setting ledRun to true sends "`lr=1".
        /// </summary>
        public bool ledPower
        {
            get { return _getLed(LED_PWR); }
            set { _setLed(LED_PWR, value); }
        }
        public bool ledRun
        {
            get { return _getLed(LED_RUN); }
            set { _setLed(LED_RUN, value); }
        }
        public bool ledLoad
        {
            get { return _getLed(LED_LOAD); }
            set { _setLed(LED_LOAD, value); }
        }
        public bool ledCart
        {
            get { return _getLed(LED_CART); }
            set { _setLed(LED_CART, value); }
        }
        public bool ledSamp
        {
            get { return _getLed(LED_SAMP); }
            set { _setLed(LED_SAMP, value); }
        }

        /// <summary>
        /// The validity flag is a calibration subcommand, so it is read as "`Cv?" and written as
        /// "`Cv=0" or "`Cv=1". WriteCalibration clears it before writing and sets it again only
        /// after every command is acknowledged.
        /// </summary>
        public bool calValid
        {
            get { return _getBool(CMD_CALIBRATION, CAL_VALID); }
            set { _set(CMD_CALIBRATION, CAL_VALID, _boolstr(value)); }
        }
		#endregion

        #region Calibration

		/// <summary>
		/// Counts the scalar fields once each and each AnalyteSet row as Analytes.Count values;
		/// ReadCalibration uses the result as its progress maximum. Writing counts one more value,
		/// for the validity flag.
		/// </summary>
		private int _totalXferValues(bool read)
		{
			int n = 1 // serial number
				+ Analytes.Count* Calibration.NumPoints // pseudoinverse
				+ Analytes.Count // scaling factors
				+ Analytes.Count // concentrations
				+ 1 // full range hi
				+ 1 // full range lo
				+ 1 // pseudoinverse first
				+ 1 // pseudoinverse last
				+ 1 // baseline zero start
				+ 1 // baseline zero end
				+ 1 // baseline sample start
				+ 1 // baseline sample end
				+ 1
				+ 1 // flow target
				+ 1 // flow range
				+ 1 // flow slope
				+ 1 // over-range value
				+ 1 // dark baseline
				+ 1 // adc gain
				+ Analytes.Count * Calibration.NumPoints; // chromatogram
			if (!read) ++n; // valid
			return n;
		}

        /// <summary>
        /// Throws before a write if the calibration has a negative dark baseline and the firmware
        /// predates NegativeDarkBaselines. The 275 value is checked only when the box stores it.
        /// </summary>
        public void TestCalibrationCompatability(Calibration cal)
        {
            bool newFw = SupportsFeature(Feature.NegativeDarkBaselines);
            int svn = svnRevision;
            string svnstr = svn.ToString();

            if (cal.DarkBaseline230 < 0)
            {
                if (!newFw)
                {
                    throw new Exception("Firmware version " + svnstr + " does not support negative Dark Baseline values");
                }
            }
            if (SupportsFeature(Feature.CalDarkBaseline275))
            {
                if (cal.DarkBaseline275 < 0)
                {
                    if (!newFw)
                    {
                        throw new Exception("Firmware version " + svnstr + " does not support negative Dark Baseline values");
                    }
                }
            }
        }

		/// <summary>
		/// Fills the given calibration field by field. CalSerial is set to "READ-INCOMPLETE" first
		/// and replaced with the box's value only as the last step, so a read that aborts or throws
		/// leaves that marker in cal. Abort is checked after each pseudoinverse row, before the
		/// chromatogram and after each chromatogram row, and a set Abort returns null. Optional
		/// fields are read only when the revision supports them; otherwise cal keeps its existing
		/// values.
		/// </summary>
		public Calibration ReadCalibration(Calibration cal, XferProgress prog)
		{
			prog.SetMax(_totalXferValues(true));
			prog.SetProgress(0);

			cal.CalSerial = "READ-INCOMPLETE";

			for (int i = 0; i < Calibration.NumPoints; ++i)
			{
				AnalyteSet finv = _readCalAnset(CAL_PSEUDOINVERSE, i, prog);
				cal.SetPseudoInverseRow(i, finv);
				if (prog.Abort) return null;
			}
			cal.ScalingFactors = _readCalAnset(CAL_SCALINGFACTORS, prog);
			cal.Concentrations = _readCalAnset(CAL_CONCENTRATIONS, prog);
			cal.FullRangeValueHi = _readCalDouble(CAL_FULLRANGEVALUEHI, prog);
			cal.FullRangeValueLo = _readCalDouble(CAL_FULLRANGEVALUELO, prog);
			cal.PseudoinverseFirst = _readCalU32(CAL_PSEUDOINVERSEFIRST, prog);
			cal.PseudoinverseLast = _readCalU32(CAL_PSEUDOINVERSELAST, prog);
			
            // New baseline stuff
            cal.BaselineZeroStart = CalBaselineZeroStart;
            cal.BaselineZeroEnd = CalBaselineZeroEnd;
            cal.BaselineSampleStart = CalBaselineSampleStart;
            cal.BaselineSampleEnd = CalBaselineSampleEnd;
            // The baseline properties pass no progress object, so their four values are counted
            // here in one step.
            _incProgress(prog, 4);

            cal.FlowTarget = _readCalU32(CAL_FLOWTARGET, prog);
			cal.FlowRange = _readCalU32(CAL_FLOWRANGE, prog);
			cal.FlowSlope = _readCalDouble(CAL_FLOWSLOPE, prog);
			_incProgress(prog, 3);

			cal.OverRangeValue = CalOverRangeValue;
			cal.DarkBaseline230 = CalDarkBaseline230;
            // These feature checks come before the getters, which run their own checks as well;
            // unsupported fields are skipped instead of throwing.
            if (SupportsFeature(Feature.CalDarkBaseline275))
            {
                cal.DarkBaseline275 = CalDarkBaseline275;
            }
			cal.AdcGain = CalAdcGain;
            if (SupportsFeature(Feature.CalThresholds))
            {
                cal.ThresholdLo = CalThresholdLo;
                cal.ThresholdHi = CalThresholdHi;
            }

            if (SupportsFeature(Feature.Hemp))
            {
                cal.ThresholdHemp = CalThresholdHemp;
                cal.FullRangeValueHemp = CalFullRangeValueHemp;
                cal.HempFit = CalHempFitValues;
            }
			_incProgress(prog, 2);

			if (prog.Abort) return null;
			for (int i = 0; i < Calibration.NumPoints; ++i)
			{
				cal.Chrom.Rows[i] = _readCalAnset(CAL_CHROMATOGRAM, i, prog);
				if (prog.Abort) return null;
			}

			cal.CalSerial = _readCalString(CAL_SERIALNUM, prog);

			return cal;
		}

		/// <summary>
		/// Reads the calibration serial on its own, with no progress reporting.
		/// </summary>
		public string ReadCalSerialnum()
		{
			return _readCalString(CAL_SERIALNUM, null);
		}

		/// <summary>
		/// Writes the serial, reads it back, and throws if the echo differs.
		/// </summary>
		public void SetCalSerialnum(string csn)
		{
			_writeCalString(CAL_SERIALNUM, csn, null);
		}

		/// <summary>
		/// Queries one calibration AnalyteSet (scaling factors, for example, as "`Cf?"), advances
		/// progress by Analytes.Count, and parses the reply with AnalyteSet.Parse.
		/// </summary>
		private AnalyteSet _readCalAnset(char subcmd, XferProgress prog)
		{
			string cmd = _join(Box.CMD_CALIBRATION, subcmd);
			string rxstr = _ask(cmd);
			_incProgress(prog, Analytes.Count);
			return AnalyteSet.Parse(rxstr);
		}
		/// <summary>
		/// Row variant: appends the row index to the subcommand, so chromatogram row 12 is
		/// "`Cc12?".
		/// </summary>
		private AnalyteSet _readCalAnset(char subcmd, int row, XferProgress prog)
		{
			string cmd = _join(Box.CMD_CALIBRATION, subcmd) + row;
			string rxstr = _ask(cmd);
			_incProgress(prog, Analytes.Count);
			return AnalyteSet.Parse(rxstr);
		}

		private bool _incProgress(XferProgress prog)
		{
			return _incProgress(prog,1);
		}
		/// <summary>
		/// Returns true to continue. With no progress object it always continues; otherwise it
		/// returns false when the IncProgress callback returns false, which WriteCalibration treats
		/// as a stop request.
		/// </summary>
		private bool _incProgress(XferProgress prog, int n)
		{
			bool fstop = false;
			if (prog != null)
			{
				fstop = !prog.IncProgress(n);
			}
			return !fstop;
		}

		private string _readCalString(char subcmd, XferProgress prog)
		{
			string s = _ask(_join(Box.CMD_CALIBRATION, subcmd));
			_incProgress(prog);
			return s;
		}
		/// <summary>
		/// Cuts the text at the first '.' before parsing, so "-120.000" becomes "-120".
		/// </summary>
		private int _readCalI32(char subcmd, XferProgress prog)
		{
			string s = _readCalString(subcmd, prog);
			int i = s.IndexOf('.');
			if (i >= 0)
			{
				// All values are decimal formatted even integers
				s = s.Substring(0, i);
			}
			return s.toI32();
		}
		private U32 _readCalU32(char subcmd, XferProgress prog)
		{
			string s = _readCalString(subcmd, prog);
			return s.toU32();
		}
		private double _readCalDouble(char subcmd, XferProgress prog)
		{
			string s = _readCalString(subcmd, prog);
			return s.toDouble();
		}

		/// <summary>
		/// Throws with the field group's name and both counts when the split gives a different
		/// number of fields.
		/// </summary>
		private void _expect(string[] flds, int n, string name)
		{
			if (!(flds.Length == n)) throw new Exception(name+": expected "+n+" flds, got "+flds.Length);
		}

		/// <summary>
		/// Builds the ordered, complete set commands for a calibration write. Features are gated by
		/// the given revision rather than the connected box's, so no connection is needed. Order
		/// matters: validity off and serial "WRITING" come first, then the scalar fields, then
		/// every pseudoinverse and chromatogram row, then the real serial and validity on. An
		/// interrupted write therefore leaves the box marked invalid with serial "WRITING".
		/// </summary>
		public static string[] BuildCalWriteCommands(int svnrev, Calibration cal)
		{
			List<string> cmds = new List<string>();
			
			// dropping "reading" status requires valid=false, which lets
			// us treat failures below on unpdated sections as appropriate.
			cmds.Add(_makeStringCmd(Box.CAL_VALID, _boolstr(false)));

            cmds.Add(_makeStringCmd(CAL_SERIALNUM, "WRITING"));

			cmds.Add(_makeAnsetCmd(CAL_CONCENTRATIONS, cal.Concentrations));
			cmds.Add(_makeAnsetCmd(CAL_SCALINGFACTORS, cal.ScalingFactors));
			cmds.Add(_makeDblCmd(CAL_FULLRANGEVALUEHI, cal.FullRangeValueHi));
			cmds.Add(_makeDblCmd(CAL_FULLRANGEVALUELO, cal.FullRangeValueLo));
            if (VerSupportsFeature(svnrev, Feature.Hemp))
            {
                cmds.Add(_makeDblCmd(CAL_THRESHOLDHEMP, cal.ThresholdHemp));
                cmds.Add(_makeDblCmd(CAL_FULLRANGEVALUEHEMP, cal.FullRangeValueHemp));
                cmds.Add(_makeStringCmd(CAL_HEMPFITVALUES, cal.HempFit.ToString()));
            }

			cmds.Add(_makeU32Cmd(CAL_PSEUDOINVERSEFIRST, cal.PseudoinverseFirst));
			cmds.Add(_makeU32Cmd(CAL_PSEUDOINVERSELAST, cal.PseudoinverseLast));

            cmds.Add(_makeU32Cmd(CAL_BASELINEZEROSTART, cal.BaselineZeroStart));
            cmds.Add(_makeU32Cmd(CAL_BASELINEZEROEND, cal.BaselineZeroEnd));
            cmds.Add(_makeU32Cmd(CAL_BASELINESAMPLESTART, cal.BaselineSampleStart));
            cmds.Add(_makeU32Cmd(CAL_BASELINESAMPLEEND, cal.BaselineSampleEnd));

            cmds.Add(_makeU32Cmd(CAL_FLOWTARGET, cal.FlowTarget));
            cmds.Add(_makeU32Cmd(CAL_FLOWRANGE, cal.FlowRange));
			cmds.Add(_makeDblCmd(CAL_FLOWSLOPE, cal.FlowSlope));
			cmds.Add(_makeDblCmd(CAL_OVERRANGEVALUE, cal.OverRangeValue));
            // The ADC gain is cast to char and sent as that one character; CalAdcGain reads it
            // back with FirstChar.
            cmds.Add(_makeStringCmd(CAL_ADCGAIN, ((char)cal.AdcGain).ToString()));
            cmds.Add(_makeI32Cmd(CAL_DARKBASELINE230, cal.DarkBaseline230));
            if (VerSupportsFeature(svnrev, Feature.CalDarkBaseline275))
            {
                cmds.Add(_makeI32Cmd(CAL_DARKBASELINE275, cal.DarkBaseline275));
            }
            if (VerSupportsFeature(svnrev, Feature.CalThresholds))
            {
                cmds.Add(_makeDblCmd(CAL_THRESHOLDLO, cal.ThresholdLo));
                cmds.Add(_makeDblCmd(CAL_THRESHOLDHI, cal.ThresholdHi));
            }

			// Pseudoinverse rows are taken over Analytes.All, and _makeAnsetCmd sends all-zero
			// rows as "z". The stashed slope and flow values live in rows 0 and 1, so this loop
			// overwrites them with whatever cal holds.
			for (int i = 0; i < Calibration.NumPoints; ++i)
			{
				AnalyteSet finv = cal.GetPseudoInverseRow(i, Analytes.All);
				cmds.Add(_makeAnsetCmd(CAL_PSEUDOINVERSE, i, finv));
			}
			for (int i = 0; i < Calibration.NumPoints; ++i)
			{
				AnalyteSet chrom = cal.Chrom.Rows[i];
				cmds.Add(_makeAnsetCmd(CAL_CHROMATOGRAM, i, chrom));
			}

			// Validity must go last.
			cmds.Add(_makeStringCmd(CAL_SERIALNUM, cal.CalSerial));
			cmds.Add(_makeStringCmd(Box.CAL_VALID, _boolstr(true)));

			return cmds.ToArray();
		}

		/// <summary>
		/// Sends the commands from BuildCalWriteCommands one by one, with no resync between them.
		/// It stops at the first reply that is not ACK, or when the progress callback asks to stop.
		/// Validity is cleared up front and set again only after every command is acknowledged.
		/// Exceptions inside the try are reported through ShowMessage rather than rethrown, and
		/// prog.Done receives the outcome once that point is reached.
		/// </summary>
		public void WriteCalibration(Calibration cal, XferProgress prog)
		{
			bool success = false;

			calValid = false;
			try
			{
				// A provisional maximum until the command count is known.
				prog.SetMax(100);
				prog.SetProgress(0);
				
				string[] cmds = BuildCalWriteCommands(svnRevision, cal);
				prog.SetMax(cmds.Length);
				
				bool aborted = false;
				foreach (string cmd in cmds)
				{
					string rx = _txRx(cmd);
					if (!_verifyAck(rx) || !_incProgress(prog)) { aborted = true; break; }
				}
				
				if (!aborted)
				{
					calValid = true;
					success = true;
				}
			}
			catch (Exception ex)
			{
				_showMsg("Cal Write Error: " + ex.Message);
			}

			prog.Done(success);
		}

        /// <summary>
        /// Concatenates the characters in order; for example, ('`','C') gives "`C".
        /// </summary>
        private static string _join(params char[] charz)
        {
            string s = "";
            for (int i = 0; i < charz.Length; i++) s += charz[i].ToString();
            return s;
        }

		/// <summary>
		/// Builds the full calibration set command: the prefix, 'C', subcmd, '=' and val. Validity
		/// off, for example, is "`Cv=0".
		/// </summary>
		private static string _makeStringCmd(string subcmd, string val)
		{
			return _join(CMD_PREFIX, CMD_CALIBRATION) + subcmd + CMD_SET_SUFFIX + val;
		}
		private static string _makeStringCmd(char subcmd, string val)
		{
			return _makeStringCmd(subcmd.ToString(), val);
		}

		private static string _makeAnsetCmd(char subcmd, AnalyteSet aset)
		{
			return _makeStringCmd(subcmd, aset.ToCsv());
		}
		/// <summary>
		/// Row variant: the row number follows the subcommand, and an all-zero row is sent as "z"
		/// instead of its CSV, as in "`Cp5=z".
		/// </summary>
		private static string _makeAnsetCmd(char subcmd, int row, AnalyteSet aset)
		{
			string val = aset.IsAllZeroes ? CAL_ANSET_ZERO : aset.ToCsv();
			return _makeStringCmd(subcmd.ToString() + row, val);
		}

		private static string _makeDblCmd(char subcmd, double val)
		{
			// The invariant culture keeps '.' as the decimal separator whatever the machine's
			// locale.
			return _makeStringCmd(subcmd, val.ToString(CultureInfo.InvariantCulture));
		}
		private static string _makeI32Cmd(char subcmd, Int32 val)
		{
			return _makeStringCmd(subcmd, val.ToString());
		}
		private static string _makeU32Cmd(char subcmd, U32 val)
		{
			return _makeStringCmd(subcmd, val.ToString());
		}

		/// <summary>
		/// Sets one calibration field and advances progress by one. With validate set, the value is
		/// read back and compared exactly as text, and a mismatch throws through _calWriteFailed.
		/// The typed writers pass false and compare parsed values instead, because the box returns
		/// numbers in decimal form.
		/// </summary>
		private void _writeCalString(char subcmd, string val, XferProgress prog, bool validate)
		{
			_set(_join(Box.CMD_CALIBRATION, subcmd), val);
			_incProgress(prog);

			if (validate)
			{
				string rxstr = _readCalString(subcmd, null);
				if (rxstr != val)
				{
					_calWriteFailed(subcmd);
				}
			}
		}
		private void _writeCalString(char subcmd, string val, XferProgress prog)
		{
			_writeCalString(subcmd, val, prog, true);
		}

		/// <summary>
		/// Reads back through _readCalI32, so an echo of "5.000" still equals 5.
		/// </summary>
		private void _writeCalI32(char subcmd, Int32 val, XferProgress prog)
		{
			// In 305-rev-005 I32's are NOT allowed to be sent as hex.
			_writeCalString(subcmd, val.ToString(), prog, false);
			Int32 rxval = _readCalI32(subcmd, null);
			if (rxval != val)
			{
				_calWriteFailed(subcmd);
			}
		}
		private void _writeCalU32(char subcmd, U32 val, XferProgress prog)
		{
			// The echo is parsed as unsigned and must equal the value written, or the write
			// throws.
			_writeCalString(subcmd, val.ToString(), prog, false);
			U32 rxval = _readCalU32(subcmd, null);
			if (rxval != val)
			{
				_calWriteFailed(subcmd);
			}
		}
		/// <summary>
		/// Compares the echo with IsSimilarTo rather than exact equality.
		/// </summary>
		private void _writeCalDouble(char subcmd, double val, XferProgress prog)
		{
			_writeCalString(subcmd, val.ToString(CultureInfo.InvariantCulture), prog, false);
			double rxval = _readCalDouble(subcmd, null);
			if (!val.IsSimilarTo(rxval))
			{
				_calWriteFailed(subcmd);
			}
		}
	
		private void _calWriteFailed(char subcmd)
		{
			throw new Exception("Cal value '" + subcmd + "' failed");
		}

		// This one adds special-case optimization for all-zero (&~valid) pseudo-inverse rows.
		private void _writeCalAnset(char subcmd, int row, AnalyteSet aset, XferProgress prog)
		{
			// All-zero rows are sent as "z" and not read back. Other rows are read back and
			// compared with IsSimilarTo, throwing on a mismatch. Progress grows by Analytes.Count
			// either way.
			string cmd = _join(Box.CMD_CALIBRATION, subcmd) + row;
			if (aset.IsAllZeroes)
			{
				_set(cmd, CAL_ANSET_ZERO);
			}
			else
			{
				_set(cmd, aset.ToCsv());

				AnalyteSet rxaset = _readCalAnset(subcmd, row, null);
				if (!aset.IsSimilarTo(rxaset))
				{
					throw new Exception("Cal value " + subcmd + "[" + row + "] failed");
				}
			}
			_incProgress( prog, Analytes.Count );
		}

        #endregion

#region SpecEngBitsOfHWabstractionLeakage
        public bool specEngFanOn { get { return _getBool(CMD_SPECENGFAN); } set { _setBool(CMD_SPECENGFAN, value); } }

        /// <summary>
        /// Counts the LEDs once and caches the result in _numLeds. On DualLed-capable firmware, the
        /// count is the number of comma fields in the extended LED reply, so "0,1" gives 2;
        /// otherwise it stays 1. Nothing in this class resets the cache.
        /// </summary>
        public bool DualLed
        {
            get 
            {
                if (_numLeds < 1)
                {
                    _numLeds = 1;   // avoid recursion
                    if (SupportsFeature(Feature.DualLed))
                    {
                        string[] flds = _askEx(CMD_SPECENGUVLED).Split(new char[] { ',' });
                        _numLeds = flds.Length;
                    }
                }
                return _numLeds > 1; 
            }
        }

        private bool _getUvledOn(bool wl230)
        {
            string val = _getUvledValue(wl230, CMD_SPECENGUVLED);
            return val.toBool(false);
        }

        /// <summary>
        /// Reads one LED's value from a per-LED command. Dual-LED firmware answers the '+' form
        /// with one comma field per LED (index 0 for 230, 1 for 310), and the field count must
        /// match DualLed. Older firmware answers the plain command for the 230 LED only. A request
        /// for a 310 LED that does not exist throws before the value query is sent.
        /// </summary>
        private string _getUvledValue(bool wl230, char cmd)
        {
            string val = "";

            if (SupportsFeature(Feature.DualLed))
            {
                if (!wl230 && !DualLed)
                {
                    throw new Exception("Can't ask for 310 LED '" + cmd + "' on single-LED hardware");
                }
                int exp = DualLed ? 2 : 1;

                string[] flds = _askEx(cmd).Split(new char[] { ',' });

                if (flds.Length != exp)
                {
                    throw new Exception("Wrong # of fields for UVLED reply; got " + flds.Length + " expected " + exp);
                }

                int index = wl230 ? 0 : 1;
                val = flds[index];
            }
            else
            {
                if (!wl230)
                {
                    throw new Exception("Can't ask for 310 LED '" + cmd + "' on a single-LED revision");
                }
                val = _ask(cmd);
            }

            return val;
        }

        /// <summary>
        /// Reads, changes and writes back: the current extended reply is fetched, only this LED's
        /// field is replaced, and the whole list is sent back, so the other LED keeps its state.
        /// For example, with the reply "0,1", turning the 230 LED on sends "`+u=1,1".
        /// </summary>
        private void _setUvledOn(bool wl230, bool on)
        {
            // 305 compatability
            if (SupportsFeature(Feature.DualLed))
            {
                if (!wl230 && !DualLed)
                {
                    throw new Exception("Can't set 310 LED on a single-LED hardware");
                }

                string[] flds = _askEx(CMD_SPECENGUVLED).Split(new char[] { ',' });
                int index = wl230 ? 0 : 1;
                flds[index] = _boolstr(on);
                _setEx(CMD_SPECENGUVLED, String.Join(",", flds));
            }
            else
            {
                if (!wl230)
                {
                    throw new Exception("Can't set 310 LED on a single-LED revision");
                }
                _set(CMD_SPECENGUVLED, _boolstr(on));
            }
        }

        public bool specEngUvled230On
        {
            get
            {
                return _getUvledOn(true);
            }
            set
            {
                _setUvledOn(true, value);
            }
        }

        public bool specEngUvled310On
        {
            get
            {
                return _getUvledOn(false);
            }
            set
            {
                _setUvledOn(false, value);
            }
        }

        // 305-R2 says ADC is U16, but STM32 ADC results are returned as 16-bit SIGNED.
        public Int16 specEngAdc { get { return _getI16(CMD_SPECENGADC); } }
#endregion

        /// <summary>
        /// The getter maps the reply's first character to the mode whose lower-case name starts
        /// with it, falling back to Standard when none matches. The setter sends that first letter,
        /// so PowerUser goes out as "`U=p". This works because the four names have distinct
        /// initials equal to their enum characters.
        /// </summary>
        public UiModes UiMode { get { char modechar = _ask(CMD_UIMODE).FirstChar(); foreach (UiModes v in Enum.GetValues(typeof(UiModes))) { if (v.ToString().ToLower()[0] == modechar) { return v; } } return UiModes.Standard; } set { _set(CMD_UIMODE, value.ToString().ToLower()[0].ToString()); } }

        public class FlowReading
        {
            public U16 Raw { get; set; }
            public Flow Scaled { get; set; }
            public FlowReading()
            {
            }
        }

        /// <summary>
        /// The reply is "raw;scaled", split on ';'; any other field count yields 0 and 0.0 without
        /// an error.
        /// </summary>
        public FlowReading specEngFlow
        {
            get {
                U16 counts = 0;
                Flow scaled = 0.0;

                string val = _ask(CMD_FLOW);
                string[] flds = val.Split(new char[] { ';' });
                if (2 == (flds.Length))
                {
                    counts = flds[0].toU16();
                    scaled = flds[1].toFloat();
                }
                return new FlowReading { Raw = counts, Scaled = scaled };
            }
        }

        /// <summary>
        /// Requires ValvePosition firmware. Compares the first character of the "`Vp?" reply with
        /// each enum value as a char, and returns Unknown when none matches.
        /// </summary>
        public ValvePos ValvePosition
        {
            get
            {
                _requireFeature(Feature.ValvePosition);

                char posChar = _ask(_combine(CMD_VALVEPOS, SUBCMD_VALVEPOS_POS)).FirstChar();
                foreach (ValvePos v in Enum.GetValues(typeof(ValvePos))) { if ((char)v == posChar) { return v; } } 
                return ValvePos.Unknown;
            }
        } // special ASCII mapping needed
        /// <summary>
        /// Queries "`Vv?", parses the reply as a double and narrows it to Single.
        /// </summary>
        public Single ValvePositionVoltage { get { _requireFeature(Feature.ValvePosition); return (Single) _getDouble(_combine(CMD_VALVEPOS, SUBCMD_VALVEPOS_VOLTAGE)); } }

		/// <summary>
		/// The valve calibration travels as CSV in both directions, through ValvePosCal.Parse and
		/// ToCsv.
		/// </summary>
		public ZENTATOR.Common.ValvePosCal ValvePositionCal
		{ 
			get 
			{
				_requireFeature(Feature.ValvePosition);

				string csv = _ask(_combine(CMD_VALVEPOS, SUBCMD_VALVEPOS_CAL)); 
				return ValvePosCal.Parse(csv); 
			}
            set { _requireFeature(Feature.ValvePosition); _set(_combine(CMD_VALVEPOS, SUBCMD_VALVEPOS_CAL), value.ToCsv()); }
		}

        /// <summary>
        /// Reads or sets the value behind the 'Q' command as a signed integer; both need
        /// SvnRevHack. Neither direction touches the cached svnRevision.
        /// </summary>
        public Int32 HackSvnRev
        {
            get { _requireFeature(Feature.SvnRevHack); string s = _ask(CMD_SVNREVHACK); return s.toI32(); }
            set { _requireFeature(Feature.SvnRevHack); _set(CMD_SVNREVHACK, value.ToString()); }
        }

        public string fwVersion { get { return _ask(CMD_FWVER); } }

        /// <summary>
        /// Cache for svnRevision; 0 means not yet known.
        /// </summary>
        int _svnRev = 0;   // don't want to have to query the box a lot, but who knows, maybe it could jump...
        /// <summary>
        /// Splits the version string into three dot-separated parts and combines the second and
        /// third as second*1000 + third, so "1.3.150" gives 3150. The result is cached once it is
        /// at least 1. A reply without exactly three parts leaves 0, the query repeats on the next
        /// read, and with 0 every feature except Zero counts as unsupported.
        /// </summary>
        public int svnRevision
        {
            get
            {
                if (_svnRev < 1)
                {
                    string[] flds = fwVersion.Split(new char[] { '.' });
                    if (3 == flds.Length) _svnRev = (flds[1].toI16() * 1000) + flds[2].toI16();
                }
                return _svnRev;
            }
        }

        // 100%-Data...
        public U32 _getUvledBurnSeconds(bool wl230)
        {
            // Burn seconds use the same per-LED field layout as the on/off state and are parsed as
            // unsigned.
            string val = _getUvledValue(wl230, CMD_SPECUVLEDBURNSECONDS);
            return val.toU32();
        }

        public U32 specEngUvled230BurnSeconds { get { return _getUvledBurnSeconds(true); } }
        public U32 specEngUvled310BurnSeconds { get { return _getUvledBurnSeconds(false); } }

        // Pump
        public PumpStates pumpState
        {
            get
            {
                // Any reply other than exactly "f" or "r", including an empty one, reads as Stop.
                string state = _ask(CMD_PUMPSTATE);
                if (state == PUMPCHAR_FWD) return PumpStates.Forward;
                if (state == PUMPCHAR_REV) return PumpStates.Reverse;
                return PumpStates.Stop;
            }
            set
            {
                // Any value other than Forward or Reverse is sent as stop.
                string state = PUMPCHAR_STOP;
                if (value == PumpStates.Forward) state = PUMPCHAR_FWD;
                else if (value == PumpStates.Reverse) state = PUMPCHAR_REV;
                _set(CMD_PUMPSTATE, state);
            }
        }

        private void _setLed(char ledid, bool on)
        {
            _set(CMD_LED, ledid, _boolstr(on));
        }

        private bool _getLed(char ledid)
        {
            return _getBool(CMD_LED, ledid);
        }

		/// <summary>
		/// Lists the system SD card by asking for the path "*"; catDiagFiles parses this listing.
		/// </summary>
		public string catSystemSd()
		{
			return downloadSdFile(true, "*");
		}
		/// <summary>
		/// Sends "`Ss" or "`Su" plus the path, choosing the system or user card. It reads up to the
		/// ETB character rather than a newline, so multi-line content arrives whole, with the long
		/// timeout. It holds the port lock for the whole transfer and does not sync first.
		/// </summary>
		public string downloadSdFile(bool SysSd, string path)
		{
			string text = "";
			lock (_bp)
			{
				string cmd = CMD_PREFIX + _join(CMD_SD, SysSd?'s':'u')+path;

                _bp.Sendln(cmd);
                text = _bp.rxUntil(Box.ETB_CHAR, TIMEOUT_LONG).TrimEnd(new char[] { Box.ETB_CHAR });

			}
			return text;
		}
		/// <summary>
		/// Walks the listing for header lines that start with "DIAG". Each following line that
		/// begins with a tab names a file, whose second tab field is appended to "/" plus the
		/// header with no separator. For example, header "DIAG" and line "\tA.TXT" give
		/// "/DIAGA.TXT".
		/// </summary>
		public string[] catDiagFiles()
		{
			List<string> flist = new List<string>();

			string ln;
			string pfx;
			string catback = catSystemSd();
			string[] lines = catback.Split(new char[] { '\n' });
			for (int i = 0; i < lines.Length; ++i)
			{
				if (lines[i].StartsWith("DIAG"))
				{
					pfx = "/" + lines[i];
					// Moves past the header to its first file line; the inner loop stops at the
					// end of the listing, at an empty line, or at the first line without a leading
					// tab.
					++i;
					while ((i<lines.Length)&&(lines[i].Length > 0)&&('\t'==(lines[i][0])))
					{
						ln = lines[i].Split(new char[] { '\t' })[1];
						flist.Add(pfx + ln);
                        ++i;
					}
					--i;	// look at the line that ended the files again
				}
			}

			return flist.ToArray();
		}

        /// <summary>
        /// Stored as Int16 on the box. Outside -32768 to 32767, the setter's cast wraps in an
        /// unchecked context, so 40000 is sent as -25536.
        /// </summary>
        public Int32 TestsRemaining
        {
            get { return _getI16(CMD_REMAINININGTESTS); }
            set { _setI16(CMD_REMAINININGTESTS, (Int16)value); }
        }

        public UInt32 TestsOnCal
        {
            // Both accessors require SamplesOnCurrentCal firmware.
            get { _requireFeature(Feature.SamplesOnCurrentCal); return _getU32(CMD_NUMTESTSONCAL); }
            set { _requireFeature(Feature.SamplesOnCurrentCal); _setU32(CMD_NUMTESTSONCAL, value); }
        }

        public bool MoistureCorrectionOn
        {
            // Both accessors require MoistureCorrection firmware.
            get { _requireFeature(Feature.MoistureCorrection); return _getBool(CMD_MOISTURECORR); }
            set { _requireFeature(Feature.MoistureCorrection); _setBool(CMD_MOISTURECORR, value); }
        }

        /// <summary>
        /// Bundles the caller's progress callbacks for calibration transfers. An IncProgress return
        /// of false asks WriteCalibration to stop, while ReadCalibration polls Abort instead. Only
        /// SetAbort sets Abort, and nothing clears it.
        /// </summary>
        public class XferProgress
        {
            public delegate void SetMaxDelegate(int max);
            public delegate bool SetProgDelegate(int prog);
            public delegate bool IncProgDelegate(int inc);
            public delegate void DoneDelegate(bool success);

            public SetMaxDelegate SetMax { get; private set; }
            public SetProgDelegate SetProgress { get; private set; }
            public IncProgDelegate IncProgress { get; private set; }
            public DoneDelegate Done { get; private set; }

            public bool Abort { get; private set; }

            public void SetAbort()
            {
                Abort = true;
            }

            public XferProgress(SetMaxDelegate setmax, SetProgDelegate setprog, IncProgDelegate incprog, DoneDelegate done)
            {
                SetMax = setmax;
                SetProgress = setprog;
                IncProgress = incprog;
                Done = done;
            }
        }

        /// <summary>
        /// Sends "`W=w". As with other settings, a refusal shows up only through ShowMessage, and
        /// no Wipe feature check is made.
        /// </summary>
        public void WipeForShipment() { _set(CMD_WIPE, "w"); }

#region InfoCommands
        /// <summary>
        /// Each of these properties reads or writes one calibration field directly, with no
        /// progress reporting; each write is read back and throws on a mismatch.
        /// </summary>
        public UInt32 CalBaselineZeroStart { get { return _readCalU32(CAL_BASELINEZEROSTART, null); } set { _writeCalU32(CAL_BASELINEZEROSTART, value, null); } }
        public UInt32 CalBaselineZeroEnd { get { return _readCalU32(CAL_BASELINEZEROEND, null); } set { _writeCalU32(CAL_BASELINEZEROEND, value, null); } }
        public UInt32 CalBaselineSampleStart { get { return _readCalU32(CAL_BASELINESAMPLESTART, null); } set { _writeCalU32(CAL_BASELINESAMPLESTART, value, null); } }
        public UInt32 CalBaselineSampleEnd { get { return _readCalU32(CAL_BASELINESAMPLEEND, null); } set { _writeCalU32(CAL_BASELINESAMPLEEND, value, null); } }
        public UInt32 CalFlowTarget { get { return _readCalU32(CAL_FLOWTARGET, null); } set { _writeCalU32(CAL_FLOWTARGET, value, null); } }
        public UInt32 CalFlowRange { get { return _readCalU32(CAL_FLOWRANGE, null); } set { _writeCalU32(CAL_FLOWRANGE, value, null); } }
        public double CalFlowSlope { get { return _readCalDouble(CAL_FLOWSLOPE, null); } set { _writeCalDouble(CAL_FLOWSLOPE, value, null); } }
        public double CalOverRangeValue { get { return _readCalDouble(CAL_OVERRANGEVALUE, null); } set { _writeCalDouble(CAL_OVERRANGEVALUE, value, null); } }
        /// <summary>
        /// The gain is the first character of the reply, cast to AdcGain; the setter sends the
        /// value cast to char.
        /// </summary>
        public AdcGain CalAdcGain { get { return (AdcGain) _readCalString(CAL_ADCGAIN, null).FirstChar(); } set { _writeCalString(CAL_ADCGAIN, ((char) value).ToString(), null); } }
        public Int32 CalDarkBaseline230 { get { return _readCalI32(CAL_DARKBASELINE230, null); } set { _writeCalI32(CAL_DARKBASELINE230, value, null); } }
        public Int32 CalDarkBaseline275 { get { return _readCalI32(CAL_DARKBASELINE275, null); } set { _writeCalI32(CAL_DARKBASELINE275, value, null); } }

        /// <summary>
        /// Both accessors require CalThresholds firmware.
        /// </summary>
        public double CalThresholdLo { get { _requireFeature(Feature.CalThresholds); return _readCalDouble(CAL_THRESHOLDLO, null); } set { _requireFeature(Feature.CalThresholds); _writeCalDouble(CAL_THRESHOLDLO, value, null); } }

        public double CalThresholdHi { get { _requireFeature(Feature.CalThresholds); return _readCalDouble(CAL_THRESHOLDHI, null); } set { _requireFeature(Feature.CalThresholds); _writeCalDouble(CAL_THRESHOLDHI, value, null); } }

        /// <summary>
        /// Sent as HempFitValues.ToString and parsed back with HempFitValues.Parse. The write is
        /// checked by exact text comparison, so the echo must match character for character.
        /// </summary>
        public ZENTATOR.Common.HempFitValues CalHempFitValues { get { _requireFeature(Feature.Hemp); string csv = _readCalString(CAL_HEMPFITVALUES, null); return ZENTATOR.Common.HempFitValues.Parse(csv); } set { _requireFeature(Feature.Hemp); _writeCalString(CAL_HEMPFITVALUES, value.ToString(), null); } }

        public double CalThresholdHemp { get { _requireFeature(Feature.Hemp); return _readCalDouble(CAL_THRESHOLDHEMP, null); } set { _requireFeature(Feature.Hemp); _writeCalDouble(CAL_THRESHOLDHEMP, value, null); } }

        public double CalFullRangeValueHemp { get { _requireFeature(Feature.Hemp); return _readCalDouble(CAL_FULLRANGEVALUEHEMP, null); } set { _requireFeature(Feature.Hemp); _writeCalDouble(CAL_FULLRANGEVALUEHEMP, value, null); } }

        /// <summary>
        /// Some values live inside pseudoinverse rows. The row index is the StashedValue number
        /// (Slope in row 0, TargetAndRange in row 1). The slope sits in the D9THC column, and the
        /// flow target and range in D9THC and THCA. The uint casts truncate, so 150.9 becomes 150,
        /// and any other StashedValue returns null.
        /// </summary>
        private object _getStashedValue(StashedValue sv)
        {
            object ret = null;
            AnalyteSet aset = _readCalAnset(CAL_PSEUDOINVERSE, (int)sv, null);

            switch (sv)
            {
                case StashedValue.Slope:
                    ret = aset[Analyte.D9THC];
                    break;
                case StashedValue.TargetAndRange:
                    StashedFlowTargetAndRange sftar = new StashedFlowTargetAndRange();
                    sftar.Target = (uint)aset[Analyte.D9THC];
                    sftar.Range = (uint)aset[Analyte.THCA];
                    ret = sftar;
                    break;
                default: break;
            }

            return ret;
        }

        /// <summary>
        /// Reads the row first and changes only the stash columns, so the rest of the row survives,
        /// then writes it with verification; an all-zero row skips the read-back. The object must
        /// be a double for Slope and a StashedFlowTargetAndRange for TargetAndRange, or the cast
        /// throws.
        /// </summary>
        private void _setStashedValue(StashedValue sv, object o)
        {
            AnalyteSet aset = _readCalAnset(CAL_PSEUDOINVERSE, (int)sv, null);

            switch (sv)
            {
                case StashedValue.Slope:
                    aset[Analyte.D9THC] = (double)o;
                    break;
                case StashedValue.TargetAndRange:
                    StashedFlowTargetAndRange sftar = (StashedFlowTargetAndRange)o;
                    aset[Analyte.D9THC] = sftar.Target;
                    aset[Analyte.THCA] = sftar.Range;
                    break;
                default: break;
            }

            _writeCalAnset(CAL_PSEUDOINVERSE, (int)sv, aset, null);
        }

        public double GetStashedSlope()
        {
            return (double)_getStashedValue(StashedValue.Slope);
        }

        public void SetStashedSlope(double d)
        {
            _setStashedValue(StashedValue.Slope, d);
        }

        /// <summary>
        /// These values double as pseudoinverse row numbers, so reordering them changes which row
        /// each value is stored in.
        /// </summary>
        public enum StashedValue : int
        {
            Slope,
            TargetAndRange
        }

        /// <summary>
        /// IsClear is true when both fields are 0, which is also what an all-zero row reads as.
        /// </summary>
        public class StashedFlowTargetAndRange
        {
            public uint Target;
            public uint Range;

            public StashedFlowTargetAndRange()
            {
                Target = 0;
                Range = 0;
            }

            public bool IsClear
            {
                get { return (Target == 0 && Range == 0); }
            }

        }

        public StashedFlowTargetAndRange GetStashedTargetAndRange()
        {
            return (StashedFlowTargetAndRange)_getStashedValue(StashedValue.TargetAndRange);
        }

        public void SetStashedTargetAndRange(StashedFlowTargetAndRange tar)
        {
            _setStashedValue(StashedValue.TargetAndRange, tar);
        }
#endregion
        #endregion
    }
}
