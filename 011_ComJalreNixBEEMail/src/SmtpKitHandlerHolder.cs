/*
 * Wraps a guarded section that borrows the shared SMTP client. GetSmtpClient borrows it from the
 * handler, and LeaveNotify returns it and drops both references, so a repeated release does
 * nothing.
 */
using System;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;
using MailKit.Net.Smtp;

namespace Com.JalreNix.BE.EMail
{
	#region SmtpKitHandlerHolder
	public class SmtpKitHandlerHolder : SectionGuard
	{
		private ISmtpKitHandler _SMTP;
		private SmtpClient _Client;

		public SmtpKitHandlerHolder(ISmtpKitHandler smtp)
		{
			_SMTP = smtp;
		}

		public SmtpClient GetSmtpClient()
		{
			Log.Util.Info("Using SMTP client...");			
			var client = _SMTP.TryUseSmtp();
			// A null result, from a closed or busy handler, is not stored, so leaving the section
			// releases nothing.
			if (client != null)
				_Client = client;
			return client;
		}

		protected override void LeaveNotify(TimeSpan duration)
		{
			if (_SMTP != null && _Client != null)
			{
				Log.Util.InfoFormat("...releasing SMTP client ({0})", duration);
				_SMTP.UnuseSmtp(_Client);
			}
			_Client = null;
			_SMTP = null;
		}

	}
	#endregion
}
