using System;
using Newtonsoft.Json.Linq;

namespace OpTracker2.Extensions
{
    public static class JTokenExtensions
    {
        /// <summary>
        /// True when the attribute is present, not empty and readable as the given type.
        /// </summary>
        public static bool GetAndCheckValue(this JToken token, string attributeName, Type type)
        {
            JToken value = token[attributeName];
            if (value == null || value.Type == JTokenType.Null || value.ToString().Length == 0)
            {
                return false;
            }
            try
            {
                value.ToObject(type);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
