/*
 * Holds one libobs signal connection: Connect drops any earlier one, then records and connects the
 * new callback. Keeping the delegate in a field keeps it referenced while native code may still
 * call it.
 */
using OBS;
using System;

namespace torsavia.Common
{
	public class OBSSignal
	{
		private IntPtr handler = IntPtr.Zero;
		private string signal;
		private IntPtr param = IntPtr.Zero;
		private global::OBS.libobs.signal_callback_t callback;

		public void Connect(IntPtr handler, string signal, global::OBS.libobs.signal_callback_t callback, IntPtr param)
		{
			Disconnect();
			this.handler = handler;
			this.signal = signal;
			this.callback = callback;
			this.param = param;

			global::OBS.libobs.signal_handler_connect_ref(handler, signal, callback, param);
		}

		public void Disconnect()
		{
			global::OBS.libobs.signal_handler_disconnect(handler, signal, callback, param);

			handler = IntPtr.Zero;
			signal = null;
			callback = null;
			param = IntPtr.Zero;
		}
	}
}
