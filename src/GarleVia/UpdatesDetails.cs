/*
 * Exposes one shared, writable static string holding a last-update timestamp.
 */
namespace GarleVia
{
	public class UpdatesDetails
	{
		public static string Last_UpdateOn_Date = "31 Aug. 2018 21:12:33:310";
	}
}
