/*
 * Plain data holders with no behaviour: a version paired with its text, an announcement with five
 * string properties, and a text paired with a colour.
 */
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Management;
using System.Runtime.Serialization.Json;

namespace Chaos.GameLauncher
{
	/// <summary>
	/// Both fields are set only through the constructor, and neither is checked for null.
	/// </summary>
	public class UpdateInfo
	{
		public string m_version;
		public string m_info;
		public UpdateInfo(string version, string info)
		{
			m_version = version;
			m_info = info;
		}
	}

	/// <summary>
	/// Unlike UpdateInfo, uses auto-properties with public setters and has no constructor, so
	/// instances are filled member by member.
	/// </summary>
	public class AnnouncementInfo
	{
		public string m_text { get; set; }
		public string m_desc { get; set; }
		public string m_website { get; set; }
		public string m_image_url { get; set; }
		public string m_date { get; set; }
	}

	public class SpecialInfo
	{
		public string m_text;
		public Color m_color;
	}
}
