using System;

namespace Revival.Content.Patching
{
    public static class ClientPatcher
    {
        public static void Patch(string year, ClientPatchInputs inputs, Action<string> log) => throw new NotImplementedException("issue 6");
        public static void CopyTree(string from, string to) => throw new NotImplementedException("issue 6");
    }
}
