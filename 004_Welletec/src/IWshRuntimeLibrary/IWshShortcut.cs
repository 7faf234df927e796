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
    /// An embedded COM type matched by GUID, declaring only the members this code reads or writes.
    /// </summary>
    [TypeIdentifier, ComImport, DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        /// <summary>
        /// Dispatch id zero marks FullName as the default member.
        /// </summary>
        [DispId(0)]
        string FullName { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(1000)]
        string Arguments { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1000), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1000), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Each accessor keeps the same dispatch id, because COM binds the call by number, not by
        /// name.
        /// </summary>
        [DispId(0x3ed)]
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] [DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
