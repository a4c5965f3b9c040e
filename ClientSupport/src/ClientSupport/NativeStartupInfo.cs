using System;
using System.Runtime.InteropServices;

namespace ClientSupport
{
	/// <summary>
	/// Field order and types must follow the native layout; moving or resizing a field shifts every
	/// later offset. CharSet.Auto marshals the LPTStr fields in the platform's default character
	/// width.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct NativeStartupInfo 
	{
		public int Size;
		public uint Flags;
		public IntPtr Reserved1;
		[MarshalAs (UnmanagedType.LPTStr)] 
		public string Desktop;
		[MarshalAs (UnmanagedType.LPTStr)] 
		public string Title;
		[MarshalAs (UnmanagedType.LPTStr)] 
		public string Reserved2;
		[MarshalAs (UnmanagedType.LPTStr)] 
		public string Reserved3;
		public NativeRecord Parameters;
		public IntPtr Reserved4;
		public IntPtr Reserved5;
		[MarshalAs (UnmanagedType.LPTStr)] 
		public string Reserved6;
		public IntPtr Reserved7;
		public uint Count;
		public IntPtr Reserved8;
		public IntPtr Reserved9;
	};	
}
