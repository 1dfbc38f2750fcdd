/*
 * Describes the COM shortcut object that the shell's CreateShortcut returns, so calling code can
 * cast that result and set its properties directly. ComImport together with the Guid binds the
 * interface to the existing COM type, and TypeIdentifier marks it as an embedded interop type that
 * is matched by that Guid. Setting properties only changes the object; the .lnk file is written
 * when Save is called.
 */
namespace IWshRuntimeLibrary {
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DefaultMember("FullName") makes FullName the default member, which matches its DispId of 0.
    /// </summary>
    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), TypeIdentifier, System.Reflection.DefaultMember("FullName")]
    public interface IWshShortcut {
        /// <summary>
        /// Calls go through the COM interface, so keep the DispIds and the member order as they
        /// are. Each _VtblGapN_M method holds the M vtable slots of members not used here
        /// (Hotkey, RelativePath, Load), so the members after it keep their slots.
        /// </summary>
        [DispId(0)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Strings cross as BSTRs in both directions, per the MarshalAs on each getter and setter,
        /// and the same applies to the other string properties.
        /// </summary>
        [DispId(1000)]
        string Arguments { [MethodImpl(MethodImplOptions.InternalCall), DispId(1000)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1000)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(1001)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall), DispId(1001)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1001)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap1_2();

        [DispId(1003)]
        string IconLocation { [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap2_1();

        [DispId(1005)]
        string TargetPath { [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// WindowStyle is a plain int and is passed without conversion.
        /// </summary>
        [DispId(1006)]
        int WindowStyle { [MethodImpl(MethodImplOptions.InternalCall), DispId(1006)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1006)] [param: In] set; }

        [DispId(1007)]
        string WorkingDirectory { [MethodImpl(MethodImplOptions.InternalCall), DispId(1007)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1007)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap3_1();

        /// <summary>
        /// Values set before this call are persisted; later changes are not saved unless Save is
        /// called again.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2001)]
        void Save();
    }
}
