namespace alrobex {
	using System;
	using System.Configuration;
	using System.Threading;
	using System.Windows.Forms;
	using Upload.MixiConnectAPI;

	public static class Program {
		/// <summary>
		/// Wraps the Windows Forms context so that an exception thrown in a posted callback (such as
		/// RunWorkerCompleted) reaches Application.ThreadException; Mono would swallow it.
		/// </summary>
		private class ReportingContext : SynchronizationContext {
			private SynchronizationContext _inner;

			public ReportingContext(SynchronizationContext inner) {
				_inner = inner;
			}

			public override void Post(SendOrPostCallback callback, Object state) {
				_inner.Post(delegate(Object s) {
					try {
						callback(s);
					} catch (Exception e) {
						Application.OnThreadException(e);
					}
				}, state);
			}

			public override void Send(SendOrPostCallback callback, Object state) {
				_inner.Send(callback, state);
			}

			public override SynchronizationContext CreateCopy() {
				return this;
			}
		}

		/// <summary>
		/// The service with this client's settings from App.config.
		/// </summary>
		public static Service CreateService() {
			var service = new Service();
			service.ClientID = ConfigurationManager.AppSettings["ClientID"];
			service.ClientSecret = ConfigurationManager.AppSettings["ClientSecret"];
			service.RedirectUrl = ConfigurationManager.AppSettings["RedirectUrl"];
			return service;
		}

		[STAThread]
		public static void Main(String[] args) {
			Application.EnableVisualStyles();
			WindowsFormsSynchronizationContext.AutoInstall = false;
			SynchronizationContext.SetSynchronizationContext(new ReportingContext(new WindowsFormsSynchronizationContext()));
			using (var context = new UploadContext(CreateService(), args)) {
				Application.Run(context);
			}
		}
	}
}
