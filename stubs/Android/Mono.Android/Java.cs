// Stand-in for the Java.* part of Mono.Android: Java objects, exceptions, threads, UUIDs and
// reflection, done with their .NET counterparts.
using System;
using System.Linq;

namespace Java.Lang
{
    public class Object
    {
        public Class Class => new Class(GetType());
    }

    public sealed class Class : Object
    {
        readonly Type type;
        internal Class(Type type) { this.type = type; }

        /// <summary>The public method of that name (any case) with as many parameters, or null.</summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            // Matches the name in any case and only by parameter count, and gives null when
            // nothing matches; Java's getMethod matches the exact name and parameter types and
            // throws NoSuchMethodException instead.
            var method = type.GetMethods().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                && m.GetParameters().Length == (parameterTypes?.Length ?? 0));
            return method == null ? null : new Reflect.Method(method);
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    /// <summary>A Java thread: Start runs Run on a new thread.</summary>
    public class Thread : Object
    {
        public string Name { get; set; }

        public virtual void Run() { }

        public virtual void Start() =>
            new System.Threading.Thread(Run) { Name = Name, IsBackground = true }.Start();

        public static void Sleep(long time) => System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(time));
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Object
    {
        readonly System.Reflection.MethodInfo method;
        internal Method(System.Reflection.MethodInfo method) { this.method = method; }

        public Object Invoke(Object obj, params Object[] args) => method.Invoke(obj, args) as Object;
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;
        UUID(Guid value) { this.value = value; }

        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        public override string ToString() => value.ToString();
    }
}
