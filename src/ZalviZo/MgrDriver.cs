/*
 * Runs a licence manager as a driver on the processor. It gathers keys from setup and from
 * periodic server checks, validates each against the processor's MAC, and writes the valid ones
 * into a shared file that other drivers read. Three timers drive it: a one-shot link timer that
 * re-arms after each server check, a wake timer that writes the heartbeat and starts 24 hours of
 * fast checking when a driver asks, and a short-lived timer that republishes the Processor ID.
 * Shared fields are guarded by _lock, and changes end in Rebuild, which regenerates the UI XML
 * and, once attached, notifies the platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using CyteVo.Licensing;

namespace ZalviZo
{
    public sealed class MgrDriver : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Set by the first Rebuild called with announce true. Until then Notify sends nothing, so
        /// property updates start only from that point.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// The last generated UI XML, read by UiDefinition under the lock.
        /// </summary>
        private string _ui;
        /// <summary>
        /// Guards the fields shared between the timer callbacks, the report thread and the
        /// configuration calls.
        /// </summary>
        private readonly object _lock = new object();

        // Processor ID (published to a config item so it shows
        // on the settings screen).
        private string _processorId = "";
        /// <summary>
        /// Empty unless the constructor could read the MAC. The Processor ID is derived only when
        /// the MAC has 12 characters.
        /// </summary>
        private string _mac = "";

        // Keys typed into this driver's setup.
        private List<string> _offlineKeys = new List<string>();

        // Keys fetched from CyteVo's license server.
        private List<string> _serverKeys = new List<string>();

        /// <summary>
        /// Starts at the default address; the constructor, SetServer and AdoptPushedServer can each
        /// replace it.
        /// </summary>
        private string _serverUrl = "https://license.lanroza.com";
        private string _linkStatus = "Starting...";

        /// <summary>
        /// A one-shot timer that ScheduleLink replaces each time, so at most one pending check
        /// exists.
        /// </summary>
        private Timer _linkTimer;
        /// <summary>
        /// True while RunLink runs, so a timer that fires during a check returns at once.
        /// </summary>
        private bool _linkBusy;
        private bool _linkAgain;                                  // the address changed: check it as soon as a running check ends
        private const string DefaultServerUrl = "https://license.lanroza.com";
        private const string ServerOverrideFile = "ix_c3d5.dat";  // admin's custom server address
        private const string BlockedFile = "ix_d4e6.dat";         // when online checks first failed in this chain of problems
        private const string FfGateFile = "ix_2c91.dat";          // valid keys, read by the other drivers
        private bool _serverCustom;
        /// <summary>
        /// MinValue means no outage is being counted. The value is saved in BlockedFile, so the
        /// count survives a restart.
        /// </summary>
        private DateTime _blockedSince = DateTime.MinValue;
        private static readonly TimeSpan BlockedLimit = TimeSpan.FromDays(14);
        private const string ServerCacheFile = "ix_5e08.dat";
        private const int CheckEveryMs = 3600000;                 // normal: check once an hour (automatic)
        private const int FastMs = 120000;                        // fast: every 2 minutes after a driver asked for it
        private const int RetryMs = 120000;                       // when a check fails, try again in 2 minutes
        /// <summary>
        /// Counts from the last Refresh, covering offline and server keys together, shown in the
        /// UI.
        /// </summary>
        private int _valid, _rejected;
        private static readonly TimeSpan FastFor = TimeSpan.FromHours(24);
        private Timer _wakeTimer, _idTimer;
        /// <summary>
        /// Counts PublishProcessorId calls; the ID timer is stopped at 25.
        /// </summary>
        private int _idPublishes;
        /// <summary>
        /// The ticks of the last wake request handled. Only a newer request is acted on, and
        /// RestoreWake reloads the value at start, so an old request is not handled again.
        /// </summary>
        private long _lastWakeTicks;
        /// <summary>
        /// MinValue means fast checking is off; a future time means it runs until then.
        /// </summary>
        private DateTime _fastUntil = DateTime.MinValue;
        private string _wakeInfo = "No driver has asked yet";

        private bool _debugOn;                              // turned on through setup
        private bool _reportBusy;                           // a report is being made right now
        private string _reportStatus = "No report run yet"; // result of the last report (put on screen)
        private bool _commandsAdded;                        // the report button has been registered
        private IComponentLogger _loggerObj;                // the SDK's logger, handed to the command executor
        private readonly List<string> _events = new List<string>();  // recent things that happened (for reports)

        internal bool WakeWatching
        {
            get { return _wakeTimer != null; }
        }

        /// <summary>
        /// Fast mode is on while the current UTC time is before _fastUntil.
        /// </summary>
        private bool FastActive()
        {
            return DateTime.UtcNow < _fastUntil;
        }

        /// <summary>
        /// Called from the constructor. The last acknowledgement restores the handled request's
        /// ticks, and restores its fast-until time only if that is still in the future, so fast
        /// checking carries over a restart.
        /// </summary>
        private void RestoreWake()
        {
            try
            {
                WakeAck ack = FfWake.ReadAck();
                if (ack == null) return;
                _lastWakeTicks = ack.RequestTicks;
                DateTime until = new DateTime(ack.FastUntilTicks, DateTimeKind.Utc);
                if (until > DateTime.UtcNow) _fastUntil = until;
            }
            catch (Exception) { }
        }

        private void CheckWake()
        {
            try
            {
                // The heartbeat is written from here on every wake tick, but Beat itself throttles
                // it to once per 50 seconds.
                FfWake.Beat();
                WakeRequest r = FfWake.ReadRequest();
                if (r == null) return;
                bool fresh;
                // A request whose ticks are not above the last handled one, including the same
                // request read again, is ignored.
                lock (_lock) { fresh = r.Ticks > _lastWakeTicks; }
                if (!fresh) return;
                DateTime asked = new DateTime(r.Ticks, DateTimeKind.Utc);
                lock (_lock)
                {
                    _lastWakeTicks = r.Ticks;
                    // A request older than 24 hours is marked as handled but does not start fast
                    // mode.
                    if (DateTime.UtcNow - asked > FastFor) _wakeInfo = r.Driver + " (old request, ignored)";
                    else
                    {
                        // Fast mode lasts 24 hours from when the request is handled, not from when
                        // it was written.
                        _fastUntil = DateTime.UtcNow + FastFor;
                        _wakeInfo = r.Driver + " at " + asked.ToLocalTime().ToString("MMM d, h:mm:ss tt");
                    }
                }
                bool wentFast;
                // wentFast reflects fast mode as a whole, so it is also true when this request was
                // old but an earlier fast period is still running.
                lock (_lock) { wentFast = FastActive(); }
                if (wentFast)
                {
                    Log("Driver asked for fast checking: " + r.Driver);
                    FfWake.WriteAck(r.Ticks, _fastUntil);
                    // The first check after a request runs in 2 seconds, replacing whatever the
                    // link timer was waiting for.
                    ScheduleLink(2000);
                }
                bool a;
                lock (_lock) { a = _attached; }
                Rebuild(a);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Order matters here. The MAC and ID come first, because key checks and the UI use them.
        /// The cached keys, the saved address and the outage start load before the first Rebuild.
        /// The timers start last, once all state exists.
        /// </summary>
        public MgrDriver(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            var configArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                configArgs, this.ApplyConfigurationItems, null, null);
            _loggerObj = configArgs.Logger;

            MainTitle = "License Manager";
            MainIcon = "icGenericDevice";
            MainStatus = "Starting...";
            Online = true;
            Ready = true;

            try
            {
                _mac = FfLicense.ProcessorMac();
                // A MAC that is not 12 characters leaves the ID empty. RunLink then reports that
                // the ID cannot be read, and no server check is made.
                _processorId = (_mac.Length == 12) ? FfLicense.ProcessorId(_mac) : "";
            }
            catch (Exception) { }

            // Creates an empty shared key file in each folder that lacks one, before any keys are
            // published.
            EnsureFileExists();
            _serverKeys = LoadServerCache();             // licences fetched earlier, used if now offline
            string custom = LoadText(ServerOverrideFile).Trim();
            if (ValidServerUrl(custom)) { _serverUrl = custom; _serverCustom = true; }
            long blockedTicks;
            // A positive tick value in BlockedFile restores the outage start. If 14 days have
            // already passed, the cached website keys are dropped at once.
            if (long.TryParse(LoadText(BlockedFile).Trim(), out blockedTicks) && blockedTicks > 0)
            {
                _blockedSince = new DateTime(blockedTicks, DateTimeKind.Utc);
                if (DateTime.UtcNow - _blockedSince >= BlockedLimit) _serverKeys = new List<string>();  // outage seen out

            }
            RestoreWake();
            Log("Manager started, version " + Version());
            RegisterReportCommand();
            Rebuild(false);
            PublishProcessorId();
            // The first server check runs 20 seconds after start.
            ScheduleLink(20000);
            // Wake checks start after 5 seconds and repeat every 20. The ID timer starts after 2
            // seconds and repeats every 3 until PublishProcessorId stops it.
            _wakeTimer = new Timer(delegate { CheckWake(); }, null, 5000, 20000);
            _idTimer = new Timer(delegate { PublishProcessorId(); }, null, 2000, 3000);
        }

        // Set the read-only Processor ID on the settings screen. The settings
        // page reads its values when it opens, and can open BEFORE this
        // driver has produced the ID - so the value is re-published
        // every few seconds for a while. The MAC
        // never changes while the program runs, so a few repeats
        // are enough.
        private void PublishProcessorId()
        {
            try
            {
                // The 25th call disposes the timer; from a 2-second start with a 3-second period,
                // that is about 74 seconds after start. Calls from setup also count toward the 25.
                if (++_idPublishes >= 25 && _idTimer != null)
                {
                    _idTimer.Dispose();
                    _idTimer = null;
                }
                // With no Processor ID nothing is sent, but the call still counts toward the 25.
                if (_processorId.Length == 0) return;
                Dictionary<string, DriverEntityValue?> v = new Dictionary<string, DriverEntityValue?>();
                v["ProcessorId"] = new DriverEntityValue(_processorId);
                ConfigurationController.NotifyValuesChanged(v);
            }
            catch (Exception) { }
        }

        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool Online { get; private set; }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool Ready { get; private set; }

        [EntityProperty(Id = "extension:uiDefinition")]
        public string UiDefinition { get { lock (_lock) { return _ui; } } }

        [EntityProperty(Id = "mainIcon")]
        public string MainIcon { get; private set; }

        [EntityProperty(Id = "mainStatus")]
        public string MainStatus { get; private set; }

        [EntityProperty(Id = "mainTitle")]
        public string MainTitle { get; private set; }

        /// <summary>
        /// Called by the configuration controller. Reset clears the offline keys and returns.
        /// Otherwise DebugOn, RunReport and OfflineKeys are handled in that order, and the keys are
        /// re-checked at the end.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // re-publish the Processor ID each time setup is opened
            PublishProcessorId();

            // "Clear" button: forget the keys entered in setup.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Reset)
            {
                lock (_lock) { _offlineKeys = new List<string>(); }
                Refresh();
                return null;
            }

            // Debug mode turned on or off in setup
            DriverEntityValue? dv;
            // Each item may be missing or null in values, and each is acted on only when present.
            if (values != null && values.TryGetValue("DebugOn", out dv) && dv != null)
            {
                bool on = dv.Value.GetValue<bool>();
                lock (_lock) { _debugOn = on; if (!on) _reportStatus = "Debug mode is off"; }
                Log("Debug mode " + (on ? "turned on" : "turned off"));
            }

            // "Run report" checkbox ticked in setup (alternative to the command button)
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply &&
                values != null && values.TryGetValue("RunReport", out dv) && dv != null)
            {
                if (dv.Value.GetValue<bool>())
                {
                    StartReport();
                    try
                    {
                        Dictionary<string, DriverEntityValue?> u = new Dictionary<string, DriverEntityValue?>();
                        u["RunReport"] = new DriverEntityValue(false);
                        // RunReport is set back to false, so the box can be ticked again for
                        // another report.
                        ConfigurationController.NotifyValuesChanged(u);   // untick it again
                    }
                    catch (Exception) { }
                }
            }

            if (values != null && values.TryGetValue("OfflineKeys", out dv) && dv != null)
            {
                List<string> keys = Split(dv.Value.GetValue<string>() ?? "");
                // The loop walks backwards so RemoveAt does not shift entries it has yet to visit.
                // An entry of the form server=address sets the check address on Apply, and it is
                // removed from the list in every case.
                for (int i = keys.Count - 1; i >= 0; i--)
                {
                    if (keys[i].StartsWith("server=", StringComparison.OrdinalIgnoreCase))
                    {
                        if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply)
                            SetServer(keys[i].Substring(7));          // store it on the processor
                        keys.RemoveAt(i);                    // never run it as a licence key
                    }
                }
                // Rejected keys still stay in _offlineKeys; Refresh leaves them out of the
                // published file.
                int rejected = 0;
                foreach (string k in keys)
                {
                    int days;
                    // A non-null reason from Inspect means the key is not valid for this MAC.
                    if (FfLicense.Inspect(k, _mac, out days) != null) rejected++;
                }
                lock (_lock) { _offlineKeys = keys; }
                Refresh();

                // Only Apply returns the error to setup; other actions keep the keys without a
                // message.
                if (rejected > 0 && action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply)
                {
                    string msg = rejected.ToString() + " of the keys entered " +
                        (rejected == 1 ? "is" : "are") +
                        " not valid for this processor (Processor ID " + _processorId +
                        "). Check them with CyteVo support.";
                    var errs = new Dictionary<string, string>();
                    errs["OfflineKeys"] = msg;
                    return new ConfigurationItemErrors(errs, msg);
                }
            }
            else
            {
                // With no key item in the call, the published keys are still re-checked and the UI
                // is rebuilt.
                Refresh();
            }

            return null;
        }

        // words or commas or newlines -> list (ignoring blanks and repeats)
        private static List<string> Split(string text)
        {
            List<string> list = new List<string>();
            string[] parts = text.Split(new char[] { ' ', '\t', '\r', '\n', ';', ',' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                string t = p.Trim();
                if (t.Length > 0 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }

        private static bool ValidServerUrl(string u)
        {
            u = (u ?? "").Trim();
            Uri probe;
            return u.Length > 8 && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(u, UriKind.Absolute, out probe) && probe.Scheme == Uri.UriSchemeHttps;
        }

        // ---------- config file helpers (same folders as the other driver) ----------
        private static readonly string[] Dirs = new string[] {
            "/ftp/.config/sysdata/cache",
            "/temp/sysdata/cache"
        };

        /// <summary>
        /// Returns the text from the first folder that holds the file. It returns empty when no
        /// folder has the file or every read fails.
        /// </summary>
        private static string LoadText(string file)
        {
            foreach (string d in Dirs)
            {
                try
                {
                    string p = Path.Combine(d, file);
                    if (File.Exists(p)) return File.ReadAllText(p);
                }
                catch (Exception) { }
            }
            return "";
        }

        /// <summary>
        /// A null or empty text deletes the file in each folder instead of writing an empty one, so
        /// LoadText then returns empty.
        /// </summary>
        private static void SaveText(string file, string text)
        {
            foreach (string d in Dirs)
            {
                try
                {
                    string p = Path.Combine(d, file);
                    if (string.IsNullOrEmpty(text))
                    {
                        if (File.Exists(p)) File.Delete(p);
                        continue;
                    }
                    Directory.CreateDirectory(d);
                    File.WriteAllText(p, text, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Empty input or the word default resets to the built-in address and deletes the override
        /// file. An invalid address is logged and nothing else changes. A valid one is saved
        /// without trailing slashes. After any change, _linkAgain and a 3-second timer make a check
        /// run against the new address, even if a check is running now.
        /// </summary>
        internal void SetServer(string url)
        {
            url = (url ?? "").Trim();
            if (url.Length == 0 || url.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                SaveText(ServerOverrideFile, "");
                lock (_lock) { _serverUrl = DefaultServerUrl; _serverCustom = false; }
                Log("Licence check address reset to the default");
            }
            else if (!ValidServerUrl(url))
            {
                Log("Licence check address not changed: not a valid https address");
                return;
            }
            else
            {
                url = url.TrimEnd('/');
                SaveText(ServerOverrideFile, url);
                lock (_lock) { _serverUrl = url; _serverCustom = true; }
                Log("Licence check address changed");
            }
            SetLinkStatus("Address changed, checking now...");
            lock (_lock) { _linkAgain = true; }
            ScheduleLink(3000);
        }

        // The server can change which address the drivers check, without a
        // driver update. Only an https CyteVo address is accepted, and the
        // switch is only made after that address answers with your ID.
        private void AdoptPushedServer(string pushed, string current)
        {
            try
            {
                if (!ValidServerUrl(pushed)) return;
                Uri u;
                if (!Uri.TryCreate(pushed, UriKind.Absolute, out u)) return;
                string host = u.Host.ToLowerInvariant();
                if (!(host == "lanroza.com" || host.EndsWith(".lanroza.com") ||
                    host == "lanroza.onrender.com")) return;   // only CyteVo's own address
                string clean = pushed.TrimEnd('/');
                if (string.Equals(clean, current.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return;

                // This check uses presence notes up to three hours old, as RunLink does.
                LinkResult r = ServerLink.Check(clean, _processorId,
                    FfWake.ReadPresent(TimeSpan.FromHours(3)), false);
                if (!r.Ok || !r.Registered) return;

                SaveText(ServerOverrideFile, clean);
                lock (_lock) { _serverUrl = clean; _serverCustom = true; }
                Log("Licence check moved to the address given by the service");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Falls back to a question mark if the assembly version cannot be read.
        /// </summary>
        private static string Version()
        {
            try { return typeof(MgrDriver).Assembly.GetName().Version.ToString(); }
            catch (Exception) { return "?"; }
        }

        // the last things that happened, kept in memory, shown in a report
        private void Log(string text)
        {
            lock (_lock)
            {
                _events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC | " + text);
                while (_events.Count > 60) _events.RemoveAt(0);
            }
        }

        /// <summary>
        /// With debug off, only the status text changes. With debug on, the caller that sets the
        /// busy flag queues the report.
        /// </summary>
        private void StartReport()
        {
            bool again = false;
            lock (_lock)
            {
                if (!_debugOn) _reportStatus = "Turn on Debug mode in setup first";
                else
                {
                    // A report already running makes this return at once, with no rebuild.
                    if (_reportBusy) return;
                    _reportBusy = true;
                    again = true;
                    _reportStatus = "Running the report...";
                }
            }
            bool a;
            lock (_lock) { a = _attached; }
            Rebuild(a);                      // the button disappears while this runs
            // Only the request that took the busy flag queues a report; one refused because debug
            // was off does not, even while an earlier report still runs.
            if (!again) return;
            ThreadPool.QueueUserWorkItem(delegate { RunReport(); });
        }

        /// <summary>
        /// Runs on a thread-pool thread. State is copied into a DiagInput under the lock, so Build
        /// works on a consistent snapshot while the timers keep changing the live fields.
        /// </summary>
        private void RunReport()
        {
            string msg;
            try
            {
                DiagInput inp = new DiagInput();
                lock (_lock)
                {
                    inp.ManagerVersion = Version();
                    inp.ProcessorId = _processorId;
                    inp.Mac = _mac;
                    inp.ServerUrl = _serverUrl;
                    inp.ServerCustom = _serverCustom;
                    inp.BlockedNote = _blockedSince == DateTime.MinValue ? "" :
                        ("licence check blocked since " + _blockedSince.ToString("yyyy-MM-dd HH:mm") + " UTC (14 days removes website licences)");
                    inp.LinkStatus = _linkStatus;
                    inp.OfflineKeys = new List<string>(_offlineKeys);
                    inp.ServerKeys = new List<string>(_serverKeys);
                    inp.FastActive = FastActive();
                    inp.FastUntil = _fastUntil;
                    inp.WakeInfo = _wakeInfo;
                    inp.Events = new List<string>(_events);
                }
                Log("Report started");
                DiagResult res = DiagReport.Build(inp);
                // The report is saved before it is sent, so it stays on the processor even when
                // sending fails.
                string files = (DiagReport.SaveFiles(res.Text).Count > 0) ? "saved on the processor" : "could not be saved on the processor";
                if (_processorId.Length == 0)
                {
                    msg = "Report " + files + " but not sent (no Processor ID). " + res.Summary;
                }
                else
                {
                    // Sends to the address captured in the snapshot, even if the address changed
                    // since.
                    ReportSendResult sr = ServerLink.SendReport(inp.ServerUrl, _processorId, res.Text, res.Summary);
                    msg = sr.Ok ? ("Sent to CyteVo. Report number " + sr.Id + ". " + res.Summary)
                                : ("Report " + files + " but not sent: " + sr.Error + ". " + res.Summary);
                }
                Log("Report finished: " + msg);
            }
            catch (Exception e)
            {
                msg = "Report failed: " + e.Message;
                Log(msg);
            }
            // The busy flag is cleared whether the report succeeded or threw, so the button
            // appears again on the next rebuild.
            lock (_lock)
            {
                _reportStatus = DateTime.Now.ToString("MMM d, h:mm tt") + ": " + msg;
                _reportBusy = false;
            }
            bool a;
            lock (_lock) { a = _attached; }
            Rebuild(a);
        }

        // The "Run report" button. It writes the report to the processor's
        // files and, when debug is on, also sends it to CyteVo.
        private void RegisterReportCommand()
        {
            // _commandsAdded stops a second registration. It is set before the work, so a
            // registration that fails is not retried.
            if (_commandsAdded) return;
            _commandsAdded = true;
            // 1) The report command and the extension command executor
            try
            {
                DriverEntityCommandDefinition reportDef =
                    new DriverEntityCommandDefinition(new Dictionary<string, DriverEntityParameterDefinition>(),
                        null, null, new DriverEntityLocalizedString("Run report", null));
                DelegateCommandInstance reportCmd = new DelegateCommandInstance(
                    "runreport", reportDef,
                    new DriverEntityCommandMetadata(true, false),
                    delegate(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                        EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
                    {
                        try { StartReport(); }
                        catch (Exception) { }
                        if (resultCallback != null) resultCallback(DriverEntityCommandResult.Completed);
                    }, new string[0]);
                this.AddCommand(this, "runreport", reportCmd);

                this.AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(this.GetCommand, _loggerObj));

            }
            catch (Exception e)
            {
                Log("Run report button could not be set up: " + e.Message);
            }
            // 2) The command that sets the licence check address
            try
            {
                var ssParam = new Dictionary<string, DriverEntityParameterDefinition>();
                ssParam["value"] = new DriverEntityParameterDefinition(
                    new DriverEntityLocalizedString(), null,
                    new DriverEntityTypeDefinition(DriverEntityValueType.String),
                    null, null, null, null, false, false, null);
                DriverEntityCommandDefinition ssDef = new DriverEntityCommandDefinition(
                    ssParam, null, null, new DriverEntityLocalizedString("Set licence check address", null));
                DelegateCommandInstance setSrv = new DelegateCommandInstance(
                    "setserver", ssDef,
                    new DriverEntityCommandMetadata(false, true),
                    delegate(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                        EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
                    {
                        try
                        {
                            DriverEntityValue sv; string srvUrl = "";
                            // A missing or non-string value leaves the address empty, which
                            // SetServer treats as a reset to the default.
                            if (args != null && args.TryGetValue("value", out sv)) { string t; if (sv.TryGetValue<string>(out t)) srvUrl = t; }
                            SetServer(srvUrl);
                        }
                        catch (Exception) { }
                        if (resultCallback != null) resultCallback(DriverEntityCommandResult.Completed);
                    }, new string[0]);
                this.AddCommand(this, "setserver", setSrv);
            }
            catch (Exception e)
            {
                Log("Address command could not be set up: " + e.Message);
            }
        }

        // ---------- CyteVo server: once an hour, faster on request ----------
        private void ScheduleLink(int dueMs)
        {
            lock (_lock)
            {
                if (_linkTimer != null) _linkTimer.Dispose();
                _linkTimer = new Timer(delegate { RunLink(); }, null, dueMs, Timeout.Infinite);
            }
        }

        private void RunLink()
        {
            string url;
            lock (_lock)
            {
                if (_linkBusy) return;                      // never two checks at once
                _linkBusy = true;
                // _linkAgain is cleared when this check takes the address, so only a change made
                // after this point forces a quick recheck.
                _linkAgain = false;
                url = _serverUrl;
            }
            // Unless the check succeeds, the next one is in two minutes; the finally block
            // schedules it, the early returns included.
            int next = RetryMs;
            try
            {
                if (_processorId.Length == 0)
                {
                    SetLinkStatus("Cannot read this processor's ID");
                    return;
                }
                bool hadBlock;
                lock (_lock) { hadBlock = _blockedSince != DateTime.MinValue; }
                LinkResult r = ServerLink.Check(url, _processorId,
                    FfWake.ReadPresent(TimeSpan.FromHours(3)), hadBlock);
                string stamp = DateTime.Now.ToString("MMM d, h:mm tt");
                Log(r.Ok ? ("Licence check OK: registered " + (r.Registered ? "yes" : "no") + ", " + r.Keys.Count.ToString() + " key(s)")
                        : ("Licence check FAILED: " + r.Error));

                if (!r.Ok)
                {
                    // The service could not be reached. Check whether the
                    // internet carries traffic at all. If it does not, nothing is
                    // removed and the 14-day timer is not started. If it does,
                    // the cause is between here and the service, and after 14 days
                    // of that the website licences are removed so the error is seen.
                    if (!ProbeInfo.InternetWorks())
                    {
                        SetLinkStatus("No internet right now (" + r.Error + "), retrying. Licences kept.");
                        return;
                    }
                    TimeSpan down;
                    lock (_lock)
                    {
                        // The outage start is set once per chain of failures and saved, so a
                        // restart continues the count.
                        if (_blockedSince == DateTime.MinValue) { _blockedSince = DateTime.UtcNow; SaveText(BlockedFile, _blockedSince.Ticks.ToString()); Log("Internet works but the licence check is blocked: 14 day timer started"); }
                        down = DateTime.UtcNow - _blockedSince;
                    }
                    // After 14 days the website keys are cleared in memory and in the cache file,
                    // and Refresh republishes only the offline keys.
                    if (down >= BlockedLimit)
                    {
                        lock (_lock) { _serverKeys = new List<string>(); }
                        SaveServerCache(new List<string>());
                        bool attached;
                        lock (_lock) { attached = _attached; }
                        Refresh(attached);
                        SetLinkStatus("WARNING: licences bought on the website were removed because the licence check has been blocked for 14 days. Ask the network owner to allow it, or contact CyteVo support.");
                    }
                    else
                    {
                        // Days left round up: after 13.2 days down, 0.8 days remain and 1 day is
                        // shown.
                        int left = (int)Math.Ceiling((BlockedLimit - down).TotalDays);
                        SetLinkStatus("WARNING: the internet works but the licence check cannot connect (" + r.Error + "). Licences stay for " + left.ToString() + " more day(s). Ask the network owner to allow it, or contact CyteVo support.");
                    }
                    return;
                }
                // reachable again: clear the outage timer
                lock (_lock)
                {
                    if (_blockedSince != DateTime.MinValue) { _blockedSince = DateTime.MinValue; SaveText(BlockedFile, ""); Log("Licence check reachable again: 14 day timer cleared"); }
                }
                // A pushed address is tried only after this check succeeded, and AdoptPushedServer
                // runs its own check before switching.
                if (r.Server.Length > 0) AdoptPushedServer(r.Server, url);
                // Two minutes in fast mode, otherwise one hour.
                next = FastActive() ? FastMs : CheckEveryMs;
                // Server keys replace the earlier set rather than merging with it. They are also
                // cached, so the constructor can load them after a restart.
                lock (_lock) { _serverKeys = r.Keys; }
                SaveServerCache(r.Keys);
                bool attached2;
                lock (_lock) { attached2 = _attached; }
                Refresh(attached2);
                SetLinkStatus(r.Registered ? ("Connected, checked " + stamp) : ("Connected, but this Processor ID is not registered on the store (checked " + stamp + ")"));
            }
            catch (Exception e)
            {
                SetLinkStatus("Error: " + e.Message);
            }
            finally
            {
                // An address changed while this check ran is checked in 3 seconds, as its own
                // timer fired while this check was busy or is replaced here.
                lock (_lock) { _linkBusy = false; if (_linkAgain) next = 3000; }
                ScheduleLink(next);
            }
        }

        private void SetLinkStatus(string text)
        {
            bool a; lock (_lock) { _linkStatus = text; a = _attached; }
            Rebuild(a);
        }

        /// <summary>
        /// Reads the first folder that holds the cache file, using Split, so blank lines and
        /// repeats are dropped. A read that throws moves on to the next folder, and the result is
        /// an empty list when no folder has the file.
        /// </summary>
        private static List<string> LoadServerCache()
        {
            List<string> list = new List<string>();
            foreach (string d in Dirs)
            {
                try
                {
                    string p = Path.Combine(d, ServerCacheFile);
                    if (!File.Exists(p)) continue;
                    list = Split(File.ReadAllText(p));
                    break;
                }
                catch (Exception) { continue; }
            }
            return list;
        }

        /// <summary>
        /// One key per line. An empty list writes an empty file rather than deleting it.
        /// </summary>
        private static void SaveServerCache(List<string> keys)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string k in keys) sb.Append(k).Append('\n');
            foreach (string d in Dirs)
            {
                try { Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, ServerCacheFile), sb.ToString(), Encoding.ASCII); }
                catch (Exception) { }
            }
        }

        // Re-checks all keys, publishes the valid ones and always announces the change.
        private void Refresh() { Refresh(true); }

        /// <summary>
        /// Offline keys come first, then server keys not already listed. Each is checked against
        /// the MAC, the valid ones are published, and the counts are updated before Rebuild.
        /// Passing false leaves _attached as it is and sends no notifications.
        /// </summary>
        private void Refresh(bool announce)
        {
            List<string> valid = new List<string>();
            int rejected = 0;
            List<string> candidates;
            lock (_lock)
            {
                candidates = new List<string>(_offlineKeys);
                foreach (string k in _serverKeys)
                    if (!candidates.Contains(k)) candidates.Add(k);
            }
            foreach (string key in candidates)
            {
                int days;
                if (FfLicense.Inspect(key, _mac, out days) == null) valid.Add(key);
                else rejected++;
            }
            Publish(valid);
            lock (_lock) { _valid = valid.Count; _rejected = rejected; }
            Rebuild(announce);
        }

        private static void EnsureFileExists()
        {
            foreach (string d in Dirs)
            {
                try
                {
                    string p = Path.Combine(d, FfGateFile);
                    if (File.Exists(p)) continue;
                    Directory.CreateDirectory(d);
                    File.WriteAllText(p, "", Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes only where the content differs, so the file's change time stays put when the key
        /// set is unchanged.
        /// </summary>
        private static void Publish(List<string> keys)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string k in keys) sb.Append(k).Append('\n');
            string text = sb.ToString();
            foreach (string d in Dirs)
            {
                try
                {
                    string p = Path.Combine(d, FfGateFile);
                    if (File.Exists(p) && File.ReadAllText(p) == text) continue;
                    Directory.CreateDirectory(d);
                    File.WriteAllText(p, text, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds the whole UI XML under the lock from the current fields; debug mode adds a
        /// details group and the Run report button. With announce true the entity is marked
        /// attached and the UI and status are sent; with false they are only stored.
        /// </summary>
        private void Rebuild(bool announce)
        {
            string ui, status;
            lock (_lock)
            {
                status = _valid == 1 ? "1 licence" : (_valid.ToString() + " licences");
                var sb = new System.Text.StringBuilder();
                sb.Append("<subheader id=\"h1\" label=\"This processor\"/><controlgroup>");
                sb.Append(Card("c1", "Processor ID",
                    _processorId.Length > 0 ? _processorId : "cannot be read"));
                sb.Append(Card("c2", "Licences on this processor", _valid.ToString()));
                sb.Append(Card("c3", "Licence check", _linkStatus));
                sb.Append("</controlgroup>");
                if (_debugOn)
                {
                    sb.Append("<subheader id=\"h2\" label=\"Licence details\"/><controlgroup>");
                    sb.Append(Card("c5", "Checking speed", FastActive()
                        ? ("Fast (every 2 min) until " + _fastUntil.ToLocalTime().ToString("MMM d, h:mm tt"))
                        : "Normal (every hour)"));
                    sb.Append(Card("c6", "Last driver request", _wakeInfo));
                    // _valid plus _rejected counts every key checked by the last Refresh, server
                    // keys included.
                    sb.Append(Card("c4", "Offline keys entered", (_valid + _rejected).ToString()
                        + (_rejected > 0 ? (" (" + _rejected.ToString() + " not valid here)") : "")));
                    sb.Append("</controlgroup>");
                }
                sb.Append("<subheader id=\"h3\" label=\"Support\"/><controlgroup>");
                sb.Append(Card("c7", "Debug mode", _debugOn ? "On (set in setup)" : "Off (turn on in setup, Debug step)"));
                sb.Append(Card("c8", "Last report", _reportBusy ? "Running the report..." : _reportStatus));
                if (_debugOn)
                    sb.Append("<button id=\"runreport\" label=\"Run report\" action=\"command:runreport\" icon=\"icSettings\"/>");
                sb.Append("</controlgroup>");
                ui = Wrap(sb.ToString());
                _ui = ui;
                MainStatus = status;
                // Once set, _attached stays true; nothing in this code clears it.
                if (announce) _attached = true;
            }
            if (!announce) return;
            Notify("extension:uiDefinition", ui);
            Notify("mainStatus", status);
        }

        private static string Card(string id, string title, string value)
        {
            // Titles and values go through XmlEscape so that text such as error messages cannot
            // break the XML attributes.
            return "<textdisplay id=\"" + id + "\" title=\"" + XmlEscape(title) + "\" line1label=\"" + XmlEscape(value) + "\"/>";
        }

        /// <summary>
        /// &amp; is replaced first, so the entities added after it are not escaped a second time.
        /// </summary>
        private static string XmlEscape(string t)
        {
            return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Does nothing until Rebuild has marked the entity attached, and errors from the platform
        /// call are swallowed.
        /// </summary>
        private void Notify(string id, string value)
        {
            bool ok;
            lock (_lock) { ok = _attached; }
            if (!ok) return;
            try { NotifyPropertyChanged(id, new DriverEntityValue(value)); }
            catch (Exception) { }
        }

        /// <summary>
        /// The tile and layout refer to mainIcon, mainStatus and mainTitle by placeholder instead
        /// of embedding their values, so only the controls section changes between rebuilds.
        /// </summary>
        private static string Wrap(string controls)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\"><version ver=\"3.0\"/><tile icon=\"{mainIcon}\" status=\"{mainStatus}\" navigation=\"show:MainPage\" showinhomepage=\"#false\" showinroompage=\"#true\"/><layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\"><controls>" + controls + "</controls></layout></layouts></uidefinition>";
        }
    }
}
