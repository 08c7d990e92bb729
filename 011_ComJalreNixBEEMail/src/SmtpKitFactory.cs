/*
 * Contracts for creating and shutting down a MailKit client, and for lending one shared client to
 * one user at a time.
 */
using MailKit.Net.Smtp;

namespace Com.JalreNix.BE.EMail
{
	public interface ISmtpKitFactory
	{
		SmtpClient CreateSmtpClient();
		void ShutdownSmtpClient(SmtpClient instance);
	}

	public interface ISmtpKitHandler
	{
		SmtpClient TryUseSmtp();
		void UnuseSmtp(SmtpClient client);
		bool CheckCloseConnections();
		bool TryClose();
		void Close();
	}
}
