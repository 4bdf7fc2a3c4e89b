/*
 * Holds the JSON body that is posted to start a PingMe push to a user.
 */
namespace ZALNERO.Server.PingMe
{
	internal class PingmePost
	{
		public string target { get; set; }
		public bool deviceAuthRequired { get; set; }
		public string loginTo { get; set; }
		public string clientIp { get; set; }
	}
}
