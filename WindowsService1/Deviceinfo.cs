/*
 * Holds the device settings that VSPort_MQTT_Class.Post deserializes from JSON; properties bind by
 * name, and the MQTT code reads only serverIP, serverPort, user, password, subtoptic and
 * pubtoptic.
 */
namespace WindowsService1
{
    public class Deviceinfo
    {
        public int cmd { get; set; }
        public string devid { get; set; }
        public int uart { get; set; }
        public int datalimit { get; set; }
        public int serverMode { get; set; }
        public string serverIP { get; set; }
        public int serverPort { get; set; }
        public string user { get; set; }
        public string password { get; set; }
        public int HBperiod { get; set; }
        public string devname { get; set; }
        public string subtoptic { get; set; }
        public string pubtoptic { get; set; }
        public string date { get; set; }
        public string time { get; set; }
        public int reboot { get; set; }
        public string parity { get; set; }
    }
}
