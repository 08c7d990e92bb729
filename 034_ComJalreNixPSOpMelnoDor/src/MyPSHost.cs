/*
 * Supplies a non-interactive PowerShell host. MyPSHost reports name, version, culture and identity
 * to the engine and hands out MyHostUserInterface, which in turn exposes MyRawUserInterface. All
 * three share one MyPSHostConfig instance. Its Live flag decides for every write whether text goes
 * into the LiveOutput collection or to Log.JobO, and its Width sets the reported buffer and window
 * width. Members that would need a user at a keyboard (prompts, reads, nested prompts, cursor
 * queries and buffer access) log a warning and throw NotImplementedException, while cosmetic
 * setters are accepted and only logged. MyPSHostConsts.Variant should be assigned before the host
 * is used, because the host name and log texts are computed from it on each read.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Threading;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.PSOp.MelnoDor
{
    /// <summary>
    /// Models a psseudo host user interface for PowerShell Core engine
    /// This is not a visible GUI ....
    /// </summary>
    class MyPSHostConsts
    {
        //      Shared variant: this is supposed to be adjusted by caller if required ;)
        internal static string Variant = "";

        public static readonly string ProductName       = "JalreNix";
        /// <summary>
        /// Computed on every read rather than stored, so a Variant assigned after startup still
        /// shows up. With Variant "Core " the name reads "JalreNix Extended (SRX) PowerShell Core
        /// Host", because the variant carries its own trailing space.
        /// </summary>
        public static string          MyPSHostName      => ProductName + " Extended (SRX) PowerShell " + Variant + "Host";
#pragma warning disable CA1802 // Verwenden Sie Literale, wo dies möglich ist.
        public static readonly int    MyPSHostWidth     = 200;
        /// <summary>
        /// This height is returned by all four size properties of MyRawUserInterface, which take
        /// their width from MyPSHostConfig.Width.
        /// </summary>
        public static readonly int    MyPSHostHeight    = 10000;
#pragma warning restore CA1802 // Verwenden Sie Literale, wo dies möglich ist.
        public static readonly string NotImplementedMsg = "The method or operation is not implemented.";
        /// <summary>
        /// Used by the reading members (ReadLine, ReadLineAsSecureString, KeyAvailable, ReadKey).
        /// NoPromptMsg goes with the Prompt methods and NotImplementedMsg with the remaining calls
        /// that throw.
        /// </summary>
        public static readonly string NoInteractiveMsg  = $"Interactive input is not available for {ProductName}.";
        public static readonly string NoPromptMsg       = $"Interactive prompt is not implemented for {ProductName}.";
        /// <summary>
        /// NotImplLogMsg accompanies calls that throw, and also the CursorSize getter.
        /// IgnoredLogMsg accompanies calls that are accepted without effect. Both embed the current
        /// Variant.
        /// </summary>
        public static string          NotImplLogMsg     => $"JALTEVIA{Variant}Host: not implemented.";
        public static string          IgnoredLogMsg     => $"JALTEVIA{Variant}Host: not implemented, ignored.";
    }

    /// <summary>
    /// Shared by reference between the host, its UI and its raw UI, so a change to one of its
    /// public fields after construction is seen by all three.
    /// </summary>
    class MyPSHostConfig
    {
        public Version Version = new Version(0, 0, 111, 0);
        public int Width = 1000;
        /// <summary>
        /// When true, MyHostUserInterface adds text to its LiveOutput collection; when false, the
        /// same text is passed to Log.JobO.Info.
        /// </summary>
        public bool Live;
        public bool UseWriteHostPrefixes = true;

        /// <summary>
        /// This is the only constructor, so the field initializers above for Version and Width are
        /// always replaced by the arguments.
        /// </summary>
        public MyPSHostConfig(Version version, int width, bool live)
        {
            this.Version  = version;
            this.Width    = width;
            this.Live     = live;
        }
    }

    /// <summary>
    /// A variation of PSHost. This has a basic implementation of PSHost methods.
    /// </summary>
    sealed class MyPSHost : PSHost, IDisposable
    {
        /// <summary>
        /// The same instance is handed to MyHostUserInterface, whether it is built here or supplied
        /// by the caller.
        /// </summary>
        private MyPSHostConfig     _MyCfg;

        private MyHostUserInterface myHostUserInterface;

        /// <summary>
        /// A fresh value per host instance, returned unchanged by InstanceId.
        /// </summary>
        private Guid               myId                  = Guid.NewGuid();

        /// <summary>
        /// Both culture fields are captured once, when the host object is created, from the thread
        /// that creates it. CurrentCulture and CurrentUICulture keep returning these values even if
        /// that thread's cultures change later.
        /// </summary>
        private CultureInfo        originalCultureInfo   = Thread.CurrentThread.CurrentCulture;

        private CultureInfo        originalUICultureInfo = Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// Builds its own config from the arguments. The overload below reuses a config the caller
        /// already holds, so the caller can keep a reference and adjust the settings afterwards.
        /// </summary>
        public MyPSHost(Version version, int width, bool live)
        {
            _MyCfg             = new MyPSHostConfig(version, width, live);
            myHostUserInterface = new MyHostUserInterface(_MyCfg);
        }

        public MyPSHost(MyPSHostConfig cfg)
        {
            _MyCfg              = cfg;
            myHostUserInterface = new MyHostUserInterface(_MyCfg);
        }

        #region IDisposable

        /// <summary>
        /// Disposes the user interface, which in turn disposes its LiveOutput collection. Nulling
        /// the field makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            var host = myHostUserInterface;
            if (host != null)
            {
                host.Dispose();
                myHostUserInterface = null;
            }
        }

        #endregion IDisposable

        #region Overrides

        public override CultureInfo CurrentCulture
        {
            get { return this.originalCultureInfo; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return this.originalUICultureInfo; }
        }

        public override Guid InstanceId
        {
            get { return this.myId; }
        }

        public override string Name
        {
            get { return MyPSHostConsts.MyPSHostName; }
        }

        /// <summary>
        /// Returns null after Dispose, since Dispose clears the backing field.
        /// </summary>
        public override PSHostUserInterface UI
        {
            get { return myHostUserInterface; }
        }

        public override Version Version
        {
            get { return _MyCfg.Version; }
        }

        /// <summary>
        /// Logs a warning and then throws NotImplementedException, so a script asking for a nested
        /// prompt fails visibly. ExitNestedPrompt and SetShouldExit behave the same way, so an exit
        /// request from a script also surfaces as an exception.
        /// </summary>
        public override void EnterNestedPrompt()
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
        }

        public override void ExitNestedPrompt()
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
        }

        /// <summary>
        /// The application start and end notifications only log at Info level and return normally,
        /// so these calls never raise an error.
        /// </summary>
        public override void NotifyBeginApplication()
        {
            Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
        }

        public override void NotifyEndApplication()
        {
            Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
        }

        public override void SetShouldExit(int exitCode)
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
        }

        #endregion Overrides
    }

    /// <summary>
    /// Routes every kind of text output by the shared config's Live flag and rejects every kind of
    /// interactive input.
    /// </summary>
    internal sealed class MyHostUserInterface : PSHostUserInterface, IDisposable
    {
        private MyPSHostConfig     _MyCfg;

        private MyRawUserInterface myRawUi;

        /// <summary>
        /// Filled only in live mode and exposed through LiveOutput. Dispose disposes it and sets it
        /// to null.
        /// </summary>
        private PSDataCollection<PSObject> _liveOutput;

        public MyHostUserInterface(MyPSHostConfig cfg)
        {
            _MyCfg             = cfg;
            myRawUi            = new MyRawUserInterface(_MyCfg);
            _liveOutput        = new PSDataCollection<PSObject>();
        }

        #region IDisposable

        public void Dispose()
        {
            var stream = _liveOutput;
            if (stream != null)
            {
                stream.Dispose();
                _liveOutput = null;
            }
        }

        #endregion IDisposable

        public PSDataCollection<PSObject> LiveOutput
        {
            get { return _liveOutput; }
        }

        public override PSHostRawUserInterface RawUI
        {
            get { return myRawUi; }
        }

        #region PUBLIC Overrides

        /// <summary>
        /// Each prompt overload logs the caption and message before throwing, and the credential
        /// overloads also log the user and target names. This way the log shows what the script
        /// tried to ask for.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, PSObject> Prompt(string caption, string message, System.Collections.ObjectModel.Collection<FieldDescription> descriptions)
        {
            Log.JobO.WarnFormat("{0} ({1}: {2})", MyPSHostConsts.NotImplLogMsg, caption, message);
            throw new NotImplementedException(MyPSHostConsts.NoPromptMsg);
        }

        public override int PromptForChoice(string caption, string message, System.Collections.ObjectModel.Collection<ChoiceDescription> choices, int defaultChoice)
        {
            Log.JobO.WarnFormat("{0} ({1}: {2})", MyPSHostConsts.NotImplLogMsg, caption, message);
            throw new NotImplementedException(MyPSHostConsts.NoPromptMsg);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            Log.JobO.WarnFormat("{0} ({1}: {2}, user: {3}, target: {4})", MyPSHostConsts.NotImplLogMsg, caption, message, userName, targetName);
            throw new NotImplementedException(MyPSHostConsts.NoPromptMsg);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
                                                         PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            Log.JobO.WarnFormat("{0} ({1}: {2}, user: {3}, target: {4})", MyPSHostConsts.NotImplLogMsg, caption, message, userName, targetName);
            throw new NotImplementedException(MyPSHostConsts.NoPromptMsg);
        }

        public override string ReadLine()
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NoInteractiveMsg);
        }

        public override SecureString ReadLineAsSecureString()
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NoInteractiveMsg);
        }

        /// <summary>
        /// In live mode the raw text is wrapped in a PSObject without adding a line break.
        /// Otherwise each call is passed to Log.JobO.Info on its own.
        /// </summary>
        public override void Write(string value)
        {
            if (_MyCfg.Live)
            {
                _liveOutput.Add(new PSObject(value));
            }
            else
            {
                Log.JobO.Info(value);
            }
        }

        /// <summary>
        /// Only the live branch appends "\r\n"; the log branch passes the text as it is. For
        /// example, WriteLine("done") in live mode adds the item "done\r\n".
        /// </summary>
        public override void WriteLine(string value)
        {
            if (_MyCfg.Live)
            {
                _liveOutput.Add(new PSObject(value + "\r\n"));
            }
            else
            {
                Log.JobO.Info(value);
            }
        }

        /// <summary>
        /// The colors are dropped and only the text is forwarded, so colored output follows the
        /// same routing as plain Write.
        /// </summary>
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            this.Write(value);
        }

        /// <summary>
        /// The prefixed writers (DEBUG, ERROR, VERBOSE, WARNING) all end in WriteLine, so they
        /// follow the same live/log routing. For example, WriteWarningLine("x") in live mode adds
        /// "WARNING: x\r\n".
        /// </summary>
        public override void WriteDebugLine(string message)
        {
            this.WriteLine(string.Format(CultureInfo.CurrentCulture, "DEBUG: {0}", message));
        }

        public override void WriteErrorLine(string value)
        {
            this.WriteLine(string.Format(CultureInfo.CurrentCulture, @"ERROR: {0}", value));
        }

        /// <summary>
        /// Forwards an empty string, which gives a lone "\r\n" item in live mode and an empty Info
        /// log call otherwise.
        /// </summary>
        public override void WriteLine()
        {
            this.WriteLine("");
        }

        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            this.WriteLine(value);
        }

        /// <summary>
        /// Progress ignores the Live flag and always goes to the log. The record is formatted
        /// through its string form together with the source id.
        /// </summary>
        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
            Log.JobO.Info(string.Format(CultureInfo.CurrentCulture, "PROGRESS ({0}): {1}", sourceId, record));
        }

        public override void WriteVerboseLine(string message)
        {
            this.WriteLine(string.Format(CultureInfo.CurrentCulture, "VERBOSE: {0}", message));
        }

        public override void WriteWarningLine(string message)
        {
            this.WriteLine(string.Format(CultureInfo.CurrentCulture, "WARNING: {0}", message));
        }

        #endregion PUBLIC Overrides
    }

    /// <summary>
    /// Describes a fixed virtual console. Dimensions and colors are constants or come from the
    /// config, and setters are accepted but only logged.
    /// </summary>
    internal class MyRawUserInterface : PSHostRawUserInterface
    {
        private MyPSHostConfig _MyCfg;

        public MyRawUserInterface(MyPSHostConfig cfg)
        {
            _MyCfg = cfg;
        }

        /// <summary>
        /// All four size properties return the same value; with Width 200 in the config this is
        /// Size(200, 10000). The setter leaves the size unchanged, so a script that resizes the
        /// buffer reads the old size back.
        /// </summary>
        public override Size BufferSize
        {
            get
            {
                return new Size(_MyCfg.Width, MyPSHostConsts.MyPSHostHeight);
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        public override Size MaxPhysicalWindowSize
        {
            get
            {
                return new Size(_MyCfg.Width, MyPSHostConsts.MyPSHostHeight);
            }
        }

        public override Size MaxWindowSize
        {
            get
            {
                return new Size(_MyCfg.Width, MyPSHostConsts.MyPSHostHeight);
            }
        }

        /// <summary>
        /// The window is always reported at the origin, whatever position a script assigns.
        /// </summary>
        public override Coordinates WindowPosition
        {
            get
            {
                return new Coordinates(0, 0);
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        public override Size WindowSize
        {
            get
            {
                return new Size(_MyCfg.Width, MyPSHostConsts.MyPSHostHeight);
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        public override string WindowTitle
        {
            get
            {
                return MyPSHostConsts.MyPSHostName;
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        /// <summary>
        /// The colors are fixed: a White background and a DarkGray foreground, whatever a script
        /// assigns.
        /// </summary>
        public override ConsoleColor BackgroundColor
        {
            get
            {
                return ConsoleColor.White;
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        public override ConsoleColor ForegroundColor
        {
            get
            {
                return ConsoleColor.DarkGray;
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        /// <summary>
        /// Reading the cursor position throws, while assigning it is accepted and ignored.
        /// </summary>
        public override Coordinates CursorPosition
        {
            get
            {
                Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
                throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        /// <summary>
        /// Returns 1 and logs at Info level instead of throwing, unlike the other unsupported
        /// getters.
        /// </summary>
        public override int CursorSize
        {
            get
            {
                Log.JobO.Info(MyPSHostConsts.NotImplLogMsg);
                return 1;
            }
            set
            {
                Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
            }
        }

        public override Boolean KeyAvailable
        {
            get
            {
                Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
                throw new NotImplementedException(MyPSHostConsts.NoInteractiveMsg);
            }
        }

        public override void FlushInputBuffer()
        {
            Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
        }

        /// <summary>
        /// Reading, scrolling and writing buffer cells all throw. Only the rectangle-fill overload
        /// of SetBufferContents at the end of the class is accepted and ignored.
        /// </summary>
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
        }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NoInteractiveMsg);
        }

        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
        }

        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            Log.JobO.Warn(MyPSHostConsts.NotImplLogMsg);
            throw new NotImplementedException(MyPSHostConsts.NotImplementedMsg);
        }

        /// <summary>
        /// Fill requests only log and return, so they never raise an error.
        /// </summary>
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            Log.JobO.Info(MyPSHostConsts.IgnoredLogMsg);
        }
    }
}
