// Stand-in for the Java.* bindings of Mono.Android (Java.Lang, Java.IO, Java.Util) that 002 and 004 call.
using System;
using System.Globalization;
using System.IO;

namespace Java.Lang
{
    /// <summary>Base of every bound Java object.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This does nothing in this stub; in Mono.Android, disposing releases the reference to the
        /// Java peer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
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

    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message) { }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class Thread : Object
    {
        public static void Sleep(long millis) => System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(millis));
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        /// <summary>True for an existing file or folder.</summary>
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || Directory.Exists(AbsolutePath);

        /// <summary>Creates the folder and its missing parents; false when it already existed.</summary>
        public bool Mkdirs()
        {
            if (Exists())
            {
                return false;
            }
            // A folder that cannot be made throws here, where Java's mkdirs returns false.
            Directory.CreateDirectory(AbsolutePath);
            return true;
        }

        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        private readonly string name;

        private Locale(string name)
        {
            this.name = name;
        }

        /// <summary>The device language, taken from the current culture (en-US when it has none), in Java's form (sl_SI, sr_RS_#Latn).</summary>
        public static Locale Default
        {
            get
            {
                var name = CultureInfo.CurrentCulture.Name;
                var parts = (name.Length == 0 ? "en-US" : name).Split('-');
                if (parts.Length == 3)
                {
                    return new Locale(parts[0] + "_" + parts[2] + "_#" + parts[1]);
                }
                return new Locale(string.Join("_", parts));
            }
        }

        public override string ToString() => name;
    }

    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid value;

        private UUID(Guid value)
        {
            this.value = value;
        }

        /// <summary>
        /// A malformed string throws FormatException here, not Java's IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        public override string ToString() => value.ToString();
    }
}
