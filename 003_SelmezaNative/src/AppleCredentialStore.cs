/*
 * Stores and reads one UTF-8 string per profile in the Apple keychain as a generic-password item,
 * calling the Security and CoreFoundation frameworks through P/Invoke. Both methods build a Query
 * holding the item class, a fixed service name and the profile as account. Read adds flags asking
 * for exactly one item's data and copies its bytes out. Write tries to update an existing item
 * first and adds a new one only when none matches. Every CoreFoundation object created here is
 * released in a finally block or by Query.Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Selmeza.Core;

namespace Selmeza.Native;

internal static class AppleCredentialStore
{
    const string Security = "/System/Library/Frameworks/Security.framework/Security";
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// The Security handle is loaded once, on the first Symbol lookup, and kept for the life of the
    /// process.
    /// </summary>
    static readonly Lazy<IntPtr> Library = new(() => NativeLibrary.Load(Security));

    public static string? Read(string profile)
    {
        using var query = new Query(profile);
        var coreFoundation = NativeLibrary.Load(CoreFoundation);
        try { query.Set("kSecReturnData", Marshal.ReadIntPtr(NativeLibrary.GetExport(coreFoundation, "kCFBooleanTrue"))); }
        finally { NativeLibrary.Free(coreFoundation); }
        query.Set("kSecMatchLimit", Symbol("kSecMatchLimitOne"));
        var status = SecItemCopyMatching(query.Dictionary, out var item);
        if (status == -25300) return null; // errSecItemNotFound
        if (status != 0) throw new IOException(Loc.T("godot.platform.identity.keychain_lookup", status));
        try
        {
            // The checked cast throws OverflowException rather than wrapping if the reported
            // length does not fit in an int.
            var length = checked((int)CFDataGetLength(item));
            // Values over 65536 bytes are rejected before any buffer is allocated.
            if (length > 64 * 1024) throw new IOException(Loc.T("godot.platform.identity.too_large"));
            var data = new byte[length];
            Marshal.Copy(CFDataGetBytePtr(item), data, 0, length);
            return Encoding.UTF8.GetString(data);
        }
        finally { if (item != IntPtr.Zero) CFRelease(item); }
    }

    public static void Write(string profile, string value)
    {
        using var query = new Query(profile);
        var bytes = Encoding.UTF8.GetBytes(value);
        var data = CFDataCreate(IntPtr.Zero, bytes, bytes.Length);
        var attributes = CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
        try
        {
            CFDictionarySetValue(attributes, Symbol("kSecValueData"), data);
            // Updating first avoids a duplicate-item error when the profile already has a stored
            // value.
            var status = SecItemUpdate(query.Dictionary, attributes);
            if (status == -25300)
            {
                // When no item matches, the query itself becomes the new item's attributes, so the
                // data is added to it before SecItemAdd.
                query.Set("kSecValueData", data);
                if (OperatingSystem.IsIOS()) query.Set("kSecAttrAccessible", Symbol("kSecAttrAccessibleAfterFirstUnlockThisDeviceOnly"));
                status = SecItemAdd(query.Dictionary, IntPtr.Zero);
            }
            if (status != 0) throw new IOException(Loc.T("godot.platform.identity.keychain_save", status));
        }
        finally { CFRelease(attributes); CFRelease(data); }
    }

    /// <summary>
    /// The Sec key constants are exported as variables holding CFString pointers, so the export
    /// address is dereferenced to get the key.
    /// </summary>
    static IntPtr Symbol(string name) => Marshal.ReadIntPtr(NativeLibrary.GetExport(Library.Value, name));

    sealed class Query : IDisposable
    {
        readonly List<IntPtr> _owned = new();
        /// <summary>
        /// With null callbacks the dictionary does not retain or release its keys and values, which
        /// is why Query tracks the strings it creates.
        /// </summary>
        public IntPtr Dictionary { get; } = CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);

        public Query(string profile)
        {
            Set("kSecClass", Symbol("kSecClassGenericPassword"));
            Text("kSecAttrService", "site.galac.game.identity.v1");
            Text("kSecAttrAccount", profile);
        }

        public void Set(string key, IntPtr value) => CFDictionarySetValue(Dictionary, Symbol(key), value);

        void Text(string key, string value)
        {
            // A terminating zero byte is appended because the call reads a C string.
            var pointer = CFStringCreateWithCString(IntPtr.Zero, Encoding.UTF8.GetBytes(value + "\0"), 0x08000100);
            _owned.Add(pointer);
            Set(key, pointer);
        }

        public void Dispose()
        {
            // The dictionary is released first, then each string it pointed to.
            CFRelease(Dictionary);
            foreach (var pointer in _owned) CFRelease(pointer);
        }
    }

    [DllImport(CoreFoundation)] static extern IntPtr CFStringCreateWithCString(IntPtr allocator, byte[] value, uint encoding);
    [DllImport(CoreFoundation)] static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, nint capacity, IntPtr keys, IntPtr values);
    [DllImport(CoreFoundation)] static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);
    [DllImport(CoreFoundation)] static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, nint length);
    [DllImport(CoreFoundation)] static extern nint CFDataGetLength(IntPtr data);
    [DllImport(CoreFoundation)] static extern IntPtr CFDataGetBytePtr(IntPtr data);
    [DllImport(CoreFoundation)] static extern void CFRelease(IntPtr value);
    [DllImport(Security)] static extern int SecItemCopyMatching(IntPtr query, out IntPtr result);
    [DllImport(Security)] static extern int SecItemAdd(IntPtr attributes, IntPtr result);
    [DllImport(Security)] static extern int SecItemUpdate(IntPtr query, IntPtr attributes);
}
