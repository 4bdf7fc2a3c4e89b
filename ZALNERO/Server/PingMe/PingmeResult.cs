/*
 * Holds the JSON reply of the PingMe calls: request id, status and claim.
 */
namespace ZALNERO.Server.PingMe
{
	internal class PingmeResult
	{
		public string requestId { get; set; }
		public string status { get; set; }
		public string claim { get; set; }
	}
}
