using System;
using System.Collections.Generic;

namespace Revival.Content
{
    public static class LuaScript
    {
        public static string Render(string year, string template, Dictionary<string, string> fields) => throw new NotImplementedException("issue 5");
        public static string Int(int value, int min, int max) => throw new NotImplementedException("issue 5");
        public static string Host(string host) => throw new NotImplementedException("issue 5");
        public static string UserName(string name) => throw new NotImplementedException("issue 5");
    }
}
