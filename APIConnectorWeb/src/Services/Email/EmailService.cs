/*
 * Sends emails over SMTP to a fixed sender and a list of recipients, either queued or blocking.
 * Start launches a background worker that takes queued MailMessages one at a time and sends them
 * on a shared SmtpClient. Send only queues, and only between Start and Stop. SendBlocking needs no
 * Start and sends at once on a new client. Stop closes the queue, waits for the worker and then
 * disposes unsent emails and the shared client. Start, Send and Stop share _lock, so Send cannot
 * enqueue while Stop is completing and disposing the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;


namespace APIConnectorWeb.Services.Email
{
	/// <summary>
	/// Sends emails back to the user informing them of the result of their task.
	/// </summary>
	public sealed class EmailService : IEmailService
	{
		readonly string _host;

		readonly int _port;

		readonly string _username;

		readonly string _password;

		readonly bool _enableSSL;

		readonly string _from;

		readonly IEnumerable<string> _to;

		readonly ILogger _logger;

		/// <summary>
		/// The queue that links Send to the worker; CompleteAdding in Stop is what ends the worker
		/// loop.
		/// </summary>
		readonly BlockingCollection<MailMessage> _emails;

		/// <summary>
		/// Used only by the worker thread; SendBlocking builds its own client instead of sharing
		/// this one.
		/// </summary>
		readonly SmtpClient _client;

		/// <summary>
		/// Limits how long Stop waits for the worker to drain the queue before disposing what is
		/// left.
		/// </summary>
		private static readonly int _shutdownTimeoutMs = 3000;


		public EmailService(Deploy.SMTP smtp, ILogger logger)
			: this(
				smtp.Host,
				smtp.Port,
				smtp.User,
				smtp.Password,
				smtp.EnableSSL,
				smtp.From,
				smtp.To,
				logger)
		{
		}


		public EmailService(
			string host,
			int port,
			string username,
			string password,
			bool enableSSL,
			string from,
			string to,
			ILogger logger)
		{
			_host = host;
			_port = port;
			_username = username;
			_password = password;
			_enableSSL = enableSSL;
			_from = from;
			// Parsed once here, so every email goes to the same recipients.
			_to = CsvHelper.FromCommaSeparatedString(to);
			_logger = logger;
			_emails = new BlockingCollection<MailMessage>();
			_client = CreateClient();
		}


		private readonly object _lock = new object();

		private Thread _workerThread;

		private bool _started;


		public void Start()
		{
			lock (_lock)
			{
				// A second Start would create a second worker reading the same queue, so it is
				// refused.
				if (_started)
				{
					throw new InvalidOperationException("Start already called!");
				}

				_logger.Trace(this, "Starting email service");

				// Take blocks while the queue is empty, and throws InvalidOperationException once
				// CompleteAdding has been called and no items remain, which exits the loop.
				_workerThread = new Thread(() =>
				{
					try
					{
						// ReSharper disable once LoopVariableIsNeverChangedInsideLoop
						while (true)
						{
							var email = _emails.Take();
							SendBlockingInternal(_client, email);
						}
					}
					catch (InvalidOperationException)
					{
						// Other exception types are not caught here; send errors are already
						// caught inside SendBlockingInternal.
						_logger.Trace(this, "Stopping email service worker thread");
					}
				});

				// A background thread does not keep the process alive if Stop is never called.
				_workerThread.IsBackground = true;

				_logger.Trace(this, "Starting email service worker thread");

				_workerThread.Start();

				_started = true;
			}
		}


		public void Send(string subject, string body, bool isHtml = false)
		{
			lock (_lock)
			{
				// Before Start or after Stop, the email is dropped without error or log.
				if (_started == false)
				{
					return;
				}

				_logger.Trace(this, String.Format("Adding email to send queue (to {0} about '{1}')", String.Join(",", _to), subject));
				_emails.Add(CreateEmail(_from, _to, subject, body, isHtml));
			}
		}


		public void SendBlocking(string subject, string body, bool isHtml = false)
		{
			// Sends on the calling thread and returns after the attempt; a send failure is logged,
			// not thrown.
			var email = CreateEmail(_from, _to, subject, body, isHtml);

			// A fresh client per call keeps this send apart from the worker's client, and it is
			// disposed when the send finishes.
			using (var client = CreateClient())
			{
				SendBlockingInternal(client, email);
			}
		}


		private SmtpClient CreateClient()
		{
			return new SmtpClient(_host, _port)
			{
				Credentials = new NetworkCredential(_username, _password),
				EnableSsl = _enableSSL
			};
		}


		private static MailMessage CreateEmail(string fromAddress, IEnumerable<string> toAddresses, string subject, string body, bool isHtml)
		{
			var email = new MailMessage();

			email.From = new MailAddress(fromAddress);

			foreach (var toAddress in toAddresses)
			{
				email.To.Add(new MailAddress(toAddress));
			}

			email.Subject = subject;
			email.SubjectEncoding = System.Text.Encoding.UTF8;
			email.IsBodyHtml = isHtml;
			email.Body = body;
			email.BodyEncoding = System.Text.Encoding.UTF8;

			return email;
		}


		/// <summary>
		/// Logs failures instead of throwing, so one bad email cannot end the worker loop, and
		/// disposes the message whether or not the send worked.
		/// </summary>
		private void SendBlockingInternal(SmtpClient client, MailMessage email)
		{
			try
			{
				client.Send(email);
				_logger.Trace(this, String.Format("Sent email to {0} about '{1}'", email.To, email.Subject));
			}
			catch (Exception e)
			{
				_logger.Error(this, e, String.Format("Error sending email to {0} about '{1}'", email.To, email.Subject));
			}
			finally
			{
				// A failure while disposing is logged separately so that it cannot escape from the
				// finally block.
				try
				{
					email.Dispose();
				}
				catch (Exception e)
				{
					_logger.Error(this, e, String.Format("Error disposing email to {0} about '{1}'", email.To, email.Subject));
				}
			}
		}


		public void Stop()
		{
			lock (_lock)
			{
				if (_started == false)
				{
					// Stop before Start, or a second Stop, throws.
					throw new InvalidOperationException("Already stopped!");
				}

				_logger.Trace(this, "Stopping email service");

				// Stop the worker thread.
				// This will stop the worker thread after it has gone through every item in _emails,
				// and _emails will automatically have stopped accepting any items.

				_emails.CompleteAdding();

				// Wait for the worker thread to end.

				_workerThread.Join(_shutdownTimeoutMs);

				if (_emails != null)
				{
					// Iterate through the outstanding emails, releasing unmanaged resources as we go.
					foreach (var email in _emails)
					{
						try
						{
							// Emails still queued after the 3000 ms wait are disposed unsent;
							// their dispose errors are ignored.
							email.Dispose();
						}
						catch (Exception)
						{
						}
					}
					_emails.Dispose();
				}

				if (_client != null)
				{
					_client.Dispose();
				}

				// Reset so that a later Send is dropped instead of added to the disposed queue.
				_started = false;
			}
		}
	}
}
