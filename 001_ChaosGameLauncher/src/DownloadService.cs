/*
 * Extracts two native libraries from embedded resources, tries to start the native download SDK on
 * about one run in three unless Config.xml disables it, reads a download channel from
 * content\nb.cfg and reports the SDK state to the log service. A static field initializer builds
 * the single instance, so all of this runs on first use of the class. Callers then read the SDK
 * flag, rewrite URLs through the native library and check free space on a drive.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;


namespace Chaos.GameLauncher
{
    public class DownloadService    
    {
        public static DownloadService getSingleton()
        {
            return m_singleton_instance;
        }


        private DownloadService()
        {

           // Both libraries are written out before init() is called, because P/Invoke loads
           // XLSDKAgent.dll only on its first call.
           UtilityService.generateEmbeddedResource("dllXYVodSDK.dll", "29CE882202DA90E6F136562D80926573");
           UtilityService.generateEmbeddedResource("XLSDKAgent.dll" , "4FFEC0E939A1F15BFA4E76C8FE060187");
           // Any exception in this block leaves the SDK flag false. That includes a Config.xml
           // without a root element, where doc["root"] is null, and a failed native load.
           try
           {
               bool no_xlsdk = false;
               if (File.Exists(".\\Config.xml"))
               {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(".\\Config.xml");
                    // Only the exact text "true" disables the SDK; a missing element or any other
                    // text leaves it enabled.
                    if (doc["root"]["disable_xlsdk"] != null)
                    {
                        if (doc["root"]["disable_xlsdk"].InnerText == "true")
                        {
                            no_xlsdk = true;
                        }
                    }
               }

               if (! no_xlsdk)
               {
                   Random rnd = new Random(DateTime.Now.Millisecond);
                   // Next(1, 4) yields 1, 2 or 3, and && skips init() unless the value is 1;
                   // init() returning 0 marks success.
                   int random_value = rnd.Next(1, 4);
                   if (random_value == 1 && init() == 0)
                   {
                       m_is_xlsdk_initialized = true;
                   }
               }
           }
           catch (Exception)
           {

           }


            try
            {
                if(File.Exists(".\\content\\nb.cfg"))
                {
                    using (FileStream reader = new FileStream(".\\content\\nb.cfg",FileMode.Open, FileAccess.Read ,FileShare.Read))
                    {
                        // Only the first line counts; a blank or whitespace-only line keeps the
                        // default empty channel.
                        String line = new StreamReader(reader).ReadLine();
                        if (line != null && String.IsNullOrWhiteSpace(line) == false)
                        {
                            m_download_channel = line;
                        }
                        reader.Close();
                    }
                }

            }
            catch
            {
                // A read failure resets the channel to empty.
                m_download_channel = "";
            }



            if (m_is_xlsdk_initialized)
            {
                LogService.getSingleton().m_download_sdk_type = "xunlei";
            }
            else
            {
                LogService.getSingleton().m_download_sdk_type = "other";
            }
        }

        ~DownloadService()
        {
            // release() runs only when init() succeeded.
            if (m_is_xlsdk_initialized)
            {
                release();
            }
        }

        public bool isXLSDKInitialized()
        {
            return m_is_xlsdk_initialized;
        }

        [DllImport("XLSDKAgent.dll")]
        static extern int rewriteURL(string source_url,ref byte out_url);

        [DllImport("XLSDKAgent.dll")]
        static extern int init();

        [DllImport("XLSDKAgent.dll")]
        static extern void release();
     
        public string rewriteURL( string source_url )
        {
            if (m_is_xlsdk_initialized == false)
                return "" ;

            // The native call writes into this fixed 1024-byte buffer. After decoding with the
            // default code page, null bytes become spaces and Trim drops them, so "abc\0\0…"
            // returns "abc".
            byte[] out_url = new byte[1024];
            rewriteURL(source_url,ref out_url[0]);

            return System.Text.Encoding.Default.GetString(out_url ,0 , out_url.Length).Replace('\0',' ').Trim();
        }
        
        /// <summary>
        /// Returns false when no drive is set; otherwise compares free space under a lock on the
        /// DriveInfo, e.g. 5 GB free against 6 GB asked gives false.
        /// </summary>
        public bool hasEnoughSpace(Int64 file_size)
        {
            if(m_current_working_drive == null)
            {
                return false;
            }
            else
            {
                bool has_enough_space = true;

                lock( m_current_working_drive )
                {
                    has_enough_space = (m_current_working_drive.AvailableFreeSpace >= file_size) ;
                }

                return has_enough_space;
            }
        }


        protected static DownloadService m_singleton_instance = new DownloadService();

        public String   m_download_channel = "";
        
        public String	k_proxy_address  = "" ;
        public String	k_proxy_account  = "" ; 
        public String	k_proxy_password = "" ; 
        public String	k_proxy_domain   = "" ; 

        private bool  m_is_xlsdk_initialized ;

        /// <summary>
        /// While this is null, hasEnoughSpace returns false; once it is set it also serves as the
        /// lock object.
        /// </summary>
        public DriveInfo m_current_working_drive;
    }
}
