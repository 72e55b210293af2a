// Stand-in for CommonLang, the maker's utility library (not served): properties files, Desc, console
// logging, HashMap, ReflectionUtil, CUtils, vectors, the binary streams, the externalizable factory,
// IMessage and the atomics. Only the members the node calls, doing their plain work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CommonLang.IO;

namespace CommonLang
{
    /// <summary>
    /// Key-value pairs read from a text file of "key = value" lines; lines starting with # are comments.
    /// </summary>
    public class Properties : Dictionary<string, string>
    {
        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        public static Properties LoadFromResource(string path, string separator)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var ret = new Properties();
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf(separator);
                if (i > 0 && !line.TrimStart().StartsWith("#"))
                {
                    ret[line.Substring(0, i).Trim()] = line.Substring(i + separator.Length).Trim();
                }
            }
            return ret;
        }

        /// <summary>
        /// Sets each public instance field of obj that a key names.
        /// </summary>
        public void LoadFields(object obj)
        {
            Load(obj.GetType(), obj, BindingFlags.Instance);
        }

        /// <summary>
        /// Sets each public static field of type that a key names.
        /// </summary>
        public void LoadStaticFields(Type type)
        {
            Load(type, null, BindingFlags.Static);
        }

        private void Load(Type type, object obj, BindingFlags flags)
        {
            foreach (var kv in this)
            {
                var field = type.GetField(kv.Key, flags | BindingFlags.Public);
                if (field != null)
                {
                    field.SetValue(obj, Convert.ChangeType(kv.Value, field.FieldType, CultureInfo.InvariantCulture));
                }
            }
        }
    }

    /// <summary>
    /// Dictionary with the maker's accessor names.
    /// </summary>
    public class HashMap<K, V> : Dictionary<K, V>
    {
        public List<V> getValueList()
        {
            return new List<V>(this.Values);
        }
    }
}

namespace CommonLang.Util
{
    public static class CUtils
    {
        public static long CurrentTimeMS { get { return Environment.TickCount64; } }
    }
}

namespace CommonLang.Property
{
    /// <summary>
    /// Describes a config field, with an optional category.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DescAttribute : Attribute
    {
        public readonly string Desc;
        public readonly string Category;
        public DescAttribute(string desc, string category = null)
        {
            Desc = desc;
            Category = category;
        }
    }

    public static class ReflectionUtil
    {
        public static object CreateInstance(Type type)
        {
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Every concrete, non-generic type in the loaded assemblies that can be assigned to baseType.
        /// </summary>
        public static List<Type> GetNoneVirtualSubTypes(Type baseType)
        {
            var ret = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                ret.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && baseType.IsAssignableFrom(t)));
            }
            return ret;
        }
    }
}

namespace CommonLang.Log
{
    /// <summary>
    /// Writes each line to the console with its level and logger name.
    /// </summary>
    public class Logger
    {
        public readonly string Name;
        public Logger(string name)
        {
            Name = name;
        }
        public void Info(object msg) { Write("INFO", msg); }
        public void Warn(object msg) { Write("WARN", msg); }
        public void Error(object msg) { Write("ERROR", msg); }
        public void Error(object msg, Exception e) { Write("ERROR", msg + " " + e); }
        public void InfoFormat(string format, params object[] args) { Write("INFO", string.Format(format, args)); }
        private void Write(string level, object msg)
        {
            Console.WriteLine("[{0}] {1} - {2}", level, Name, msg);
        }
    }

    public static class LoggerFactory
    {
        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }
        public static Logger GetDefLogger()
        {
            return new Logger("default");
        }
    }
}

namespace CommonLang.Vector
{
    public class Vector2
    {
        public float X;
        public float Y;
        public void SetX(float x) { X = x; }
        public void SetY(float y) { Y = y; }
    }

    public static class MathVector
    {
        public static float getDistance(float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}

namespace CommonLang.Concurrent
{
    public class AtomicInteger
    {
        private int mValue;
        public AtomicInteger(int value) { mValue = value; }
        public int Value { get { return Volatile.Read(ref mValue); } }
        public int IncrementAndGet() { return Interlocked.Increment(ref mValue); }
        public int DecrementAndGet() { return Interlocked.Decrement(ref mValue); }
        public int GetAndIncrement() { return Interlocked.Increment(ref mValue) - 1; }
    }

    public class AtomicReference<T> where T : class
    {
        private T mValue;
        public AtomicReference(T value) { mValue = value; }
        public T Value { get { return Volatile.Read(ref mValue); } set { Volatile.Write(ref mValue, value); } }
    }

    /// <summary>
    /// A piece of work queued to run on a zone's thread.
    /// </summary>
    public class Task
    {
        private readonly Action mAction;
        public Task(Action action) { mAction = action; }
        public void Run() { mAction(); }
    }
}

namespace CommonLang.IO
{
    public interface IExternalizable
    {
        void WriteExternal(OutputStream output);
        void ReadExternal(InputStream input);
    }

    /// <summary>
    /// Gives each externalizable type a non-zero id; 0 and null stand for an unknown type or id.
    /// </summary>
    public interface IExternalizableFactory
    {
        Type GetType(int id);
        int GetTypeID(Type type);
    }

    /// <summary>
    /// Writes values to a stream. An object's public fields go in declaration order: numbers, bools,
    /// strings, enums, lists and arrays of those, and externalizables behind their type id (0 for null);
    /// fields of any other type are not sent.
    /// </summary>
    public class OutputStream
    {
        private readonly BinaryWriter mWriter;
        private readonly IExternalizableFactory mFactory;
        public OutputStream(Stream stream, IExternalizableFactory factory)
        {
            mWriter = new BinaryWriter(stream);
            mFactory = factory;
        }

        public void PutS32(int value) { mWriter.Write(value); }

        public void PutFields(object obj)
        {
            foreach (var field in Wire.Fields(obj.GetType()))
            {
                Put(field.FieldType, field.GetValue(obj));
            }
        }

        private void Put(Type type, object value)
        {
            var element = Wire.ElementType(type);
            if (type == typeof(string))
            {
                mWriter.Write(value != null);
                if (value != null) mWriter.Write((string)value);
            }
            else if (type.IsEnum || type.IsPrimitive)
            {
                mWriter.Write(Convert.ToDouble(value));
            }
            else if (element != null)
            {
                var list = (IList)value;
                mWriter.Write(list == null ? -1 : list.Count);
                if (list != null) foreach (var e in list) Put(element, e);
            }
            else
            {
                int id = value == null ? 0 : mFactory.GetTypeID(value.GetType());
                mWriter.Write(id);
                if (id != 0) ((IExternalizable)value).WriteExternal(this);
            }
        }
    }

    /// <summary>
    /// Reads what an <see cref="OutputStream"/> wrote.
    /// </summary>
    public class InputStream
    {
        private readonly BinaryReader mReader;
        private readonly IExternalizableFactory mFactory;
        public InputStream(Stream stream, IExternalizableFactory factory)
        {
            mReader = new BinaryReader(stream);
            mFactory = factory;
        }

        public int GetS32() { return mReader.ReadInt32(); }

        public void GetFields(object obj)
        {
            foreach (var field in Wire.Fields(obj.GetType()))
            {
                field.SetValue(obj, Get(field.FieldType));
            }
        }

        private object Get(Type type)
        {
            var element = Wire.ElementType(type);
            if (type == typeof(string))
            {
                return mReader.ReadBoolean() ? mReader.ReadString() : null;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, (long)mReader.ReadDouble());
            }
            if (type.IsPrimitive)
            {
                return Convert.ChangeType(mReader.ReadDouble(), type);
            }
            if (element != null)
            {
                int count = mReader.ReadInt32();
                if (count < 0) return null;
                IList list = type.IsArray ? Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                {
                    if (type.IsArray) list[i] = Get(element); else list.Add(Get(element));
                }
                return list;
            }
            int id = mReader.ReadInt32();
            if (id == 0) return null;
            var obj = (IExternalizable)Activator.CreateInstance(mFactory.GetType(id));
            obj.ReadExternal(this);
            return obj;
        }
    }

    internal static class Wire
    {
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => !f.IsInitOnly && Sent(f.FieldType)).OrderBy(f => f.MetadataToken);
        }

        internal static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        private static bool Sent(Type type)
        {
            var element = ElementType(type);
            return type == typeof(string) || type.IsEnum || type.IsPrimitive
                || typeof(IExternalizable).IsAssignableFrom(type) || (element != null && Sent(element));
        }
    }
}

namespace CommonLang.Protocol
{
    public interface IMessage : IExternalizable
    {
    }

    /// <summary>
    /// Numbers the given message types from 1, in order of their full names.
    /// </summary>
    public class MessageFactoryGenerator : IExternalizableFactory
    {
        private readonly List<Type> mTypes;
        public MessageFactoryGenerator(IEnumerable<Type> types)
        {
            mTypes = types.OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
        }

        public Type GetType(int id)
        {
            return id > 0 && id <= mTypes.Count ? mTypes[id - 1] : null;
        }

        public int GetTypeID(Type type)
        {
            return mTypes.IndexOf(type) + 1;
        }

        /// <summary>
        /// One line a type: prefix, id and full name.
        /// </summary>
        public string ListAll(string prefix)
        {
            return string.Concat(mTypes.Select((t, i) => prefix + (i + 1) + " : " + t.FullName + "\n"));
        }
    }
}
