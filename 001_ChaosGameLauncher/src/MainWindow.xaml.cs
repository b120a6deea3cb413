/*
 * Runs the launcher's main WPF window: the constructor applies network settings and optional
 * Config.xml overrides, subscribes to UpdateService events, picks a UI language, removes leftover
 * files and starts the first update check. UpdateService raises its events from other threads, and
 * most handlers here move the change onto the Dispatcher before touching controls. Three
 * System.Timers timers drive a periodic update check, a 5-second download progress readout and a
 * 30-second special-info refresh. Announcements and notices are fetched as XML on a background
 * thread and pushed into observable collections that the XAML binds to. The start button may get a
 * pipe name from a helper process, launches the game client, then hides the window and shuts the
 * application down after the game shows a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Xml;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
namespace Chaos.GameLauncher
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged for the bound properties below. The handler is copied to a local
		/// first, so an unsubscribe between the null check and the call cannot leave a null
		/// delegate to invoke.
		/// </summary>
		public void onPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Set to true in the constructor when Config.xml has a localization element, whatever that
		/// element contains.
		/// </summary>
		private static bool k_localization_mode = false;

		/// <summary>
		/// Shown in the window through ToString, which prints all four parts joined by dots.
		/// </summary>
		private System.Version m_game_launcher_version = new System.Version(2, 1, 2, 24);

		/// <summary>
		/// Extra command-line text for the game client, read from Config.xml start_arg; empty when
		/// that element is absent.
		/// </summary>
		private String m_start_arg = "";

		/// <summary>
		/// Language code from Config.xml, used by getCurrentLanguage only when content\client.cfg
		/// does not exist.
		/// </summary>
		private string m_launcher_language = "";

		/// <summary>
		/// Holds the most recent announcement thread; each displayAnnouncement call creates a new
		/// thread and overwrites this reference.
		/// </summary>
		private Thread m_display_announcement_thread = null;

		private double _m_scale_y = 1.0;
		
		/// <summary>
		/// Each assignment raises PropertyChanged, so bound layout values follow changes made in
		/// code.
		/// </summary>
		public double m_scale_y
		{
			get
			{
				return _m_scale_y;
			}
			set
			{
				_m_scale_y = value;
				onPropertyChanged("m_scale_y");
			}
		}

		private double _m_scale_x = 1.0;
		
		public double m_scale_x
		{
			get
			{
				return _m_scale_x;
			}
			set
			{
				_m_scale_x = value;
				onPropertyChanged("m_scale_x");
			}
		}

		private bool _m_button_enabled = true;
		/// <summary>
		/// Also drives the periodic update check: setting true starts m_check_update_tick_timer and
		/// setting false stops it, so checks run only while the buttons are enabled. Because it
		/// starts a System.Timers timer, it is set on the UI thread through
		/// onButtonEnabledChangedEvent.
		/// </summary>
		public bool m_button_enabled
		{
			get
			{
				return _m_button_enabled;
			}
			set
			{
				if (value)
				{
					m_check_update_tick_timer.Start();
				}
				else
				{
					m_check_update_tick_timer.Stop();
				}
				_m_button_enabled = value;
				onPropertyChanged("m_button_enabled");
			}
		}

		/// <summary>
		/// Set in onWindowLoaded; the language combo box handler ignores selection changes until
		/// then, so the selection made in the constructor does not trigger a language switch.
		/// </summary>
		private bool m_is_loaded = false;
		/// <summary>
		/// Set when an update check comes due while the window is inactive; onWindowActivated runs
		/// the deferred check and clears it.
		/// </summary>
		private bool m_should_check_update_on_active = false;

		/// <summary>
		/// Created on first use and reused by onSettingsButtonClick and onManualDownloadMouseDown,
		/// so repeated clicks show the same window.
		/// </summary>
		private SettingWindow m_graphics_settings_window = null;
		private ManualDownloadWindow m_manual_download_window = null;

		/// <summary>
		/// The last pipe name reported by the helper process. A later launch reuses it when the
		/// helper reports it is already running.
		/// </summary>
		private string m_engine_pipe_name = "";

		private string m_gameguard_token = "";

		/// <summary>
		/// The announcement and notice collections are public properties so XAML can bind to them.
		/// They are created in the constructor before InitializeComponent, because these auto
		/// properties raise no change notification and a later assignment would not reach bindings.
		/// </summary>
		public ObservableCollection<AnnouncementInfo> m_announcement_with_image_list { get; set; }

		public ObservableCollection<AnnouncementInfo> m_announcement_without_image_list { get; set; }

		public ObservableCollection<AnnouncementInfo> m_announcement_without_image_big_list { get; set; }

		public ObservableCollection<SpecialInfo> m_special_info_list { get; set; }

		public ObservableCollection<AnnouncementInfo> m_notice_with_image_list { get; set; }

		public ObservableCollection<AnnouncementInfo> m_notice_without_image_list { get; set; }

		/// <summary>
		/// 3.0 * 60.0 * 1000 = 180000 ms, so an update check comes due every 3 minutes while the
		/// buttons are enabled.
		/// </summary>
		System.Timers.Timer m_check_update_tick_timer = new System.Timers.Timer(3.0 * 60.0 * 1000);

		/// <summary>
		/// Every 30 s it re-fetches only the special info line. It is started once, after the first
		/// successful announcement load.
		/// </summary>
		System.Timers.Timer m_refresh_special_info_timer = new System.Timers.Timer(30.0 * 1000);

		/// <summary>
		/// 5000 ms tick for the download progress readout, started and stopped by UpdateService
		/// through onDownloadTickEnabledEvent.
		/// </summary>
		System.Timers.Timer m_downloading_tick_timer = new System.Timers.Timer(5000);
		

		public MainWindow()
		{
			// The callback is attached to the process-wide ServicePointManager, so it governs
			// every HttpWebRequest in the process, not only those made here.
			System.Net.ServicePointManager.ServerCertificateValidationCallback += onServerCertificateValidationCallback;
			try
			{
				// On 4.5 or later TLS 1.0, 1.1 and 1.2 are all allowed; otherwise TLS 1.0 only. If
				// the assignment throws, the empty catch leaves the runtime's default protocols.
				if (isDotNetVersion45Plus())
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				}
				else
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
				}
			}
			catch
			{
			}

			// Lifts the per-host cap on concurrent HttpWebRequest connections, so parallel
			// downloads to one host are not queued behind each other.
			ServicePointManager.DefaultConnectionLimit = int.MaxValue;

			LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("enter_launcher_mainwindow");

			if (File.Exists(@".\Config.xml"))
			{
				XmlDocument xml_doc = new XmlDocument();
				// A null XmlResolver keeps the loader from fetching external DTDs or entities that
				// the file refers to.
				xml_doc.XmlResolver = null;
				xml_doc.Load(@".\Config.xml");

				// Every element is optional; the XmlElement indexer returns null for a missing
				// child, so absent keys keep their defaults.
				if (xml_doc["root"]["proxy_address"] != null)
				{
					DownloadService.getSingleton().k_proxy_address = xml_doc["root"]["proxy_address"].InnerText;
				}
				if (xml_doc["root"]["proxy_account"] != null)
				{
					DownloadService.getSingleton().k_proxy_account = xml_doc["root"]["proxy_account"].InnerText;
				}
				if (xml_doc["root"]["proxy_password"] != null)
				{
					DownloadService.getSingleton().k_proxy_password = xml_doc["root"]["proxy_password"].InnerText;
				}
				if (xml_doc["root"]["proxy_domain"] != null)
				{
					DownloadService.getSingleton().k_proxy_domain = xml_doc["root"]["proxy_domain"].InnerText;
				}
				if (xml_doc["root"]["localization"] != null)
				{
					k_localization_mode = true;
				}
				if (xml_doc["root"]["start_arg"] != null)
				{
					m_start_arg = xml_doc["root"]["start_arg"].InnerText;
				}
				if (xml_doc["root"]["launcher_language"] != null)
				{
					m_launcher_language = xml_doc["root"]["launcher_language"].InnerText;
				}
			}

			DownloadService.getSingleton();
			UpdateService.getSingleton().init();
			// Handlers are attached before the checkUpdate call at the end of the constructor, so
			// the first update's events already reach this window.
			UpdateService.getSingleton().m_display_update_info_event += refreshUpdateInfo;
			UpdateService.getSingleton().m_button_enabled_changed_event += onButtonEnabledChangedEvent;
			UpdateService.getSingleton().m_update_state_event += onUpdateStateChangedEvent;
		
			UpdateService.getSingleton().m_update_progress_changed_event += onUpdateProgressChangedEvent;
			UpdateService.getSingleton().m_download_speed_changed_event += onDownloadSpeedChangedEvent;
			UpdateService.getSingleton().m_download_percentage_event += onDownloadPercentageChangedEvent;
			UpdateService.getSingleton().m_start_game_button_and_check_for_update_button_state_event += onStartGameButtonAndCheckForUpdateButtonStateEvent;
			UpdateService.getSingleton().m_pause_button_visible_changed_event += onPauseButtonVisibleChangedEvent;

			UpdateService.getSingleton().m_download_tick_enabled_event += onDownloadTickEnabledEvent;

			m_announcement_with_image_list = new ObservableCollection<AnnouncementInfo>();
			m_announcement_without_image_list = new ObservableCollection<AnnouncementInfo>();
			m_announcement_without_image_big_list = new ObservableCollection<AnnouncementInfo>();
			m_special_info_list = new ObservableCollection<SpecialInfo>();
			m_notice_with_image_list = new ObservableCollection<AnnouncementInfo>();
			m_notice_without_image_list = new ObservableCollection<AnnouncementInfo>();

			InitializeComponent();

			// Maps the language code to a combo box item. "cn" and any unknown code select the
			// English item, but changeAppLanguage still receives the real code, so resources and
			// announcements follow it.
			String current_language = getCurrentLanguage();
			if (current_language == "en")
			{
				language_item_en.IsSelected = true;
			}
			else if (current_language == "fr")
			{
				language_item_fr.IsSelected = true;
			}
			else if (current_language == "de")
			{
				language_item_de.IsSelected = true;
			}
			else if (current_language == "ru")
			{
				language_item_ru.IsSelected = true;
			}
			else if (current_language == "es")
			{
				language_item_es.IsSelected = true;
			}
			else if (current_language == "tr")
			{
				language_item_tr.IsSelected = true;
			}
			else if (current_language == "pl")
			{
				language_item_pl.IsSelected = true;
			}
			else
			{
				language_item_en.IsSelected = true;
			}
			changeAppLanguage(current_language);
			// Finds the drive whose root name prefixes the working directory, ignoring case; for
			// example "C:\Games\Launcher" matches "C:\". If none matches, m_current_working_drive
			// is left unset.
			String current_dir = Directory.GetCurrentDirectory();
			foreach (DriveInfo drive_info in DriveInfo.GetDrives())
			{
				if (current_dir.StartsWith(drive_info.Name, StringComparison.CurrentCultureIgnoreCase))
				{
					DownloadService.getSingleton().m_current_working_drive = drive_info;
					break;
				}
			}

			m_game_launcher_version_text.Text = m_game_launcher_version.ToString();

			m_downloading_tick_timer.Elapsed += onDownloadingTickTimerElapsed;

			m_refresh_special_info_timer.Elapsed += onRefreshSpecialInfoTimerElapsed;
			LogService.getSingleton();
			try
			{
				// The tools and temp folders are deleted on every start.
				if (Directory.Exists(@".\tools"))
				{
					Directory.Delete(@".\tools", true);
				}
				if (Directory.Exists(@".\temp"))
				{
					Directory.Delete(@".\temp", true);
				}
				// Renames an older desktop shortcut name to the newer one on both the user's and
				// the public desktop. That rename, or touching an old version.xml, sets
				// is_move_icon so the icon cache is cleared once at the end.
				bool is_move_icon = false;
				String old_shortcut_name = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\战意（公测版）.lnk";
				if (File.Exists(old_shortcut_name))
				{
					String new_shortcut_name = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\战意·前线.lnk";
					File.Move(old_shortcut_name, new_shortcut_name);
					is_move_icon = true;
				}
				old_shortcut_name = Environment.GetEnvironmentVariable("Public") + @"\Desktop\战意（公测版）.lnk";
				if (File.Exists(old_shortcut_name))
				{
					String new_shortcut_name = Environment.GetEnvironmentVariable("Public") + @"\Desktop\战意·前线.lnk";
					File.Move(old_shortcut_name, new_shortcut_name);
					is_move_icon = true;
				}
				FileInfo version_file = new FileInfo(@".\version.xml");
				DateTime july_25th = DateTime.Parse("2019/07/25");
				// A version.xml last written before the fixed cutoff has its write time set to
				// now, so this branch runs at most once per install.
				if (version_file.Exists && version_file.LastWriteTime < july_25th)
				{
					version_file.LastWriteTime = DateTime.Now;
					is_move_icon = true;
				}
				if (is_move_icon)
				{
					UtilityService.clearIconCache(true);
				}
			}
			catch
			{
			}
			// Separate try block, so a failure in the shortcut step above does not skip these
			// deletions.
			try
			{
				if (File.Exists(@".\game\x64\Ship\client\proven_ground_client-new.exe"))
				{
					File.Delete(@".\game\x64\Ship\client\proven_ground_client-new.exe");
				}
				if (Directory.Exists(@".\_utility_tools\"))
				{
					Directory.Delete(@".\_utility_tools\", true);
				}
			}
			catch
			{
			}

			// The constructor does not wait; announcements arrive later through Dispatcher calls
			// from the background thread.
			displayAnnouncement(current_language, false);
			UtilityService.dumpHardwareInfo();
			// The version suffix chooses the visible buttons: the age tips show only for
			// "_cn_obt", and "_cb_obt" shows the chat button while hiding the account, FAQ and
			// games buttons.
			if (UpdateService.getSingleton().k_version_suffix != "_cn_obt")
			{
				m_age_tips.Visibility = Visibility.Hidden;
			}
			if (UpdateService.getSingleton().k_version_suffix != "_cb_obt")
			{
				m_discord_button.Visibility = Visibility.Hidden;
			}
			else
			{
				m_discord_button.Visibility = Visibility.Visible;
				m_account_button.Visibility = Visibility.Hidden;
				m_faq_button.Visibility = Visibility.Hidden;
				m_zenvalor_game.Visibility = Visibility.Hidden;
			}
			// On a 32-bit OS the constructor stops here, so the update timer is never hooked up
			// and no update check starts.
			if (!Environment.Is64BitOperatingSystem)
			{
				MessageService.showErrorMessage("system_32bit_not_support", "can_not_start_game");
				return;
			}
			// The repair batch file is rewritten from the embedded resource when it is missing or
			// its MD5 differs from the expected value. FileMode.Create truncates any existing
			// file.
			if (!File.Exists(@".\LSPRepair.bat") || UtilityService.forceGetMD5HashFromFile(@".\LSPRepair.bat") != "ffc2e07c58cf00507d3c133da3c52766")
			{
				if (File.Exists(@".\LSPRepair.bat"))
				{
					File.Delete(@".\LSPRepair.bat");
				}
				Assembly myAssembly = Assembly.GetExecutingAssembly();
				Stream myStream = myAssembly.GetManifestResourceStream("Chaos.GameLauncher.LSPRepair.bat");
				byte[] b = new byte[myStream.Length];
				myStream.Read(b, 0, b.Length);
				using (FileStream file_stream = new FileStream(@".\LSPRepair.bat", FileMode.Create, FileAccess.Write, FileShare.Write))
				{
					file_stream.Write(b, 0, b.Length);
					file_stream.Close();
				}
				myStream.Close();
			}
			// Only the Elapsed handler is attached here; the timer itself starts when
			// m_button_enabled is set to true.
			m_check_update_tick_timer.Elapsed += onCheckUpdateTickTimerElapsed;

			UpdateService.getSingleton().checkUpdate(false);
		}

		/// <summary>
		/// Runs on a thread-pool thread, so the body is posted to the Dispatcher. When the window
		/// is inactive the check is not run but flagged for onWindowActivated.
		/// </summary>
		private void onCheckUpdateTickTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new System.Action(()=>{
				if (m_button_enabled)
				{
					if (this.IsActive)
					{
						UpdateService.getSingleton().checkUpdate(false);
					}
					else
					{
						m_should_check_update_on_active = true;
					}
				}
			}),null);
		}

		/// <summary>
		/// Re-reads the language on each tick and re-fetches both XML files, but with
		/// only_special_info true only the special info line is refreshed.
		/// </summary>
		private void onRefreshSpecialInfoTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			String current_language = getCurrentLanguage();
			displayAnnouncement(current_language, true);
		}

		private void onDownloadingTickTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			UtilityService.resetSleepTimer(false);
			Int64 download_speed = 0;
			Int64 check_speed = 0;
			// advance fills the two speed counters; the 5 passed in equals this timer's interval
			// in seconds. It is called even while paused, before the pause check.
			UpdateService.getSingleton().advance(ref download_speed, ref check_speed, 5);
			// m_is_update_paused is read with Interlocked because the pause handlers write it on
			// the UI thread while this runs on a timer thread.
			if (Interlocked.Read(ref UpdateService.getSingleton().m_is_update_paused) == 1)
			{
				return;
			}

			Int64 theoretical_file_size = 0;
			Int64 current_theoretical_file_size = 0;
			UpdateService.getSingleton().getUpdateTheoreticalFileSize(ref theoretical_file_size, ref current_theoretical_file_size);
			// A fraction from 0 to 1, the range the progress bar and the taskbar ProgressValue
			// use; 400 MB of a 1000 MB total gives 0.4.
			double update_percentage = ((Double)current_theoretical_file_size) / theoretical_file_size;
			// Average speed since m_update_start_time, which the resume handler resets; for
			// example 600,000,000 bytes over 300 s gives 2,000,000 B/s.
			Double speed_in_byte = Interlocked.Read(ref UpdateService.getSingleton().m_downloaded_size_sum) / (DateTime.Now - UpdateService.getSingleton().m_update_start_time).TotalSeconds;
			
			String remaining_time_string = null;
			// Below 1 B/s no estimate is made and the "unknown" resource is shown instead.
			// Example: 600,000,000 bytes left at 2,000,000 B/s gives 300 s, shown as "00:05:00"; a
			// negative result is clamped to zero.
			if (speed_in_byte > 1.0)
			{
				Int64 remaining_time_in_sec = (Int64)Math.Floor((theoretical_file_size - current_theoretical_file_size) / speed_in_byte);
				if (remaining_time_in_sec < 0)
				{
					remaining_time_in_sec = 0;
				}
				TimeSpan remaining_time_in_time_span = TimeSpan.FromSeconds(remaining_time_in_sec);
				remaining_time_string = remaining_time_in_time_span.ToString();
				
			}
			// The strings and numbers computed on the timer thread are captured by the lambda and
			// applied to the controls on the UI thread.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (remaining_time_string == null)
				{
					remaining_time_string = Application.Current.TryFindResource("unknown").ToString();
				}
				// download_speed is treated as KB/s: above 1024 it is divided by 1024 and shown in
				// MB/s, so 3072 becomes "3.00MB/s"; 512 stays "512KB/s". check_speed is always
				// divided by 1024 and shown in MB/s.
				if (download_speed > 1024)
				{
					// For "ar" the labels, values and units are arranged in a different order to
					// suit right-to-left text.
					if (UtilityService.m_current_app_language == "ar")
					{
						// When DownloadService reports isXLSDKInitialized, an arrow is placed
						// between the download and process speeds; otherwise the two are only
						// separated by a space.
						if (DownloadService.getSingleton().isXLSDKInitialized())
						{
							m_speed_text.Text = String.Format("{0}:{3} MB/s{4:F2}:{1} ↑ MB/s{5:F2}:{2}",
								Application.Current.TryFindResource("remaining_time").ToString(),
								Application.Current.TryFindResource("download_speed").ToString(),
								Application.Current.TryFindResource("process_speed").ToString(),
								remaining_time_string,
								((Double)download_speed) / 1024,
								((Double)check_speed) / 1024);
						}
						else
						{
							m_speed_text.Text = String.Format("{0}:{3} MB/s{4:F2}:{1} MB/s{5:F2}:{2}",
								Application.Current.TryFindResource("remaining_time").ToString(),
								Application.Current.TryFindResource("download_speed").ToString(),
								Application.Current.TryFindResource("process_speed").ToString(),
								remaining_time_string,
								((Double)download_speed) / 1024,
								((Double)check_speed) / 1024);
						}
					}
					else
					{
						if (DownloadService.getSingleton().isXLSDKInitialized())
						{
							m_speed_text.Text = String.Format("{0}:{3} {1}:{4:F2}MB/s ↑ {2}:{5:F2}MB/s",
								Application.Current.TryFindResource("remaining_time").ToString(),
								Application.Current.TryFindResource("download_speed").ToString(),
								Application.Current.TryFindResource("process_speed").ToString(),
								remaining_time_string,
								((Double)download_speed) / 1024,
								((Double)check_speed) / 1024);
						}
						else
						{
							m_speed_text.Text = String.Format("{0}:{3} {1}:{4:F2}MB/s {2}:{5:F2}MB/s",
								Application.Current.TryFindResource("remaining_time").ToString(),
								Application.Current.TryFindResource("download_speed").ToString(),
								Application.Current.TryFindResource("process_speed").ToString(),
								remaining_time_string,
								((Double)download_speed) / 1024,
								((Double)check_speed) / 1024);
						}
					}
				}
				else
				{
					if (UtilityService.m_current_app_language == "ar")
					{
						if (DownloadService.getSingleton().isXLSDKInitialized())
						{
							m_speed_text.Text = String.Format("{0}:{3} KB/s{4:F2}:{1} ↑ MB/s{5:F2}:{2}",
							Application.Current.TryFindResource("remaining_time").ToString(),
							Application.Current.TryFindResource("download_speed").ToString(),
							Application.Current.TryFindResource("process_speed").ToString(),
							remaining_time_string,
							download_speed,
							((Double)check_speed) / 1024);
						}
						else
						{
							m_speed_text.Text = String.Format("{0}:{3} KB/s{4:F2}:{1} MB/s{5:F2}:{2}",
							Application.Current.TryFindResource("remaining_time").ToString(),
							Application.Current.TryFindResource("download_speed").ToString(),
							Application.Current.TryFindResource("process_speed").ToString(),
							remaining_time_string,
							download_speed,
							((Double)check_speed) / 1024);
						}
					}
					else
					{
						if (DownloadService.getSingleton().isXLSDKInitialized())
						{
							m_speed_text.Text = String.Format("{0}:{3} {1}:{4:F2}KB/s ↑ {2}:{5:F2}MB/s",
							Application.Current.TryFindResource("remaining_time").ToString(),
							Application.Current.TryFindResource("download_speed").ToString(),
							Application.Current.TryFindResource("process_speed").ToString(),
							remaining_time_string,
							download_speed,
							((Double)check_speed) / 1024);
						}
						else
						{
							m_speed_text.Text = String.Format("{0}:{3} {1}:{4:F2}KB/s {2}:{5:F2}MB/s",
							Application.Current.TryFindResource("remaining_time").ToString(),
							Application.Current.TryFindResource("download_speed").ToString(),
							Application.Current.TryFindResource("process_speed").ToString(),
							remaining_time_string,
							download_speed,
							((Double)check_speed) / 1024);
						}
					}
				}
				m_progress_bar.setProgress(update_percentage);
				TaskbarItemInfo.ProgressValue = update_percentage;
				// The unit is chosen from the total: above 1024^3 bytes it is GB, above 1024^2 MB,
				// otherwise KB. 1024 * 1024 * 1024 is 1,073,741,824 and fits in int. A
				// 5,368,709,120-byte total prints "x.xx/5.00 GB".
				if (theoretical_file_size > 1024 * 1024 * 1024)
				{
					m_percentage_text.Text = String.Format("{0:F2}/{1:F2} GB", ((Double)current_theoretical_file_size) / 1024 / 1024 / 1024, ((Double)theoretical_file_size) / 1024 / 1024 / 1024);
				}
				else if (theoretical_file_size > 1024 * 1024)
				{
					m_percentage_text.Text = String.Format("{0:F2}/{1:F2} MB", ((Double)current_theoretical_file_size) / 1024 / 1024, ((Double)theoretical_file_size) / 1024 / 1024);
				}
				else
				{
					m_percentage_text.Text = String.Format("{0:F2}/{1:F2} KB", ((Double)current_theoretical_file_size) / 1024, ((Double)theoretical_file_size) / 1024);
				}
			}), null);
		}

		/// <summary>
		/// Accepts a server certificate only when the policy check found no errors, so a name
		/// mismatch or untrusted chain fails the request.
		/// </summary>
		private bool onServerCertificateValidationCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
		{
			return error == SslPolicyErrors.None;
		}

		private static string getWebLink(string website)
		{
			Uri uri;
			if (Uri.TryCreate(website, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				return website;
			}
			return "";
		}

		/// <summary>
		/// Fetches the announcement XML and then the notice XML on a background thread, retrying
		/// each, then fills the bound collections through the Dispatcher. With only_special_info
		/// true the lists are left untouched and only the special info line is rebuilt.
		/// </summary>
		private void displayAnnouncement(String current_language, bool only_special_info)
		{
			m_display_announcement_thread = new Thread(() =>
			{
				XmlDocument launcher_announcement_xml = new XmlDocument();
				Int32 error_time = 0;
				while (true)
				{
					// Forces a garbage collection before each announcement attempt, including
					// retries.
					GC.Collect();
					HttpWebRequest http_request = null;
					HttpWebResponse http_response = null;
					try
					{
						String url = null;
						// For "cn" the file name has no language part; every other code is
						// inserted after an underscore. The version suffix is appended in both
						// cases.
						if (current_language == "cn")
						{
							url = @"http://launcher-admin.example/launcher_announcement" + UpdateService.getSingleton().k_version_suffix + @".xml";
						}
						else
						{
							url = @"http://launcher-admin.example/launcher_announcement_" + current_language + UpdateService.getSingleton().k_version_suffix + @".xml";
						}
						http_request = (HttpWebRequest)HttpWebRequest.Create(url);
						// Uses the proxy and credentials from Config.xml when one is set.
						// Otherwise Proxy is set to null, so any system proxy is bypassed.
						if (!String.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
						{
							http_request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
							http_request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
						}
						else
						{
							http_request.Proxy = null;
						}
						// Keep-alive is off and both connect and read time out after 10 s, so a
						// stalled server costs at most about 10 s per attempt.
						http_request.KeepAlive = false;
						http_request.Timeout = 10 * 1000;
						http_request.ReadWriteTimeout = 10 * 1000;
						http_response = (System.Net.HttpWebResponse)http_request.GetResponse();
						Stream rsps = http_response.GetResponseStream();
						// A fresh document per attempt means a load that fails midway leaves
						// nothing behind for the next attempt.
						launcher_announcement_xml = new XmlDocument();
						launcher_announcement_xml.XmlResolver = null;
						launcher_announcement_xml.Load(rsps);
						rsps.Close();
						http_response.Close();
						http_request.Abort();
					}
					catch
					{
						// Closes the response and aborts the request on failure so the connection
						// is released before the retry.
						if (http_response != null)
						{
							http_response.Close();
							http_response = null;
						}
						if (http_request != null)
						{
							http_request.Abort();
							http_request = null;
						}
						// Waits 10 s after each failure. error_time reaches 6 on the sixth
						// failure, so at most six attempts are made before the thread gives up
						// without changing the UI.
						Thread.Sleep(10 * 1000);
						error_time++;
						if (error_time > 5)
						{
							return;
						}
						else
						{
							continue;
						}
					}
					// Leaves the retry loop once the document has loaded.
					break;
				}
				// Same retry scheme for the notice file. If it also fails six times the thread
				// returns, so the announcement data already loaded is not shown either.
				XmlDocument launcher_notice_xml = new XmlDocument();
				Int32 notice_error_time = 0;
				while (true)
				{
					HttpWebRequest http_notice_request = null;
					HttpWebResponse http_notice_response = null;
					
					try
					{
						http_notice_request = (HttpWebRequest)HttpWebRequest.Create(@"http://launcher-admin.example/launcher_notice_" + current_language + UpdateService.getSingleton().k_version_suffix + @".xml");
						if (!String.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
						{
							http_notice_request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
							http_notice_request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
						}
						else
						{
							http_notice_request.Proxy = null;
						}
						http_notice_request.KeepAlive = false;
						http_notice_request.Timeout = 10 * 1000;
						http_notice_request.ReadWriteTimeout = 10 * 1000;
						http_notice_response = (System.Net.HttpWebResponse)http_notice_request.GetResponse();
						Stream notice_rsps = http_notice_response.GetResponseStream();
						launcher_notice_xml = new XmlDocument();
						launcher_notice_xml.XmlResolver = null;
						launcher_notice_xml.Load(notice_rsps);
						notice_rsps.Close();
						http_notice_response.Close();
						http_notice_request.Abort();
					}
					catch
					{
						if (http_notice_response != null)
						{
							http_notice_response.Close();
							http_notice_response = null;
						}
						if (http_notice_request != null)
						{
							http_notice_request.Abort();
							http_notice_request = null;
						}
						Thread.Sleep(10 * 1000);
						notice_error_time++;
						if (notice_error_time > 5)
						{
							return;
						}
						else
						{
							continue;
						}
					}
					break;
				}
				
				try
				{
					if (!only_special_info)
					{
						// The clears are queued with BeginInvoke before the adds below; the
						// Dispatcher runs operations of equal priority in the order queued, so old
						// items are removed before new ones arrive.
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							m_announcement_without_image_list.Clear();
							m_announcement_without_image_big_list.Clear();
							m_announcement_with_image_list.Clear();

						}), null);

						// A missing root, section or required child element throws a
						// NullReferenceException, caught at the end; operations queued before that
						// point still run, so the lists can be partly filled.
						foreach (XmlNode announcement in launcher_announcement_xml["root"]["link_without_image"].ChildNodes)
						{
							AnnouncementInfo announcement_info = new AnnouncementInfo();
							// Announcement dates are shown in brackets; notice dates further down
							// are not.
							announcement_info.m_date = "[" + announcement["date"].InnerText + "]";
							announcement_info.m_text = announcement["text"].InnerText;
							announcement_info.m_website = getWebLink(announcement["website"].InnerText);

							// Each iteration declares its own announcement_info, so each queued
							// lambda adds its own item. The first item goes to the big list, the
							// next four to the small list, and any further items are dropped.
							this.Dispatcher.BeginInvoke(new Action(() =>
							{
								if (m_announcement_without_image_big_list.Count == 0)
								{
									m_announcement_without_image_big_list.Add(announcement_info);
								}
								else
								{
									if (m_announcement_without_image_list.Count < 4)
									{
										m_announcement_without_image_list.Add(announcement_info);
									}
								}
							}), null);
							
						}
						// At most four image announcements are kept; the Count check runs on the
						// UI thread, where the list is changed.
						foreach (XmlNode announcement in launcher_announcement_xml["root"]["link_with_image"].ChildNodes)
						{
							AnnouncementInfo announcement_info = new AnnouncementInfo();
							announcement_info.m_image_url = announcement["image"].InnerText;
							announcement_info.m_text = announcement["text"].InnerText;
							if (announcement["desc"] != null)
							{
								announcement_info.m_desc = announcement["desc"].InnerText;
							}
							
							announcement_info.m_website = getWebLink(announcement["website"].InnerText);
							this.Dispatcher.BeginInvoke(new Action(() =>
							{
								if (m_announcement_with_image_list.Count < 4)
								{
									m_announcement_with_image_list.Add(announcement_info);
								}
							}), null);
							
						}

						// Queued after all the adds, so by the time it runs the list holds the
						// final items. All four gallery slots are hidden first, then each slot
						// with a matching list item is filled and shown.
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							m_image_gallery.m_image_item_1.Visibility = Visibility.Hidden;
							m_image_gallery.m_image_item_2.Visibility = Visibility.Hidden;
							m_image_gallery.m_image_item_3.Visibility = Visibility.Hidden;
							m_image_gallery.m_image_item_4.Visibility = Visibility.Hidden;
							if (m_announcement_with_image_list.Count > 0)
							{
								m_image_gallery.m_image_item_1.m_text = m_announcement_with_image_list[0].m_text;
								m_image_gallery.m_image_item_1.m_desc = m_announcement_with_image_list[0].m_desc;
								m_image_gallery.m_image_item_1.m_activity_image_url = m_announcement_with_image_list[0].m_image_url;
								m_image_gallery.m_image_item_1.m_website = m_announcement_with_image_list[0].m_website;
								m_image_gallery.m_image_item_1.Visibility = Visibility.Visible;
							}
							if (m_announcement_with_image_list.Count > 1)
							{
								m_image_gallery.m_image_item_2.m_text = m_announcement_with_image_list[1].m_text;
								m_image_gallery.m_image_item_2.m_desc = m_announcement_with_image_list[1].m_desc;
								m_image_gallery.m_image_item_2.m_activity_image_url = m_announcement_with_image_list[1].m_image_url;
								m_image_gallery.m_image_item_2.m_website = m_announcement_with_image_list[1].m_website;
								m_image_gallery.m_image_item_2.Visibility = Visibility.Visible;
							}
							if (m_announcement_with_image_list.Count > 2)
							{
								m_image_gallery.m_image_item_3.m_text = m_announcement_with_image_list[2].m_text;
								m_image_gallery.m_image_item_3.m_desc = m_announcement_with_image_list[2].m_desc;
								m_image_gallery.m_image_item_3.m_activity_image_url = m_announcement_with_image_list[2].m_image_url;
								m_image_gallery.m_image_item_3.m_website = m_announcement_with_image_list[2].m_website;
								m_image_gallery.m_image_item_3.Visibility = Visibility.Visible;
							}
							if (m_announcement_with_image_list.Count > 3)
							{
								m_image_gallery.m_image_item_4.m_text = m_announcement_with_image_list[3].m_text;
								m_image_gallery.m_image_item_4.m_desc = m_announcement_with_image_list[3].m_desc;
								m_image_gallery.m_image_item_4.m_activity_image_url = m_announcement_with_image_list[3].m_image_url;
								m_image_gallery.m_image_item_4.m_website = m_announcement_with_image_list[3].m_website;
								m_image_gallery.m_image_item_4.Visibility = Visibility.Visible;
							}
							// The gallery is told how many items it has, 0 to 4.
							m_image_gallery.start(m_announcement_with_image_list.Count);
						}), null);

						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							m_notice_without_image_list.Clear();
							m_notice_with_image_list.Clear();

						}), null);

						// Notices are not capped; every child element is added.
						foreach (XmlNode notice in launcher_notice_xml["root"]["link_without_image"].ChildNodes)
						{
							AnnouncementInfo notice_info = new AnnouncementInfo();
							notice_info.m_date = notice["date"].InnerText;
							notice_info.m_text = notice["text"].InnerText;
							notice_info.m_website = getWebLink(notice["website"].InnerText);

							this.Dispatcher.BeginInvoke(new Action(() =>
							{
								m_notice_without_image_list.Add(notice_info);
							}), null);

						}
						foreach (XmlNode notice in launcher_notice_xml["root"]["link_with_image"].ChildNodes)
						{
							AnnouncementInfo notice_info = new AnnouncementInfo();
							notice_info.m_image_url = notice["image"].InnerText;
							// In image notices date and desc are optional; text, image and website
							// are required.
							if (notice["date"] != null)
							{
								notice_info.m_date = notice["date"].InnerText;
							}
							notice_info.m_text = notice["text"].InnerText;
							if (notice["desc"] != null)
							{
								notice_info.m_desc = notice["desc"].InnerText;
							}
							notice_info.m_website = getWebLink(notice["website"].InnerText);
							this.Dispatcher.BeginInvoke(new Action(() =>
							{
								m_notice_with_image_list.Add(notice_info);
							}), null);
						}
					}
					
					// The special info list is rebuilt in both modes, which is all the 30-second
					// refresh changes.
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						m_special_info_list.Clear();
					}), null);

					if (launcher_announcement_xml["root"]["special_info"] != null)
					{
						// The color comes from byte attributes R, G and B. A missing attribute or
						// a value outside 0 to 255 makes byte.Parse throw, and the default color
						// (236, 205, 48) is used.
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							SpecialInfo special_info = new SpecialInfo();
							special_info.m_text = launcher_announcement_xml["root"]["special_info"].InnerText;
							special_info.m_color = Color.FromRgb(236, 205, 48);
							try
							{
								byte R = byte.Parse(launcher_announcement_xml["root"]["special_info"].Attributes["R"].InnerText);
								byte G = byte.Parse(launcher_announcement_xml["root"]["special_info"].Attributes["G"].InnerText);
								byte B = byte.Parse(launcher_announcement_xml["root"]["special_info"].Attributes["B"].InnerText);
								special_info.m_color = Color.FromRgb(R, G, B);
							}
							catch
							{
								special_info.m_color = Color.FromRgb(236, 205, 48);
							}
							m_special_info_list.Add(special_info);
						}), null);
					}
					// Shows the first special info entry, if any. The refresh timer is started
					// here only if it is not already running, so repeated loads do not restart it.
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						if (m_special_info_list.Count > 0)
						{
							m_special_info_text.Text = m_special_info_list[0].m_text;
							m_special_info_text.Foreground = new SolidColorBrush(m_special_info_list[0].m_color);
						}
						if (!m_refresh_special_info_timer.Enabled)
						{
							m_refresh_special_info_timer.Start();
						}
					}), null);
				}
				catch
				{

				}
			});

			m_display_announcement_thread.Name = "DisplayAnnouncementThread";
			// A background thread, so an unfinished fetch does not keep the process alive at
			// shutdown.
			m_display_announcement_thread.IsBackground = true;
			m_display_announcement_thread.Start();
		}

		/// <summary>
		/// Reads the Release value under the v4 Full setup key in the 32-bit registry view. A
		/// missing key or value returns false; a value at or above the threshold returns true.
		/// </summary>
		private bool isDotNetVersion45Plus()
		{
			using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
			{
				if (ndpKey != null && ndpKey.GetValue("Release") != null && (int)ndpKey.GetValue("Release") >= 378389)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Order of checks before launch: 64-bit OS, memory, then the video driver. Any refusal
		/// returns and leaves the launcher open.
		/// </summary>
		private void onStartGameButtonClick(object sender, RoutedEventArgs e)
		{
			LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("click_start_game_button");
			if (!Environment.Is64BitOperatingSystem)
			{
				MessageService.showErrorMessage("system_32bit_not_support", "can_not_start_game");
				return;
			}
			MessageBoxOptions sub_message_box_options = MessageBoxOptions.None;
			if (UtilityService.m_current_app_language == "ar")
			{
				sub_message_box_options = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
			}
			Int64 memory_capacity_in_byte = UtilityService.getMemoryCapacity();
			// 4096 * 1024 * 1024 = 4,294,967,296 bytes. A machine with exactly 4 GiB still gets
			// the warning because the test is less-than-or-equal; answering No cancels the start.
			Int64 threshold = 4096L * 1024 * 1024;
			if (memory_capacity_in_byte <= threshold)
			{
				if (MessageBox.Show(Application.Current.TryFindResource("memory_is_not_enough_warning").ToString(), Application.Current.TryFindResource("can_not_start_game").ToString(),
					MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None, sub_message_box_options) == MessageBoxResult.No)
				{
					return;
				}
			}

			// When the driver state is not OK a dialog is shown modally; a false result cancels
			// the start, while true or null continues.
			if (UtilityService.getVideoDriverState() != VideoDriverState.OK)
			{
				UpdateDriverWindow update_driver_window = new UpdateDriverWindow();
				if (update_driver_window.ShowDialog() == false)
				{
					return;
				}
			}

			{
				String client_exe_name = @"\game\x64\Ship\client\proven_ground_client.exe";
				// The client path is relative to the current directory; if the file is missing the
				// method falls through to the "can_not_find_game" error.
				if (File.Exists(@"." + client_exe_name))
				{
					String engine_pipe_name = null;
					// The helper handshake runs only on 4.5 or later and only when the helper
					// executable is in the current directory; otherwise engine_pipe_name stays
					// null.
					if (isDotNetVersion45Plus())
					{
						TaskCompletionSource<String> engine_pipe_setup_task = new TaskCompletionSource<String>();
						var gameguard_process = File.Exists("GameGuard.exe") ? new Process() : null;

						if (gameguard_process != null)
						{
							gameguard_process.StartInfo.FileName = "GameGuard.exe";
							gameguard_process.StartInfo.UseShellExecute = false;
							gameguard_process.StartInfo.RedirectStandardOutput = true;
							// The helper's standard output is read line by line; each line is
							// matched against three prefixes, and a null line at end of stream is
							// ignored.
							gameguard_process.OutputDataReceived += (_, out_line) =>
							{
								if (out_line.Data == null)
								{
									return;
								}
								const String running_flag = "GameGuardIsRunning";
								// The running flag completes the wait with the pipe name stored
								// from an earlier launch in this session. On a first launch that
								// is "", so the game gets the plain arguments.
								if (out_line.Data.StartsWith(running_flag))
								{
									engine_pipe_setup_task.SetResult(m_engine_pipe_name);
									return;
								}
								const String window_name_flag = "602s6587d51l2a:";
								// This prefix carries a new pipe name: it completes the wait and
								// is stored for later launches.
								if (out_line.Data.StartsWith(window_name_flag))
								{
									String current_engine_pipe_name = out_line.Data.Substring(window_name_flag.Length);
									engine_pipe_setup_task.SetResult(current_engine_pipe_name);
									m_engine_pipe_name = current_engine_pipe_name;
									return;
								}
								const String gameguard_token_flag = "777ee92f151a";
								// The token prefix stores the rest of the line in
								// m_gameguard_token without completing the wait.
								if (out_line.Data.StartsWith(gameguard_token_flag))
								{
									String token = out_line.Data.Substring(gameguard_token_flag.Length);
									m_gameguard_token = token;
									return;
								}
							};
						}
						try
						{
							if (gameguard_process != null)
							{
								gameguard_process.Start();
								gameguard_process.BeginOutputReadLine();
								// This wait runs on the UI thread and blocks the window for up to
								// 3 seconds. If it times out or GameGuard fails to start,
								// engine_pipe_name stays null and the game starts with the plain
								// arguments.
								if (engine_pipe_setup_task.Task.Wait(3000))
								{
									engine_pipe_name = engine_pipe_setup_task.Task.Result;
								}
							}
						}
						catch (Exception)
						{
							engine_pipe_name = null;
						}
					}

					String start_arg_result = m_start_arg;
					// For "_cb_obt" builds, "-area" and the current language code are appended
					// unless the arguments already contain "-area".
					if (UpdateService.getSingleton().k_version_suffix == "_cb_obt" && !start_arg_result.Contains(@"-area"))
					{
						start_arg_result = start_arg_result + @"-area " + getCurrentLanguage();
					}
					SoundService.playSound("start_game");
					LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("start_game");
					Process game_process = new Process();
					game_process.StartInfo.FileName = System.Environment.CurrentDirectory + client_exe_name;
					if (!String.IsNullOrWhiteSpace(engine_pipe_name))
					{
						// With a pipe name the arguments are "---x" plus the name, a space, then
						// the start arguments; for example name "p1" and args "-a" give "---xp1
						// -a".
						game_process.StartInfo.Arguments = String.Format(@"---x{0} {1}", engine_pipe_name, start_arg_result);
					}
					else
					{
						game_process.StartInfo.Arguments = start_arg_result;
					}

					try
					{
						// If the client fails to start, an error is shown and the launcher stays
						// visible and running.
						game_process.Start();
					}
					catch
					{
						MessageService.showErrorMessage("unknown_error", "can_not_start_game");
						return;
					}

					// The launcher window is hidden and a logo window shown while the game starts.
					this.Hide();

					StartLogoWindow start_logo_window = new StartLogoWindow();
					start_logo_window.Show();
					// Waits for the game's main window in 200 ms polls, then 3 s more, hides the
					// logo, waits another 10 s and logs if the game is still running. Any
					// exception in the waits is swallowed, and the launcher always dumps the file
					// cache and shuts down.
					Thread quit_thread = new Thread(() =>
					{
						try
						{
							while (game_process.MainWindowHandle == IntPtr.Zero)
							{
								Thread.Sleep(200);
							}
							Thread.Sleep(3000);
						}
						catch
						{

						}
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							start_logo_window.Hide();
						}), null);
						try
						{
							Thread.Sleep(10000);
							if (!game_process.HasExited)
							{
								LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("exit_launcher_after_entering_game");
							}
						}
						catch
						{

						}
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							UpdateService.getSingleton().dumpFileCache();
							Application.Current.Shutdown();
						}), null);
					})
					{
						IsBackground = true
					};
					quit_thread.Start();
					return;
				}
				MessageService.showErrorMessage("can_not_find_game", "can_not_start_game");
			}
		}

		/// <summary>
		/// Manual check; like the constructor it refuses on a 32-bit OS. It passes false, where the
		/// repair prompt passes true.
		/// </summary>
		private void onCheckUpdateButtonClick(object sender, RoutedEventArgs e)
		{
			if (!Environment.Is64BitOperatingSystem)
			{
				MessageService.showErrorMessage("system_32bit_not_support", "can_not_start_game");
				return;
			}
			UpdateService.getSingleton().checkUpdate(false);
		}

		private void onTitleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// DragMove throws when the left button is not pressed at call time; the exception
				// is swallowed.
				DragMove();
			}
			catch
			{
			}
		}

		private void onCloseButtonClick(object sender, RoutedEventArgs e)
		{
			// Hidden first so the window disappears while the wait for moves and the cache dump
			// run, then every process with that name is killed before shutdown.
			this.Hide();
			UpdateService.getSingleton().waitForMoveFinished();
			UpdateService.getSingleton().dumpFileCache();
			foreach (Process xdelta_process in Process.GetProcessesByName("xdelta3.0.11"))
			{
				if (!xdelta_process.HasExited)
				{
					xdelta_process.Kill();
				}
			}
			Application.Current.Shutdown();
		}

		private void onWindowClosing(object sender, CancelEventArgs e)
		{
			// Kills the same processes as the close button and logs the close, but does not wait
			// for moves or dump the file cache.
			foreach (Process xdelta_process in Process.GetProcessesByName("xdelta3.0.11"))
			{
				if (!xdelta_process.HasExited)
				{
					xdelta_process.Kill();
				}
			}
			LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("close_launcher_mainwindow");
			Application.Current.Shutdown();
		}

		private void onMinimizeButtonClick(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void onWindowLoaded(object sender, RoutedEventArgs e)
		{
			m_is_loaded = true;
		}

		/// <summary>
		/// Pausing hides the speed, marks the taskbar paused and sets the shared flag that makes
		/// the tick handler skip its readout.
		/// </summary>
		private void onPauseButtonChecked(object sender, RoutedEventArgs e)
		{
			m_speed_text.Visibility = Visibility.Hidden;
			TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Paused;
			Interlocked.Exchange(ref UpdateService.getSingleton().m_is_update_paused, 1);
			UpdateService.getSingleton().AddPauseStartTime();
		}

		private void onPauseButtonUnchecked(object sender, RoutedEventArgs e)
		{
			m_speed_text.Visibility = Visibility.Visible;
			// Resuming clears the downloaded byte count and restarts the clock, so the speed shown
			// afterwards covers only time since the resume.
			Interlocked.Exchange(ref UpdateService.getSingleton().m_downloaded_size_sum, 0);
			UpdateService.getSingleton().m_update_start_time = DateTime.Now;
			TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
			Interlocked.Exchange(ref UpdateService.getSingleton().m_is_update_paused, 0);
			UpdateService.getSingleton().AddPauseEndTime();
		}
		/// <summary>
		/// Asks for confirmation, right-to-left for "ar"; only Yes runs checkUpdate(true).
		/// </summary>
		private void onCheckContentMouseDown(object sender, RoutedEventArgs e)
		{
			LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("launcher_click_repair_client");
			MessageBoxOptions sub_message_box_options = MessageBoxOptions.None;
			if (UtilityService.m_current_app_language == "ar")
			{
				sub_message_box_options = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
			}
			if (MessageBox.Show(Application.Current.TryFindResource("check_client_message").ToString(), Application.Current.TryFindResource("check_client").ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, sub_message_box_options) == MessageBoxResult.Yes)
			{
				UpdateService.getSingleton().checkUpdate(true);
			}
		}

		/// <summary>
		/// Builds a multipart/form-data body in memory: one part per name/value pair, then a
		/// boundary, then for each existing file a header, its bytes and another boundary. Files
		/// that do not exist are skipped. The whole body is buffered so ContentLength can be set,
		/// and the response text is returned; errors propagate to the caller.
		/// </summary>
		string uploadCrashDump(NameValueCollection name_value_collection, NameValueCollection file_value_collection)
		{
			var memStream = new MemoryStream();
			// The boundary is derived from the current tick count in hex, making a clash with
			// content bytes unlikely.
			var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
			var beginBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
			string keyTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n";

			foreach (string key in name_value_collection)
			{

				string formitem = string.Format(keyTemplate, key, name_value_collection[key]);
				byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
				memStream.Write(formitembytes, 0, formitembytes.Length);
			}

			memStream.Write(beginBoundary, 0, beginBoundary.Length);
			foreach (string key in file_value_collection)
			{
				string value = file_value_collection[key];

				if (File.Exists(value) == true)
				{
					using (FileStream fs = new FileStream(value, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						string header = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", key, value);
						byte[] headerbytes = Encoding.UTF8.GetBytes(header);
						memStream.Write(headerbytes, 0, headerbytes.Length);

						var buffer = new byte[1024];
						int bytesRead = 0;
						while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)
						{
							memStream.Write(buffer, 0, bytesRead);
						}
						memStream.Write(beginBoundary, 0, beginBoundary.Length);
						fs.Close();
					}
				}
			}

			memStream.Position = 0;
			var tempBuffer = new byte[memStream.Length];
			memStream.Read(tempBuffer, 0, tempBuffer.Length);
			memStream.Close();

			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("http://dump-upload.example/upload");
			if (!String.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
			{
				request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
				request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
			}
			else
			{
				request.Proxy = null;
			}

			request.Method = "POST";
			request.KeepAlive = false;
			request.Timeout = 30 * 1000;
			request.ContentType = "multipart/form-data; boundary=" + boundary;
			request.ContentLength = tempBuffer.Length;
			Stream requestStream = request.GetRequestStream();
			requestStream.Write(tempBuffer, 0, tempBuffer.Length);
			requestStream.Close();
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			string content;
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8")))
			{
				content = reader.ReadToEnd();
			}
			response.Close();
			request.Abort();

			return content;
		}

		private void onAnnouncementMouseDown(object sender, MouseButtonEventArgs e)
		{
			// The clicked element's DataContext is the bound AnnouncementInfo; links that fail
			// getWebLink are ignored.
			AnnouncementInfo announcement_info = (sender as StackPanel).DataContext as AnnouncementInfo;
			if (String.IsNullOrEmpty(getWebLink(announcement_info.m_website)))
			{
				return;
			}
			UtilityService.openWebsite(announcement_info.m_website);
		}

		private void onWebsiteButtonClick(object sender, RoutedEventArgs e)
		{
			// The site chosen depends on the version suffix: "_cb_obt" gets the global portal, any
			// other suffix the other portal.
			if (UpdateService.getSingleton().k_version_suffix == "_cb_obt")
			{
				UtilityService.openWebsite(@"https://www.game-portal.example/");
			}
			else
			{
				UtilityService.openWebsite(@"http://portal-cn.example");
			}
		}

		private void onAccountButtonClick(object sender, RoutedEventArgs e)
		{
			// Only "en" gets the global login page; every other language, including fr or de, gets
			// the other registration page.
			if (getCurrentLanguage() == "en")
			{
				UtilityService.openWebsite(@"https://www.game-portal.example/login");
			}
			else
			{
				UtilityService.openWebsite(@"http://portal-cn.example/reg");
			}
		}

		private void onFAQButtonClick(object sender, RoutedEventArgs e)
		{
			if (getCurrentLanguage() == "en")
			{
				UtilityService.openWebsite(@"https://www.game-portal.example/FAQ");
			}
			else
			{
				UtilityService.openWebsite(@"http://portal-cn.example/news/bulletin/20190723/29090_824335.html");
			}
		}

		private void onBBSButtonClick(object sender, RoutedEventArgs e)
		{
			if (getCurrentLanguage() == "en")
			{
				UtilityService.openWebsite(@"https://community-forum.example/r/game/");
			}
			else
			{
				UtilityService.openWebsite(@"https://forum-cn.example/");
			}
		}

		private void onSuggestionsButtonClick(object sender, RoutedEventArgs e)
		{
			if (UpdateService.getSingleton().k_version_suffix == "_cb_obt")
			{
				UtilityService.openWebsite(@"https://www.game-portal.example/message");
			}
			else
			{
				UtilityService.openWebsite(@"https://support-cn.example/user_help.html?index=5&paper_id=4295");
			}
		}

		private void onDiscordButtonClick(object sender, RoutedEventArgs e)
		{
			UtilityService.openWebsite(@"https://chat.example/invite-a");
		}

		private void onZenvalorGameMouseDown(object sender, RoutedEventArgs e)
		{
			UtilityService.openWebsite(@"http://games.example");
		}

		private void onGaldavikMouseDown(object sender, RoutedEventArgs e)
		{
			UtilityService.openWebsite(@"http://www.publisher.example");
		}

		/// <summary>
		/// Resolution order when client.cfg is missing: the Config.xml language, then "cn" for a
		/// zh-CN culture, else "en". When the file exists, the first line starting with "language="
		/// gives the code, e.g. "language=fr" gives "fr", and a file without such a line gives
		/// "cn".
		/// </summary>
		public string getCurrentLanguage()
		{
			String current_language_file = @".\content\client.cfg";
			if (!File.Exists(current_language_file))
			{
				try
				{
					if (!String.IsNullOrWhiteSpace(m_launcher_language))
					{
						return m_launcher_language;
					}
				}
				catch
				{

				}
				if (System.Threading.Thread.CurrentThread.CurrentCulture.Name == "zh-CN")
				{
					return "cn";
				}
				return "en";
			}
			// A read-only flag is cleared by setting the attributes to Normal, which also drops
			// any other attributes the file had.
			if ((File.GetAttributes(current_language_file) & FileAttributes.ReadOnly) > 0)
			{
				File.SetAttributes(current_language_file, FileAttributes.Normal);
			}
			String language = "cn";
			using (FileStream fs = File.Open(current_language_file, FileMode.OpenOrCreate))
			{
				StreamReader file_reader = new StreamReader(fs);
				language = file_reader.ReadLine();
				while (language != null && !language.StartsWith("language="))
				{
					language = file_reader.ReadLine();
				}
				if (language != null)
				{
					// Replace removes every occurrence of the prefix, not only the leading one.
					language = language.Replace("language=", "");
				}
				else
				{
					language = "cn";
				}
				fs.Close();
			}
			return language;
		}

		/// <summary>
		/// Rewrites client.cfg with exactly three fixed lines; any other settings in the file are
		/// lost. SetLength(0) truncates first, so a shorter new content leaves no old text behind.
		/// </summary>
		public void setLanguage(string language)
		{
			if (!Directory.Exists(@".\content"))
			{
				Directory.CreateDirectory(@".\content");
			}
			using (FileStream fs = File.Open(@".\content\client.cfg", FileMode.OpenOrCreate))
			{
				StreamWriter file_writer = new StreamWriter(fs);
				fs.SetLength(0);
				file_writer.WriteLine("asset_load_method=load_from_pkg");
				file_writer.WriteLine("using_single_thread=false");
				file_writer.WriteLine("language=" + language);
				file_writer.Flush();
				fs.Close();
			}
		}

		/// <summary>
		/// Records the language, then finds the merged dictionary loaded from the matching file
		/// path. Removing and re-adding it moves it to the end, where WPF looks first, so its
		/// strings override the others. If no dictionary has that path, only m_current_app_language
		/// changes.
		/// </summary>
		private void changeAppLanguage(String language)
		{
			UtilityService.m_current_app_language = language;
			String file_path = @".\localization\string_resource_" + language + @".xaml";
			// Chinese on a "_cb_obt" build uses a separate resource file.
			if (language == "cn" && UpdateService.getSingleton().k_version_suffix == "_cb_obt")
			{
				file_path = @".\localization\string_resource_cn_cbt.xml";
			}
			
			ResourceDictionary target_resource_dictionary = null;
			foreach (ResourceDictionary resource_dictionary in Application.Current.Resources.MergedDictionaries)
			{
				if (resource_dictionary.Source.OriginalString.Equals(file_path))
				{
					target_resource_dictionary = resource_dictionary;
					break;
				}
			}
			if (target_resource_dictionary == null)
			{
				return;
			}
			Application.Current.Resources.MergedDictionaries.Remove(target_resource_dictionary);
			Application.Current.Resources.MergedDictionaries.Add(target_resource_dictionary);
		}

		/// <summary>
		/// Ignored before Loaded, since the constructor's own selection would otherwise fire it.
		/// Then it swaps resources, re-fetches announcements, saves the language to client.cfg and
		/// redraws the patch notes in that order; "cn" cannot be chosen here.
		/// </summary>
		private void onLanguageComboBoxSelectionChanged(object sender, RoutedEventArgs e)
		{
			if (!m_is_loaded)
			{
				return;
			}
			String language = "en";
			if (language_item_en.IsSelected)
			{
				language = "en";
			}
			else if (language_item_fr.IsSelected)
			{
				language = "fr";
			}
			else if (language_item_de.IsSelected)
			{
				language = "de";
			}
			else if (language_item_ru.IsSelected)
			{
				language = "ru";
			}
			else if (language_item_es.IsSelected)
			{
				language = "es";
			}
			else if (language_item_tr.IsSelected)
			{
				language = "tr";
			}
			else if (language_item_pl.IsSelected)
			{
				language = "pl";
			}
			else
			{
				language = "en";
			}
			changeAppLanguage(language);
			displayAnnouncement(language, false);
			setLanguage(language);
			refreshUpdateInfo();
		}

		private void onWindowActivated(object sender, EventArgs e)
		{
			DateTime now = DateTime.Now;
			// The grayscale effect is applied only on one fixed calendar day and removed on any
			// other day, checked each time the window is activated.
			if (now.Year == 2020 && now.Month == 4 && now.Day == 4)
			{
				if (Effect == null)
				{
					Effect = new GrayscaleEffect.GrayscaleEffect();
				}
			}
			else
			{
				if (Effect != null)
				{
					Effect = null;
				}
			}

			// Runs a check deferred by the timer while the window was inactive, but only if
			// buttons are still enabled; the flag is cleared either way.
			if (m_should_check_update_on_active)
			{
				if (m_button_enabled)
				{
					UpdateService.getSingleton().checkUpdate(false);
				}
				m_should_check_update_on_active = false;
			}
		}

		private void onWindowDeactivated(object sender, EventArgs e)
		{
		}

		private void onSettingsButtonClick(object sender, RoutedEventArgs e)
		{
			// The settings window is created once with a render settings file in the user's
			// Documents folder, creating that folder if needed. The right-to-left flag and owner
			// are applied again on every show.
			if (m_graphics_settings_window == null)
			{
				var chaos_local_path = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Conqueror's Blade");
				if (!Directory.Exists(chaos_local_path))
				{
					Directory.CreateDirectory(chaos_local_path);
				}
				m_graphics_settings_window = new SettingWindow(System.IO.Path.Combine(chaos_local_path, "chaos_render_setting.xml"));
			}
			m_graphics_settings_window.setRightToLeftDisplay(UtilityService.m_current_app_language == "ar");
			m_graphics_settings_window.Owner = this;
			m_graphics_settings_window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			m_graphics_settings_window.Show();
		}

		private void onActivityToggleButtonClick(object sender, RoutedEventArgs e)
		{
			// The four tabs are exclusive: each handler checks its own button, unchecks the other
			// three, shows its canvas, hides the others and plays its own storyboard.
			m_activity_toggle_button.IsChecked = true;
			m_announcement_toggle_button.IsChecked = false;
			m_update_logs_toggle_button.IsChecked = false;
			m_links_toggle_button.IsChecked = false;
			m_activity_canvas.Visibility = Visibility.Visible;
			m_announcement_canvas.Visibility = Visibility.Hidden;
			m_update_logs_canvas.Visibility = Visibility.Hidden;
			m_links_canvas.Visibility = Visibility.Hidden;
			(FindResource("navi_button_animation_1") as Storyboard).Begin();
			SoundService.playSound("click");
		}

		private void onAnnouncementToggleButtonClick(object sender, RoutedEventArgs e)
		{
			m_activity_toggle_button.IsChecked = false;
			m_announcement_toggle_button.IsChecked = true;
			m_update_logs_toggle_button.IsChecked = false;
			m_links_toggle_button.IsChecked = false;
			m_activity_canvas.Visibility = Visibility.Hidden;
			m_announcement_canvas.Visibility = Visibility.Visible;
			m_update_logs_canvas.Visibility = Visibility.Hidden;
			m_links_canvas.Visibility = Visibility.Hidden;
			(FindResource("navi_button_animation_2") as Storyboard).Begin();
			SoundService.playSound("click");
		}

		private void onUpdateLogsToggleButtonClick(object sender, RoutedEventArgs e)
		{
			m_activity_toggle_button.IsChecked = false;
			m_announcement_toggle_button.IsChecked = false;
			m_update_logs_toggle_button.IsChecked = true;
			m_links_toggle_button.IsChecked = false;
			m_activity_canvas.Visibility = Visibility.Hidden;
			m_announcement_canvas.Visibility = Visibility.Hidden;
			m_update_logs_canvas.Visibility = Visibility.Visible;
			m_links_canvas.Visibility = Visibility.Hidden;
			(FindResource("navi_button_animation_3") as Storyboard).Begin();
			SoundService.playSound("click");
		}

		private void onLinksToggleButtonClick(object sender, RoutedEventArgs e)
		{
			m_activity_toggle_button.IsChecked = false;
			m_announcement_toggle_button.IsChecked = false;
			m_update_logs_toggle_button.IsChecked = false;
			m_links_toggle_button.IsChecked = true;
			m_activity_canvas.Visibility = Visibility.Hidden;
			m_announcement_canvas.Visibility = Visibility.Hidden;
			m_update_logs_canvas.Visibility = Visibility.Hidden;
			m_links_canvas.Visibility = Visibility.Visible;
			(FindResource("navi_button_animation_4") as Storyboard).Begin();
			SoundService.playSound("click");
		}

		private void onActivityMainCanvasMouseDown(object sender, MouseButtonEventArgs e)
		{

		}
		
		/// <summary>
		/// Shows the patch notes of the current language ("cn", else "en", the two that are
		/// fetched), each version followed by its text, in the order served. Raised from a worker
		/// thread, so the text is set on the UI thread.
		/// </summary>
		private void refreshUpdateInfo()
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				String language = getCurrentLanguage() == "cn" ? "cn" : "en";
				StringBuilder update_info_text = new StringBuilder();
				// The map object itself is locked while the lists are read, so a writer that takes
				// the same lock cannot change them during the loop.
				lock (UpdateService.getSingleton().m_update_info_language_map)
				{
					List<UpdateInfo> update_info_list;
					if (UpdateService.getSingleton().m_update_info_language_map.TryGetValue(language, out update_info_list))
					{
						foreach (UpdateInfo update_info in update_info_list)
						{
							update_info_text.Append(update_info.m_version + "\r\n" + update_info.m_info + "\r\n");
						}
					}
				}
				m_update_info_text.Text = update_info_text.ToString();
			}), null);
		}

		private void onButtonEnabledChangedEvent(bool enabled)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Setting m_button_enabled here, on the UI thread, also starts or stops the update
				// timer.
				m_button_enabled = enabled;
			}), null);
		}

		private void onPauseButtonVisibleChangedEvent(bool visible)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (visible)
				{
					m_pause_button.Visibility = Visibility.Visible;
				}
				else
				{
					m_pause_button.Visibility = Visibility.Hidden;
				}
			}), null);
		}

		private void onUpdateProgressChangedEvent(bool visible, double progress)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Visible shows the bar and the taskbar progress at the given fraction; hidden
				// resets the bar to 0 and removes the taskbar indicator.
				if (visible)
				{
					m_progress_bar.Visibility = Visibility.Visible;
					m_progress_bar.setProgress(progress);
					TaskbarItemInfo.ProgressValue = progress;
					TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
				}
				else
				{
					m_progress_bar.Visibility = Visibility.Hidden;
					m_progress_bar.setProgress(0);
					TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
				}
			}), null);
			
		}

		private void onDownloadSpeedChangedEvent(bool visible, string speed_text)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (visible)
				{
					m_speed_text.Visibility = Visibility.Visible;
					m_speed_text.Text = speed_text;
				}
				else
				{
					m_speed_text.Visibility = Visibility.Hidden;
					m_speed_text.Text = "";
				}
			}), null);
		}

		private void onUpdateStateChangedEvent(bool visible, string update_progress_event)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (visible)
				{
					m_update_state_text.Visibility = Visibility.Visible;
					// The argument is a resource key, not text; SetResourceReference makes the
					// text follow a later language switch.
					m_update_state_text.SetResourceReference(TextBlock.TextProperty, update_progress_event);
				}
				else
				{
					m_update_state_text.Visibility = Visibility.Hidden;
					m_update_state_text.Text = "";
				}
			}), null);
		}

		private void onDownloadPercentageChangedEvent(bool visible, string update_percentage_text)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (visible)
				{
					m_percentage_text.Visibility = Visibility.Visible;
					m_percentage_text.Text = update_percentage_text;
				}
				else
				{
					m_percentage_text.Visibility = Visibility.Hidden;
					m_percentage_text.Text = "";
				}
			}), null);
		}

		private void onStartGameButtonAndCheckForUpdateButtonStateEvent(bool start_game_button_visible, bool check_for_update_button_visible)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (start_game_button_visible)
				{
					m_start_game_button.Visibility = Visibility.Visible;
				}
				else
				{
					m_start_game_button.Visibility = Visibility.Hidden;
				}
				if (check_for_update_button_visible)
				{
					m_check_update_button.Visibility = Visibility.Visible;
				}
				else
				{
					m_check_update_button.Visibility = Visibility.Hidden;
				}
			}), null);
		}

		private void onDownloadTickEnabledEvent(bool enabled)
		{
			// Not posted to the Dispatcher; the System.Timers timer is started or stopped directly
			// on the caller's thread.
			if (enabled)
			{
				m_downloading_tick_timer.Start();
			}
			else
			{
				m_downloading_tick_timer.Stop();
			}
		}

		private void onManualDownloadMouseDown(object sender, MouseButtonEventArgs e)
		{
			List<String> manual_download_patch_list = new List<String>();

			// Copies the patch list under its lock so the window works with a snapshot. An empty
			// list shows a warning instead; otherwise the window is created once and refreshed on
			// each click.
			lock (UpdateService.getSingleton().m_manual_download_patch_list)
			{
				foreach (String patch in UpdateService.getSingleton().m_manual_download_patch_list)
				{
					manual_download_patch_list.Add(patch);
				}
			}
			if (manual_download_patch_list.Count ==  0)
			{
				MessageService.showErrorMessage("can_not_manual_download_now", "warning");
				return;
			}
			
			if (m_manual_download_window == null)
			{
				m_manual_download_window = new ManualDownloadWindow();
			}
			m_manual_download_window.refresh(manual_download_patch_list);
			m_manual_download_window.Show();
		}

		private void onAgeTipsMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Builds the modal dialog text from four resources, separated by blank lines.
			LargeMessageBox age_tips = new LargeMessageBox();
			age_tips.m_title_text.Text = Application.Current.TryFindResource("age_tips").ToString();
			age_tips.m_content_text.Text = Application.Current.TryFindResource("age_tips_content_1").ToString() + "\r\n\r\n"
				+ Application.Current.TryFindResource("age_tips_content_2").ToString() + "\r\n\r\n"
				+ Application.Current.TryFindResource("age_tips_content_3").ToString() + "\r\n\r\n"
				+ Application.Current.TryFindResource("age_tips_content_4").ToString();
			age_tips.ShowDialog();
		}

        private void OnSteamButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://store.example/app/905370/");
        }

        private void OnOfficialWebsiteButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://global.game-portal.example");
        }

        private void OnOnlineShopButtonClick(object sender, RoutedEventArgs e)
        {
            // The current language code becomes a path segment, so "fr" opens the French shop
            // page.
            var current_language = getCurrentLanguage();
            UtilityService.openWebsite($"https://global.game-portal.example/{current_language}/shop/inventory/");
        }

        private void OnDiscordShopButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://chat.example/invite-b");
        }

        private void OnYoutubeButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://video.example/@game");
        }

        private void OnFacebookButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://social.example/game");
        }

        private void OnTwitterButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://microblog.example/game_official");
        }

        private void OnInstagramButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://photos.example/game_official");
        }

        private void OnTikTokButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://shortvideo.example/@game_west");
        }

        private void OnTwitchButtonClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("stream.example/game_devs");
        }

        private void OnCustomerSupportClick(object sender, RoutedEventArgs e)
        {
            var current_language = getCurrentLanguage();
            UtilityService.openWebsite($"https://global.game-portal.example/{current_language}/?customer=launcher");
        }

        private void OnRegisterToPlayClick(object sender, RoutedEventArgs e)
        {
            UtilityService.openWebsite("https://global.game-portal.example");
        }

        private void onNoticeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same as onAnnouncementMouseDown, except the sender is taken as any FrameworkElement,
            // not only a StackPanel.
            AnnouncementInfo announcement_info = (sender as FrameworkElement).DataContext as AnnouncementInfo;
            if (String.IsNullOrEmpty(getWebLink(announcement_info.m_website)))
            {
                return;
            }
            UtilityService.openWebsite(announcement_info.m_website);
        }
    }
}
