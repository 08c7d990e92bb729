/*
 * Declares the contract for an e-mail notifier that is also a message notifier and disposable: it
 * can reset its outbound connection settings, start with a worker factory and interval, send mail,
 * and close.
 */
using System;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.DotNet;

namespace Com.JalreNix.BE.EMail
{
	public interface IEmailNotifier : IMessageNotifier, IDisposable
	{
		void ResetConfiguration(EmailOutConnect eoc = null, CItem item = null);
		IEmailNotifier Start(PMWorkerFactory workerFactory, int msInterval, int errorSkip);

		bool Notify(string[] to, string subject, string bodyText, string bodyHtml = "");
		void TryClose();
		void Close();
	}
}
