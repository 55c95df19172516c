/*
 * Computes a SHA-256 digest over an object's public instance properties. Properties are visited in
 * name order. Each one writes its JSON name, or its CLR name, in ASCII and then its value: byte
 * arrays as raw bytes, strings as UTF-8, and objects whose type comes from the root type's
 * assembly through recursion. A null value adds only the name, and any other type throws. Each
 * hasher owns one buffer, so ComputeHash builds a fresh hasher on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using NLog;

namespace Alrimex.Rfid.Common.Helpers;

public sealed class SimpleObjectHasher : IDisposable
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly MemoryStream buffer;
    /// <summary>
    /// Set by Compute and read by ProcessProperty to decide which property types to recurse into.
    /// </summary>
    private Assembly rootAssembly;

    internal SimpleObjectHasher()
    {
        buffer = new MemoryStream();
    }

    public static byte[] ComputeHash<T>(T o) where T : class
    {
        using var hasher = new SimpleObjectHasher();

        return hasher.Compute(o);
    }

    internal byte[] Compute<T>(T o) where T : class
    {
        var t = typeof(T);
        // Has to be assigned before ProcessObject runs, because each recursion decision reads it.
        rootAssembly = t.Assembly;

        ProcessObject(t, o);
        return ComputeHash();
    }

    internal byte[] GetRawBuffer()
    {
        buffer.Seek(0, SeekOrigin.Begin);
        return buffer.ToArray();
    }

    private byte[] ComputeHash()
    {
        // Rewinds so the whole buffer is hashed from its first byte.
        buffer.Seek(0, SeekOrigin.Begin);

        using var sha = SHA256.Create();
        return sha.ComputeHash(buffer);
    }

    private void ProcessObject(object o)
    {
        ProcessObject(o.GetType(), o);
    }

    private void ProcessObject(Type t, object o)
    {
        // Sorting by name keeps the byte stream independent of the order in which reflection
        // returns properties.
        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(x => x.Name))
        {
            ProcessProperty(p, o);
        }
    }

    private void ProcessProperty(PropertyInfo property, object o)
    {
        var propertyName = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? property.Name;
        var value = property.GetValue(o);

        buffer.Write(Encoding.ASCII.GetBytes(propertyName));

        if (value == null)
        {
            return;
        }

        // Nested objects are walked by their runtime type, e.g. the Picard property of
        // SecureCardsReadKeys. The root object instead uses the static type T.
        if (property.PropertyType.Assembly == rootAssembly)
        {
            ProcessObject(value);
            return;
        }

        switch (value)
        {
            case byte[] bytes:
                buffer.Write(bytes);
                return;
            case string str:
                buffer.Write(Encoding.UTF8.GetBytes(str));
                return;
            default:
                // Value types such as int or bool are not handled, so such a property aborts the
                // hash.
                throw new InvalidOperationException($"Unsupported type {property.PropertyType} on property {propertyName}");
        }
    }

    public void Dispose()
    {
        buffer?.Dispose();
    }
}
