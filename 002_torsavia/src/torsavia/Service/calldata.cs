/*
 * Sequential, Pack=1 struct of three pointer-sized fields and a flag marshaled as one byte, so its
 * marshaled size is three pointers plus one byte.
 */
using System;
using System.Runtime.InteropServices;

namespace torsavia.Service {
	[StructLayout(LayoutKind.Sequential, Pack =1 )]
	public struct calldata {
		public IntPtr stack;
		public IntPtr size;
		public IntPtr capacity;
		[MarshalAs(UnmanagedType.I1)]
		public bool _fixed;
	}
}
