/*
 * Contract for sending one EmailMessage asynchronously.
 */
using System.Threading.Tasks;

namespace Obmevia.Mailing
{
	public interface IEmailSender
	{
		Task SendMailAsync(EmailMessage mail);
	}
}
