/*
 * Holds user, password, URL and provider settings as plain, unvalidated strings.
 */
using System.Xml.Serialization;

namespace Plugins.Quotes
{
	public class Configurations
	{
		public string User { get; set; } 
		public string Password { get; set; } 
		public string Url { get; set; }
		public string Provider { get; set; }
	}
}
