using System;
using System.Runtime.InteropServices;

namespace ClientSupport
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct NativeRecord 
	{
		public int Id;
		public IntPtr Handle;

		[MarshalAs (UnmanagedType.Bool)] 
		public bool IsEnabled;
	}
}
