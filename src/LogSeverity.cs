/*
 * Log.Write prints this severity's name, notification, before each message.
 */
namespace Rendario.Logging
{
	public enum LogSeverity
	{
		notification
	}
}
