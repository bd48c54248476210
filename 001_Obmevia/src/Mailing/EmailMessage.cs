/*
 * An email message class that declares no fields or methods.
 */
namespace Obmevia.Mailing
{
	public class EmailMessage
	{
	}
}
