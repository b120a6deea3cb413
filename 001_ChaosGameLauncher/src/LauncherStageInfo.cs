/*
 * Data-contract record carrying an identifier, a MAC address, a stage name, download and process
 * speeds and a publisher; every one of the six fields is marked DataMember, so a DataContract
 * serializer writes all of them.
 */
using System.Windows;
using System.Runtime.Serialization;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Chaos.GameLauncher
{
    [DataContract]
    class LauncherStageInfo
    {
        [DataMember]
        internal string uuid;

        [DataMember]
        internal string mac_address;

        [DataMember]
        internal string stage;

        [DataMember]
        internal double download_speed;

        [DataMember]
        internal double process_speed;

        [DataMember]
        internal string publisher;
        
    }
}
