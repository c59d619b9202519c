using System;
using System.Collections.Generic;

namespace RevivalLauncher
{
    internal sealed class CommandLineGenerator
    {
        public CommandLineGenerator(ClientProfile client, Dictionary<string, string> fields, params string[] arguments) => throw new NotImplementedException("issue 11");
    }
}
