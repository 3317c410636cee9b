/*
 * Declares a COM interface for a Windows Script Host shortcut object, so managed code can call it
 * through these dispatch IDs. Each string property is marshalled as a BSTR in both directions.
 * Callers set the properties first and call Save afterward to persist them.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
	/// <summary>
	/// TypeIdentifier marks this as an embedded interop type, so the Guid must match the COM
	/// interface exactly for calls to bind.
	/// </summary>
	[ComImport()]
	[TypeIdentifier()]
	[Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
	[DefaultMember("FullName")]
	public interface IWshShortcut
	{
		/// <summary>
		/// Dispatch ID 0 makes FullName the default member, matching the DefaultMember attribute
		/// above.
		/// </summary>
		[DispId(0)]
		string FullName{[MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] [DispId(0)] get;}

		[DispId(1000)]
		string Arguments{[MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] [DispId(1000)] get;[MethodImpl(MethodImplOptions.InternalCall)] [DispId(1000)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set;}
		[DispId(1001)]
		string Description{[MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] [DispId(1001)] get;[MethodImpl(MethodImplOptions.InternalCall)] [DispId(1001)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set;}
		[DispId(1003)]
		string IconLocation{[MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] [DispId(1003)] get;[MethodImpl(MethodImplOptions.InternalCall)] [DispId(1003)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set;}
		[DispId(1005)]
		string TargetPath{[MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] [DispId(1005)] get;[MethodImpl(MethodImplOptions.InternalCall)] [DispId(1005)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set;}
		[DispId(1007)]
		string WorkingDirectory {[MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] [DispId(1007)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1007)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set;}
		/// <summary>
		/// Nothing is written until this call, so setter changes alone are not persisted.
		/// </summary>
		[DispId(2001)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Save();
	}
}
