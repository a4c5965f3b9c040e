/*
 * Converts DucMessage objects to and from byte arrays with BinaryFormatter; any failure is logged
 * and yields null instead of an exception. Reading goes through MessageTypeBinder, which resolves
 * each type named in the stream and refuses any outside its allow-list. A refusal makes
 * Deserialize throw, so FromBytes returns null. Writing uses no binder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ducapi;

namespace ClientSupport
{
    static class MessageSerializer
    {
        /// <summary>
        /// Also returns null when the stream holds a valid graph whose root is not a DucMessage. A
        /// null array makes the MemoryStream constructor throw, which is logged the same way.
        /// </summary>
        public static DucMessage FromBytes(byte[] data)
        {
            DucMessage message = null;
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new MessageTypeBinder();
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                {
                    stream.Position = 0;
                    message = formatter.Deserialize(stream) as DucMessage;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return message;
        }

        /// <summary>
        /// Returns null when serialization throws, for example when the graph holds a type not
        /// marked serializable.
        /// </summary>
        public static byte[] ToBytes(DucMessage message)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            byte[] data = null;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    formatter.Serialize(stream, message);
                    stream.Position = 0;
                    data = stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return data;
        }

        // Accepts only the message types and simple framework types.
        sealed class MessageTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // A name that cannot be resolved (GetType returns null with throwOnError false)
                // and a disallowed type both end in SerializationException.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Type not allowed: " + typeName);
                return type;
            }

            /// <summary>
            /// For example, List&lt;string&gt; passes: string passes, and List`1 lives in the core
            /// library under System.Collections.Generic. Any delegate fails, as does a type from
            /// any other assembly or any other core namespace.
            /// </summary>
            static bool IsAllowed(Type type)
            {
                // An array is judged only by its element type, recursively for jagged arrays.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowed(argument))
                            return false;
                    }
                }
                if (typeof(Delegate).IsAssignableFrom(type))
                    return false;
                Assembly assembly = type.Assembly;
                // Every non-delegate type in the message assembly is accepted without further
                // checks.
                if (assembly == typeof(DucMessage).Assembly)
                    return true;
                if (assembly != typeof(object).Assembly)
                    return false;
                if (type.FullName == "System.DelegateSerializationHolder")
                    return false;
                string ns = type.Namespace;
                return ns == "System" || ns == "System.Collections" || ns == "System.Collections.Generic";
            }
        }
    }
}
