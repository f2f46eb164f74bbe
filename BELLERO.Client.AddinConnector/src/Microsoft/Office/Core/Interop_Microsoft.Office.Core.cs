/*
 * Declares the Office COM interfaces that the connector calls: COMAddIns, a collection with Count
 * and a by-ref Item lookup, and COMAddIn, which exposes its Description text and Connect flag.
 * Each member carries a DispId and runtime-implemented accessors, so calls go to the underlying
 * COM object.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;

    /// <summary>
    /// Description is the default member at DispId 0 and is what the connector matches the prefix
    /// against; Connect, at DispId 6, is the flag that loads or unloads the add-in.
    /// </summary>
    [ComImport, Guid("000C033A-0000-0000-C000-000000000046"), TypeIdentifier]
    [CompilerGenerated, DefaultMember("Description"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible)]
    public interface COMAddIn : _IMsoDispObj
    {
        [DispId(0)]
        string Description { [DispId(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0)][param: In, MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(6)]
        bool Connect { [DispId(6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(6)][param: In] set; }
    }

    [ComImport, CompilerGenerated, TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible), Guid("000C0339-0000-0000-C000-000000000046"), TypeIdentifier, DefaultMember("Item")]
    public interface COMAddIns : _IMsoDispObj, IEnumerable
    {
        /// <summary>
        /// The index is marshalled as a VARIANT, which lets a boxed int reach COM as a positional
        /// index.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        COMAddIn Item([In, MarshalAs(UnmanagedType.Struct)] ref object Index);

        /// <summary>
        /// Count pairs with the 1-based Item lookup, so valid indices run from 1 to Count.
        /// </summary>
        [DispId(1)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)] get; }
    }
}
