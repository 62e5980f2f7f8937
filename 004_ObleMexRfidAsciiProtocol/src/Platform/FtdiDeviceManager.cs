namespace ObleMex.Rfid.AsciiProtocol.Platform
{
	using System;
	using Android.Content;
	using Android.Hardware.Usb;
	using Com.Ftdi.J2xx;

	internal class FtdiDeviceManager : IDisposable
	{
		/// <summary>
		/// Whether this object has been disposed
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Application context
		/// </summary>
		private Context context;

		/// <summary>
		/// Holds the single attached USB manager.
		/// </summary>
		private UsbManager usbManager;

		/// <summary>
		/// Holds the single FTDI device manager
		/// </summary>
		private static D2xxManager ftdiManager;

		/// <summary>
		/// Dispose resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Provide the application context for the device manager
		/// </summary>
		/// <param name="activityContext">The context</param>
		public void ProvideContext(Context activityContext)
		{
			// Only the first context is kept, so later calls change nothing, even with a different
			// context.
			if (context == null)
			{
				this.context = activityContext;
			}
		}

    /// <summary>
	/// The manager for USB devices
	/// </summary>
	protected UsbManager UsbManager
		{
			get
			{
				// Returns null until ProvideContext has been called, and the lookup is retried on
				// each get until then.
				if (this.usbManager == null && this.context != null)
				{
					this.usbManager = (UsbManager)this.context.ApplicationContext.GetSystemService(Android.Content.Context.UsbService);
				}

				return this.usbManager;
			}
		}

		/// <summary>
		/// Dispose the object
		/// </summary>
		/// <param name="disposing">Whether we are disposing</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				this.disposed = true;
			}
		}

		/// <summary>
		/// Lazy load the single instance of the USB device manager
		/// </summary>
		public static D2xxManager FtdiManager(Context context)
		{
			if (ftdiManager == null)
			{
				// Static and created only once: the first caller's context is used and later
				// contexts are ignored. Using ApplicationContext keeps the static from holding on
				// to an activity.
				ftdiManager = D2xxManager.GetInstance(context.ApplicationContext);

				// Make sure Android never asks for permission to access - the call will wait forever in the app
				ftdiManager.SetRequestPermission(false);

				ftdiManager.SetUsbRegisterBroadcast(false);
			}

			return ftdiManager;
		}
	}
}
