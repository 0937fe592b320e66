using System;
using System.Collections.Generic;
using System.Reflection;

namespace IxsaRia.Tests
{
    /// <summary>
    /// A test double of a platform interface (IAppSettingsAccess, IBluetooth) until the Android
    /// part builds: properties read back what was set, everything else answers its default.
    /// </summary>
    public class PlatformDouble : DispatchProxy
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static T Create<T>(out PlatformDouble values) where T : class
        {
            var proxy = Create<T, PlatformDouble>();
            values = (PlatformDouble)(object)proxy;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name.StartsWith("get_") || method.Name.StartsWith("set_") ? method.Name.Substring(4) : method.Name;
            if (method.Name.StartsWith("set_"))
            {
                Values[name] = args[0];
                return null;
            }
            if (Values.TryGetValue(name, out var value))
            {
                return value;
            }
            var type = method.ReturnType;
            return type == typeof(void) || !type.IsValueType ? null : Activator.CreateInstance(type);
        }
    }
}
