using System.Collections.Generic;
using System.Diagnostics;

namespace RevivalLauncher
{
    /// <summary>
    /// The arguments a client is started with: each field as a switch "-name value", then the
    /// arguments as given. Every year takes its switches the same way, so the client only says whom
    /// the line is for.
    /// </summary>
    internal sealed class CommandLineGenerator
    {
        private readonly List<string> arguments = new List<string>();

        public CommandLineGenerator(ClientProfile client, Dictionary<string, string> fields, params string[] arguments)
        {
            foreach (var field in fields)
            {
                this.arguments.Add("-" + field.Key);
                this.arguments.Add(field.Value);
            }
            this.arguments.AddRange(arguments);
        }

        /// <summary>Adds the arguments to a start, each quoted as one argument.</summary>
        public void Apply(ProcessStartInfo start)
        {
            foreach (var argument in arguments) start.AddArgument(argument);
        }
    }
}
