/*
 * Stand-in for the two Windows API Code Pack types the app uses (the Code Pack is not served by any
 * package registry): a PROPVARIANT holding a string or an int, and PROPERTYKEY with the
 * System.AppUserModel.ID key. The layouts follow the Windows SDK, so the values can be handed to
 * IPropertyStore through COM.
 */
using System;
using System.Runtime.InteropServices;

namespace MS.WindowsAPICodePack.Internal
{
    /// <summary>PROPVARIANT: the type tag at offset 0, the value at offset 8, 24 bytes in all on 64-bit Windows.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public sealed class PropVariant : IDisposable
    {
        private const ushort VT_I4 = 3;
        private const ushort VT_LPWSTR = 31;

        [FieldOffset(0)]
        private ushort _valueType;

        [FieldOffset(8)]
        private IntPtr _pointer;

        [FieldOffset(8)]
        private int _int32;

        public PropVariant(string value)
        {
            _valueType = VT_LPWSTR;
            _pointer = Marshal.StringToCoTaskMemUni(value);
        }

        public PropVariant(int value)
        {
            _valueType = VT_I4;
            _int32 = value;
        }

        public void Dispose()
        {
            if (_valueType == VT_LPWSTR && _pointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(_pointer);
            _pointer = IntPtr.Zero;
            _valueType = 0;
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    /// <summary>PROPERTYKEY: a format id and a property id.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PropertyKey
    {
        private readonly global::System.Guid _formatId;
        private readonly int _propertyId;

        public PropertyKey(global::System.Guid formatId, int propertyId)
        {
            _formatId = formatId;
            _propertyId = propertyId;
        }
    }

    public static class SystemProperties
    {
        public static class System
        {
            public static class AppUserModel
            {
                /// <summary>PKEY_AppUserModel_ID from the Windows SDK's propkey.h.</summary>
                public static PropertyKey ID
                {
                    get { return new PropertyKey(new global::System.Guid("{9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3}"), 5); }
                }
            }
        }
    }
}
