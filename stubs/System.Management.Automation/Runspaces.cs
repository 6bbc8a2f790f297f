// Stand-in for Windows PowerShell's runspaces (System.Management.Automation.Runspaces), which do not run here:
// only the types and members that BeltaNex calls. A runspace knows the Exchange cmdlets when it was made
// from a configuration with the Exchange snap-in, or from a connection to the Exchange shell URI;
// no remote computer is contacted.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Only Kerberos is defined here, while PowerShell's AuthenticationMechanism also has values
    /// such as Default, Basic and Negotiate.
    /// </summary>
    public enum AuthenticationMechanism
    {
        Kerberos
    }

    public class WSManConnectionInfo
    {
        internal readonly string ShellUri;

        /// <summary>
        /// The URI and credential are ignored, unlike PowerShell's WSManConnectionInfo, which keeps
        /// them for the connection.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ShellUri = shellUri;
        }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public class RunspaceConfiguration
    {
        internal const string ExchangeSnapIn = "Microsoft.Exchange.Management.PowerShell.Admin";

        internal bool bExchangeSnapIn;

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        // The Exchange snap-in is the only one installed here.
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            if (!String.Equals(name, ExchangeSnapIn, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(String.Format("The Windows PowerShell snap-in '{0}' is not installed on this computer.", name));
            }
            bExchangeSnapIn = true;
            warning = null;
            return new PSSnapInInfo();
        }
    }

    public static class RunspaceFactory
    {
        internal const string ExchangeShellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration.bExchangeSnapIn);
        }

        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace(String.Equals(connectionInfo.ShellUri, ExchangeShellUri, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Runspace : IDisposable
    {
        private readonly bool bExchange;
        private bool bOpen;

        internal Runspace(bool bExchange)
        {
            this.bExchange = bExchange;
        }

        public void Open()
        {
            bOpen = true;
        }

        public void Close()
        {
            bOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        // Runs the commands in turn and answers what the last one returned; written errors go to errors.
        internal Collection<PSObject> Invoke(IEnumerable<Command> commands, PipelineReader<object> errors)
        {
            if (!bOpen)
            {
                throw new InvalidOperationException("The runspace is not opened.");
            }
            Collection<PSObject> results = new Collection<PSObject>();
            // Unlike a PowerShell pipeline, no command receives the previous command's output as
            // input; each runs on its own.
            foreach (Command command in commands)
            {
                try
                {
                    results = ExchangeCmdlets.Invoke(command, bExchange);
                }
                catch (WrittenError error)
                {
                    results = new Collection<PSObject>();
                    errors.Write(error.Message);
                }
            }
            return results;
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public Collection<Command> Commands { get; } = new Collection<Command>();

        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        public Collection<PSObject> Invoke()
        {
            return runspace.Invoke(Commands, Error);
        }

        public void Dispose()
        {
        }
    }

    public class PipelineReader<T>
    {
        private readonly Queue<T> items = new Queue<T>();

        internal void Write(T item)
        {
            items.Enqueue(item);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public T Read()
        {
            return items.Count == 0 ? default(T) : items.Dequeue();
        }
    }

    public class Command
    {
        internal readonly string CommandText;

        public Command(string command)
        {
            CommandText = command;
        }

        // Parameter names match without regard to case, as in PowerShell.
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}
