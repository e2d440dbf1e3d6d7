// Stand-in for the PowerShell remoting client (System.Management.Automation.Runspaces), holding only
// what ExchangeServerHelper calls. No network: a runspace runs its commands in ExchangeOrganization.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Kerberos
    }

    public sealed class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
        }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        public Uri ConnectionUri { get; private set; }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The connection info is ignored, so every runspace reaches the same in-process
        /// organisation rather than a remote server.
        /// </summary>
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace();
        }
    }

    public sealed class Runspace : IDisposable
    {
        private bool isOpen;

        internal Runspace()
        {
        }

        public void Open()
        {
            isOpen = true;
        }

        public void Close()
        {
            isOpen = false;
        }

        public void Dispose()
        {
            isOpen = false;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        internal Collection<PSObject> Invoke(List<Command> commands)
        {
            if (!isOpen) throw new InvalidOperationException("The runspace is not open.");
            Collection<PSObject> results = new Collection<PSObject>();
            foreach (Command command in commands)
            {
                // Each command runs on its own and its output is collected, whereas PowerShell
                // pipes each command's output into the next.
                foreach (PSObject result in ExchangeOrganization.Run(command.CommandText, command.Parameters))
                {
                    results.Add(result);
                }
            }
            return results;
        }
    }

    public sealed class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new List<Command>();
        }

        public List<Command> Commands { get; private set; }

        public Collection<PSObject> Invoke()
        {
            return runspace.Invoke(Commands);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Command
    {
        public Command(string command)
        {
            CommandText = command;
            Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public string CommandText { get; private set; }

        public Dictionary<string, object> Parameters { get; private set; }
    }
}
