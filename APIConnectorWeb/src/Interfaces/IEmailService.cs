namespace APIConnectorWeb.Interfaces
{
	/// <summary>
	/// A service that sends emails.
	///
	/// Note that the implementation CAN BE CALLED FROM MULTIPLE THREADS, and should be thread safe
	/// on every method.
	/// </summary>
	public interface IEmailService
	{
		void Start();

		void Send(string subject, string body, bool isHtml = false);
		void SendBlocking(string subject, string body, bool isHtml = false);

		void Stop();
	}
}
