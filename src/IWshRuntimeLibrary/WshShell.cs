using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
	/// <summary>
	/// Late-bound view of the scripting host's shell object; CreateShortcut is reached through
	/// IDispatch by its DispId.
	/// </summary>
	[ComImport()]
	[Guid("41904400-BE18-11D3-A28B-00104BD35090")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[CoClass(typeof(WshShellClass))]
	public interface WshShell
	{
		[DispId(1002)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object CreateShortcut([In()] [MarshalAs(UnmanagedType.BStr)] string PathLink);
	}

	/// <summary>
	/// The scripting host's shell class, so that new WshShell () creates the COM object.
	/// </summary>
	[ComImport()]
	[Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
	[ClassInterface(ClassInterfaceType.None)]
	public class WshShellClass
	{
	}
}
