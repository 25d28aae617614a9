/*
 * Managed declaration of the Windows Script Host shortcut COM interface, exposing only full name,
 * arguments, target path and working directory.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// TypeIdentifier with this Guid lets the runtime treat this interface as equivalent to the
    /// same COM interface declared in other assemblies; the Guid is that interface's ID.
    /// </summary>
    [TypeIdentifier]
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [DefaultMember("FullName")]
    public interface IWshShortcut
    {
        /// <summary>
        /// Each DispId is the member's dispatch ID in the COM type; FullName is read-only and,
        /// through DefaultMember, the default member.
        /// </summary>
        [DispId(0)]
        string FullName
        {
            // These accessors have no managed body: InternalCall hands each call to the COM
            // object, and strings cross as BSTRs.
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            get;
        }
        [DispId(1000)]
        string Arguments
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1000)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1000)]
            set;
        }
        [DispId(1005)]
        string TargetPath
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            set;
        }
        [DispId(1007)]
        string WorkingDirectory
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1007)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1007)]
            set;
        }
    }
}
