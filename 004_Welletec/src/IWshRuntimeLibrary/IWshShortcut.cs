/*
 * Declares the shortcut COM interface as managed code sees it: each property is a BSTR string
 * whose accessors the runtime marshals to the COM object, so none has a C# body. Members carry
 * dispatch ID 0 and then 1000 through 1005.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// An embedded COM type matched by GUID, declaring the members this code reads or writes and,
    /// since the calls go through the vtable, the accessors that stand between them in it.
    /// </summary>
    [TypeIdentifier, ComImport, DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        /// <summary>
        /// Dispatch ID 0 matches the DefaultMember attribute, so FullName is the object's default
        /// value; only a getter is declared, so it cannot be assigned here.
        /// </summary>
        [DispId(0)]
        string FullName { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(1000)]
        string Arguments { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1000), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1000), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The hex IDs continue the decimal run: 0x3e9 is 1001, so Description through TargetPath
        /// take 1001 to 1005 in declaration order.
        /// </summary>
        [DispId(0x3e9)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x3ea)]
        string Hotkey { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0x3ea), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3ea), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x3eb)]
        string IconLocation { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0x3eb), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3eb), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Only a setter is declared, so RelativePath can be written but not read through this
        /// interface.
        /// </summary>
        [DispId(0x3ec)]
        string RelativePath { [DispId(0x3ec), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x3ed)]
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
