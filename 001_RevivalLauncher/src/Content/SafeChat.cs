using System;

namespace Revival.Content
{
    public static class SafeChat
    {
        public static bool IsPhrase(string text) => throw new NotImplementedException("issue 10");
    }
}
